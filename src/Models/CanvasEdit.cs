/*
 * Describes an incremental canvas edit: a base revision and summary plus lists of nodes to add,
 * update and remove, connections to add and remove, and groups to add. Added and updated nodes
 * share their optional fields through an abstract base, and connections name each end by node id
 * and port index. Most members carry Required.Always, so Json.NET rejects input where they are
 * missing or null, and every list must be present even when empty.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PilotGH.Models
{
    public class CanvasEditV2
    {
        /// <summary>
        /// Required.Always also applies when writing: serializing with ProtocolVersion,
        /// BaseRevision or Summary left null throws.
        /// </summary>
        [JsonProperty("protocolVersion", Required = Required.Always)]
        public string? ProtocolVersion { get; set; }

        [JsonProperty("baseRevision", Required = Required.Always)]
        public string? BaseRevision { get; set; }

        [JsonProperty("summary", Required = Required.Always)]
        public string? Summary { get; set; }

        /// <summary>
        /// Each list must appear in the JSON, e.g. "removeNodes": [], and a null value is rejected
        /// the same way as a missing key.
        /// </summary>
        [JsonProperty("addNodes", Required = Required.Always)]
        public List<CanvasAddNodeV2> AddNodes { get; set; } = new List<CanvasAddNodeV2>();

        [JsonProperty("updateNodes", Required = Required.Always)]
        public List<CanvasUpdateNodeV2> UpdateNodes { get; set; } = new List<CanvasUpdateNodeV2>();

        [JsonProperty("removeNodes", Required = Required.Always)]
        public List<string> RemoveNodes { get; set; } = new List<string>();

        [JsonProperty("addConnections", Required = Required.Always)]
        public List<CanvasConnectionV2> AddConnections { get; set; } = new List<CanvasConnectionV2>();

        [JsonProperty("removeConnections", Required = Required.Always)]
        public List<CanvasConnectionV2> RemoveConnections { get; set; } = new List<CanvasConnectionV2>();

        [JsonProperty("addGroups", Required = Required.Always)]
        public List<CanvasGroupV2> AddGroups { get; set; } = new List<CanvasGroupV2>();
    }

    public class CanvasPositionV2
    {
        /// <summary>
        /// Both coordinates are required; a position object with only x fails to read.
        /// </summary>
        [JsonProperty("x", Required = Required.Always)]
        public float X { get; set; }

        [JsonProperty("y", Required = Required.Always)]
        public float Y { get; set; }
    }

    /// <summary>
    /// Each field is omitted on write when null, so a change object carries only the fields that
    /// were set.
    /// </summary>
    public abstract class CanvasNodeChangesV2
    {
        [JsonProperty("nickname", NullValueHandling = NullValueHandling.Ignore)]
        public string? Nickname { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public object? Value { get; set; }

        [JsonProperty("range", NullValueHandling = NullValueHandling.Ignore)]
        public double[]? Range { get; set; }

        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string? Code { get; set; }

        [JsonProperty("scriptInputs", NullValueHandling = NullValueHandling.Ignore)]
        public List<ScriptParam>? ScriptInputs { get; set; }

        [JsonProperty("scriptOutputs", NullValueHandling = NullValueHandling.Ignore)]
        public List<ScriptParam>? ScriptOutputs { get; set; }
    }

    public class CanvasAddNodeV2 : CanvasNodeChangesV2
    {
        /// <summary>
        /// An added node needs id, type and position, whereas an update needs only its id.
        /// </summary>
        [JsonProperty("id", Required = Required.Always)]
        public string? Id { get; set; }

        [JsonProperty("type", Required = Required.Always)]
        public string? Type { get; set; }

        [JsonProperty("componentId", NullValueHandling = NullValueHandling.Ignore)]
        public string? ComponentId { get; set; }

        [JsonProperty("position", Required = Required.Always)]
        public CanvasPositionV2? Position { get; set; }
    }

    public class CanvasUpdateNodeV2 : CanvasNodeChangesV2
    {
        [JsonProperty("id", Required = Required.Always)]
        public string? Id { get; set; }

        [JsonProperty("position", NullValueHandling = NullValueHandling.Ignore)]
        public CanvasPositionV2? Position { get; set; }
    }

    public class CanvasEndpointV2
    {
        [JsonProperty("nodeId", Required = Required.Always)]
        public string? NodeId { get; set; }

        /// <summary>
        /// PortIndex is a required int; portName may accompany it but is optional.
        /// </summary>
        [JsonProperty("portIndex", Required = Required.Always)]
        public int PortIndex { get; set; }

        [JsonProperty("portName", NullValueHandling = NullValueHandling.Ignore)]
        public string? PortName { get; set; }
    }

    public class CanvasConnectionV2
    {
        [JsonProperty("from", Required = Required.Always)]
        public CanvasEndpointV2? From { get; set; }

        [JsonProperty("to", Required = Required.Always)]
        public CanvasEndpointV2? To { get; set; }

        /// <summary>
        /// These flags are nullable, so the ignore setting drops only null: an explicit false is
        /// still written, unlike CanvasConnection where false is left out.
        /// </summary>
        [JsonProperty("flatten", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? Flatten { get; set; }

        [JsonProperty("graft", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? Graft { get; set; }

        [JsonProperty("simplify", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? Simplify { get; set; }

        [JsonProperty("reverse", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? Reverse { get; set; }
    }

    public class CanvasGroupV2
    {
        [JsonProperty("name", Required = Required.Always)]
        public string? Name { get; set; }

        [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
        public int[]? Color { get; set; }

        /// <summary>
        /// The key is required, so an empty group must still send "nodeIds": [].
        /// </summary>
        [JsonProperty("nodeIds", Required = Required.Always)]
        public List<string> NodeIds { get; set; } = new List<string>();
    }
}
