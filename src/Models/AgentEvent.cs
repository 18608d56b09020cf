/*
 * Holds one event as read from or written to JSON, with each property bound to a lowercase
 * camel-case key by its JsonProperty attribute, so renaming a C# property leaves the JSON keys
 * unchanged.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PilotGH.Models
{
    public class AgentEvent
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Newtonsoft fills object values loosely, so nested JSON objects or arrays arrive as
        /// JObject or JArray, not typed classes.
        /// </summary>
        [JsonProperty("args")]
        public Dictionary<string, object> Args { get; set; }

        [JsonProperty("usage")]
        public UsageInfo Usage { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("sessionId")]
        public string SessionId { get; set; }
    }
}
