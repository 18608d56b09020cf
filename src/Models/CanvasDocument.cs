/*
 * Defines the JSON shapes exchanged with the AI: token usage, chat messages with an optional
 * base64 image, and a canvas document of string-keyed nodes, connections, groups and an optional
 * removal list. Json.NET attributes fix the key names, and most optional fields are left out when
 * null. Several members are write-only aliases that accept short keys such as "p" or "f" when
 * reading and copy them into the full property, so input may use either spelling while output uses
 * only the long one.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PilotGH.Models
{
    /// <summary>
    /// Token usage reported for an AI request.
    /// </summary>
    public class UsageInfo
    {
        [JsonProperty("promptTokens")]
        public int PromptTokens { get; set; }

        [JsonProperty("completionTokens")]
        public int CompletionTokens { get; set; }

        [JsonProperty("totalTokens")]
        public int TotalTokens { get; set; }
    }

    /// <summary>
    /// A chat message exchanged between the user and AI.
    /// </summary>
    public class ChatMessage
    {
        [JsonProperty("role")]
        public string? Role { get; set; }

        [JsonProperty("content")]
        public string? Content { get; set; }

        /// <summary>
        /// No null-ignore setting here, so a message without an image is still written with
        /// "imageBase64": null.
        /// </summary>
        [JsonProperty("imageBase64")]
        public string? ImageBase64 { get; set; }
    }

    /// <summary>
    /// The canvas document sent to and received from the AI.
    /// </summary>
    public class CanvasDocument
    {
        /// <summary>
        /// Version defaults to "1.0" and is always written.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; } = "1.0";

        [JsonProperty("cmdId", NullValueHandling = NullValueHandling.Ignore)]
        public string? CmdId { get; set; }

        [JsonProperty("mode", NullValueHandling = NullValueHandling.Ignore)]
        public string? Mode { get; set; }

        /// <summary>
        /// The collections start empty so callers can add without null checks, but JSON that sets
        /// them to null explicitly leaves them null.
        /// </summary>
        [JsonProperty("nodes")]
        public Dictionary<string, CanvasNode> Nodes { get; set; } = new Dictionary<string, CanvasNode>();

        [JsonProperty("connections")]
        public List<CanvasConnection> Connections { get; set; } = new List<CanvasConnection>();

        [JsonProperty("groups")]
        public List<CanvasGroup> Groups { get; set; } = new List<CanvasGroup>();

        /// <summary>
        /// Remove stays null when absent and is then omitted on write, which keeps "no removals"
        /// distinct from an empty list.
        /// </summary>
        [JsonProperty("remove", NullValueHandling = NullValueHandling.Ignore)]
        public List<string>? Remove { get; set; }
    }

    /// <summary>
    /// A node on the Grasshopper canvas.
    /// </summary>
    public class CanvasNode
    {
        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("category", NullValueHandling = NullValueHandling.Ignore)]
        public string? Category { get; set; }

        [JsonProperty("nickname", NullValueHandling = NullValueHandling.Ignore)]
        public string? Nickname { get; set; }

        /// <summary>Compact position format: { "p": [x, y] }</summary>
        [JsonProperty("p")]
        private float[]? CompactPosition
        {
            // Json.NET picks up this private, setter-only member because of its attribute, so "p"
            // is read but never written.
            set
            {
                // Null or one-item arrays are ignored and Position keeps its previous value: "p":
                // [120, 40] becomes Position, while "p": [5] changes nothing. If both "p" and
                // "position" appear, the one read later wins.
                if (value != null && value.Length >= 2)
                {
                    Position = value;
                }
            }
        }

        /// <summary>
        /// Defaults to [0, 0]; nothing checks the length of an array supplied through "position".
        /// </summary>
        [JsonProperty("position")]
        public float[] Position { get; set; } = new float[2];

        /// <summary>
        /// The short key "r" means row on a node; the "r" on CanvasConnection is a separate alias
        /// for Reverse.
        /// </summary>
        [JsonProperty("c", NullValueHandling = NullValueHandling.Ignore)]
        public int? Column { get; set; }

        [JsonProperty("r", NullValueHandling = NullValueHandling.Ignore)]
        public int? Row { get; set; }

        [JsonProperty("layout", NullValueHandling = NullValueHandling.Ignore)]
        public CanvasLayoutIntent? Layout { get; set; }

        /// <summary>
        /// Value has no fixed type: Json.NET fills it with a boxed long, double, string or bool, or
        /// a JToken for arrays and objects, so readers must check the runtime type.
        /// </summary>
        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public object? Value { get; set; }

        [JsonProperty("range", NullValueHandling = NullValueHandling.Ignore)]
        public double[]? Range { get; set; }

        [JsonProperty("file", NullValueHandling = NullValueHandling.Ignore)]
        public string? File { get; set; }

        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string? Code { get; set; }

        [JsonProperty("scriptInputs", NullValueHandling = NullValueHandling.Ignore)]
        public List<ScriptParam>? ScriptInputs { get; set; }

        [JsonProperty("scriptOutputs", NullValueHandling = NullValueHandling.Ignore)]
        public List<ScriptParam>? ScriptOutputs { get; set; }

        /// <summary>
        /// Guid and ComponentId stay plain strings under underscore-prefixed keys, so no GUID
        /// format is checked on read.
        /// </summary>
        [JsonProperty("_guid", NullValueHandling = NullValueHandling.Ignore)]
        public string? Guid { get; set; }

        [JsonProperty("_componentId", NullValueHandling = NullValueHandling.Ignore)]
        public string? ComponentId { get; set; }
    }

    /// <summary>
    /// A connection between two nodes.
    /// Uses compact keys to reduce token usage: f=flatten, g=graft, s=simplify, r=reverse.
    /// </summary>
    public class CanvasConnection
    {
        [JsonProperty("from")]
        public string? From { get; set; }

        [JsonProperty("to")]
        public string? To { get; set; }

        /// <summary>
        /// False flags are omitted on write. The one-letter members below are setter-only aliases:
        /// {"f": true} sets Flatten and serializes back as {"flatten": true}, and a later "f":
        /// false in the same object clears it again.
        /// </summary>
        [JsonProperty("flatten", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Flatten { get; set; }

        /// <summary>Compact alias: f</summary>
        [JsonProperty("f", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool F { set => this.Flatten = value; }

        [JsonProperty("graft", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Graft { get; set; }

        /// <summary>Compact alias: g</summary>
        [JsonProperty("g", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool G { set => this.Graft = value; }

        [JsonProperty("simplify", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Simplify { get; set; }

        /// <summary>Compact alias: s</summary>
        [JsonProperty("s", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool S { set => this.Simplify = value; }

        [JsonProperty("reverse", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Reverse { get; set; }

        /// <summary>Compact alias: r</summary>
        [JsonProperty("r", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool R { set => this.Reverse = value; }
    }

    /// <summary>
    /// A group on the Grasshopper canvas.
    /// </summary>
    public class CanvasGroup
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Members are given as strings; nothing in this class ties them to keys in
        /// CanvasDocument.Nodes.
        /// </summary>
        [JsonProperty("nodes")]
        public List<string> Nodes { get; set; } = new List<string>();

        [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
        public int[]? Color { get; set; }
    }

    /// <summary>
    /// A script parameter (input or output) for Python/C#/VB scripting components.
    /// </summary>
    public class ScriptParam
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }
    }

    /// <summary>
    /// Placement hints relative to an anchor; every field is optional and omitted when null.
    /// </summary>
    public class CanvasLayoutIntent
    {
        [JsonProperty("anchor", NullValueHandling = NullValueHandling.Ignore)]
        public string? Anchor { get; set; }

        [JsonProperty("side", NullValueHandling = NullValueHandling.Ignore)]
        public string? Side { get; set; }

        [JsonProperty("align", NullValueHandling = NullValueHandling.Ignore)]
        public string? Align { get; set; }

        [JsonProperty("offset", NullValueHandling = NullValueHandling.Ignore)]
        public float[]? Offset { get; set; }

        [JsonProperty("gap", NullValueHandling = NullValueHandling.Ignore)]
        public float? Gap { get; set; }
    }
}
