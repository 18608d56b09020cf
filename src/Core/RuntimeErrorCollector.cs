/*
 * Gathers Grasshopper runtime errors and warnings from a document's active objects and turns them
 * into JSON. An instance holds the errors.json path, the last JSON it wrote, a command id and any
 * deserialization errors. Callers set the command id and deserialization errors first, then call
 * Collect, which builds typed models and hands them to WriteErrorsFile; the file is written only
 * when the indented JSON differs from the previous write. Two static methods walk the document on
 * their own, with no instance state. CollectToJson returns a compact, dictionary-based summary, or
 * null when nothing is reported, and can remap ids. CollectErrorSignatures returns keyed error
 * strings for comparing one run with another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Grasshopper.Kernel;

namespace PilotGH.Core
{
    /// <summary>
    /// Collects component runtime errors and writes errors.json after each generateGhCode.
    /// Skips the write when the serialized JSON is unchanged since the last write.
    /// </summary>
    public class RuntimeErrorCollector
    {
        private readonly string _errorsJsonPath;
        /// <summary>
        /// Holds the JSON from the most recent write; it starts null, so the first WriteErrorsFile
        /// call always writes.
        /// </summary>
        private string _lastJson;
        private string _cmdId;
        /// <summary>
        /// Starts empty rather than null so WriteErrorsFile can test Count directly;
        /// SetDeserializationErrors keeps it non-null.
        /// </summary>
        private List<string> _deserializationErrors = new List<string>();

        public RuntimeErrorCollector(string workspacePath)
        {
            _errorsJsonPath = Path.Combine(workspacePath, "errors.json");
        }

        /// <summary>Set pre-deserialization errors (from IsolatedDeserializer) to include in errors.json.</summary>
        public void SetDeserializationErrors(IReadOnlyList<string> errors)
        {
            // Copies the incoming list so that later changes by the caller do not alter what gets
            // written; passing null resets it to empty.
            _deserializationErrors = errors != null ? new List<string>(errors) : new List<string>();
        }

        /// <summary>Set the command ID so Swift can match errors.json to the correct command.</summary>
        public void SetCmdId(string cmdId)
        {
            // Stored as given and emitted as cmdId; a null value leaves the key out of the file.
            _cmdId = cmdId;
        }

        /// <summary>
        /// Collect errors from the current document.
        /// </summary>
        public void Collect(GH_Document doc)
        {
            // A null document returns without writing, so errors.json keeps whatever was written
            // last.
            if (doc == null) return;

            // Any exception from walking the document or writing the file is logged and swallowed,
            // so Collect does not throw to its caller. The inner try also shields the caller if
            // logging itself fails.
            try
            {
                var errors = new List<ComponentError>();

                foreach (var obj in doc.Objects)
                {
                    var active = obj as IGH_ActiveObject;
                    // Only active objects carry runtime messages; other document objects are
                    // skipped.
                    if (active == null) continue;

                    // Runtime messages (errors + warnings)
                    var errorMsgs = active.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                    var warningMsgs = active.RuntimeMessages(GH_RuntimeMessageLevel.Warning);

                    // Objects with no errors and no warnings are left out, so every listed
                    // component has at least one message.
                    if (errorMsgs.Count == 0 && warningMsgs.Count == 0) continue;

                    var messages = new List<RuntimeMsg>();
                    // Errors are added before warnings, and that order is kept in the JSON.
                    foreach (var msg in errorMsgs)
                        messages.Add(new RuntimeMsg { Level = "error", Message = msg });
                    foreach (var msg in warningMsgs)
                        messages.Add(new RuntimeMsg { Level = "warning", Message = msg });

                    var error = new ComponentError
                    {
                        Name = obj.Name,
                        NickName = obj.NickName,
                        Type = GetComponentTypeName(obj),
                        InstanceId = obj.InstanceGuid.ToString(),
                        Messages = messages
                    };

                    // Add input/output param status for components (not params themselves)
                    var comp = obj as IGH_Component;
                    // Parameters that are not components leave Inputs and Outputs null, and
                    // NullValueHandling.Ignore drops them from the file.
                    if (comp != null)
                    {
                        // SourceCount is the number of wires into the input; HasData is true when
                        // the input holds at least one item.
                        error.Inputs = comp.Params.Input.Select(p => new ParamStatus
                        {
                            Name = p.NickName,
                            SourceCount = p.SourceCount,
                            HasData = p.VolatileDataCount > 0
                        }).ToList();

                        // Outputs never set SourceCount, so it stays 0 and
                        // DefaultValueHandling.Ignore omits it.
                        error.Outputs = comp.Params.Output.Select(p => new ParamStatus
                        {
                            Name = p.NickName,
                            HasData = p.VolatileDataCount > 0
                        }).ToList();
                    }

                    errors.Add(error);
                }

                // Runs even when the list is empty, so a clean solve replaces an earlier error
                // report.
                WriteErrorsFile(errors);
            }
            catch (Exception ex)
            {
                try { PilotLog.Write("ErrorCollector", $"Failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Collect errors from a document as JSON, with optional ID mapping.
        /// idMapping maps actual instance GUIDs → original IDs from deserialization.
        /// When provided, componentId uses the original ID instead of fresh GUIDs.
        /// errorGuidsOut collects GUIDs of components that have errors/warnings.
        /// </summary>
        public static string CollectToJson(GH_Document doc,
            Dictionary<Guid, string> idMapping = null,
            List<Guid> errorGuidsOut = null)
        {
            // A null document gives a zero-count object, unlike the null returned further down
            // when there are no messages.
            if (doc == null)
                return JsonConvert.SerializeObject(new { errors = 0, warnings = 0, components = new object[0] });

            int errorCount = 0;
            int warningCount = 0;
            var components = new List<Dictionary<string, object>>();

            foreach (var obj in doc.Objects)
            {
                var active = obj as IGH_ActiveObject;
                if (active == null) continue;

                var errorMsgs = active.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                var warningMsgs = active.RuntimeMessages(GH_RuntimeMessageLevel.Warning);

                if (errorMsgs.Count == 0 && warningMsgs.Count == 0) continue;

                var messages = new List<Dictionary<string, string>>();
                // Counts are per message, not per component: a component with two errors and one
                // warning adds 2 to errors and 1 to warnings.
                foreach (var msg in errorMsgs) { messages.Add(new Dictionary<string, string> { ["level"] = "error", ["message"] = msg }); errorCount++; }
                foreach (var msg in warningMsgs) { messages.Add(new Dictionary<string, string> { ["level"] = "warning", ["message"] = msg }); warningCount++; }

                // Track error component GUIDs for receipt filtering
                errorGuidsOut?.Add(obj.InstanceGuid);

                // Map actual GUID → original ID if available
                string errorId = null;
                // When idMapping is null or has no entry for this GUID, errorId stays null and the
                // id falls back to the instance GUID string.
                idMapping?.TryGetValue(obj.InstanceGuid, out errorId);

                var entry = new Dictionary<string, object>
                {
                    ["id"] = errorId ?? obj.InstanceGuid.ToString(),
                    ["type"] = obj.Name,
                    ["messages"] = messages
                };

                // Add input param status for components
                var comp = obj as IGH_Component;
                if (comp != null)
                {
                    entry["inputs"] = comp.Params.Input.Select(p =>
                    {
                        var pInfo = new Dictionary<string, object>
                        {
                            ["name"] = p.NickName,
                            ["src"] = p.SourceCount,
                            ["data"] = p.VolatileDataCount > 0
                        };
                        // The type and opt keys are added only when they carry information, so a
                        // required input with no type name has just name, src and data.
                        var typeName = ParamUtils.SafeGetTypeName(p);
                        if (!string.IsNullOrEmpty(typeName)) pInfo["type"] = typeName;
                        if (p.Optional) pInfo["opt"] = true;
                        return pInfo;
                    }).ToList();
                }

                components.Add(entry);
            }

            // Returns null rather than an empty summary, so callers must treat null as "nothing to
            // report".
            if (errorCount == 0 && warningCount == 0) return null;

            // Compact formatting with nulls ignored keeps the string short; the counts are written
            // even though they are nonzero here.
            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["errors"] = errorCount,
                ["warnings"] = warningCount,
                ["components"] = components
            }, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Compact error signatures for error diffing (GH_RECEIPT_ERRORS_SINCE_PREV).
        /// Returns dict: "{componentId}|{messageText}" → human summary string.
        /// Only components whose ids are in includeGuids are included (source set for diffing).
        /// </summary>
        public static Dictionary<string, string> CollectErrorSignatures(GH_Document doc, ISet<Guid> includeGuids = null)
        {
            var result = new Dictionary<string, string>();
            if (doc == null) return result;

            foreach (var obj in doc.Objects)
            {
                var active = obj as IGH_ActiveObject;
                if (active == null) continue;
                // A null includeGuids includes every active object; otherwise the filter is
                // applied before any messages are read.
                if (includeGuids != null && !includeGuids.Contains(obj.InstanceGuid)) continue;

                var errorMsgs = active.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                // Only error-level messages count here; warnings never produce signatures.
                foreach (var msg in errorMsgs)
                {
                    // The key joins the GUID in "N" format (32 hex digits, no hyphens) with the
                    // message text. The same message on the same component therefore gives the
                    // same key across calls, and duplicate messages on one component collapse into
                    // a single entry.
                    var key = $"{obj.InstanceGuid:N}|{msg}";
                    // Uses NickName and falls back to Name only when NickName is null; an empty
                    // nickname is kept as is.
                    result[key] = $"{obj.NickName ?? obj.Name}: {msg}";
                }
            }
            return result;
        }

        private void WriteErrorsFile(List<ComponentError> errors)
        {
            // The totals are recomputed from the Level strings, so they depend on the exact
            // "error" and "warning" literals set in Collect.
            var doc = new ErrorDocument
            {
                CmdId = _cmdId,
                Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                TotalErrors = errors.Sum(e => e.Messages.Count(m => m.Level == "error")),
                TotalWarnings = errors.Sum(e => e.Messages.Count(m => m.Level == "warning")),
                Components = errors,
                DeserializationErrors = _deserializationErrors.Count > 0 ? _deserializationErrors : null
            };

            // DefaultValueHandling.Ignore also drops zero values and false values, so totalErrors
            // 0, totalWarnings 0, sourceCount 0 and hasData false do not appear in the file.
            var json = JsonConvert.SerializeObject(doc, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });

            // Skip write if content unchanged
            if (json == _lastJson) return;
            // Updated before the write, so if WriteAllText throws, a later identical JSON is
            // treated as already written.
            _lastJson = json;

            // File.WriteAllText with Encoding.UTF8 writes a byte-order mark at the start of the
            // file.
            File.WriteAllText(_errorsJsonPath, json, Encoding.UTF8);
        }

        /// <summary>
        /// Checks for a component first, then a parameter, then falls back to the object's own
        /// Name.
        /// </summary>
        private static string GetComponentTypeName(IGH_DocumentObject obj)
        {
            var comp = obj as IGH_Component;
            if (comp != null) return comp.Name;
            var param = obj as IGH_Param;
            if (param != null) return param.Name;
            return obj.Name;
        }

        // === JSON models ===

        private class ErrorDocument
        {
            /// <summary>
            /// The property-level Ignore omits cmdId when SetCmdId was never called or was given
            /// null.
            /// </summary>
            [JsonProperty("cmdId", NullValueHandling = NullValueHandling.Ignore)]
            public string CmdId { get; set; }
            [JsonProperty("timestamp")]
            public string Timestamp { get; set; }
            [JsonProperty("totalErrors")]
            public int TotalErrors { get; set; }
            [JsonProperty("totalWarnings")]
            public int TotalWarnings { get; set; }
            [JsonProperty("components")]
            public List<ComponentError> Components { get; set; }
            [JsonProperty("deserializationErrors")]
            public List<string> DeserializationErrors { get; set; }
        }

        /// <summary>
        /// One entry per active object that has at least one error or warning.
        /// </summary>
        private class ComponentError
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("nickName")]
            public string NickName { get; set; }
            [JsonProperty("type")]
            public string Type { get; set; }
            [JsonProperty("instanceId")]
            public string InstanceId { get; set; }
            [JsonProperty("messages")]
            public List<RuntimeMsg> Messages { get; set; }
            [JsonProperty("inputs")]
            public List<ParamStatus> Inputs { get; set; }
            [JsonProperty("outputs")]
            public List<ParamStatus> Outputs { get; set; }
        }

        private class RuntimeMsg
        {
            [JsonProperty("level")]
            public string Level { get; set; }
            [JsonProperty("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Shared by inputs and outputs; for outputs SourceCount is left at its default.
        /// </summary>
        private class ParamStatus
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("sourceCount")]
            public int SourceCount { get; set; }
            [JsonProperty("hasData")]
            public bool HasData { get; set; }
        }
    }
}
