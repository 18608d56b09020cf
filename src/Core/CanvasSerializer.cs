/*
 * Turns a Grasshopper document into two outputs. One is a typed CanvasDocument, which can be
 * written to a file as indented JSON, with script code extracted to a scripts folder. The other is
 * a compact JSON string meant for agents. Both paths first prune the GUID-to-short-ID map down to
 * objects still on the canvas, then give IDs to nodes before walking wires, because every
 * connection method drops endpoints whose GUID has no ID yet. The compact path also sorts nodes
 * into on-screen and off-screen by viewport, selection and errors. It computes column/row slots
 * into the shared _colRowMap field, which EmitPosition later reads, and adds an occupancy box and
 * a SHA-256 revision token. When many nodes lie off-screen, it folds them into connected clusters
 * whose full JSON is kept in LastClusterDetails.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using PilotGH.Models;
using System.Linq;

namespace PilotGH.Core
{
    /// <summary>
    /// Holds state that lasts between calls (the ID map, the ID counter, the workspace path and the
    /// last column/row map), so serializing the same document repeatedly with one instance keeps
    /// each object's short ID unchanged while the object stays on the canvas.
    /// </summary>
    public class CanvasSerializer
    {
        /// <summary>
        /// Recomputed by RecalculateIdCounter as one more than the largest integer found after a
        /// leading 'n' in any mapped ID; for example IDs "n3" and "n17" give 18, while a
        /// GUID-derived ID only counts if its 12 characters are all digits and fit in an int.
        /// </summary>
        private int _idCounter = 0;
        /// <summary>
        /// The only source of short IDs for node, connection, group and cluster output; after
        /// SyncMappingToDocument it holds entries only for live non-group objects.
        /// </summary>
        private readonly Dictionary<Guid, string> _guidToId = new Dictionary<Guid, string>();
        /// <summary>
        /// Read only by SerializeNode when a script component is met; null or empty means script
        /// code is not written to disk.
        /// </summary>
        private string _workspacePath; // when set, script code is extracted to scripts/ folder

        // ── Spatial negotiation (column/row/viewport) ─────────────────────
        // Column/row map injected before SerializeCompact so SerializeNodeCompact can emit them.
        private Dictionary<Guid, (int col, int row)> _colRowMap;
        // Threshold: only activate cluster mode when viewport filtering trims a canvas
        // that would otherwise have more than this many nodes.
        private const int ClusterThreshold = 80;
        /// <summary>
        /// Details of the last compact serialization's clusters, keyed by cluster ID.
        /// Each entry is a full compact JSON string for that cluster's nodes.
        /// Cleared at start of each SerializeCompact call.
        /// </summary>
        public Dictionary<string, string> LastClusterDetails { get; private set; }
        /// <summary>
        /// Replaces the whole map with a given one; a null argument just empties the map, and
        /// entries whose ID is null, empty or whitespace are dropped rather than stored.
        /// </summary>
        public void LoadMapping(Dictionary<Guid, string> guidToId)
        {
            _guidToId.Clear();

            if (guidToId != null)
            {
                foreach (var kvp in guidToId)
                {
                    if (!string.IsNullOrWhiteSpace(kvp.Value))
                        _guidToId[kvp.Key] = kvp.Value;
                }
            }

            // The counter must follow the loaded IDs so that it reflects the highest numeric "n"
            // ID now in use.
            RecalculateIdCounter();
        }
        /// <summary>
        /// Runs three passes in a fixed order: nodes (which assigns IDs), then connections, then
        /// groups. Connections and groups only resolve GUIDs that already have IDs, so the node
        /// pass must come first.
        /// </summary>
        public CanvasDocument Serialize(GH_Document doc, string workspacePath = null)
        {
            _workspacePath = workspacePath;
            // Pruning first removes IDs of deleted objects, so the map and the later lookups
            // reflect only what is on the canvas now.
            SyncMappingToDocument(doc);
            var canvasDoc = new CanvasDocument();

            // Serialize all nodes
            foreach (var obj in doc.Objects)
            {
                // Groups never become nodes and never get IDs; they are listed in the third pass
                // by their members' IDs.
                if (obj is GH_Group) continue; // handled separately

                // The ID is assigned before SerializeNode because script extraction inside
                // SerializeNode calls GetOrCreateId again and must get this same ID as its file
                // label fallback.
                var nodeId = GetOrCreateId(obj);
                var node = SerializeNode(obj);
                if (node != null)
                    canvasDoc.Nodes[nodeId] = node;
            }

            // Serialize connections (single pass over receiving params)
            // Use Sources on receiving params only — avoids double-counting
            // since any upstream object with an output param will show up
            // as a source of the receiving param
            foreach (var obj in doc.Objects)
            {
                // Each wire is recorded only from its receiving side (a component input or a
                // standalone param), so a wire appears exactly once even though its sending object
                // also sees it as a recipient.
                if (obj is IGH_Component comp)
                {
                    // Components are checked before params, so an object that is a component never
                    // reaches the standalone-param branch.
                    SerializeComponentConnections(comp, canvasDoc.Connections);
                }
                else if (obj is IGH_Param param && !(obj is GH_Group))
                {
                    // Standalone params (not attached to a component)
                    SerializeParamConnections(param, canvasDoc.Connections);
                }
            }

            // Serialize groups
            foreach (var obj in doc.Objects)
            {
                // Groups whose members all lack IDs come back null and are left out.
                if (obj is GH_Group group)
                {
                    var g = SerializeGroup(group);
                    if (g != null)
                        canvasDoc.Groups.Add(g);
                }
            }

            return canvasDoc;
        }

        // ── Compact JSON API ──────────────────────────────────────────

        /// <summary>
        /// Serializes canvas into compact, agent-facing JSON.
        /// GUIDs replaced with short IDs ("n" + first 12 hex chars of the GUID).
        /// GUIDs stay internal only (for file sync, live sync, cache).
        /// </summary>
        public string SerializeCompact(GH_Document doc, CompactOptions opts = null)
        {
            // Clearing the path ensures no script files are written as a side effect of a compact
            // read, even if a previous Serialize call set one.
            _workspacePath = null; // no file extraction in compact mode
            SyncMappingToDocument(doc);
            // Stays null after this call unless cluster mode produces at least one cluster, so
            // callers must treat null as "no cluster details for this read".
            LastClusterDetails = null;
            // A null options object means no viewport, no selection and no errors, which makes
            // every node on-screen.
            opts = opts ?? new CompactOptions();

            // ── Viewport / visibility filtering ──────────────────────────
            // Build a set of GUIDs that pass the viewport filter (or are selected).
            HashSet<Guid> viewportSet = null;
            HashSet<Guid> selectedSet = null;
            HashSet<Guid> errorSet = null;

            // A node is in view when its pivot point, not its whole box, lies inside the viewport
            // rectangle, edges included; objects without attributes never enter the set and so
            // count as off-screen unless selected or errored.
            if (opts.ViewportBounds.HasValue)
            {
                viewportSet = new HashSet<Guid>();
                var vb = opts.ViewportBounds.Value;
                foreach (var obj in doc.Objects)
                {
                    if (obj is GH_Group) continue;
                    if (obj.Attributes == null) continue;
                    var pt = obj.Attributes.Pivot;
                    if (pt.X >= vb.X && pt.X <= vb.Right && pt.Y >= vb.Y && pt.Y <= vb.Bottom)
                        viewportSet.Add(obj.InstanceGuid);
                }
            }
            // Selection and error lists are copied into sets so the per-node checks below are
            // constant-time lookups.
            if (opts.SelectedGuids != null)
                selectedSet = new HashSet<Guid>(opts.SelectedGuids);
            if (opts.ErrorGuids != null)
                errorSet = new HashSet<Guid>(opts.ErrorGuids);

            // ── Phase 1: assign IDs for all non-group nodes ──────────────
            foreach (var obj in doc.Objects)
            {
                // Every non-group object gets an ID before any node or wire is written, so wires
                // whose source comes later in doc.Objects still resolve.
                if (obj is GH_Group) continue;
                GetOrCreateId(obj);
            }

            // ── Classify: on-screen (prominent) vs off-screen ──────────
            var onScreenGuids = new HashSet<Guid>();
            var offScreenGuids = new HashSet<Guid>();
            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                // With no viewport, inView is true for every node, so all nodes are on-screen, the
                // off-screen set stays empty and cluster mode can never start.
                bool isSel = selectedSet?.Contains(obj.InstanceGuid) ?? false;
                bool inView = viewportSet == null || viewportSet.Contains(obj.InstanceGuid);
                // Selection or an error overrides the viewport, so such a node keeps full detail
                // even when it is far off-screen.
                bool hasErr = errorSet?.Contains(obj.InstanceGuid) ?? false;
                // Errored components are always on-screen (critical for debugging)
                if (inView || isSel || hasErr)
                    onScreenGuids.Add(obj.InstanceGuid);
                else
                    offScreenGuids.Add(obj.InstanceGuid);
            }

            // ── Cluster threshold: if off-screen count is large, switch to cluster mode ──
            bool useClusters = viewportSet != null && offScreenGuids.Count > ClusterThreshold;

            // ── Compute column/row assignments ──────────────────────────
            _colRowMap = ComputeColumnRowAssignments(doc);

            // ── Phase 2: serialize nodes ────────────────────────────────
            var nodes = new Dictionary<string, object>();

            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                // Only objects that got an ID in Phase 1 are written; the null check guards
                // lookups against a map that lacks the GUID.
                var id = GetIdFromGuid(obj.InstanceGuid);
                if (id == null) continue;

                if (onScreenGuids.Contains(obj.InstanceGuid))
                {
                    // Full detail for on-screen nodes
                    bool sel = selectedSet?.Contains(obj.InstanceGuid) ?? false;
                    // The selection flag decides both the "selected" marker and whether script
                    // code is included.
                    nodes[id] = SerializeNodeCompact(obj, true, sel);
                }
                else if (!useClusters)
                {
                    // Ghost summary for off-screen nodes (below threshold)
                    nodes[id] = SerializeNodeCompact(obj, false, false);
                }
                // If useClusters && offScreen: skip from nodes, will appear in clusters list
            }

            // ── Phase 3: serialize connections ──────────────────────────
            // In cluster mode, only connections into on-screen nodes are included.
            var connections = new List<object>();

            // Outside cluster mode every wire is written. In cluster mode only wires whose
            // receiving end is on-screen are kept: wires from off-screen senders into on-screen
            // nodes stay, while wires into off-screen nodes appear only in cluster connectsTo and
            // cluster details.
            foreach (var obj in doc.Objects)
            {
                if (obj is IGH_Component comp)
                {
                    // The filter tests the receiving component's own GUID, because this method
                    // emits wires into that component's inputs.
                    if (!useClusters || onScreenGuids.Contains(comp.InstanceGuid))
                        SerializeComponentConnectionsCompact(comp, connections);
                }
                else if (obj is IGH_Param param && !(obj is GH_Group))
                {
                    // A standalone param is likewise kept only when it is itself on-screen in
                    // cluster mode.
                    if (!useClusters || onScreenGuids.Contains(param.InstanceGuid))
                        SerializeParamConnectionsCompact(param, connections);
                }
            }

            // ── Phase 4: serialize groups ───────────────────────────────
            var compactGroups = new List<object>();
            // Group membership uses the full ID map, so in cluster mode a group may list IDs of
            // off-screen nodes that are absent from "nodes" but present in knownNodeIds.
            var docGroups = doc.Objects.OfType<GH_Group>().ToList();
            if (docGroups.Count > 0)
            {
                foreach (var group in docGroups)
                {
                    var groupNodes = new List<string>();
                    foreach (var memberGuid in group.ObjectIDs)
                    {
                        var memberId = GetIdFromGuid(memberGuid);
                        if (memberId != null)
                            groupNodes.Add(memberId);
                    }
                    // Groups whose members resolve to no IDs at all, such as groups holding only
                    // other groups, are left out.
                    if (groupNodes.Count > 0)
                    {
                        compactGroups.Add(new
                        {
                            name = group.NickName ?? "Group",
                            nodes = groupNodes
                        });
                    }
                }
            }

            // ── Phase 5: build output ─────────────────────────────────
            var summary = new Dictionary<string, object>
            {
                ["revision"] = ComputeRevision(doc),
                ["nodes"] = nodes,
                ["connections"] = connections,
                ["knownNodeIds"] = _guidToId.Values.OrderBy(id => id, StringComparer.Ordinal).ToArray(),
                ["occupancy"] = BuildOccupancySummary(doc)
            };

            // The groups key is added only when at least one group has resolvable members.
            if (compactGroups.Count > 0)
                summary["groups"] = compactGroups;

            // Add clusters when viewport is active and nodes exceed threshold
            if (useClusters)
            {
                var clusterDetails = new Dictionary<string, string>();
                // Cluster IDs are rebuilt on every call from discovery order, so "cluster_0" in
                // one read need not be the same nodes in the next.
                var clusters = BuildOffScreenClusters(doc, offScreenGuids, onScreenGuids, clusterDetails);
                if (clusters.Count > 0)
                {
                    summary["clusters"] = clusters;
                    // Details are published only together with a non-empty clusters list, which
                    // keeps LastClusterDetails null whenever the summary has no clusters key.
                    LastClusterDetails = clusterDetails;
                }
            }

            // With DefaultValueHandling.Ignore, anonymous-object properties equal to their type's
            // default, such as a port index of 0 or a null port name, are left out of the JSON.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

            // Formatting.None writes the JSON on one line without indentation.
            return JsonConvert.SerializeObject(summary, Formatting.None, settings);
        }

        /// <summary>
        /// Groups off-screen nodes into connected clusters and returns an agent-friendly
        /// summary for each, in discovery order.
        /// Each entry: id, count, bounds [x,y,w,h], types summary, connectsTo list.
        /// The bounds allow agents to fetch exact details via fetch_region_json.
        ///
        /// Also populates clusterDetails with a full compact JSON per cluster,
        /// allowing lossless retrieval via fetch_cluster_json.
        /// </summary>
        private List<object> BuildOffScreenClusters(GH_Document doc,
            HashSet<Guid> offScreenGuids,
            HashSet<Guid> onScreenGuids,
            Dictionary<string, string> clusterDetails)
        {
            // Adjacency: for each off-screen node, find neighbors that
            // are also off-screen. Use only direct connections (most reliable signal).
            var adjacency = new Dictionary<Guid, HashSet<Guid>>();
            // Every off-screen node gets an adjacency entry, so a node with no off-screen
            // neighbors still becomes its own one-node cluster.
            foreach (var g in offScreenGuids)
                adjacency[g] = new HashSet<Guid>();

            // Neighbors are found through both directions of each wire: sources of inputs and
            // recipients of outputs for components, sources and recipients for standalone params.
            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                if (!offScreenGuids.Contains(obj.InstanceGuid)) continue;

                var selfGuids = new List<Guid>();

                if (obj is IGH_Component comp)
                {
                    foreach (var param in comp.Params.Input)
                        foreach (var src in param.Sources)
                        {
                            // GetTopLevel maps a param that belongs to a component to that
                            // component, so neighbors are whole nodes rather than individual
                            // ports.
                            var owner = src.Attributes?.GetTopLevel?.DocObject;
                            if (owner != null) selfGuids.Add(owner.InstanceGuid);
                        }
                    foreach (var param in comp.Params.Output)
                        foreach (var rec in param.Recipients)
                        {
                            var owner = rec.Attributes?.GetTopLevel?.DocObject;
                            if (owner != null) selfGuids.Add(owner.InstanceGuid);
                        }
                }
                else if (obj is IGH_Param p)
                {
                    foreach (var src in p.Sources)
                    {
                        var owner = src.Attributes?.GetTopLevel?.DocObject;
                        if (owner != null) selfGuids.Add(owner.InstanceGuid);
                    }
                    foreach (var rec in p.Recipients)
                    {
                        var owner = rec.Attributes?.GetTopLevel?.DocObject;
                        if (owner != null) selfGuids.Add(owner.InstanceGuid);
                    }
                }

                // Only edges whose both ends are off-screen are kept, and each is stored in both
                // directions so the search below can walk the graph either way.
                foreach (var nb in selfGuids)
                {
                    if (offScreenGuids.Contains(nb))
                    {
                        adjacency[obj.InstanceGuid].Add(nb);
                        if (adjacency.ContainsKey(nb))
                            adjacency[nb].Add(obj.InstanceGuid);
                    }
                }
            }

            // BFS flood fill connected components
            var visited = new HashSet<Guid>();
            var clusters = new List<List<Guid>>();

            foreach (var guid in offScreenGuids)
            {
                // A node already reached from an earlier seed belongs to that earlier cluster, so
                // it cannot start a new one.
                if (visited.Contains(guid)) continue;

                var cluster = new List<Guid>();
                var queue = new Queue<Guid>();
                queue.Enqueue(guid);
                visited.Add(guid);

                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();
                    cluster.Add(cur);

                    if (adjacency.ContainsKey(cur))
                    {
                        foreach (var nb in adjacency[cur])
                        {
                            // HashSet.Add returns false for a node already seen, so each node is
                            // enqueued once and cycles in the wiring cannot loop.
                            if (visited.Add(nb))
                                queue.Enqueue(nb);
                        }
                    }
                }

                clusters.Add(cluster);
            }

            // Cache all components by GUID for quick lookup
            var allComps = new Dictionary<Guid, IGH_DocumentObject>();
            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                allComps[obj.InstanceGuid] = obj;
            }

            var results = new List<object>();
            int clusterIdx = 0;

            foreach (var cluster in clusters)
            {
                if (cluster.Count == 0) continue;

                // Type histogram + compute bounds
                var typeCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Sentinel starting values; if no member has attributes they stay untouched and
                // the bounds entry is left out.
                float minX = float.MaxValue, minY = float.MaxValue;
                float maxX = float.MinValue, maxY = float.MinValue;

                foreach (var guid in cluster)
                {
                    if (!allComps.TryGetValue(guid, out var obj)) continue;

                    string typeKey;
                    // Components are named by their Name; slider, panel and toggle get fixed
                    // labels; other objects use their own Name, or "Unknown" when that is null.
                    if (obj is IGH_Component c)
                        typeKey = c.Name;
                    else if (obj is GH_NumberSlider) typeKey = "NumberSlider";
                    else if (obj is GH_Panel) typeKey = "Panel";
                    else if (obj is GH_BooleanToggle) typeKey = "BooleanToggle";
                    else typeKey = obj.Name ?? "Unknown";

                    if (!typeCount.ContainsKey(typeKey))
                        typeCount[typeKey] = 0;
                    typeCount[typeKey]++;

                    if (obj.Attributes != null)
                    {
                        var b = obj.Attributes.Bounds;
                        if (b.Left < minX) minX = b.Left;
                        if (b.Top < minY) minY = b.Top;
                        if (b.Right > maxX) maxX = b.Right;
                        if (b.Bottom > maxY) maxY = b.Bottom;
                    }
                }

                // Types are listed by descending count, with a count prefix only above one; for
                // example three Addition components and one Panel give "3×Addition, Panel".
                string types = string.Join(", ",
                    typeCount
                        .OrderByDescending(kv => kv.Value)
                        .Select(kv => kv.Value > 1 ? $"{kv.Value}×{kv.Key}" : kv.Key));

                // Cluster ↔ active boundary connections
                var connectsTo = new List<string>();
                foreach (var guid in cluster)
                {
                    if (!allComps.TryGetValue(guid, out var obj)) continue;
                    var selfId = GetIdFromGuid(guid);
                    // Every member got an ID in Phase 1, but the check keeps an unmapped GUID out
                    // of the strings.
                    if (selfId == null) continue; // skip unserialized nodes

                    // Each crossing wire is seen only from its cluster member, so it is listed
                    // once per direction it is found in.
                    if (obj is IGH_Component c)
                    {
                        foreach (var param in c.Params.Input)
                            foreach (var src in param.Sources)
                            {
                                var owner = src.Attributes?.GetTopLevel?.DocObject;
                                if (owner != null && onScreenGuids.Contains(owner.InstanceGuid))
                                {
                                    var srcId = GetIdFromGuid(owner.InstanceGuid);
                                    if (srcId != null)
                                        connectsTo.Add($"{srcId}.{src.NickName}→{selfId}.{param.NickName}");
                                }
                            }
                        foreach (var param in c.Params.Output)
                            foreach (var rec in param.Recipients)
                            {
                                var owner = rec.Attributes?.GetTopLevel?.DocObject;
                                if (owner != null && onScreenGuids.Contains(owner.InstanceGuid))
                                {
                                    var recId = GetIdFromGuid(owner.InstanceGuid);
                                    if (recId != null)
                                        connectsTo.Add($"{selfId}.{param.NickName}→{recId}.{rec.NickName}");
                                }
                            }
                    }
                    else if (obj is IGH_Param p)
                    {
                        foreach (var src in p.Sources)
                        {
                            var owner = src.Attributes?.GetTopLevel?.DocObject;
                            if (owner != null && onScreenGuids.Contains(owner.InstanceGuid))
                            {
                                var srcId = GetIdFromGuid(owner.InstanceGuid);
                                if (srcId != null)
                                    connectsTo.Add($"{srcId}.{src.NickName}→{selfId}");
                            }
                        }
                        foreach (var rec in p.Recipients)
                        {
                            var owner = rec.Attributes?.GetTopLevel?.DocObject;
                            if (owner != null && onScreenGuids.Contains(owner.InstanceGuid))
                            {
                                var recId = GetIdFromGuid(owner.InstanceGuid);
                                if (recId != null)
                                    connectsTo.Add($"{selfId}→{recId}.{rec.NickName}");
                            }
                        }
                    }
                }

                // The index rises only for emitted clusters, giving gap-free IDs "cluster_0",
                // "cluster_1" and so on.
                string clusterId = $"cluster_{clusterIdx++}";

                var entry = new Dictionary<string, object>
                {
                    ["id"] = clusterId,
                    ["count"] = cluster.Count,
                    ["types"] = types,
                };

                // Bounds are [x, y, width, height], each cut to an int; for example Left 100.7 and
                // Right 300.2 give x 100 and width (int)199.5 = 199.
                if (minX < float.MaxValue)
                    entry["bounds"] = new int[] { (int)minX, (int)minY, (int)(maxX - minX), (int)(maxY - minY) };

                // connectsTo is added only when the cluster touches at least one on-screen node.
                if (connectsTo.Count > 0)
                    entry["connectsTo"] = connectsTo;

                results.Add(entry);

                // Build compact detail JSON for this cluster (used by fetch_cluster_json)
                var clusterGuidSet = new HashSet<Guid>(cluster);
                var clusterNodes = new Dictionary<string, object>();
                foreach (var guid in cluster)
                {
                    if (!allComps.TryGetValue(guid, out var obj)) continue;
                    var cId = GetIdFromGuid(guid);
                    if (cId == null) continue;
                    // Cluster members are written in full detail but never as selected, so script
                    // code is left out of the details.
                    clusterNodes[cId] = SerializeNodeCompact(obj, true, false);
                }
                var clusterConns = new List<object>();
                // Wires are taken into each member, so a detail connection's source may be an
                // on-screen node or a node in another cluster.
                foreach (var guid in cluster)
                {
                    if (!allComps.TryGetValue(guid, out var obj)) continue;
                    if (obj is IGH_Component c)
                        SerializeComponentConnectionsCompact(c, clusterConns);
                    else if (obj is IGH_Param p)
                        SerializeParamConnectionsCompact(p, clusterConns);
                }
                var clusterJson = new Dictionary<string, object>
                {
                    ["nodes"] = clusterNodes,
                    ["connections"] = clusterConns
                };
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                };
                // The same null and default omission rules as the main summary apply, so the
                // detail JSON uses the same shape.
                clusterDetails[clusterId] = JsonConvert.SerializeObject(clusterJson, Formatting.None, settings);
            }

            return results;
        }

        /// <summary>
        /// Serializes through Serialize, so script files are extracted when workspacePath is given,
        /// then overwrites filePath with indented JSON; any exception from File.WriteAllText
        /// reaches the caller.
        /// </summary>
        public void SerializeToFile(GH_Document doc, string filePath, string workspacePath = null)
        {
            var canvasDoc = Serialize(doc, workspacePath);
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            };
            var json = JsonConvert.SerializeObject(canvasDoc, Formatting.Indented, settings);
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// Returns a copy of the canvas GUID → short ID mapping.
        /// </summary>
        public Dictionary<Guid, string> GetIdMapping()
        {
            // A new dictionary is returned, so changes made by the caller do not reach this
            // serializer's map.
            return new Dictionary<Guid, string>(_guidToId);
        }

        /// <summary>
        /// Syncs the ID mapping to the current canvas and assigns IDs to every non-group object,
        /// without writing any files. Existing IDs are kept.
        /// </summary>
        public void PopulateIdMapping(GH_Document doc)
        {
            SyncMappingToDocument(doc);

            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                GetOrCreateId(obj);
            }
        }

        /// <summary>
        /// Removes map entries whose GUID is no longer a live non-group object, then recomputes the
        /// counter; a null document clears the map and resets the counter to 0.
        /// </summary>
        private void SyncMappingToDocument(GH_Document doc)
        {
            if (doc == null)
            {
                _guidToId.Clear();
                _idCounter = 0;
                return;
            }

            // Groups are left out of the live set, so any group GUID that somehow entered the map
            // is pruned here as well.
            var liveGuids = new HashSet<Guid>(doc.Objects
                .Where(obj => !(obj is GH_Group))
                .Select(obj => obj.InstanceGuid));

            // The stale keys are copied to a list first, because removing entries while
            // enumerating Keys directly would throw.
            foreach (var guid in _guidToId.Keys.Where(guid => !liveGuids.Contains(guid)).ToList())
                _guidToId.Remove(guid);

            RecalculateIdCounter();
        }

        /// <summary>
        /// Scans every ID for the "n" plus integer shape; "n3" and "n17" give 18, while "n", IDs
        /// with another first letter and values that do not parse as int are skipped.
        /// </summary>
        private void RecalculateIdCounter()
        {
            int next = 0;
            foreach (var id in _guidToId.Values)
            {
                if (id.Length <= 1 || id[0] != 'n')
                    continue;

                // A parsed value below the running maximum, including a negative one such as
                // "n-5", leaves the counter unchanged.
                if (int.TryParse(id.Substring(1), out int parsed) && parsed >= next)
                    next = parsed + 1;
            }

            _idCounter = next;
        }

        // ── ID assignment ──────────────────────────────────────────────────

        /// <summary>
        /// Returns existing ID for an instance, or assigns one derived from its GUID.
        /// </summary>
        private string GetOrCreateId(IGH_DocumentObject obj)
        {
            // An existing ID always wins, even one loaded through LoadMapping that does not follow
            // the GUID-prefix pattern.
            var guid = obj.InstanceGuid;
            if (_guidToId.TryGetValue(guid, out var existing))
                return existing;

            // Stable ID from GUID hex prefix (survives round-trip file save/reopen)
            var hex = guid.ToString("N");
            var fallback = "n" + hex.Substring(0, 12);
            _guidToId[guid] = fallback;
            return fallback;
        }

        /// <summary>Sanitize a name to be used as an ID prefix</summary>
        private string SanitizeId(string input)
        {
            // Keeps letters, digits, underscores and hyphens and turns every other character into
            // an underscore; for example "My Slider#2" becomes "My_Slider_2". Enumerating a null
            // input throws.
            var sb = new StringBuilder();
            foreach (char c in input)
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                    sb.Append(c);
                else
                    sb.Append('_');
            }
            return sb.ToString();
        }

        /// <summary>Get ID for a GUID, returns null if not assigned</summary>
        private string GetIdFromGuid(Guid guid)
        {
            // Never assigns an ID; callers use the null result to skip nodes or endpoints that
            // have no ID.
            return _guidToId.TryGetValue(guid, out var id) ? id : null;
        }

        // ── Node serialization ─────────────────────────────────────────────

        private CanvasNode SerializeNode(IGH_DocumentObject obj)
        {
            // Reads obj.Attributes without a null check, so it expects every object passed in to
            // have attributes.
            var node = new CanvasNode
            {
                Position = new[] { obj.Attributes.Pivot.X, obj.Attributes.Pivot.Y },
                Nickname = obj.NickName,
                Guid = obj.InstanceGuid.ToString(),
                ComponentId = obj.ComponentGuid.ToString()
            };

            // Type-specific serialization
            switch (obj)
            {
                case GH_NumberSlider slider:
                    node.Type = "NumberSlider";
                    // The slider's values are converted to double so the model stores plain
                    // numbers.
                    node.Value = (double)slider.CurrentValue;
                    node.Range = new[] { (double)slider.Slider.Minimum, (double)slider.Slider.Maximum };
                    break;

                case GH_Panel panel:
                    node.Type = "Panel";
                    node.Value = panel.UserText;
                    break;

                case GH_BooleanToggle toggle:
                    node.Type = "BooleanToggle";
                    node.Value = toggle.Value;
                    break;

                // Value lists record only their type; their items and selection are not
                // serialized.
                case GH_ValueList _:
                    node.Type = "ValueList";
                    break;

                case IGH_Component comp:
                    node.Type = comp.Name;
                    node.Category = comp.Category + " > " + comp.SubCategory;
                    // C#/Python script components: extract code to file for cross-session persistence
                    if (ScriptSync.IsScriptComponent(obj))
                    {
                        var lang = ScriptSync.DetectLanguage(obj);
                        node.Type = lang == ScriptLanguage.CSharp ? "CSharpScript"
                                  : lang == ScriptLanguage.Python ? "PythonScript"
                                  : "Script";
                        // Record declared input/output parameters so agents can write
                        // the right code via list_scripts, without grep_script_code.
                        node.ScriptInputs = comp.Params.Input
                            .Where(p => !p.Name.Equals("code", StringComparison.OrdinalIgnoreCase)
                                     && !p.Name.Equals("x",    StringComparison.OrdinalIgnoreCase)
                                     && !p.Name.Equals("y",    StringComparison.OrdinalIgnoreCase))
                            .Select(p => new ScriptParam { Name = p.NickName, Type = SafeGetParamTypeName(p) })
                            .ToList();
                        // Outputs whose Name is out are skipped in the same way.
                        node.ScriptOutputs = comp.Params.Output
                            .Where(p => !p.Name.Equals("out", StringComparison.OrdinalIgnoreCase))
                            .Select(p => new ScriptParam { Name = p.NickName, Type = SafeGetParamTypeName(p) })
                            .ToList();
                        // Code is written to disk only when a workspace path was given; the
                        // returned relative path is stored so the node can be linked back to its
                        // file.
                        if (!string.IsNullOrEmpty(_workspacePath))
                        {
                            var compId = GetOrCreateId(obj);
                            // The file label falls back to the short ID when the script has no
                            // nickname.
                            var rawLabel = !string.IsNullOrEmpty(obj.NickName) ? obj.NickName : compId;
                            var scriptsDir = Path.Combine(_workspacePath, "scripts");
                            var relPath = ScriptSync.ExtractToFile(obj, scriptsDir, rawLabel);
                            if (relPath != null)
                                node.File = relPath;
                        }
                    }
                    break;

                case IGH_Param param:
                    // Standalone params are typed by their Name and carry their own Category
                    // rather than a category path.
                    node.Type = param.Name;
                    node.Category = obj.Category;
                    break;

                default:
                    node.Type = obj.Name;
                    break;
            }

            return node;
        }

        // ── Connection serialization ───────────────────────────────────────

        private void SerializeComponentConnections(IGH_Component comp, List<CanvasConnection> connections)
        {
            // Writes one connection per wire into each input as "sourceId.sourceNick" to
            // "compId.inputNick"; when the source is a standalone param, the source ID and
            // nickname both belong to that param.
            var compId = GetIdFromGuid(comp.InstanceGuid);
            if (compId == null) return;

            // For each input param, find what sources connect to it
            for (int i = 0; i < comp.Params.Input.Count; i++)
            {
                var inputParam = comp.Params.Input[i];
                foreach (var source in inputParam.Sources)
                {
                    // Sources without attributes or without a top-level owner are skipped, as are
                    // owners that have no ID.
                    var sourceOwner = source.Attributes?.GetTopLevel?.DocObject;
                    if (sourceOwner == null) continue;

                    var sourceId = GetIdFromGuid(sourceOwner.InstanceGuid);
                    if (sourceId == null) continue;

                    connections.Add(new CanvasConnection
                    {
                        From = sourceId + "." + source.NickName,
                        To = compId + "." + inputParam.NickName
                    });
                }
            }
        }

        private void SerializeParamConnections(IGH_Param param, List<CanvasConnection> connections)
        {
            // A standalone param has no named input port, so the receiving end is always written
            // as "<id>.input".
            var paramId = GetIdFromGuid(param.InstanceGuid);
            if (paramId == null) return;

            foreach (var source in param.Sources)
            {
                var sourceOwner = source.Attributes?.GetTopLevel?.DocObject;
                if (sourceOwner == null) continue;

                var sourceId = GetIdFromGuid(sourceOwner.InstanceGuid);
                if (sourceId == null) continue;

                connections.Add(new CanvasConnection
                {
                    From = sourceId + "." + source.NickName,
                    To = paramId + ".input"
                });
            }
        }

        // ── Group serialization ────────────────────────────────────────────

        private CanvasGroup SerializeGroup(GH_Group group)
        {
            // Keeps only members that have IDs, so nested groups and objects missing from the map
            // are dropped; a group left with no members returns null.
            var nodeIds = new List<string>();
            foreach (var guid in group.ObjectIDs)
            {
                var id = GetIdFromGuid(guid);
                if (id != null) nodeIds.Add(id);
            }

            if (nodeIds.Count == 0) return null;

            return new CanvasGroup
            {
                Name = group.NickName ?? "Group",
                Nodes = nodeIds,
                Color = new int[] { group.Colour.R, group.Colour.G, group.Colour.B }
            };
        }

        // ── Compact serialization (for JSON inspection panel) ──────────────

        /// <summary>
        /// Produces a token-optimized node representation:
        /// - Integer positions and bounds
        /// - Compact range: [min,max] only
        /// - Inline ports: I0:NickName:Type:access(?) — direction+index in prefix, optional = ?
        /// - Script I/O: separate si/so fields, format name:type only when type differs
        /// - Script code only for selected script nodes
        /// </summary>
        private object SerializeNodeCompact(IGH_DocumentObject obj, bool fullDetail, bool isSelected)
        {
            // Builds a dictionary whose keys are type, ports, componentId, value, range, si, so,
            // code, p, b, c, r and selected, each added only where it applies.
            var d = new Dictionary<string, object>();

            switch (obj)
            {
                case GH_NumberSlider slider:
                    d["type"] = "NumberSlider";
                    // Sliders, panels and toggles get fixed port strings, so they do not depend on
                    // the parameter objects.
                    d["ports"] = "→O0:output:Number:item";
                    if (fullDetail) {
                        EmitPosition(d, obj);
                        // The slider value is rounded to 4 decimals to keep the output short.
                        d["value"] = Math.Round((double)slider.CurrentValue, 4);
                        d["range"] = new[] { (double)slider.Slider.Minimum, (double)slider.Slider.Maximum };
                    }
                    break;

                case GH_Panel panel:
                    d["type"] = "Panel";
                    d["ports"] = "I0:input:Text:item→O0:output:Text:item";
                    if (fullDetail) {
                        EmitPosition(d, obj);
                        var text = panel.UserText;
                        // Panel text longer than 200 characters is cut to 200 plus "...", so at
                        // most 203 characters are written.
                        if (text != null && text.Length > 200) text = text.Substring(0, 200) + "...";
                        d["value"] = text;
                    }
                    break;

                case GH_BooleanToggle toggle:
                    d["type"] = "BooleanToggle";
                    d["ports"] = "→O0:output:Boolean:item";
                    if (fullDetail) {
                        EmitPosition(d, obj);
                        d["value"] = toggle.Value;
                    }
                    break;

                case IGH_Component comp:
                    // "D" format writes the component type GUID with hyphens, for example
                    // 3f2504e0-4f89-11d3-9a0c-0305e82c3301.
                    d["componentId"] = obj.ComponentGuid.ToString("D");
                    d["ports"] = FormatPorts(comp);

                    if (ScriptSync.IsScriptComponent(obj))
                    {
                        var lang = ScriptSync.DetectLanguage(obj);
                        d["type"] = lang == ScriptLanguage.CSharp ? "CSharpScript"
                                  : lang == ScriptLanguage.Python ? "PythonScript"
                                  : "Script";

                        // Script inputs use the same name filter as SerializeNode, joined by
                        // commas; for example inputs a of type Number and b with no type name give
                        // "a:Number,b".
                        var si = string.Join(",",
                            comp.Params.Input
                                .Where(p => !p.Name.Equals("code", StringComparison.OrdinalIgnoreCase)
                                         && !p.Name.Equals("x",    StringComparison.OrdinalIgnoreCase)
                                         && !p.Name.Equals("y",    StringComparison.OrdinalIgnoreCase))
                                .Select(p => FormatScriptParam(p.NickName, SafeGetParamTypeName(p))));

                        var so = string.Join(",",
                            comp.Params.Output
                                .Where(p => !p.Name.Equals("out", StringComparison.OrdinalIgnoreCase))
                                .Select(p => FormatScriptParam(p.NickName, SafeGetParamTypeName(p))));

                        // si and so are added only when non-empty, so a script without user ports
                        // shows neither key.
                        if (si.Length > 0) d["si"] = si;
                        if (so.Length > 0) d["so"] = so;

                        if (fullDetail) {
                            EmitPosition(d, obj);
                            // Code is included only for selected script nodes to avoid output bloat
                            if (isSelected) {
                                // Code is read only for nodes that are both full-detail and
                                // selected, which keeps large scripts out of normal reads.
                                var code = ScriptSync.ReadCode(obj);
                                if (!string.IsNullOrEmpty(code))
                                    d["code"] = code;
                            }
                        }
                    }
                    else
                    {
                        d["type"] = comp.Name;
                        // Full detail: positions for nodes near the agent's attention
                        if (fullDetail) {
                            EmitPosition(d, obj);
                        }
                    }
                    break;

                case IGH_Param param:
                    d["type"] = param.Name;
                    d["componentId"] = obj.ComponentGuid.ToString("D");
                    // A standalone param shows one input and one output of the same type and
                    // access, lowercased, for example
                    // "I0:input:Number:item→O0:output:Number:item".
                    d["ports"] = "I0:input:" + SafeGetParamTypeName(param) + ":" + param.Access.ToString().ToLowerInvariant()
                               + "→O0:output:" + SafeGetParamTypeName(param) + ":" + param.Access.ToString().ToLowerInvariant();
                    if (fullDetail) {
                        EmitPosition(d, obj);
                    }
                    break;

                default:
                    d["type"] = obj.Name;
                    if (fullDetail) {
                        EmitPosition(d, obj);
                    }
                    break;
            }

            // Ghost summary nodes always emit position — even without fullDetail.
            // Position (x,y) is the cheapest piece of information that carries
            // maximum value for agent spatial reasoning.
            EmitPosition(d, obj);

            // The flag is added only when true, so unselected nodes carry no selected key.
            if (isSelected) d["selected"] = true;

            return d;
        }

        /// <summary>
        /// Emit position, bounds, and column/row (if spatial negotiation active).
        /// These are the cheapest tokens with the highest value: agents place only
        /// where space is free, and anchor replies to neighbors.
        /// </summary>
        private void EmitPosition(Dictionary<string, object> d, IGH_DocumentObject obj)
        {
            // Objects without attributes get no position keys at all.
            if (obj.Attributes == null) return;

            var bounds = obj.Attributes.Bounds;
            // p: pivot — round-trip safe position for agent placement
            d["p"] = new[] { (int)obj.Attributes.Pivot.X, (int)obj.Attributes.Pivot.Y };
            // b: bounding box [x, y, width, height] for spatial reasoning
            d["b"] = new[] { (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height };

            // c/r: column and row assignment (spatial negotiation)
            if (_colRowMap != null && _colRowMap.TryGetValue(obj.InstanceGuid, out var cr))
            {
                d["c"] = cr.col;
                d["r"] = cr.row;
            }
        }

        /// <summary>
        /// Summarizes the column/row assignments from the last serialization:
        /// per column the node count, occupied rows and highest row, plus the
        /// highest column and the next free one.
        /// </summary>
        private object BuildLayoutSummary()
        {
            // With no assignments, the summary reports maxC -1 and nextC 0, so the next column to
            // use is 0.
            if (_colRowMap == null || _colRowMap.Count == 0)
            {
                return new Dictionary<string, object>
                {
                    ["maxC"] = -1,
                    ["nextC"] = 0,
                    ["columns"] = new object[0]
                };
            }

            // Groups assignments by column in ascending order; for example A(0,0), B(0,1) and
            // C(2,0) give column 0 with count 2, rows [0,1], maxR 1, and column 2 with count 1,
            // rows [0], maxR 0.
            var byCol = _colRowMap.GroupBy(kvp => kvp.Value.col)
                                  .OrderBy(g => g.Key)
                                  .Select(g =>
                                  {
                                      var rows = g.Select(kvp => kvp.Value.row).Distinct().OrderBy(r => r).ToArray();
                                      return (object)new Dictionary<string, object>
                                      {
                                          ["c"] = g.Key,
                                          ["count"] = g.Count(),
                                          ["maxR"] = rows.Length > 0 ? rows[rows.Length - 1] : -1,
                                          ["rows"] = rows
                                      };
                                  })
                                  .ToList();

            // nextC is one past the highest used column; with columns 0 and 2 it is 3, not the gap
            // at 1.
            int maxCol = _colRowMap.Values.Max(v => v.col);
            return new Dictionary<string, object>
            {
                ["maxC"] = maxCol,
                ["nextC"] = maxCol + 1,
                ["columns"] = byCol
            };
        }

        /// <summary>
        /// Reports the union bounding box of all non-group objects with attributes as [x, y, width,
        /// height] cut to ints, plus how many objects it covers; an empty canvas gives a zero box
        /// and count 0.
        /// </summary>
        private object BuildOccupancySummary(GH_Document doc)
        {
            var rects = doc.Objects
                .Where(obj => !(obj is GH_Group) && obj.Attributes != null)
                .Select(obj => obj.Attributes.Bounds)
                .ToList();

            if (rects.Count == 0)
            {
                return new { box = new int[] { 0, 0, 0, 0 }, count = 0 };
            }

            float minX = rects.Min(rect => rect.Left);
            float minY = rects.Min(rect => rect.Top);
            float maxX = rects.Max(rect => rect.Right);
            float maxY = rects.Max(rect => rect.Bottom);

            return new
            {
                box = new int[] { (int)minX, (int)minY, (int)(maxX - minX), (int)(maxY - minY) },
                count = rects.Count
            };
        }

        /// <summary>
        /// Compute a structural revision token using SHA-256 (first 12 bytes → 24 hex chars).
        /// Covers identity, nicknames, geometry, ports, wires, data mapping,
        /// slider/panel/toggle state and script code.
        /// An agent or stale-checker can compare tokens across reads.
        /// </summary>
        public string ComputeRevision(GH_Document doc)
        {
            // A null document yields the fixed token "empty" instead of a hash.
            if (doc == null) return "empty";

            var sb = new StringBuilder();

            // Objects are hashed in GUID order, so changes in draw order alone do not change the
            // token.
            foreach (var obj in doc.Objects.Where(item => !(item is GH_Group)).OrderBy(item => item.InstanceGuid))
            {
                sb.Append(obj.InstanceGuid.ToString("N"));
                sb.Append('|');
                sb.Append(obj.ComponentGuid.ToString("N"));
                sb.Append('|');
                sb.Append(obj.NickName ?? "");

                if (obj.Attributes != null)
                {
                    sb.Append('|');
                    // Position and size are rounded to 2 decimals, so a pivot X of 10.001 and
                    // 10.004 both hash as 10.
                    sb.Append(Math.Round(obj.Attributes.Pivot.X, 2));
                    sb.Append(',');
                    sb.Append(Math.Round(obj.Attributes.Pivot.Y, 2));

                    var bounds = obj.Attributes.Bounds;
                    sb.Append('|');
                    sb.Append(Math.Round(bounds.Width, 2));
                    sb.Append(',');
                    sb.Append(Math.Round(bounds.Height, 2));
                }

                // Slider value and range, panel text and toggle state are hashed, so editing an
                // input value changes the token.
                if (obj is GH_NumberSlider slider)
                {
                    sb.Append("|slider:");
                    sb.Append(slider.CurrentValue);
                    sb.Append(',');
                    sb.Append(slider.Slider.Minimum);
                    sb.Append(',');
                    sb.Append(slider.Slider.Maximum);
                }
                else if (obj is GH_Panel panel)
                {
                    sb.Append("|panel:");
                    sb.Append(panel.UserText ?? "");
                }
                else if (obj is GH_BooleanToggle toggle)
                {
                    sb.Append("|toggle:");
                    sb.Append(toggle.Value);
                }

                if (obj is IGH_Component component)
                {
                    // Port counts go in before the per-port entries, so adding or removing a port
                    // changes the token even if other entries match.
                    sb.Append("|ports:");
                    sb.Append(component.Params.Input.Count);
                    sb.Append(',');
                    sb.Append(component.Params.Output.Count);

                    for (int i = 0; i < component.Params.Input.Count; i++)
                    {
                        var param = component.Params.Input[i];
                        sb.Append("|pi:");
                        sb.Append(i);
                        sb.Append(':');
                        sb.Append(param.NickName ?? "");
                        sb.Append(':');
                        sb.Append(SafeGetParamTypeName(param));
                        sb.Append(':');
                        sb.Append((int)param.Access);
                    }

                    for (int i = 0; i < component.Params.Output.Count; i++)
                    {
                        var param = component.Params.Output[i];
                        sb.Append("|po:");
                        sb.Append(i);
                        sb.Append(':');
                        sb.Append(param.NickName ?? "");
                        sb.Append(':');
                        sb.Append(SafeGetParamTypeName(param));
                        sb.Append(':');
                        sb.Append((int)param.Access);
                    }

                    // Each wire into input i is hashed as owner GUID, source output index and i; a
                    // standalone-param source uses index 0, and a source without an owner falls
                    // back to its own GUID.
                    for (int i = 0; i < component.Params.Input.Count; i++)
                    {
                        var param = component.Params.Input[i];
                        foreach (var source in param.Sources)
                        {
                            var owner = source.Attributes?.GetTopLevel?.DocObject;
                            int sourceIndex = owner is IGH_Component sourceComp
                                ? sourceComp.Params.Output.IndexOf(source)
                                : 0;

                            sb.Append("|w:");
                            sb.Append((owner?.InstanceGuid ?? source.InstanceGuid).ToString("N"));
                            sb.Append(':');
                            sb.Append(sourceIndex);
                            sb.Append('>');
                            sb.Append(i);
                        }

                        // Data mapping is written as its enum's integer, and Simplify and Reverse
                        // as booleans, so toggling flatten, graft, simplify or reverse on an input
                        // changes the token.
                        sb.Append("|map:");
                        sb.Append(i);
                        sb.Append(':');
                        sb.Append((int)param.DataMapping);
                        sb.Append(':');
                        sb.Append(param.Simplify);
                        sb.Append(':');
                        sb.Append(param.Reverse);
                    }

                    // Script code is part of the hash, so editing a script changes the token even
                    // when the wiring stays the same.
                    if (ScriptSync.IsScriptComponent(obj))
                    {
                        sb.Append("|code:");
                        sb.Append(ScriptSync.ReadCode(obj) ?? "");
                    }
                }
                else if (obj is IGH_Param paramObject)
                {
                    sb.Append("|param:");
                    sb.Append(paramObject.NickName ?? "");
                    sb.Append(':');
                    sb.Append(SafeGetParamTypeName(paramObject));
                    sb.Append(':');
                    sb.Append((int)paramObject.Access);

                    // Wires into standalone params also include the source nickname, which
                    // component wires do not.
                    foreach (var source in paramObject.Sources)
                    {
                        var owner = source.Attributes?.GetTopLevel?.DocObject;
                        sb.Append("|w:");
                        sb.Append((owner?.InstanceGuid ?? source.InstanceGuid).ToString("N"));
                        sb.Append(":0:");
                        sb.Append(source.NickName);
                    }

                    sb.Append("|map:0:");
                    sb.Append((int)paramObject.DataMapping);
                    sb.Append(':');
                    sb.Append(paramObject.Simplify);
                    sb.Append(':');
                    sb.Append(paramObject.Reverse);
                }

                // A newline ends each object's record, so fields of one object cannot run into the
                // next.
                sb.AppendLine();
            }

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                // Only the first 12 hash bytes are kept, written as 24 lowercase hex characters.
                return string.Concat(hash.Take(12).Select(value => value.ToString("x2")));
            }
        }

        // ── Column/row negotiation ──────────────────────────────────────

        /// <summary>
        /// Assigns each node a column (c) — spatial column group (120px threshold),
        /// and a row (r) — vertical position within the column, sorted by Y.
        /// 
        /// Agents use this to place new nodes without guessing at free space.
        /// </summary>
        private Dictionary<Guid, (int col, int row)> ComputeColumnRowAssignments(GH_Document doc)
        {
            // Sorts nodes by pivot X and opens a new column when a node lies more than 120 units
            // right of the current column's first node (not the previous one). For example X
            // values 0, 100, 200, 260 give columns {0, 100} and {200, 260}, numbered 0 and 1 from
            // left to right.
            var assignments = new Dictionary<Guid, (int col, int row)>();

            // 1. Gather all non-group objects with valid attributes
            var nodes = new List<(Guid guid, float x, float y)>();
            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                // Objects without attributes get no column or row, so EmitPosition leaves them
                // without c and r.
                if (obj.Attributes == null) continue;
                nodes.Add((obj.InstanceGuid, obj.Attributes.Pivot.X, obj.Attributes.Pivot.Y));
            }

            // An empty canvas returns an empty map, which still counts as a computed map for
            // EmitPosition.
            if (nodes.Count == 0) return assignments;

            // 2. Sort by X, then group into columns (threshold: 120px)
            nodes.Sort((a, b) => a.x.CompareTo(b.x));

            var columns = new List<List<(Guid guid, float x, float y)>>();
            var currentCol = new List<(Guid guid, float x, float y)> { nodes[0] };
            float currentColX = nodes[0].x;

            for (int ci = 1; ci < nodes.Count; ci++)
            {
                var n = nodes[ci];
                if (n.x - currentColX > 120)
                {
                    columns.Add(currentCol);
                    currentCol = new List<(Guid, float, float)>();
                    currentColX = n.x;
                }
                currentCol.Add(n);
            }
            columns.Add(currentCol);

            // 3. Within each column, sort by Y, assign row index
            for (int ci = 0; ci < columns.Count; ci++)
            {
                // Rows are 0-based positions by pivot Y within each column, top to bottom;
                // List.Sort is not stable, so nodes with equal Y may swap rows between calls.
                columns[ci].Sort((a, b) => a.y.CompareTo(b.y));
                for (int ri = 0; ri < columns[ci].Count; ri++)
                {
                    assignments[columns[ci][ri].guid] = (ci, ri);
                }
            }

            // Diagnostic log
            SerializerLog($"ComputeColumnRow: {nodes.Count} nodes → {columns.Count} columns");
            // Writes one log line per assigned node, so large canvases produce long logs on every
            // compact read.
            foreach (var kvp in assignments)
            {
                var id = GetIdFromGuid(kvp.Key);
                SerializerLog($"  {id}: c={kvp.Value.col} r={kvp.Value.row}");
            }

            return assignments;
        }

        // ── Compact connection serialization ─────────────────────────────

        private void SerializeComponentConnectionsCompact(IGH_Component comp, List<object> connections)
        {
            // Like SerializeComponentConnections, but endpoints carry output and input indexes
            // plus names, and wires whose source index cannot be found are dropped.
            var compId = GetIdFromGuid(comp.InstanceGuid);
            if (compId == null) return;

            for (int i = 0; i < comp.Params.Input.Count; i++)
            {
                var inputParam = comp.Params.Input[i];
                foreach (var source in inputParam.Sources)
                {
                    var sourceOwner = source.Attributes?.GetTopLevel?.DocObject;
                    if (sourceOwner == null) continue;

                    var sourceId = GetIdFromGuid(sourceOwner.InstanceGuid);
                    if (sourceId == null) continue;

                    int sourceIndex = GetOutputIndex(sourceOwner, source);
                    if (sourceIndex < 0) continue;

                    connections.Add(BuildConnectionCompact(
                        sourceId, sourceIndex, source.NickName,
                        compId, i, inputParam.NickName, inputParam));
                }
            }
        }

        /// <summary>
        /// A standalone param is the target at port 0, named "input".
        /// </summary>
        private void SerializeParamConnectionsCompact(IGH_Param param, List<object> connections)
        {
            var paramId = GetIdFromGuid(param.InstanceGuid);
            if (paramId == null) return;

            foreach (var source in param.Sources)
            {
                var sourceOwner = source.Attributes?.GetTopLevel?.DocObject;
                if (sourceOwner == null) continue;

                var sourceId = GetIdFromGuid(sourceOwner.InstanceGuid);
                if (sourceId == null) continue;

                int sourceIndex = GetOutputIndex(sourceOwner, source);
                if (sourceIndex < 0) continue;

                connections.Add(BuildConnectionCompact(
                    sourceId, sourceIndex, source.NickName,
                    paramId, 0, "input", param));
            }
        }

        private static object BuildConnectionCompact(
            string sourceId, int sourceIndex, string sourceName,
            string targetId, int targetIndex, string targetName,
            IGH_Param receivingParam)
        {
            // Flags are read from the receiving param, not the wire, so every wire into the same
            // input carries the same flatten, graft, simplify and reverse flags.
            bool flatten = receivingParam.DataMapping == GH_DataMapping.Flatten;
            bool graft = receivingParam.DataMapping == GH_DataMapping.Graft;
            bool simplify = receivingParam.Simplify;
            bool reverse = receivingParam.Reverse;

            var conn = new Dictionary<string, object>
            {
                ["from"] = BuildEndpointCompact(sourceId, sourceIndex, sourceName),
                ["to"] = BuildEndpointCompact(targetId, targetIndex, targetName)
            };

            // Only true flags are added, so a plain wire has just from and to.
            if (flatten) conn["flatten"] = true;
            if (graft) conn["graft"] = true;
            if (simplify) conn["simplify"] = true;
            if (reverse) conn["reverse"] = true;

            return conn;
        }

        private static object BuildEndpointCompact(string nodeId, int portIndex, string portName)
        {
            // A blank port name becomes null so the serializer settings leave it out of the JSON.
            return new
            {
                node = nodeId,
                port = portIndex,
                name = string.IsNullOrWhiteSpace(portName) ? null : portName
            };
        }

        /// <summary>
        /// Returns the source's position in its component's output list (-1 if absent), 0 for a
        /// standalone param, and -1 for any other owner so callers skip the wire.
        /// </summary>
        private static int GetOutputIndex(IGH_DocumentObject owner, IGH_Param source)
        {
            if (owner is IGH_Component sourceComponent)
                return sourceComponent.Params.Output.IndexOf(source);

            if (owner is IGH_Param)
                return 0;

            return -1;
        }

        // ── Compact port formatting ──────────────────────────────────

        private string SafeGetParamTypeName(IGH_Param param)
        {
            // All type-name lookups go through this one helper, so nodes, ports and the revision
            // hash all use the same names.
            return ParamUtils.SafeGetTypeName(param);
        }

        private string FormatPorts(IGH_Component component)
        {
            // Joins inputs and outputs around an arrow; for example optional item input A, list
            // input B and item output R, all numbers, give
            // "I0:A:Number:item?,I1:B:Number:list→O0:R:Number:item".
            var inputs = component.Params.Input.Select((param, index) => FormatPort("I", index, param));
            var outputs = component.Params.Output.Select((param, index) => FormatPort("O", index, param));
            return string.Join(",", inputs) + "→" + string.Join(",", outputs);
        }

        private string FormatPort(string side, int index, IGH_Param param)
        {
            // The NickName is used unless it is blank, in which case the full Name is shown.
            var name = string.IsNullOrWhiteSpace(param.NickName) ? param.Name : param.NickName;
            var typeName = SafeGetParamTypeName(param);
            var access = param.Access.ToString().ToLowerInvariant();
            var optional = param.Optional ? "?" : "";
            return $"{side}{index}:{name}:{typeName}:{access}{optional}";
        }

        private static string FormatScriptParam(string name, string typeName)
        {
            // The type is dropped when it is empty or equals the name ignoring case, so ("x",
            // "Number") gives "x:Number" while ("Text", "text") gives "Text".
            if (string.IsNullOrEmpty(typeName) || typeName.Equals(name, StringComparison.OrdinalIgnoreCase))
                return name;
            return name + ":" + typeName;
        }

        private static void SerializerLog(string msg)
        {
            // All diagnostic messages from this class go to the "Serializer" log channel.
            PilotLog.Write("Serializer", msg);
        }
    }
}
