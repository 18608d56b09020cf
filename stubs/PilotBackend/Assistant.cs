// Stand-in for the AI model behind the assistant backend: a few plain rules that read the request
// (message, canvas snapshot, component catalogues) and answer with text or one atomic canvas edit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PilotBackend
{
    public class Assistant
    {
        readonly BackendServer _server;
        public Assistant(BackendServer server) { _server = server; }

        public void Reply(JObject request, Action<object> send)
        {
            string message = ((string)request["message"] ?? "").Trim();
            string sessionId = (string)request["sessionId"] ?? Guid.NewGuid().ToString("N");
            send(new { type = "session", sessionId });
            send(new { type = "request", requestId = (string)request["requestId"] ?? Guid.NewGuid().ToString("N") });
            var snapshot = ParseObject((string)request["context"]?["canvasSnapshot"]);
            var nodes = (snapshot["nodes"] as JObject) ?? new JObject();
            Think(send, $"Reading {nodes.Count} node(s)...");
            Think(send, "Planning...");

            Match m;
            if (message.StartsWith("[PREFLIGHT-CORRECTION]"))
            {
                string first = message.Split('\n').FirstOrDefault(l => l.StartsWith("- "))?.Substring(2) ?? "an unknown failure";
                Text(send, "The last plan was refused because: " + first + " I will not repeat that edit.");
            }
            else if ((m = Regex.Match(message, @"^add (?:an? )?(.+)$", RegexOptions.IgnoreCase)).Success)
                Add(request, snapshot, nodes, m.Groups[1].Value.Trim(), send);
            else if ((m = Regex.Match(message, @"^connect (\S+) to (\S+)(?: input (\d+))?$", RegexOptions.IgnoreCase)).Success)
                Edit(snapshot, send, "Connect " + m.Groups[1].Value + " to " + m.Groups[2].Value, addConnections: new JArray(new JObject
                {
                    ["from"] = new JObject { ["nodeId"] = m.Groups[1].Value, ["portIndex"] = 0 },
                    ["to"] = new JObject { ["nodeId"] = m.Groups[2].Value, ["portIndex"] = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0 },
                }));
            else if ((m = Regex.Match(message, @"^remove (\S+)$", RegexOptions.IgnoreCase)).Success)
                Edit(snapshot, send, "Remove " + m.Groups[1].Value, removeNodes: new JArray(m.Groups[1].Value));
            else if ((m = Regex.Match(message, @"^set (\S+) to (.+)$", RegexOptions.IgnoreCase)).Success)
                Edit(snapshot, send, "Set " + m.Groups[1].Value, updateNodes: new JArray(new JObject { ["id"] = m.Groups[1].Value, ["value"] = Value(m.Groups[2].Value.Trim()) }));
            else
                Text(send, Describe(request, nodes));
        }

        void Think(Action<object> send, string status)
        {
            send(new { type = "thinking", content = status });
            Thread.Sleep(_server.ThinkingDelayMs);
        }

        static void Text(Action<object> send, string text) => send(new { type = "text", content = text });

        static JObject ParseObject(string json)
        {
            try { return string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json); }
            catch (Exception) { return new JObject(); }
        }

        static JToken Value(string text)
        {
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return number;
            if (bool.TryParse(text, out bool flag)) return flag;
            return text;
        }

        /// <summary>One node right of everything on the canvas, as the word or catalogue name asks.</summary>
        void Add(JObject request, JObject snapshot, JObject nodes, string what, Action<object> send)
        {
            var node = new JObject();
            string lower = what.ToLowerInvariant();
            if (lower.Contains("slider")) { node["type"] = "NumberSlider"; node["range"] = new JArray(0, 10); node["value"] = 5; }
            else if (lower == "panel") node["type"] = "Panel";
            else if (lower.Contains("toggle")) { node["type"] = "BooleanToggle"; node["value"] = true; }
            else
            {
                var entry = FindComponent(request, what);
                if (entry == null)
                {
                    Text(send, "I could not find a component named \"" + what + "\" in your catalogue.");
                    return;
                }
                node["type"] = entry.Value.name;
                node["componentId"] = entry.Value.guid;
            }
            var known = new HashSet<string>(nodes.Properties().Select(p => p.Name).Concat((snapshot["knownNodeIds"] as JArray)?.Values<string>() ?? new string[0]));
            string stem = Regex.Replace(((string)node["type"]).ToLowerInvariant(), "[^a-z0-9]", "");
            int n = 1;
            while (known.Contains(stem + n)) n++;
            node["id"] = stem + n;
            float right = 0, top = 0;
            bool any = false;
            foreach (var b in nodes.Properties().Select(p => p.Value["b"] as JArray).Where(b => b != null && b.Count == 4))
            {
                right = Math.Max(right, (float)b[0] + (float)b[2]);
                top = any ? Math.Min(top, (float)b[1]) : (float)b[1];
                any = true;
            }
            node["position"] = new JObject { ["x"] = any ? right + 250 : 0, ["y"] = top };
            Edit(snapshot, send, "Add " + node["type"], addNodes: new JArray(node));
            Text(send, $"Added {node["type"]} as {node["id"]} at ({node["position"]["x"]}, {node["position"]["y"]}).");
        }

        /// <summary>Finds "Name#guid" (or "Category:Name#guid") in the catalogues the request carries.</summary>
        static (string name, string guid)? FindComponent(JObject request, string name)
        {
            string catalogue = (string)request["componentRef"] + "\n" + (string)request["userComponentIndex"];
            foreach (Match m in Regex.Matches(catalogue, @"(?:^|[:,]\s*|\s)([^,:#\n>]+?)#([0-9a-fA-F-]{36})", RegexOptions.Multiline))
                if (string.Equals(m.Groups[1].Value.Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return (m.Groups[1].Value.Trim(), m.Groups[2].Value);
            return null;
        }

        static void Edit(JObject snapshot, Action<object> send, string summary, JArray addNodes = null, JArray updateNodes = null,
            JArray removeNodes = null, JArray addConnections = null)
        {
            send(new
            {
                type = "canvas_edit",
                protocolVersion = "2.0",
                edit = new JObject
                {
                    ["protocolVersion"] = "2.0",
                    ["baseRevision"] = (string)snapshot["revision"] ?? "empty",
                    ["summary"] = summary,
                    ["addNodes"] = addNodes ?? new JArray(),
                    ["updateNodes"] = updateNodes ?? new JArray(),
                    ["removeNodes"] = removeNodes ?? new JArray(),
                    ["addConnections"] = addConnections ?? new JArray(),
                    ["removeConnections"] = new JArray(),
                    ["addGroups"] = new JArray(),
                }
            });
        }

        static string Describe(JObject request, JObject nodes)
        {
            var types = nodes.Properties().GroupBy(p => (string)p.Value["type"] ?? "node").Select(g => $"{g.Count()} {g.Key}");
            string text = nodes.Count == 0 ? "The canvas is empty." : $"The canvas has {nodes.Count} node(s): {string.Join(", ", types)}.";
            var errors = ParseObject((string)request["context"]?["canvasErrors"]);
            if (errors["components"] is JArray failing && failing.Count > 0)
                text += " Problems: " + string.Join("; ", failing.Select(c => c["id"] + " " + string.Join(", ", c["messages"].Select(x => (string)x["message"])))) + ".";
            if (request["image"]?["mimeType"] != null)
                text += $" I received your {(string)request["image"]["mimeType"]} image.";
            return text;
        }
    }
}
