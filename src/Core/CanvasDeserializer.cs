/*
 * Turns canvas descriptions into edits of a live Grasshopper document. It keeps a two-way map
 * between caller-chosen string node IDs and the instance GUIDs of the objects it creates. Three
 * entry paths share that map and the creation helpers. Apply diffs a CanvasDocument against the
 * mapped objects. ApplyV2 stages an exact-ID edit on a duplicate document, then commits it with
 * undo records and restores a backup copy if the commit reports errors. The incremental calls
 * place streamed nodes one at a time between BeginIncremental (or the first PlaceNodeIncremental)
 * and FinalizeIncremental or FinalizePost. Nodes are created from component GUIDs, special type
 * names or component-server name lookups. Wires are resolved by node ID and port. Positions come
 * from anchor-relative layout intents, column/row hints or raw coordinates, and problems are
 * collected in the Errors list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using PilotGH.Models;

namespace PilotGH.Core
{
    /// <summary>
    /// Deserializes canvas.json and applies it to the active Grasshopper document.
    /// Tracks object ID ↔ GUID mappings for connection resolution.
    /// </summary>
    public class CanvasDeserializer
    {
        /// <summary>
        /// Canvas node ID to instance GUID. Each method here that writes or removes an entry in one
        /// map does the same in _guidToId, so the two stay inverse. BuildExactObjectMap reads only
        /// this side, so an object the V2 path can edit must have an entry here.
        /// </summary>
        private readonly Dictionary<string, Guid> _idToGuid = new Dictionary<string, Guid>();
        /// <summary>
        /// Reverse side of the mapping, read through FindIdByGuid. A document object without an
        /// entry here is invisible to the diff in Apply and to BeginIncremental, so objects placed
        /// by hand are neither updated nor removed by those paths.
        /// </summary>
        private readonly Dictionary<Guid, string> _guidToId = new Dictionary<Guid, string>();
        /// <summary>
        /// Error messages gathered while applying. Apply, BeginIncremental and each ApplyV2 stage
        /// clear the list first, so it holds only the latest run's problems.
        /// </summary>
        private readonly List<string> _errors = new List<string>();
        /// <summary>
        /// Set only by ApplyFromFile and kept for later calls; InjectScriptIfNeeded loads a node's
        /// script File only while this is non-empty.
        /// </summary>
        private string _workspacePath;

        // Incremental mode state
        private Dictionary<string, IGH_DocumentObject> _incrementalMap;
        /// <summary>
        /// IDs placed during the current incremental session. FinalizeRemovals treats them as the
        /// touched set whose wires are cleared, and the layout passes exclude them from the
        /// occupied areas so their old positions don't block their new ones.
        /// </summary>
        private HashSet<string> _incrementalNodeIds;
        /// <summary>
        /// Latest layout intent per streamed node, replayed by FinalizePost once all nodes,
        /// including anchors streamed later, are in the document.
        /// </summary>
        private Dictionary<string, CanvasLayoutIntent> _incrementalLayoutIntents;
        /// <summary>
        /// Latest column/row hint per streamed node; a node streamed without a row gets row 0.
        /// </summary>
        private Dictionary<string, (int col, int row)> _incrementalLayoutHints;
        /// <summary>
        /// Created and seeded by BeginIncremental so streamed nodes with a column hint are
        /// positioned at once, before FinalizePost lays them out again with a fresh tracker.
        /// </summary>
        private ColumnLayoutTracker _colTracker;
        /// <summary>
        /// Set whenever an intent or column placement happens; within this class it is only
        /// reported in the FinalizePost log line.
        /// </summary>
        private bool _usedColumnLayout;
        /// <summary>
        /// Set only when PlaceNodeIncremental creates a new object, not when it reuses one;
        /// RollbackIncrementalNodes resets it to null.
        /// </summary>
        private IGH_DocumentObject _lastPlacedObject;

        /// <summary>
        /// Exposes the live list, so a caller holding it sees the contents change when the next
        /// apply clears and refills it.
        /// </summary>
        public IReadOnlyList<string> Errors => _errors;

        /// <summary>
        /// Pre-populate the ID↔GUID mappings from a saved session.
        /// Used by patch mode so only changed nodes are recreated.
        /// </summary>
        public void LoadMapping(Dictionary<Guid, string> guidToId)
        {
            // Both maps are cleared first so no entry from an earlier session survives. If two
            // GUIDs carry the same ID, the later one wins in _idToGuid while _guidToId keeps both.
            _idToGuid.Clear();
            _guidToId.Clear();
            foreach (var kv in guidToId)
            {
                _idToGuid[kv.Value] = kv.Key;
                _guidToId[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Returns a new dictionary, so callers can store or change the result without affecting
        /// the live mapping.
        /// </summary>
        public Dictionary<Guid, string> GetGuidToIdMapping()
        {
            return new Dictionary<Guid, string>(_guidToId);
        }

        /// <summary>
        /// The cmd_id from the last deserialized canvas.json (null if not set).
        /// </summary>
        public string LastCmdId { get; private set; }

        /// <summary>
        /// Load canvas.json from file and apply it to the document.
        /// workspacePath is needed to resolve external script file paths.
        /// </summary>
        public void ApplyFromFile(GH_Document doc, string filePath, string workspacePath = null)
        {
            // Stored before parsing, so the path stays in effect for later Apply or incremental
            // calls even if this load fails.
            _workspacePath = workspacePath;
            var json = File.ReadAllText(filePath);
            // File.ReadAllText throws for a missing file and Newtonsoft throws on malformed JSON.
            // A file holding the JSON literal null deserializes to null and returns without
            // touching the document.
            var canvas = JsonConvert.DeserializeObject<CanvasDocument>(json);
            if (canvas == null) return;

            // Recorded before Apply runs, so LastCmdId reflects this file even when applying it
            // produces errors.
            LastCmdId = canvas.CmdId;
            Apply(doc, canvas);
        }

        /// <summary>
        /// Apply a canvas document to an existing Grasshopper document.
        /// Diffs incoming nodes against existing ones and only adds/removes/updates changed ones.
        /// Intact nodes are reused by ID, so saved input values are preserved.
        /// </summary>
        public void Apply(GH_Document doc, CanvasDocument canvas)
        {
            // Clearing here makes Errors describe only this call; the creation, script and
            // connection helpers below all append to this list.
            _errors.Clear();

            // Normalize nulls
            if (canvas.Nodes == null)
                canvas.Nodes = new Dictionary<string, CanvasNode>();
            // Connections and Groups are normalized like Nodes so the Count checks and loops
            // further down need no null tests.
            if (canvas.Connections == null)
                canvas.Connections = new List<CanvasConnection>();
            if (canvas.Groups == null)
                canvas.Groups = new List<CanvasGroup>();

            // Patch semantics are fixed on: only IDs listed in canvas.Remove are deleted, and
            // mapped nodes missing from canvas.Nodes stay in the document.
            var isPatch = true;

            // Pre-build ID↔GUID mapping from existing doc
            var existingById = new Dictionary<string, IGH_DocumentObject>();
            // Each document object is matched back to a canvas ID through _guidToId. Objects with
            // no mapping, including GH_Group objects added by ApplyGroups, get no entry and take
            // no part in the diff.
            foreach (var obj in doc.Objects)
            {
                // FindIdByGuid returns null for unmapped GUIDs, which the next line filters out.
                var id = FindIdByGuid(obj.InstanceGuid);
                if (id != null)
                    existingById[id] = obj;
            }

            // Diff: determine which nodes to add, remove, or update
            var incomingIds = new HashSet<string>(canvas.Nodes.Keys);
            // Example: incoming {a,b}, existing {b,c} and canvas.Remove [c,x] give toAdd [a],
            // toUpdate [b] and toRemove [c]; x is dropped because it has no mapped object.
            var existingIds = new HashSet<string>(existingById.Keys);

            var toAdd = incomingIds.Except(existingIds).ToList();
            var toUpdate = incomingIds.Intersect(existingIds).ToList();
            // Remove entries not present in existingById are filtered out here, so deleting an
            // unknown or already deleted ID is silently ignored.
            var toRemove = isPatch ? (canvas.Remove ?? new List<string>()).Where(id => existingById.ContainsKey(id)).ToList()
                : existingIds.Except(incomingIds).ToList();

            // Logs the counts before type changes are reclassified, so a type-changed node shows
            // here as an update.
            Log($"Diff ({(isPatch ? "patch" : "full")}): incoming={incomingIds.Count} existing={existingIds.Count} " +
                $"→ add={toAdd.Count} remove={toRemove.Count} update={toUpdate.Count}");
            if (toAdd.Count > 0) Log($"  Adding: {string.Join(", ", toAdd)}");
            if (toRemove.Count > 0) Log($"  Removing: {string.Join(", ", toRemove)}");
            if (toUpdate.Count > 0) Log($"  Updating: {string.Join(", ", toUpdate)}");

            // Collect nodes whose type will change — moved from toUpdate to toAdd+toRemove
            // so UpdateObject never receives a mismatched type (which causes InvalidCastException).
            // Must happen before toRemove/toAdd loops execute.
            foreach (var id in toUpdate.ToList())
            {
                // The loop walks a ToList snapshot, which is why toUpdate can be edited inside it.
                // A type-changed ID keeps its canvas ID; the add loop gives it a new object and a
                // new GUID mapping.
                var node = canvas.Nodes[id];
                var obj = existingById[id];
                if (IsTypeChanged(obj, node))
                {
                    toUpdate.Remove(id);
                    toRemove.Add(id);
                    toAdd.Add(id);
                }
            }

            // Remove nodes that are no longer in the canvas
            foreach (var id in toRemove)
            {
                // The lookup also skips IDs queued twice, for example one listed in canvas.Remove
                // that was also added by the type-change step, because the first pass removes it
                // from existingById.
                if (existingById.TryGetValue(id, out var obj))
                {
                    // Removing the object also removes its wires, which is why removed IDs are not
                    // part of the touched set used for clearing connections below.
                    doc.RemoveObject(obj, false); // false = no new solution
                    // Clean up ID mappings
                    if (_idToGuid.TryGetValue(id, out var guid))
                        _guidToId.Remove(guid);
                    // The ID is dropped from both maps so a type-changed node re-added below
                    // records its new GUID cleanly.
                    _idToGuid.Remove(id);
                    existingById.Remove(id);
                }
            }

            // Add new nodes
            foreach (var id in toAdd)
            {
                // Every ID in toAdd came from incomingIds, so this indexer lookup cannot miss.
                var node = canvas.Nodes[id];
                var obj = CreateObject(node);
                if (obj == null)
                {
                    // A node that cannot be created gets no mapping, so connections and groups
                    // that name it cannot resolve it by exact ID.
                    _errors.Add($"Could not create component: {node.Type} (id: {id})");
                    continue;
                }

                // Attributes must exist before the pivot can be set.
                if (obj.Attributes == null)
                    obj.CreateAttributes();

                // Raw positions are used only when there is no column hint; column-hinted nodes
                // are positioned by ApplyColumnLayout, and a layout intent later in this method
                // can move either kind.
                if (node.Column == null && node.Position != null && node.Position.Length >= 2)
                    obj.Attributes.Pivot = new PointF(node.Position[0], node.Position[1]);

                if (!string.IsNullOrEmpty(node.Nickname))
                    obj.NickName = node.Nickname;

                // The mapping is recorded after AddObject, using the instance GUID of the object
                // actually added.
                doc.AddObject(obj, false); // false = no new solution, batch all changes
                _idToGuid[id] = obj.InstanceGuid;
                _guidToId[obj.InstanceGuid] = id;
                // Adding to existingById lets connection, group and layout resolution below find
                // nodes created in this call.
                existingById[id] = obj;

                // Inject script code for script components
                InjectScriptIfNeeded(obj, node);
            }

            // Update existing nodes (same ID, possibly changed values)
            foreach (var id in toUpdate)
            {
                // Updated nodes keep their object and wires; only properties change, and script
                // code or parameters are re-injected when the node carries them.
                var node = canvas.Nodes[id];
                var obj = existingById[id];
                // UpdateObject changes position, nickname and slider, panel or toggle values, but
                // not the component type; type changes were already moved to remove plus add.
                UpdateObject(obj, node);
                InjectScriptIfNeeded(obj, node);
            }

            // Rebuild connections
            if (isPatch)
            {
                // Patch mode: clear connections for touched nodes (added, updated, or affected by removals)
                // Then reapply connections whose both endpoints are now in the doc
                var touchedIds = new HashSet<string>(toAdd);
                // The touched set is added plus updated IDs. ClearConnectionsForNodes turns them
                // into GUIDs through _idToGuid, which already holds the new GUIDs of nodes added
                // above.
                foreach (var u in toUpdate) touchedIds.Add(u);
                // Touched nodes lose all incoming wires, and untouched nodes lose only wires
                // coming from touched ones; wires between two untouched nodes stay as they are.
                ClearConnectionsForNodes(doc, existingById, touchedIds);

                // Reapply connections: only connections referencing nodes that still exist
                if (canvas.Connections.Count > 0)
                {
                    // Every connection in the canvas is resolved against existingById, using fuzzy
                    // node and port matching; failures are recorded in Errors and the remaining
                    // connections still run.
                    ApplyConnections(doc, existingById, canvas.Connections);
                }
            }
            else
            {
                // Full mode: clear all, reapply all
                ClearConnections(doc);
                // Full mode strips every wire in the document, including wires of unmapped
                // objects, before the canvas connections are reapplied.
                if (canvas.Connections.Count > 0)
                {
                    ApplyConnections(doc, existingById, canvas.Connections);
                }
            }

            // Apply groups
            if (canvas.Groups.Count > 0)
            {
                // In patch mode existing groups are left as they are, and ApplyGroups adds each
                // listed group as a new GH_Group object.
                if (!isPatch)
                {
                    // Full mode: clear existing groups
                    foreach (var g in doc.Objects.OfType<GH_Group>().ToList())
                        doc.RemoveObject(g, false);
                }
                // Group members are looked up by exact ID in existingById; unknown IDs are
                // skipped.
                ApplyGroups(doc, existingById, canvas.Groups);
            }

            // --- Layout intents (preferred) or column layout (fallback) ---
            var touchedNodeIds = new HashSet<string>(canvas.Nodes.Keys);
            // Every canvas node ID is excluded from the occupied areas, so nodes in this canvas do
            // not block each other by their old positions; each node placed by an intent then adds
            // its new bounds.
            var layoutIntents = BuildLayoutIntents(canvas.Nodes);
            var appliedIntentIds = new HashSet<string>();
            // Intents run before column hints. A node that has both uses its column hint only when
            // its intent could not be applied, for example because the anchor was not found.
            if (layoutIntents.Count > 0)
            {
                appliedIntentIds = ApplyLayoutIntents(doc, existingById, layoutIntents, touchedNodeIds);
            }

            // IDs placed by an intent are excluded here so the column layout does not move them
            // again.
            var layoutHints = BuildLayoutHints(canvas.Nodes, appliedIntentIds);
            if (layoutHints.Count > 0)
            {
                // ApplyColumnLayout seeds a fresh tracker from document objects outside the canvas
                // and then stacks the hinted nodes column by column.
                ApplyColumnLayout(doc, existingById, layoutHints, touchedNodeIds);
            }

            // Schedule a deferred solve instead of NewSolution to avoid blocking.
            doc.ScheduleSolution(300, _ => { });
        }

        /// <summary>
        /// Applies an exact-ID edit in two phases. First the whole edit runs on a duplicate
        /// document, and any validation, apply, wire-invariant or clearance error stops it before
        /// the real document changes. Then it runs on the real document with undo records; any
        /// error there removes those records and restores all objects from a backup copy.
        /// PreflightFailed, Success and RolledBack in the result tell which of these outcomes
        /// happened.
        /// </summary>
        public CanvasEditApplyResult ApplyV2(GH_Document doc, CanvasEditV2 edit, string currentRevision)
        {
            var result = new CanvasEditApplyResult
            {
                RevisionBefore = currentRevision
            };
            // Preflight failures return before anything is duplicated or changed.
            if (doc == null)
            {
                result.PreflightFailed = true;
                result.Errors.Add("No active Grasshopper document.");
                return result;
            }
            // The protocol string must be exactly "2.0"; any other value, or a null edit, is
            // rejected.
            if (edit == null || edit.ProtocolVersion != "2.0")
            {
                result.PreflightFailed = true;
                result.Errors.Add("Unsupported or missing canvas edit protocol.");
                return result;
            }
            // Ordinal comparison of revisions: an edit computed against a different canvas state
            // is refused before any staging, so a stale edit is not applied on top of newer
            // changes.
            if (!string.Equals(edit.BaseRevision, currentRevision, StringComparison.Ordinal))
            {
                result.PreflightFailed = true;
                result.Errors.Add($"Canvas changed while Pilot was thinking. Expected revision {edit.BaseRevision}, current revision {currentRevision}.");
                return result;
            }

            // Fills null operation lists in the caller's edit object with empty ones; later code
            // relies on non-null lists.
            NormalizeEdit(edit);
            // Copies of both maps are taken because preflight installs a temporary mapping for the
            // duplicate document, and a rollback must also put back the pre-edit mapping.
            var sourceMapping = new Dictionary<string, Guid>(_idToGuid);
            var sourceReverse = new Dictionary<Guid, string>(_guidToId);
            GH_Document preflightDoc = null;
            try
            {
                // The staging copy lets the full edit run without touching the user's document;
                // the mapping step below accepts a duplicate that keeps the source GUIDs as well
                // as one that assigns new ones.
                preflightDoc = GH_Document.DuplicateDocument(doc);
                if (preflightDoc == null)
                {
                    result.PreflightFailed = true;
                    result.Errors.Add("Could not create a staging copy of the Grasshopper document.");
                    return result;
                }
                // On success this replaces the live maps with IDs pointing into the staging copy;
                // the finally block below puts the originals back.
                if (!TryLoadDuplicateMapping(doc, preflightDoc, sourceMapping, out string mappingError))
                {
                    result.PreflightFailed = true;
                    result.Errors.Add(mappingError);
                    return result;
                }

                // Cleared after the mapping step so only errors from the staged apply are
                // collected.
                _errors.Clear();
                var preflightTouched = new HashSet<Guid>();
                // With recordUndo false the staged run writes no undo records and does not change
                // the ID maps; its touched set is thrown away, while preflightMap gives the staged
                // objects by ID for the clearance check.
                ApplyEditCore(preflightDoc, edit, recordUndo: false, undoRecordIds: null, preflightTouched, out var preflightMap);
                result.Errors.AddRange(_errors);

                // A local copy is needed because a property cannot be passed by ref.
                int collisionCount = result.CollisionCount;
                // Clearance violations count as errors, so an edit that places nodes too close
                // together fails preflight even when everything else succeeds.
                ValidatePlacedNodeCollisions(preflightMap, edit, result.Errors, ref collisionCount);
                result.CollisionCount = collisionCount;

                // Any error at all fails preflight, and nothing has been done to the real document
                // yet.
                if (result.Errors.Count > 0)
                {
                    result.PreflightFailed = true;
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown while staging are reported as errors instead of propagating;
                // the real document is still unchanged.
                result.PreflightFailed = true;
                result.Errors.Add("Canvas preflight failed: " + ex.Message);
                return result;
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, so the staging
                // copy is disposed and the live mapping is restored before the commit starts or
                // the method returns.
                preflightDoc?.Dispose();
                RestoreMapping(sourceMapping, sourceReverse);
            }

            // The backup is taken only after preflight passed and before the first change, so a
            // rollback returns the document to the state the preflight checked.
            var transactionBackup = GH_Document.DuplicateDocument(doc);
            if (transactionBackup == null)
            {
                result.PreflightFailed = true;
                result.Errors.Add("Could not create a transaction backup of the Grasshopper document.");
                return result;
            }

            // Undo record IDs are kept so they can be merged into one step on success or removed
            // on failure.
            var undoRecordIds = new List<Guid>();
            try
            {
                // Cleared so preflight errors already copied into the result are not counted
                // twice.
                _errors.Clear();
                // With recordUndo true the maps are updated for added and removed nodes, each
                // change gets an undo record, and every object touched is added to
                // result.TouchedGuids.
                ApplyEditCore(doc, edit, recordUndo: true, undoRecordIds, result.TouchedGuids, out _);
                result.Errors.AddRange(_errors);

                // Any error during the real run, even one the preflight did not raise, is turned
                // into an exception so the catch below performs the rollback; the result already
                // holds the messages.
                if (result.Errors.Count > 0)
                    throw new InvalidOperationException(string.Join("; ", result.Errors));

                // Merges the records written by this edit so the user can undo it as one step;
                // with a single record nothing needs merging.
                if (undoRecordIds.Count > 1)
                    doc.UndoUtil.MergeRecords(undoRecordIds.Count);

                // Unlike Apply, which schedules a deferred solve, the commit expires all objects
                // and solves at once so RevisionAfter reflects the solved document.
                doc.NewSolution(true);
                result.Success = true;
                // The new revision is computed from the committed document; a following edit has
                // to carry this value as its BaseRevision to pass the check above.
                result.RevisionAfter = new CanvasSerializer().ComputeRevision(doc);
                return result;
            }
            catch (Exception ex)
            {
                // The generic message is added only when the exception did not come from the error
                // list above.
                if (result.Errors.Count == 0)
                    result.Errors.Add("Canvas commit failed: " + ex.Message);

                // Records are removed one at a time, and failures are ignored so the rollback
                // still runs.
                foreach (var recordId in undoRecordIds)
                {
                    try { doc.UndoServer.RemoveRecord(recordId); } catch { }
                }

                try
                {
                    // Every current object is replaced with a copy of the backup, then the maps go
                    // back to the pre-edit snapshot taken before preflight.
                    RestoreDocumentObjects(doc, transactionBackup);
                    RestoreMapping(sourceMapping, sourceReverse);
                    result.RolledBack = true;
                    // RolledBack is set before this solve, so it reports that the objects were
                    // restored even if the solve throws.
                    doc.NewSolution(true);
                }
                catch (Exception rollbackEx)
                {
                    // A failed restore is reported as an extra error, and RolledBack stays false.
                    result.Errors.Add("Transaction rollback failed: " + rollbackEx.Message);
                }
                return result;
            }
            finally
            {
                // The backup exists on every path that reaches this try, so it is disposed whether
                // the commit succeeded or not.
                transactionBackup.Dispose();
            }
        }

        /// <summary>
        /// Replaces null operation lists with empty ones in place, so counting, iterating and
        /// Concat on the lists cannot hit null.
        /// </summary>
        private void NormalizeEdit(CanvasEditV2 edit)
        {
            edit.AddNodes = edit.AddNodes ?? new List<CanvasAddNodeV2>();
            edit.UpdateNodes = edit.UpdateNodes ?? new List<CanvasUpdateNodeV2>();
            edit.RemoveNodes = edit.RemoveNodes ?? new List<string>();
            edit.AddConnections = edit.AddConnections ?? new List<CanvasConnectionV2>();
            edit.RemoveConnections = edit.RemoveConnections ?? new List<CanvasConnectionV2>();
            edit.AddGroups = edit.AddGroups ?? new List<CanvasGroupV2>();
        }

        /// <summary>
        /// Runs the edit in a fixed order: remove wires, remove nodes, add nodes, update nodes, add
        /// wires, add groups, then check the wire invariant. Wires are removed while their
        /// endpoints still exist, and new nodes exist before wires to them are added. The same code
        /// serves preflight and commit, and recordUndo alone decides whether undo records are
        /// written and the ID maps change.
        /// </summary>
        private void ApplyEditCore(GH_Document doc, CanvasEditV2 edit, bool recordUndo,
            List<Guid> undoRecordIds, HashSet<Guid> touchedGuids,
            out Dictionary<string, IGH_DocumentObject> objectMap)
        {
            // Existing nodes are found only through exact mapped GUIDs; unmapped objects and
            // groups cannot be named by this edit.
            objectMap = BuildExactObjectMap(doc);
            // The baseline is taken before any change so ValidateWireInvariant can compare the end
            // state with what the edit asked for.
            var baselineWires = CaptureWireKeys(objectMap);
            // Validation collects every problem it finds; any error stops the method before the
            // document is changed.
            ValidateOperationIds(objectMap, edit);
            if (_errors.Count > 0)
                return;

            // Per-operation failures below are recorded and the loop continues, so one call
            // reports every failing operation; ApplyV2 treats any of them as failure.
            foreach (var oldConnection in edit.RemoveConnections)
            {
                if (!TryResolveConnectionV2(objectMap, oldConnection,
                        out IGH_Param source, out IGH_Param target, out string error))
                {
                    _errors.Add(error);
                    continue;
                }
                // Removing a wire that does not exist is an error rather than a no-op, because it
                // shows the edit was computed from a different wire state.
                if (!target.Sources.Contains(source))
                {
                    _errors.Add("Wire to remove does not exist: " + ConnectionLabel(oldConnection));
                    continue;
                }

                // The undo record is written before RemoveSource so it captures the target's
                // sources as they were.
                RecordWireUndo(doc, target, recordUndo, undoRecordIds);
                target.RemoveSource(source);
                // Both endpoint objects are counted as touched, even though only the target's
                // sources changed.
                TrackEndpointObjects(oldConnection, objectMap, touchedGuids);
            }

            // Objects are collected first so one undo record covers all removals in this edit.
            var removedObjects = new List<IGH_DocumentObject>();
            foreach (var removeId in edit.RemoveNodes)
            {
                if (objectMap.TryGetValue(removeId, out var old))
                    removedObjects.Add(old);
            }
            if (recordUndo && removedObjects.Count > 0)
                AddUndoRecord(undoRecordIds, doc.UndoUtil.RecordRemoveObjectEvent("Pilot: canvas update", removedObjects));

            // Unknown IDs are skipped here; validation has already reported them and stopped the
            // method.
            foreach (var removeId in edit.RemoveNodes)
            {
                if (!objectMap.TryGetValue(removeId, out var obj))
                    continue;
                // Removed objects stay in the touched set so callers learn their GUIDs were
                // affected.
                touchedGuids.Add(obj.InstanceGuid);
                doc.RemoveObject(obj, false);
                objectMap.Remove(removeId);
                // During preflight the live maps are only a temporary copy, so they are changed
                // only on commit.
                if (recordUndo)
                {
                    _idToGuid.Remove(removeId);
                    _guidToId.Remove(obj.InstanceGuid);
                }
            }

            foreach (var node in edit.AddNodes)
            {
                // Conversion to CanvasNode lets the V2 path share CreateObject and
                // InjectScriptIfNeeded with the canvas.json path.
                var canvasNode = ToCanvasNode(node);
                var obj = CreateObject(canvasNode);
                if (obj == null)
                {
                    // A generic message is added only when no existing error already mentions this
                    // node ID, to avoid reporting the same failure twice.
                    if (!_errors.Any(message => message.Contains(node.Id)))
                        _errors.Add($"Could not create component {node.Type} ({node.Id}).");
                    continue;
                }

                if (obj.Attributes == null)
                    obj.CreateAttributes();
                // Validation guaranteed a non-null, finite final position, so it is applied
                // directly without layout hints.
                obj.Attributes.Pivot = new PointF(node.Position.X, node.Position.Y);
                // Unlike the canvas.json path, any non-null nickname is applied, so an empty
                // string clears it.
                if (node.Nickname != null)
                    obj.NickName = node.Nickname;
                // Script parameters and code are set before the object enters the document.
                InjectScriptIfNeeded(obj, canvasNode);
                // Layout is computed now so the object's Bounds are valid for the clearance check
                // ApplyV2 runs after staging.
                obj.Attributes.ExpireLayout();
                obj.Attributes.PerformLayout();
                // AddObject returns false when Grasshopper refuses the object; the node then gets
                // no mapping and no undo record.
                if (!doc.AddObject(obj, false))
                {
                    _errors.Add($"Grasshopper rejected component {node.Type} ({node.Id}).");
                    continue;
                }

                // Added to objectMap so connections and groups later in this edit can use the new
                // node by its ID.
                objectMap[node.Id] = obj;
                touchedGuids.Add(obj.InstanceGuid);
                if (recordUndo)
                {
                    _idToGuid[node.Id] = obj.InstanceGuid;
                    _guidToId[obj.InstanceGuid] = node.Id;
                    // The add is recorded only after the object is in the document, so undoing it
                    // removes a real object.
                    AddUndoRecord(undoRecordIds, doc.UndoUtil.RecordAddObjectEvent("Pilot: canvas update", obj));
                }
            }

            // Unknown IDs are skipped; validation already required every update ID to exist.
            foreach (var update in edit.UpdateNodes)
            {
                if (!objectMap.TryGetValue(update.Id, out var obj))
                    continue;
                // The generic object record is written before ApplyNodeChanges, so undo restores
                // the previous property values.
                if (recordUndo)
                    AddUndoRecord(undoRecordIds, doc.UndoUtil.RecordGenericObjectEvent("Pilot: canvas update", obj));
                // Nulls in the update mean "unchanged"; see ApplyNodeChanges.
                ApplyNodeChanges(obj, update);
                touchedGuids.Add(obj.InstanceGuid);
            }

            // Wires are added after all node changes, so they can connect nodes created earlier in
            // this edit.
            foreach (var connection in edit.AddConnections)
            {
                if (!TryResolveConnectionV2(objectMap, connection,
                        out IGH_Param source, out IGH_Param target, out string error))
                {
                    _errors.Add(error);
                    continue;
                }
                // Adding a wire that is already present is an error rather than a duplicate
                // source.
                if (target.Sources.Contains(source))
                {
                    _errors.Add("Wire already exists: " + ConnectionLabel(connection));
                    continue;
                }

                // As with removal, the undo record is written before the source list changes.
                RecordWireUndo(doc, target, recordUndo, undoRecordIds);
                target.AddSource(source);
                // Flatten, graft, simplify and reverse act on the whole target parameter, so they
                // affect every wire into it, not only the new one.
                ApplyConnectionModifiers(target, connection);
                TrackEndpointObjects(connection, objectMap, touchedGuids);
            }

            foreach (var group in edit.AddGroups)
            {
                var grasshopperGroup = new GH_Group();
                // A missing name becomes "Group".
                grasshopperGroup.NickName = group.Name ?? "Group";
                // The colour is used only with exactly three components and gets alpha 150;
                // otherwise the group keeps Grasshopper's default colour.
                if (group.Color != null && group.Color.Length == 3)
                    grasshopperGroup.Colour = Color.FromArgb(150, group.Color[0], group.Color[1], group.Color[2]);
                // Members are resolved by exact ID; validation already required every ID to be in
                // the final node set.
                foreach (var nodeId in group.NodeIds)
                {
                    if (objectMap.TryGetValue(nodeId, out var obj))
                        grasshopperGroup.AddObject(obj.InstanceGuid);
                }
                doc.AddObject(grasshopperGroup, false);
                if (recordUndo)
                    AddUndoRecord(undoRecordIds, doc.UndoUtil.RecordAddObjectEvent("Pilot: canvas update", grasshopperGroup));
            }

            // Checked last so any wire change the edit did not ask for, from whatever step,
            // becomes an error.
            ValidateWireInvariant(baselineWires, objectMap, edit);
        }

        /// <summary>
        /// Builds the ID-to-object map only from exact GUID matches. Entries whose object is no
        /// longer in the document drop out silently, and each entry scans the document object list
        /// once.
        /// </summary>
        private Dictionary<string, IGH_DocumentObject> BuildExactObjectMap(GH_Document doc)
        {
            var result = new Dictionary<string, IGH_DocumentObject>(StringComparer.Ordinal);
            foreach (var pair in _idToGuid)
            {
                var candidate = doc.Objects.FirstOrDefault(item => item.InstanceGuid == pair.Value);
                // Groups are excluded, so a group GUID cannot be used as a node endpoint.
                if (candidate != null && !(candidate is GH_Group))
                    result[pair.Key] = candidate;
            }
            return result;
        }

        /// <summary>
        /// Checks the edit's IDs and fields against the current objects and adds every problem to
        /// _errors instead of stopping at the first one.
        /// </summary>
        private void ValidateOperationIds(Dictionary<string, IGH_DocumentObject> objectMap, CanvasEditV2 edit)
        {
            // An edit with no operations at all is an error.
            if (edit.AddNodes.Count + edit.UpdateNodes.Count + edit.RemoveNodes.Count +
                edit.AddConnections.Count + edit.RemoveConnections.Count + edit.AddGroups.Count == 0)
            {
                _errors.Add("Canvas edit contains no operations.");
            }

            var addIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in edit.AddNodes)
            {
                // The else-if chain reports only the first of: missing ID or position, duplicate
                // ID within the add list, or collision with an existing node.
                if (string.IsNullOrWhiteSpace(node.Id) || node.Position == null)
                    _errors.Add("Every added node needs an ID and final position.");
                else if (!addIds.Add(node.Id))
                    _errors.Add("Duplicate added node ID: " + node.Id);
                else if (objectMap.ContainsKey(node.Id))
                    _errors.Add("Cannot add existing node: " + node.Id);
                // NaN and infinite coordinates are rejected because they would be copied directly
                // into the pivot.
                if (node.Position != null &&
                    (float.IsNaN(node.Position.X) || float.IsInfinity(node.Position.X) ||
                     float.IsNaN(node.Position.Y) || float.IsInfinity(node.Position.Y)))
                    _errors.Add($"Node {node.Id} has an invalid final position.");

                // Non-special types must carry a parseable component GUID; the five special names
                // are created by type name instead.
                if (!IsSpecialV2Type(node.Type) && !Guid.TryParse(node.ComponentId, out _))
                    _errors.Add($"Node {node.Id} requires an exact component GUID.");
                // A range needs exactly two values with the minimum strictly below the maximum;
                // [5,5] and [10,0] are both rejected.
                if (node.Range != null && (node.Range.Length != 2 || node.Range[0] >= node.Range[1]))
                    _errors.Add($"Node {node.Id} has an invalid slider range.");
                ValidateAddNodeFields(node);
            }

            var updateIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in edit.UpdateNodes)
            {
                // Each update ID may appear once, must exist, and must not also be added.
                if (!updateIds.Add(node.Id))
                    _errors.Add("Duplicate updated node ID: " + node.Id);
                if (!objectMap.ContainsKey(node.Id))
                    _errors.Add("Cannot update unknown node: " + node.Id);
                if (addIds.Contains(node.Id))
                    _errors.Add("Conflicting node operations: " + node.Id);
                if (node.Position != null &&
                    (float.IsNaN(node.Position.X) || float.IsInfinity(node.Position.X) ||
                     float.IsNaN(node.Position.Y) || float.IsInfinity(node.Position.Y)))
                    _errors.Add($"Node {node.Id} has an invalid final position.");
                if (node.Range != null && (node.Range.Length != 2 || node.Range[0] >= node.Range[1]))
                    _errors.Add($"Node {node.Id} has an invalid slider range.");
                // Field checks need the real object, so they run only for IDs that exist.
                if (objectMap.TryGetValue(node.Id, out var existing))
                    ValidateUpdateNodeFields(existing, node);
            }

            var removeIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var nodeId in edit.RemoveNodes)
            {
                // A node cannot be removed twice, removed while unknown, or also added or updated
                // in the same edit.
                if (!removeIds.Add(nodeId))
                    _errors.Add("Duplicate removed node ID: " + nodeId);
                if (!objectMap.ContainsKey(nodeId))
                    _errors.Add("Cannot remove unknown node: " + nodeId);
                if (addIds.Contains(nodeId) || updateIds.Contains(nodeId))
                    _errors.Add("Conflicting node operations: " + nodeId);
            }

            // Groups must name nodes that exist after the edit. Example: existing {a,b}, remove
            // [b], add [c] gives {a,c}, so a group listing b is an error.
            var finalIds = new HashSet<string>(objectMap.Keys, StringComparer.Ordinal);
            finalIds.ExceptWith(removeIds);
            finalIds.UnionWith(addIds);
            foreach (var group in edit.AddGroups)
            {
                // Empty or null groups are rejected because an empty GH_Group would still be
                // added.
                if (group == null || group.NodeIds == null || group.NodeIds.Count == 0)
                {
                    _errors.Add("Every group must contain at least one node.");
                    continue;
                }
                foreach (var nodeId in group.NodeIds.Where(id => !finalIds.Contains(id)))
                    _errors.Add("Group references unknown node: " + nodeId);
            }

            // Endpoints are checked later when each connection is resolved; here only the
            // modifiers are checked.
            foreach (var connection in edit.AddConnections.Concat(edit.RemoveConnections))
            {
                if (connection == null)
                    continue;
                if (connection.Flatten == true && connection.Graft == true)
                    _errors.Add("Connection cannot flatten and graft the same target: " + ConnectionLabel(connection));
            }
        }

        /// <summary>
        /// These five names take the type switch in CreateObject and need no component GUID; the
        /// generic "Script" name is not included, so in V2 it needs a GUID.
        /// </summary>
        private bool IsSpecialV2Type(string type)
        {
            return type == "NumberSlider" || type == "Panel" || type == "BooleanToggle" ||
                   type == "CSharpScript" || type == "PythonScript";
        }

        /// <summary>
        /// Checks that the fields present suit the requested special type.
        /// </summary>
        private void ValidateAddNodeFields(CanvasAddNodeV2 node)
        {
            // Only sliders, panels and toggles take a Value, only sliders take a Range, and only
            // the two script types take code or script parameters.
            bool supportsValue = node.Type == "NumberSlider" || node.Type == "Panel" || node.Type == "BooleanToggle";
            bool isScript = node.Type == "CSharpScript" || node.Type == "PythonScript";
            if (node.Value != null && !supportsValue)
                _errors.Add($"Node {node.Id} does not support a direct value.");
            if (node.Range != null && node.Type != "NumberSlider")
                _errors.Add($"Node {node.Id} does not support a slider range.");
            if (!isScript && (node.Code != null || node.ScriptInputs != null || node.ScriptOutputs != null))
                _errors.Add($"Node {node.Id} is not a script component.");
            // IsNumericValue tests the boxed runtime type, so a JSON number passes but a numeric
            // string such as "5" fails.
            if (node.Type == "NumberSlider" && node.Value != null && !IsNumericValue(node.Value))
                _errors.Add($"Node {node.Id} requires a numeric slider value.");
            if (node.Type == "BooleanToggle" && node.Value != null && !(node.Value is bool))
                _errors.Add($"Node {node.Id} requires a boolean toggle value.");
            // Without a range in the request, the value is checked later in CreateSlider against
            // the new slider's default bounds.
            if (node.Type == "NumberSlider" && node.Value != null)
            {
                if (node.Range != null && node.Range.Length == 2 && IsNumericValue(node.Value))
                {
                    // Example: range [0,10] with value 12 fails here, while value 10 passes
                    // because the bounds are inclusive.
                    double value = Convert.ToDouble(node.Value);
                    if (value < node.Range[0] || value > node.Range[1])
                        _errors.Add($"Node {node.Id} slider value must be inside its range.");
                }
            }
        }

        /// <summary>
        /// Checks update fields against the actual object type instead of a declared type name.
        /// </summary>
        private void ValidateUpdateNodeFields(IGH_DocumentObject obj, CanvasUpdateNodeV2 node)
        {
            bool supportsValue = obj is GH_NumberSlider || obj is GH_Panel || obj is GH_BooleanToggle;
            // Script detection is left to ScriptSync, the same test used when applying the code.
            bool isScript = ScriptSync.IsScriptComponent(obj);
            if (node.Value != null && !supportsValue)
                _errors.Add($"Node {node.Id} does not support a direct value.");
            if (node.Range != null && !(obj is GH_NumberSlider))
                _errors.Add($"Node {node.Id} does not support a slider range.");
            if (!isScript && (node.Code != null || node.ScriptInputs != null || node.ScriptOutputs != null))
                _errors.Add($"Node {node.Id} is not a script component.");

            if (obj is GH_NumberSlider slider && node.Value != null)
            {
                if (!IsNumericValue(node.Value))
                {
                    _errors.Add($"Node {node.Id} requires a numeric slider value.");
                }
                else
                {
                    // The value is checked against the new range when one is given, otherwise
                    // against the slider's current range. Example: current 0..10, update value 15
                    // with range [0,20] passes, but value 15 alone fails.
                    double minimum = node.Range?.Length == 2 ? node.Range[0] : (double)slider.Slider.Minimum;
                    double maximum = node.Range?.Length == 2 ? node.Range[1] : (double)slider.Slider.Maximum;
                    double value = Convert.ToDouble(node.Value);
                    if (value < minimum || value > maximum)
                        _errors.Add($"Node {node.Id} slider value must be inside its range.");
                }
            }
            // Toggles accept only a real boolean, not "true" as text.
            if (obj is GH_BooleanToggle && node.Value != null && !(node.Value is bool))
                _errors.Add($"Node {node.Id} requires a boolean toggle value.");
        }

        /// <summary>
        /// Matches any boxed built-in numeric type; strings, booleans and null return false.
        /// </summary>
        private bool IsNumericValue(object value)
        {
            return value is byte || value is sbyte || value is short || value is ushort ||
                   value is int || value is uint || value is long || value is ulong ||
                   value is float || value is double || value is decimal;
        }

        /// <summary>
        /// ComponentId is dropped for special types so CreateObject creates them by type switch and
        /// can apply their values.
        /// </summary>
        private CanvasNode ToCanvasNode(CanvasAddNodeV2 node)
        {
            return new CanvasNode
            {
                Type = node.Type,
                ComponentId = IsSpecialV2Type(node.Type) ? null : node.ComponentId,
                Position = new[] { node.Position.X, node.Position.Y },
                Nickname = node.Nickname,
                Value = node.Value,
                Range = node.Range,
                Code = node.Code,
                ScriptInputs = node.ScriptInputs,
                ScriptOutputs = node.ScriptOutputs
            };
        }

        /// <summary>
        /// Any change field left null keeps the object's current value, so an update can touch a
        /// single property.
        /// </summary>
        private void ApplyNodeChanges(IGH_DocumentObject obj, CanvasUpdateNodeV2 changes)
        {
            if (changes.Position != null)
            {
                if (obj.Attributes == null)
                    obj.CreateAttributes();
                obj.Attributes.Pivot = new PointF(changes.Position.X, changes.Position.Y);
            }
            if (changes.Nickname != null)
                obj.NickName = changes.Nickname;

            // Failures while applying values become one error message; in ApplyV2 that error turns
            // the commit into a rollback.
            try
            {
                if (obj is GH_NumberSlider slider)
                {
                    // The range is set before the value so a value valid only in the new range can
                    // be stored.
                    if (changes.Range != null && changes.Range.Length == 2)
                        SetSliderRange(slider, changes.Range[0], changes.Range[1]);
                    // The double-to-decimal cast throws OverflowException for values outside
                    // decimal's range, which the catch below records.
                    if (changes.Value != null)
                        slider.SetSliderValue((decimal)Convert.ToDouble(changes.Value));
                }
                else if (obj is GH_Panel panel && changes.Value != null)
                {
                    // Any Value is stored as text through ToString, so a boolean becomes "True" or
                    // "False".
                    panel.SetUserText(changes.Value.ToString());
                }
                else if (obj is GH_BooleanToggle toggle && changes.Value != null)
                {
                    // Validation has ensured a toggle's Value is a boolean, so this conversion
                    // just unboxes it.
                    toggle.Value = Convert.ToBoolean(changes.Value);
                }

                // Parameters are configured before the code, matching InjectScriptIfNeeded's
                // order.
                if (ScriptSync.IsScriptComponent(obj))
                {
                    if (changes.ScriptInputs != null || changes.ScriptOutputs != null)
                        ScriptSync.ConfigureScriptParams(obj, changes.ScriptInputs, changes.ScriptOutputs);
                    if (changes.Code != null && !ScriptSync.WriteCode(obj, changes.Code))
                        _errors.Add($"Failed to update script code for {obj.NickName}.");
                }

                // Layout is refreshed so bounds match the new nickname, value or parameters.
                obj.Attributes?.ExpireLayout();
                obj.Attributes?.PerformLayout();
            }
            catch (Exception ex)
            {
                _errors.Add($"Failed to update {obj.NickName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the slider bounds in an order that avoids a minimum above the maximum in between.
        /// Example: current 0..10, new 20..30: the new minimum exceeds the current maximum, so the
        /// maximum becomes 30 first. Current 0..10, new -5..5 sets the minimum first. The casts to
        /// decimal throw OverflowException for doubles outside decimal's range.
        /// </summary>
        private void SetSliderRange(GH_NumberSlider slider, double minimum, double maximum)
        {
            decimal newMinimum = (decimal)minimum;
            decimal newMaximum = (decimal)maximum;
            if (newMinimum > slider.Slider.Maximum)
            {
                slider.Slider.Maximum = newMaximum;
                slider.Slider.Minimum = newMinimum;
            }
            else
            {
                slider.Slider.Minimum = newMinimum;
                slider.Slider.Maximum = newMaximum;
            }
        }

        /// <summary>
        /// Resolves both endpoints only through exact IDs in objectMap and ports by index,
        /// optionally cross-checked by name; on failure exactly one error message is returned.
        /// </summary>
        private bool TryResolveConnectionV2(Dictionary<string, IGH_DocumentObject> objectMap,
            CanvasConnectionV2 connection, out IGH_Param source, out IGH_Param target, out string error)
        {
            source = null;
            target = null;
            error = null;
            // Checks for null endpoints first, so the lookups below can read NodeId safely.
            if (connection?.From == null || connection.To == null)
            {
                error = "Connection endpoints are required.";
                return false;
            }
            if (!objectMap.TryGetValue(connection.From.NodeId, out var sourceObject))
            {
                error = "Exact source node not found: " + connection.From.NodeId;
                return false;
            }
            if (!objectMap.TryGetValue(connection.To.NodeId, out var targetObject))
            {
                error = "Exact target node not found: " + connection.To.NodeId;
                return false;
            }
            // The source is resolved among outputs and the target among inputs; error carries the
            // port problem from whichever side failed.
            source = ResolveIndexedPort(sourceObject, connection.From, output: true, out error);
            if (source == null)
                return false;
            target = ResolveIndexedPort(targetObject, connection.To, output: false, out error);
            return target != null;
        }

        /// <summary>
        /// Components choose from their output or input list by index. A standalone parameter such
        /// as a slider or panel is itself the only port, at index 0. Any other object has no ports.
        /// </summary>
        private IGH_Param ResolveIndexedPort(IGH_DocumentObject obj, CanvasEndpointV2 endpoint, bool output, out string error)
        {
            error = null;
            IGH_Param param;
            if (obj is IGH_Component component)
            {
                var ports = output ? component.Params.Output : component.Params.Input;
                // The index must lie in 0 to Count-1; the message includes the port count to help
                // correct it.
                if (endpoint.PortIndex < 0 || endpoint.PortIndex >= ports.Count)
                {
                    error = $"{(output ? "Output" : "Input")} index {endpoint.PortIndex} is invalid for {endpoint.NodeId} ({ports.Count} ports).";
                    return null;
                }
                param = ports[endpoint.PortIndex];
            }
            else if (obj is IGH_Param directParam)
            {
                if (endpoint.PortIndex != 0)
                {
                    error = "Standalone parameter " + endpoint.NodeId + " only has port index 0.";
                    return null;
                }
                param = directParam;
            }
            else
            {
                error = "Node " + endpoint.NodeId + " has no connectable ports.";
                return null;
            }
            // The name cross-check is optional, but when a name is given it must match the port at
            // the requested index, which guards against shifted indexes.
            if (!string.IsNullOrWhiteSpace(endpoint.PortName) && !PortNameMatches(param, endpoint.PortName, output))
            {
                error = $"Port cross-check failed for {endpoint.NodeId}[{endpoint.PortIndex}]: expected {param.NickName}, received {endpoint.PortName}.";
                return null;
            }
            return param;
        }

        /// <summary>
        /// A name matches when it equals the port's NickName or Name, ignoring case, or when it is
        /// a generic word for the direction: "input" or "in" for inputs, "output" or "out" for
        /// outputs. Example: "out" passes for any output index.
        /// </summary>
        private bool PortNameMatches(IGH_Param param, string requestedName, bool output)
        {
            if (string.Equals(param.NickName, requestedName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(param.Name, requestedName, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!output)
                return requestedName.Equals("input", StringComparison.OrdinalIgnoreCase) ||
                       requestedName.Equals("in", StringComparison.OrdinalIgnoreCase);
            return requestedName.Equals("output", StringComparison.OrdinalIgnoreCase) ||
                   requestedName.Equals("out", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Flatten true wins over Graft true, which validation has already forbidden together. An
        /// explicit false on either resets the mapping to None, and leaving both null keeps the
        /// target's current mapping. Simplify and Reverse change only when present.
        /// </summary>
        private void ApplyConnectionModifiers(IGH_Param target, CanvasConnectionV2 connection)
        {
            if (connection.Flatten == true)
                target.DataMapping = GH_DataMapping.Flatten;
            else if (connection.Graft == true)
                target.DataMapping = GH_DataMapping.Graft;
            else if (connection.Flatten.HasValue || connection.Graft.HasValue)
                target.DataMapping = GH_DataMapping.None;
            if (connection.Simplify.HasValue)
                target.Simplify = connection.Simplify.Value;
            if (connection.Reverse.HasValue)
                target.Reverse = connection.Reverse.Value;
        }

        /// <summary>
        /// Builds a key for every wire whose two ends are both mapped objects; wires from unmapped
        /// sources are left out, so before and after snapshots compare like with like.
        /// </summary>
        private HashSet<string> CaptureWireKeys(Dictionary<string, IGH_DocumentObject> objectMap)
        {
            var reverse = objectMap.ToDictionary(pair => pair.Value.InstanceGuid, pair => pair.Key);
            var wires = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in objectMap)
            {
                if (item.Value is IGH_Component component)
                {
                    // Component inputs are keyed by their input index; a standalone parameter's
                    // incoming wires use index 0.
                    for (int inputIndex = 0; inputIndex < component.Params.Input.Count; inputIndex++)
                    {
                        foreach (var source in component.Params.Input[inputIndex].Sources)
                        {
                            if (TryGetSourceEndpoint(source, reverse, out string sourceId, out int outputIndex))
                                wires.Add(WireKey(sourceId, outputIndex, item.Key, inputIndex));
                        }
                    }
                }
                else if (item.Value is IGH_Param param)
                {
                    foreach (var source in param.Sources)
                    {
                        if (TryGetSourceEndpoint(source, reverse, out string sourceId, out int outputIndex))
                            wires.Add(WireKey(sourceId, outputIndex, item.Key, 0));
                    }
                }
            }
            return wires;
        }

        /// <summary>
        /// Finds the canvas ID and output index of the object that owns a source parameter.
        /// </summary>
        private bool TryGetSourceEndpoint(IGH_Param source, Dictionary<Guid, string> reverse,
            out string sourceId, out int outputIndex)
        {
            sourceId = null;
            outputIndex = 0;
            // GetTopLevel climbs from an output parameter to the component that owns it; a
            // standalone parameter is its own top-level object.
            var owner = source.Attributes?.GetTopLevel?.DocObject;
            if (owner == null || !reverse.TryGetValue(owner.InstanceGuid, out sourceId))
                return false;
            if (owner is IGH_Component component)
                outputIndex = component.Params.Output.IndexOf(source);
            // Components report the source's output index; standalone parameters keep 0. An index
            // of -1 from IndexOf means the source is not among the owner's outputs, so the wire is
            // skipped.
            return outputIndex >= 0;
        }

        /// <summary>
        /// The expected wire set is the baseline minus removed wires, minus every wire touching a
        /// removed node, plus added wires. It is compared with the wires actually present, and up
        /// to ten differences in each direction are reported as errors.
        /// </summary>
        private void ValidateWireInvariant(HashSet<string> baseline,
            Dictionary<string, IGH_DocumentObject> objectMap, CanvasEditV2 edit)
        {
            var expected = new HashSet<string>(baseline, StringComparer.Ordinal);
            foreach (var removeConnection in edit.RemoveConnections)
                expected.Remove(WireKey(removeConnection));
            foreach (var removeNode in edit.RemoveNodes)
                expected.RemoveWhere(key => WireTouchesNode(key, removeNode));
            foreach (var addConnection in edit.AddConnections)
                expected.Add(WireKey(addConnection));

            var actual = CaptureWireKeys(objectMap);
            // Take(10) caps the report so a large unexpected change does not flood the error list.
            foreach (var missing in expected.Except(actual).Take(10))
                _errors.Add("Unexpected wire deletion during preflight: " + missing);
            foreach (var unexpected in actual.Except(expected).Take(10))
                _errors.Add("Unexpected wire addition during preflight: " + unexpected);
        }

        private string WireKey(CanvasConnectionV2 connection)
        {
            return WireKey(connection.From.NodeId, connection.From.PortIndex,
                connection.To.NodeId, connection.To.PortIndex);
        }

        /// <summary>
        /// Example: source "a" output 0 to target "b" input 2 gives "a:O0&gt;b:I2".
        /// </summary>
        private string WireKey(string sourceId, int outputIndex, string targetId, int inputIndex)
        {
            return $"{sourceId}:O{outputIndex}>{targetId}:I{inputIndex}";
        }

        /// <summary>
        /// Example for node "b": "b:O1&gt;c:I0" matches as source and "a:O0&gt;b:I2" as target,
        /// while "ab:O0&gt;c:I0" matches neither, because the ID must be followed by ":O" at the
        /// start or preceded by "&gt;".
        /// </summary>
        private bool WireTouchesNode(string key, string nodeId)
        {
            return key.StartsWith(nodeId + ":O", StringComparison.Ordinal) ||
                   key.Contains(">" + nodeId + ":I");
        }

        /// <summary>
        /// Inflate grows each side, so the padded rectangle reaches 100 further left and right and
        /// 50 further up and down. RectangleF.IntersectsWith ignores touching edges: with a
        /// candidate's right edge at 100, another node starting at X 199 collides and one at 200
        /// does not.
        /// </summary>
        private void ValidatePlacedNodeCollisions(Dictionary<string, IGH_DocumentObject> objectMap,
            CanvasEditV2 edit, List<string> errors, ref int collisionCount)
        {
            // Only check added nodes and repositioned nodes.
            // Pre-existing nodes may already overlap — the agent just placed what's asked.
            var candidateIds = new HashSet<string>(edit.AddNodes.Select(node => node.Id), StringComparer.Ordinal);
            // Updates that only change values and keep their position are not checked.
            foreach (var updateNode in edit.UpdateNodes.Where(node => node.Position != null))
                candidateIds.Add(updateNode.Id);

            // Candidates must be in the staged map and have attributes; IDs that failed to be
            // created are left to their own error.
            var candidates = candidateIds.Where(objectMap.ContainsKey)
                .Select(id => new { Id = id, Object = objectMap[id] })
                .Where(item => item.Object.Attributes != null).ToList();

            // Candidates are excluded from others, so a pair of two placed nodes is checked only
            // once, in phase 2.
            var others = objectMap.Where(pair => !candidateIds.Contains(pair.Key) && pair.Value.Attributes != null).ToList();

            // Phase 1: existing → new
            foreach (var candidate in candidates)
            {
                var candidateBounds = candidate.Object.Attributes.Bounds;
                var padded = candidateBounds;
                padded.Inflate(100f, 50f);
                foreach (var other in others)
                {
                    var otherBounds = other.Value.Attributes.Bounds;
                    if (!padded.IntersectsWith(otherBounds))
                        continue;
                    // Each colliding pair adds one error and one count.
                    collisionCount++;
                    errors.Add(
                        $"Layout clearance: {candidate.Id} {FormatBounds(candidateBounds)} is too close to {other.Key} {FormatBounds(otherBounds)}. " +
                        "Keep 100px horizontal and 50px vertical clearance.");
                }
            }

            // Phase 2: new → new
            for (int i = 0; i < candidates.Count; i++)
            {
                // Only pairs with j after i are tested; since both sides get the same clearance,
                // checking A against B is enough.
                var boundsA = candidates[i].Object.Attributes.Bounds;
                var paddedA = boundsA;
                paddedA.Inflate(100f, 50f);
                for (int j = i + 1; j < candidates.Count; j++)
                {
                    if (!paddedA.IntersectsWith(candidates[j].Object.Attributes.Bounds))
                        continue;
                    collisionCount++;
                    errors.Add($"Layout clearance: {candidates[i].Id} {FormatBounds(boundsA)} is too close to {candidates[j].Id} {FormatBounds(candidates[j].Object.Attributes.Bounds)}. Keep 100px horizontal and 50px vertical clearance.");
                }
            }
        }

        /// <summary>
        /// Bounds are rounded to whole units to keep messages short.
        /// </summary>
        private string FormatBounds(RectangleF bounds)
        {
            return $"[{bounds.X:F0},{bounds.Y:F0},{bounds.Width:F0},{bounds.Height:F0}]";
        }

        private string ConnectionLabel(CanvasConnectionV2 connection)
        {
            return $"{connection.From.NodeId}[{connection.From.PortIndex}] → {connection.To.NodeId}[{connection.To.PortIndex}]";
        }

        /// <summary>
        /// Endpoints not in objectMap are skipped, so the touched set has only existing objects.
        /// </summary>
        private void TrackEndpointObjects(CanvasConnectionV2 connection, Dictionary<string, IGH_DocumentObject> objectMap, HashSet<Guid> touchedGuids)
        {
            if (objectMap.TryGetValue(connection.From.NodeId, out var source))
                touchedGuids.Add(source.InstanceGuid);
            if (objectMap.TryGetValue(connection.To.NodeId, out var target))
                touchedGuids.Add(target.InstanceGuid);
        }

        /// <summary>
        /// Does nothing during preflight; otherwise the wire event must be recorded before the
        /// target's sources change.
        /// </summary>
        private void RecordWireUndo(GH_Document doc, IGH_Param target, bool recordUndo, List<Guid> undoRecordIds)
        {
            if (!recordUndo)
                return;
            AddUndoRecord(undoRecordIds, doc.UndoUtil.RecordWireEvent("Pilot: canvas update", target));
        }

        /// <summary>
        /// Empty record IDs and a null list, as in preflight, are ignored.
        /// </summary>
        private void AddUndoRecord(List<Guid> recordIds, Guid recordId)
        {
            if (recordIds != null && recordId != Guid.Empty)
                recordIds.Add(recordId);
        }

        /// <summary>
        /// Merges a fresh duplicate of the backup, so the backup is not consumed by the merge and
        /// ApplyV2 can still dispose it.
        /// </summary>
        private void RestoreDocumentObjects(GH_Document doc, GH_Document backup)
        {
            var duplicate = GH_Document.DuplicateDocument(backup);
            if (duplicate == null)
                throw new InvalidOperationException("Could not duplicate transaction backup.");
            try
            {
                // ToList takes a snapshot so the object list can be removed from while it is
                // enumerated.
                doc.RemoveObjects(doc.Objects.ToList(), false);
                // A refused merge becomes an exception so ApplyV2 reports the rollback as failed.
                if (!doc.MergeDocument(duplicate, true, false))
                    throw new InvalidOperationException("Grasshopper rejected the transaction backup.");
            }
            finally
            {
                duplicate.Dispose();
            }
        }

        /// <summary>
        /// Copies into the existing dictionaries instead of assigning new ones, because the fields
        /// are readonly; the arguments can be the snapshots they came from.
        /// </summary>
        private void RestoreMapping(Dictionary<string, Guid> idToGuid, Dictionary<Guid, string> guidToId)
        {
            _idToGuid.Clear();
            _guidToId.Clear();
            foreach (var pair in idToGuid)
                _idToGuid[pair.Key] = pair.Value;
            foreach (var pair in guidToId)
                _guidToId[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Maps each current canvas ID to the matching object in the duplicate. It relies on the
        /// duplicate listing non-group objects in the same order as the source, checked by count
        /// and by ComponentGuid at the same index. Example: the source has [A slider, B panel] and
        /// the mapping {s→A}; if the duplicate has new GUIDs [A', B'], s maps to A' because both
        /// are sliders at index 0.
        /// </summary>
        private bool TryLoadDuplicateMapping(GH_Document source, GH_Document duplicate,
            Dictionary<string, Guid> sourceMapping, out string error)
        {
            error = null;
            var sourceObjects = source.Objects.Where(obj => !(obj is GH_Group)).ToList();
            var duplicateObjects = duplicate.Objects.Where(obj => !(obj is GH_Group)).ToList();
            // A count mismatch means index pairing cannot be trusted, so staging is refused.
            if (sourceObjects.Count != duplicateObjects.Count)
            {
                error = "The staging document did not preserve the canvas object count.";
                return false;
            }

            var sourceGuids = sourceObjects.Select((obj, index) => new { obj.InstanceGuid, Index = index })
                .ToDictionary(item => item.InstanceGuid, item => item.Index);
            var duplicateGuids = new HashSet<Guid>(duplicateObjects.Select(obj => obj.InstanceGuid));
            var duplicateMapping = new Dictionary<string, Guid>(StringComparer.Ordinal);
            foreach (var pair in sourceMapping)
            {
                // If the duplicate kept the source GUID, the mapping is copied as it is.
                if (duplicateGuids.Contains(pair.Value))
                {
                    duplicateMapping[pair.Key] = pair.Value;
                    continue;
                }
                // An entry whose GUID is not in the source document is skipped here, which then
                // fails the completeness check below.
                if (!sourceGuids.TryGetValue(pair.Value, out int index))
                    continue;
                var sourceObject = sourceObjects[index];
                var duplicateObject = duplicateObjects[index];
                if (sourceObject.ComponentGuid != duplicateObject.ComponentGuid)
                {
                    error = $"The staging document changed object identity at index {index}.";
                    return false;
                }
                duplicateMapping[pair.Key] = duplicateObject.InstanceGuid;
            }
            // Every mapped node must be present in the staging copy, otherwise the staged edit
            // could differ from the real one.
            if (duplicateMapping.Count != sourceMapping.Count)
            {
                error = "The staging document could not map every current canvas node.";
                return false;
            }

            var reverse = duplicateMapping.ToDictionary(pair => pair.Value, pair => pair.Key);
            // Installs the staging mapping as the live one; ApplyV2 restores the original in its
            // finally block.
            RestoreMapping(duplicateMapping, reverse);
            return true;
        }

        /// <summary>
        /// Get the last placed object in incremental mode.
        /// </summary>
        public IGH_DocumentObject GetLastPlacedObject()
        {
            // Returns null before any node was created and after RollbackIncrementalNodes.
            return _lastPlacedObject;
        }

        /// <summary>
        /// Initialize incremental deserialization state.
        /// </summary>
        public void BeginIncremental(GH_Document doc)
        {
            // Resets the per-session state; the ID maps themselves persist across sessions.
            _errors.Clear();
            _incrementalMap = new Dictionary<string, IGH_DocumentObject>();
            _incrementalNodeIds = new HashSet<string>();
            _incrementalLayoutIntents = new Dictionary<string, CanvasLayoutIntent>();
            _incrementalLayoutHints = new Dictionary<string, (int col, int row)>();
            _usedColumnLayout = false;

            // Mapped document objects, excluding groups, seed the session map so a streamed ID
            // that already exists is updated instead of created again.
            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                var id = FindIdByGuid(obj.InstanceGuid);
                if (id != null)
                    _incrementalMap[id] = obj;
            }

            // Seed column tracker with existing document objects
            _colTracker = new ColumnLayoutTracker(50f, 100f);
            // The tracker is built with base (50, 100), but InitFromExisting replaces both bases
            // from the existing objects when the document has any.
            _colTracker.InitFromExisting(doc);
        }

        /// <summary>
        /// Place a single node immediately during incremental deserialization.
        /// Positions are set before AddObject.
        /// </summary>
        public void PlaceNodeIncremental(GH_Document doc, string nodeId, CanvasNode node)
        {
            // The session starts on its own on the first call, so BeginIncremental is needed only
            // for an explicit reset.
            if (_incrementalMap == null)
                BeginIncremental(doc);

            // Recorded before anything can fail, so a node that could not be created still counts
            // as touched for wire clearing and layout exclusion.
            _incrementalNodeIds.Add(nodeId);

            Log($"PlaceNodeIncremental: {nodeId} type={node.Type} c={node.Column} r={node.Row} p=[{node.Position?[0]},{node.Position?[1]}]");

            // The latest definition wins: a node streamed again without an intent drops the one
            // recorded earlier.
            if (HasLayoutIntent(node?.Layout))
                _incrementalLayoutIntents[nodeId] = node.Layout;
            else
                _incrementalLayoutIntents.Remove(nodeId);

            // Same rule for column hints; a missing row becomes 0.
            if (node.Column.HasValue)
                _incrementalLayoutHints[nodeId] = (node.Column.Value, node.Row ?? 0);
            else
                _incrementalLayoutHints.Remove(nodeId);

            // Reuse existing object or create new one
            if (_incrementalMap.TryGetValue(nodeId, out var obj))
            {
                // A type change removes the old object and its mapping, then falls through to
                // create a new object under the same ID.
                if (IsTypeChanged(obj, node))
                {
                    doc.RemoveObject(obj, false);
                    if (_idToGuid.TryGetValue(nodeId, out var oldGuid))
                        _guidToId.Remove(oldGuid);
                    _idToGuid.Remove(nodeId);
                    _incrementalMap.Remove(nodeId);
                }
                else
                {
                    // A reused object is updated in place, keeping its wires, and is already in
                    // the document, so it returns without AddObject.
                    UpdateObject(obj, node);
                    InjectScriptIfNeeded(obj, node);

                    // Passing no occupied list makes TryApplyLayoutIntent collect occupancy from
                    // the whole document, excluding only this node.
                    if (HasLayoutIntent(node?.Layout) &&
                        TryApplyLayoutIntent(doc, _incrementalMap, nodeId, obj, node.Layout, occupiedBounds: null))
                    {
                        _usedColumnLayout = true;
                    }
                    else if (node.Column.HasValue && _colTracker != null)
                    {
                        // Place advances the column's next Y, so placing the same node again uses
                        // a new slot below.
                        _colTracker.Place(node.Column.Value, node.Row ?? 0, obj);
                        _usedColumnLayout = true;
                        Log($"  Repositioned existing node {nodeId} to c={node.Column} r={node.Row}");
                    }
                    return;
                }
            }

            // Reached for new IDs and for type-changed ones whose old object was just removed.
            var newObj = CreateObject(node);
            if (newObj == null)
            {
                _errors.Add($"Could not create component: {node.Type} (id: {nodeId})");
                return;
            }

            if (newObj.Attributes == null)
                newObj.CreateAttributes();

            // The anchor must already be in the session map; if it arrives later, this placement
            // falls back to the column or raw position and FinalizePost applies the intent again.
            if (HasLayoutIntent(node?.Layout) &&
                TryApplyLayoutIntent(doc, _incrementalMap, nodeId, newObj, node.Layout, occupiedBounds: null))
            {
                _usedColumnLayout = true;
            }
            else if (node.Column.HasValue && _colTracker != null)
            {
                _colTracker.Place(node.Column.Value, node.Row ?? 0, newObj);
                _usedColumnLayout = true;
            }
            else if (node.Position != null && node.Position.Length >= 2)
            {
                // A raw position is used only when neither an intent nor a column placed the node.
                newObj.Attributes.Pivot = new PointF(node.Position[0], node.Position[1]);
            }

            if (!string.IsNullOrEmpty(node.Nickname))
                newObj.NickName = node.Nickname;

            // The mapping is recorded before AddObject, so later streamed nodes can anchor to or
            // connect to this one at once.
            _idToGuid[nodeId] = newObj.InstanceGuid;
            _guidToId[newObj.InstanceGuid] = nodeId;
            _incrementalMap[nodeId] = newObj;
            _lastPlacedObject = newObj;

            // Script code and parameters are injected before the object enters the document.
            InjectScriptIfNeeded(newObj, node);
            doc.AddObject(newObj, false);
        }

        /// <summary>
        /// Complete deferred work after all nodes are placed: connections, groups,
        /// layout, and a deferred re-solve.
        /// </summary>
        public void FinalizeIncremental(GH_Document doc, string mode, List<CanvasConnection> connections, List<string> remove, List<CanvasGroup> groups)
        {
            // Does nothing outside a session. Order matters: removals and wire clearing, then
            // connections, then layout, groups, the deferred solve and the session reset.
            if (_incrementalMap == null) return;

            // Stale wires of streamed nodes are cleared here before the connection list is
            // reapplied.
            FinalizeRemovals(doc, mode, remove, connections);

            if (connections != null && connections.Count > 0)
                ApplyConnections(doc, _incrementalMap, connections);

            FinalizePost(doc, mode, groups);
        }

        /// <summary>
        /// The first half of FinalizeIncremental, for callers that then send wires one by one
        /// through ApplySingleConnection and end with FinalizePost.
        /// </summary>
        public void FinalizeRemovals(GH_Document doc, string mode,
            List<string> remove, List<CanvasConnection> connections)
        {
            if (_incrementalMap == null) return;

            Log($"FinalizeRemovals: remove={remove?.Count ?? 0} connections={connections?.Count ?? 0} streamedNodes={_incrementalNodeIds?.Count ?? 0}");
            // Only IDs in the session map can be removed: objects mapped at session start or
            // placed during it.
            if (remove != null)
            {
                foreach (var removeId in remove)
                {
                    if (_incrementalMap.TryGetValue(removeId, out var obj))
                    {
                        doc.RemoveObject(obj, false);
                        if (_idToGuid.TryGetValue(removeId, out var guid))
                            _guidToId.Remove(guid);
                        _idToGuid.Remove(removeId);
                        _incrementalMap.Remove(removeId);
                    }
                }
            }

            // Wires are cleared only when connections will be reapplied, so a session without
            // connections keeps the existing wires of reused nodes.
            if (connections != null && connections.Count > 0)
                ClearConnectionsForNodes(doc, _incrementalMap, _incrementalNodeIds);
        }

        /// <summary>
        /// Returns null on success, and also when no session is active; otherwise it returns an
        /// error text instead of adding to Errors. Endpoints must be "node.param" with exactly one
        /// dot, so "a.b.c" is rejected.
        /// </summary>
        public string ApplySingleConnection(GH_Document doc, CanvasConnection conn)
        {
            if (_incrementalMap == null) return null;
            try
            {
                var fromParts = conn.From.Split('.');
                var toParts = conn.To.Split('.');
                if (fromParts.Length != 2 || toParts.Length != 2)
                    return $"Invalid connection format: {conn.From} → {conn.To}";

                // Node IDs go through the same fuzzy resolution as ApplyConnections, so a near
                // miss can still connect when exactly one node matches.
                bool srcFound = TryResolveObject(_incrementalMap, fromParts[0], out var sourceObj);
                bool tgtFound = TryResolveObject(_incrementalMap, toParts[0], out var targetObj);

                if (!srcFound || !tgtFound)
                {
                    var missing = !srcFound && !tgtFound ? $"both '{fromParts[0]}' and '{toParts[0]}'"
                        : !srcFound ? $"source '{fromParts[0]}'" : $"target '{toParts[0]}'";
                    // All known IDs are listed to make a misnamed endpoint easy to spot.
                    return $"Node not found ({missing}) for connection: {conn.From} → {conn.To} [map has: {string.Join(", ", _incrementalMap.Keys)}]";
                }

                var sourceParam = FindOutputParam(sourceObj, fromParts[1]);
                var targetParam = FindInputParam(targetObj, toParts[1]);
                if (sourceParam == null) return $"Output param not found: {conn.From}";
                if (targetParam == null) return $"Input param not found: {conn.To}";

                // Modifiers are only switched on; a false flag leaves the target's current setting
                // alone.
                targetParam.AddSource(sourceParam);
                if (conn.Flatten)
                    targetParam.DataMapping = GH_DataMapping.Flatten;
                else if (conn.Graft)
                    targetParam.DataMapping = GH_DataMapping.Graft;
                if (conn.Simplify)
                    targetParam.Simplify = true;
                if (conn.Reverse)
                    targetParam.Reverse = true;
            }
            catch (Exception ex)
            {
                return $"Connection error ({conn.From} → {conn.To}): {ex.Message}";
            }
            return null;
        }

        /// <summary>
        /// Does nothing outside a session. Lays out streamed nodes, adds groups, schedules one
        /// solve and ends the session.
        /// </summary>
        public void FinalizePost(GH_Document doc, string mode, List<CanvasGroup> groups)
        {
            if (_incrementalMap == null) return;

            Log($"FinalizePost: usedColumnLayout={_usedColumnLayout} groups={groups?.Count ?? 0}");
            // With intents present, each node whose intent was applied is taken out of the
            // column-hint pass; without intents, every hinted node goes through the column layout.
            if (_incrementalLayoutIntents != null && _incrementalLayoutIntents.Count > 0)
            {
                var appliedIntentIds = ApplyLayoutIntents(doc, _incrementalMap, _incrementalLayoutIntents, _incrementalNodeIds);
                _usedColumnLayout = true;

                // The null-conditional makes fallbackHints null when there are no hints, which the
                // check below handles.
                var fallbackHints = _incrementalLayoutHints?
                    .Where(kvp => !appliedIntentIds.Contains(kvp.Key))
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                if (fallbackHints != null && fallbackHints.Count > 0)
                {
                    ApplyColumnLayout(doc, _incrementalMap, fallbackHints, _incrementalNodeIds);
                    _usedColumnLayout = true;
                }
            }
            else if (_incrementalLayoutHints != null && _incrementalLayoutHints.Count > 0)
            {
                ApplyColumnLayout(doc, _incrementalMap, _incrementalLayoutHints, _incrementalNodeIds);
                _usedColumnLayout = true;
            }

            // Groups are resolved by exact ID in the session map; unknown IDs are skipped.
            if (groups != null && groups.Count > 0)
                ApplyGroups(doc, _incrementalMap, groups);

            // Single deferred solve to settle everything
            doc.ScheduleSolution(300, _ => { Log("ScheduleSolution: deferred solve running"); });

            // Session state is cleared while _idToGuid keeps the new nodes, so the next session or
            // Apply finds them again; _lastPlacedObject stays set.
            _incrementalMap = null;
            _incrementalNodeIds = null;
            _incrementalLayoutIntents = null;
            _incrementalLayoutHints = null;
            _colTracker = null;
        }

        /// <summary>
        /// Removes the objects of the given IDs through the global map, so it also removes nodes
        /// mapped before the session, then ends the session without scheduling a solve.
        /// </summary>
        public void RollbackIncrementalNodes(GH_Document doc, IEnumerable<string> nodeIds)
        {
            if (doc == null || nodeIds == null)
                return;

            // Distinct avoids handling an ID twice; unmapped IDs are skipped.
            foreach (var nodeId in nodeIds.Distinct().ToList())
            {
                if (!_idToGuid.TryGetValue(nodeId, out var guid))
                    continue;

                // Mapping entries are removed even when the object is already gone from the
                // document.
                var obj = doc.Objects.FirstOrDefault(o => o.InstanceGuid == guid);
                if (obj != null)
                    doc.RemoveObject(obj, false);

                _guidToId.Remove(guid);
                _idToGuid.Remove(nodeId);
                _incrementalMap?.Remove(nodeId);
                _incrementalNodeIds?.Remove(nodeId);
            }

            _lastPlacedObject = null;
            _incrementalMap = null;
            _incrementalNodeIds = null;
            _incrementalLayoutIntents = null;
            _incrementalLayoutHints = null;
            _colTracker = null;
        }

        // --- Component Creation ---

        private IGH_DocumentObject CreateObject(CanvasNode node)
        {
            // Preferred path: exact component identity from the v2 schema. Special types take the
            // type switch, so their values are set.
            if (!string.IsNullOrWhiteSpace(node.ComponentId) && !IsSpecialV2Type(node.Type))
            {
                // An unparseable GUID is reported and nothing is created; the name fallbacks below
                // are not tried.
                if (!Guid.TryParse(node.ComponentId, out var componentGuid))
                {
                    _errors.Add("Invalid component GUID: " + node.ComponentId);
                    return null;
                }

                // The first non-obsolete proxy with this exact GUID is used; obsolete proxies
                // cannot be created this way.
                var proxyByGuid = Instances.ComponentServer.ObjectProxies
                    .FirstOrDefault(proxy => !proxy.Obsolete && proxy.Guid == componentGuid);
                if (proxyByGuid == null)
                {
                    _errors.Add("Installed component not found for GUID: " +
                        node.ComponentId + " (" + node.Type + ")");
                    return null;
                }
                return proxyByGuid.CreateInstance();
            }

            // Without a usable GUID, the type name decides; names outside the special list go to
            // the component-server name lookup.
            switch (node.Type)
            {
                case "NumberSlider":
                    return CreateSlider(node);
                case "Panel":
                    return CreatePanel(node);
                case "BooleanToggle":
                    return CreateToggle(node);
                case "Script":
                case "PythonScript":
                case "CSharpScript":
                    return CreateScript(node);
                default:
                    return CreateComponentByName(node);
            }
        }

        /// <summary>
        /// The range is applied first so the value is checked against it. Example: range [0,10]
        /// with value 12 records an error and returns the slider without setting the value; on the
        /// canvas.json path that slider is still added.
        /// </summary>
        private GH_NumberSlider CreateSlider(CanvasNode node)
        {
            var slider = new GH_NumberSlider();
            if (node.Range != null && node.Range.Length == 2)
            {
                SetSliderRange(slider, node.Range[0], node.Range[1]);
            }
            if (node.Value != null)
            {
                var val = Convert.ToDouble(node.Value);
                if (val < (double)slider.Slider.Minimum || val > (double)slider.Slider.Maximum)
                {
                    _errors.Add($"Slider value {val} is outside [{slider.Slider.Minimum}, {slider.Slider.Maximum}].");
                    return slider;
                }
                slider.SetSliderValue((decimal)val);
            }
            return slider;
        }

        /// <summary>
        /// Any value is shown as its ToString text.
        /// </summary>
        private GH_Panel CreatePanel(CanvasNode node)
        {
            var panel = new GH_Panel();
            if (node.Value != null)
                panel.SetUserText(node.Value.ToString());
            return panel;
        }

        /// <summary>
        /// Convert.ToBoolean accepts booleans and the strings "true" or "false" in any case; other
        /// strings throw.
        /// </summary>
        private GH_BooleanToggle CreateToggle(CanvasNode node)
        {
            var toggle = new GH_BooleanToggle();
            if (node.Value != null)
                toggle.Value = Convert.ToBoolean(node.Value);
            return toggle;
        }

        /// <summary>
        /// Finds a script proxy by display name, in the fallback order shown, and creates an
        /// instance; no match records an error and returns null.
        /// </summary>
        private IGH_DocumentObject CreateScript(CanvasNode node)
        {
            IGH_ObjectProxy proxy = null;

            // Match by type with fallbacks
            if (node.Type == "PythonScript")
            {
                // Python names are tried in order, so the first installed variant in this list
                // wins.
                proxy = FindProxy("GhPython Script") ?? FindProxy("Python 3 Script") ?? FindProxy("Python Script");
            }
            else if (node.Type == "CSharpScript")
            {
                // C# has only one candidate name.
                proxy = FindProxy("C# Script");
            }
            else
            {
                // Generic "Script" — prefer Python, then C#
                proxy = FindProxy("GhPython Script") ?? FindProxy("Python 3 Script") ?? FindProxy("C# Script");
            }

            // Failing here means the creating caller reports the node as not created as well.
            if (proxy == null)
            {
                _errors.Add($"No script component found for type: {node.Type}");
                return null;
            }

            // The created type is logged because script detection later depends on it.
            var obj = proxy.CreateInstance();
            Log($"CreateScript: type={node.Type} proxy={proxy.Desc.Name} instance={obj?.GetType().FullName ?? "(null)"}");
            return obj;
        }

        /// <summary>
        /// Inject script code into a Script/PythonScript/CSharpScript component.
        /// Handles three sources: inline code, file path, or ScriptInputs/Outputs params.
        /// </summary>
        private void InjectScriptIfNeeded(IGH_DocumentObject obj, CanvasNode node)
        {
            // The whole body is wrapped so a failing script write becomes an error instead of
            // stopping the apply; non-script objects return at once, which is why callers run it
            // for every node.
            try
            {
                if (!ScriptSync.IsScriptComponent(obj)) return;

                Log($"  InjectScript: {obj.GetType().Name} code={node.Code?.Length ?? 0}chars in={node.ScriptInputs?.Count ?? 0} out={node.ScriptOutputs?.Count ?? 0}");

                // Configure input/output parameters first (so Code setter can reference new params)
                if ((node.ScriptInputs != null && node.ScriptInputs.Count > 0) ||
                    (node.ScriptOutputs != null && node.ScriptOutputs.Count > 0))
                {
                    // Parameters change only when at least one list has entries; empty lists are
                    // treated as absent here, while ApplyNodeChanges passes any non-null list
                    // through.
                    ScriptSync.ConfigureScriptParams(obj, node.ScriptInputs, node.ScriptOutputs);
                }

                // Inject code — inline or from file
                if (!string.IsNullOrEmpty(node.Code))
                {
                    Log($"  Injecting inline code ({node.Code.Length} chars) into {node.Type}");
                    // Inline code takes precedence; File is used only when Code is null or empty.
                    if (!ScriptSync.WriteCode(obj, node.Code))
                        _errors.Add($"Failed to inject inline script code for node type: {node.Type}");
                }
                else if (!string.IsNullOrEmpty(node.File) && !string.IsNullOrEmpty(_workspacePath))
                {
                    // File sources are skipped silently when no workspace path was provided.
                    if (!ScriptSync.InjectFromFile(obj, _workspacePath, node.File))
                        _errors.Add($"Failed to inject script from: {node.File}");
                }
            }
            catch (Exception ex)
            {
                Log($"  InjectScriptIfNeeded EXCEPTION: {ex.Message}\n{ex.StackTrace}");
                _errors.Add($"Script injection error: {ex.Message}");
            }
        }

        /// <summary>
        /// Create a component by type name. Supports "NAME"
        /// and "Category:Subcategory:NAME" (e.g. "Maths:Script:Expression").
        /// Sorts ambiguous matches: components first, then Params.
        /// Tries fuzzy match as last resort before erroring.
        /// </summary>
        private IGH_DocumentObject CreateComponentByName(CanvasNode node)
        {
            // Resolves a component by display name. A colon-separated type is tried as category
            // and name, then subcategory and name, then fuzzily. A plain name is tried as exact
            // matches, with a preference for non-Params categories when several match.
            var type = node.Type;

            // Category:Subcategory:Name → Category:Name → Name
            if (type.Contains(":"))
            {
                // The first part is treated as category and the last as name. Example:
                // "Maths:Script:Expression" gives category "Maths", name "Expression", subcategory
                // "Script"; parts between the second and the last are ignored.
                var parts = type.Split(':');
                var category = parts[0];
                var name = parts[parts.Length - 1];

                // Try full path: Category:Name
                var specific = FindProxyByCategoryAndName(category, name);
                // FindProxyByCategoryAndName also accepts a subcategory match for this first part.
                if (specific != null)
                    return specific.CreateInstance();

                // Try middle path: Category:Subcategory:Name → Subcategory:Name
                if (parts.Length > 2)
                {
                    // Only the second part is tried as a subcategory.
                    var subCategory = parts[1];
                    specific = FindProxyByCategoryAndName(subCategory, name);
                    if (specific != null)
                    {
                        Log($"Resolved \"{type}\" via subcategory \"{subCategory}\"");
                        return specific.CreateInstance();
                    }
                }

                // Fall back to fuzzy name match
                var fuzzy = FindFuzzyProxy(name);
                // The fuzzy match ignores the category, so it can return a component from a
                // different category.
                if (fuzzy != null)
                {
                    Log($"Fuzzy match: \"{type}\" → \"{fuzzy.Desc.Name}\" ({fuzzy.Desc.Category})");
                    return fuzzy.CreateInstance();
                }

                // Any non-hidden, non-obsolete proxy with this exact name would have scored in the
                // fuzzy pass, so this list contains only proxies with hidden exposure.
                var allByName = FindAllProxies(name);
                if (allByName.Count > 0)
                {
                    var available = string.Join(", ", allByName.Select(p => $"{p.Desc.Category}:{p.Desc.Name}"));
                    _errors.Add($"Component not found: {type}. Available: {available}");
                }
                else
                {
                    _errors.Add($"Component not found: {type}");
                }
                return null;
            }

            // No category prefix — name-only match
            var all = FindAllProxies(type);
            // No exact name match at all; a fuzzy match is the last chance.
            if (all.Count == 0)
            {
                // Last resort: fuzzy match
                var fuzzy = FindFuzzyProxy(type);
                if (fuzzy != null)
                {
                    Log($"Fuzzy match: \"{type}\" → \"{fuzzy.Desc.Name}\" ({fuzzy.Desc.Category})");
                    return fuzzy.CreateInstance();
                }
                _errors.Add($"Component not found: {type}");
                return null;
            }
            // A single match is used without logging.
            if (all.Count == 1)
                return all[0].CreateInstance();

            // Multiple matches — prefer components over the Params category
            all.Sort((a, b) =>
            {
                // Params-category proxies sort after all others. List.Sort is unstable, so the
                // order among several non-Params matches is not guaranteed to follow server order.
                var aIsParam = string.Equals(a.Desc.Category, "Params", StringComparison.OrdinalIgnoreCase);
                var bIsParam = string.Equals(b.Desc.Category, "Params", StringComparison.OrdinalIgnoreCase);
                if (aIsParam != bIsParam)
                    return aIsParam ? 1 : -1;
                return 0;
            });

            // Log the ambiguity so we can see which was chosen
            Log($"Ambiguous \"{type}\" → using {all[0].Desc.Category}:{all[0].Desc.Name}");
            return all[0].CreateInstance();
        }

        /// <summary>
        /// Case-insensitive exact name match, excluding obsolete proxies, in component-server
        /// order.
        /// </summary>
        private List<IGH_ObjectProxy> FindAllProxies(string name)
        {
            var results = new List<IGH_ObjectProxy>();
            foreach (var proxy in Instances.ComponentServer.ObjectProxies)
            {
                if (!proxy.Obsolete && string.Equals(proxy.Desc.Name, name, StringComparison.OrdinalIgnoreCase))
                    results.Add(proxy);
            }
            return results;
        }

        /// <summary>
        /// Returns the first non-obsolete proxy with the exact name, ignoring case, in server
        /// order.
        /// </summary>
        private IGH_ObjectProxy FindProxy(string name)
        {
            foreach (var proxy in Instances.ComponentServer.ObjectProxies)
            {
                if (!proxy.Obsolete && string.Equals(proxy.Desc.Name, name, StringComparison.OrdinalIgnoreCase))
                    return proxy;
            }
            return null;
        }

        /// <summary>
        /// Two passes make a match on Category win over a match on SubCategory anywhere in the
        /// server list.
        /// </summary>
        private IGH_ObjectProxy FindProxyByCategoryAndName(string category, string name)
        {
            // Try Category match first
            foreach (var proxy in Instances.ComponentServer.ObjectProxies)
            {
                if (proxy.Obsolete) continue;
                if (!string.Equals(proxy.Desc.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(proxy.Desc.Category, category, StringComparison.OrdinalIgnoreCase))
                    return proxy;
            }

            // Try SubCategory match — Grasshopper stores actual unit name (e.g. "Script", "Vector") as SubCategory
            foreach (var proxy in Instances.ComponentServer.ObjectProxies)
            {
                if (proxy.Obsolete) continue;
                if (!string.Equals(proxy.Desc.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(proxy.Desc.SubCategory, category, StringComparison.OrdinalIgnoreCase))
                    return proxy;
            }

            return null;
        }

        /// <summary>
        /// Last-resort fuzzy name match for components and params.
        /// Tries: exact (already failed), +/- "s", startsWith, normalized match.
        /// </summary>
        private IGH_ObjectProxy FindFuzzyProxy(string name)
        {
            // Scores every visible, non-obsolete proxy and keeps the first one with the highest
            // score; a score of 0 never replaces the null start value, so no match returns null.
            IGH_ObjectProxy best = null;
            int bestScore = 0;

            string lower = name.ToLowerInvariant();

            foreach (var proxy in Instances.ComponentServer.ObjectProxies)
            {
                // Hidden proxies are left out of fuzzy matching.
                if (proxy.Obsolete || proxy.Exposure == GH_Exposure.hidden) continue;
                var proxyName = proxy.Desc.Name;
                if (string.IsNullOrEmpty(proxyName)) continue;

                var proxyLower = proxyName.ToLowerInvariant();

                // "s" ↔ no "s" (e.g. "Input" → "Inputs", "Output" → "Outputs")
                int score = 0;
                // The rules are tried in order and the first that fits sets the score. Examples:
                // "Point" vs "Points" scores 100, "Constr" vs "Construct" (3 extra letters) scores
                // 80, and "Number Slider" vs "NumberSlider" scores 90 only because neither prefix
                // rule applies.
                if (proxyLower == lower + "s" || lower == proxyLower + "s")
                    score = 100;
                // proxy starts with name or vice versa
                else if (proxyLower.StartsWith(lower) && proxyLower.Length - lower.Length <= 3)
                    score = 80;
                else if (lower.StartsWith(proxyLower) && lower.Length - proxyLower.Length <= 3)
                    score = 80;
                // normalized without spaces
                else if (proxyName.Replace(" ", "").Equals(name.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                    score = 90;

                // Strictly greater means the first proxy reaching the top score is kept.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = proxy;
                }
            }

            return best;
        }

        // --- Diff / Update ---

        /// <summary>
        /// Check if the node type requires replacing the existing component.
        /// E.g. node type "NumberSlider" but existing object is a "Panel".
        /// </summary>
        private bool IsTypeChanged(IGH_DocumentObject obj, CanvasNode node)
        {
            // A missing type name is treated as "no change", so the existing object is kept.
            var type = node.Type;
            if (string.IsNullOrEmpty(type)) return false;

            // For known special types, check the .NET type directly
            if (type == "NumberSlider") return !(obj is GH_NumberSlider);
            if (type == "Panel") return !(obj is GH_Panel);
            if (type == "BooleanToggle") return !(obj is GH_BooleanToggle);
            if (type == "ValueList") return !(obj is GH_ValueList);
            // Any script component counts as matching any of the three script names.
            if (type == "PythonScript" || type == "CSharpScript" || type == "Script")
                return !ScriptSync.IsScriptComponent(obj);

            // For named components, compare Desc.Name with the node type
            var nameToCheck = type.Contains(":") ? type.Split(':').Last() : type;
            // Otherwise the last name segment must equal the object's Name. Example:
            // "Maths:Script:Expression" against an object named "Expression" passes this test and
            // goes on to the category check.
            if (!string.Equals(obj.Name, nameToCheck, StringComparison.OrdinalIgnoreCase))
                return true;

            // If Category:Name was specified, also verify the category matches
            if (type.Contains(":"))
            {
                var expectedCat = type.Split(':')[0];
                // An object with no category is not replaced on category grounds.
                var actualCat = (obj as IGH_Component)?.Category ?? obj.Category;
                if (!string.IsNullOrEmpty(actualCat) && !string.Equals(actualCat, expectedCat, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Update an existing object's properties in-place (preserves connections).
        /// </summary>
        private void UpdateObject(IGH_DocumentObject obj, CanvasNode node)
        {
            // Raw coordinates apply only with exactly two values and no column hint; column-hinted
            // nodes are moved by the layout passes instead.
            if (node.Position != null && node.Position.Length == 2 && node.Column == null)
            {
                // Preserve original [0,0] semantics: agent may omit position
                // because the layout engine computed one. Don't reset to origin.
                if (node.Position[0] != 0f || node.Position[1] != 0f)
                {
                    if (obj.Attributes == null)
                        obj.CreateAttributes();
                    obj.Attributes.Pivot = new PointF(node.Position[0], node.Position[1]);
                }
            }

            // An empty nickname leaves the current one in place.
            if (!string.IsNullOrEmpty(node.Nickname))
                obj.NickName = node.Nickname;

            // Update type-specific properties
            switch (obj)
            {
                // Range before value, as in CreateSlider, but the value is not checked against the
                // range here.
                case GH_NumberSlider slider:
                    if (node.Range != null && node.Range.Length == 2)
                    {
                        SetSliderRange(slider, node.Range[0], node.Range[1]);
                    }
                    if (node.Value != null)
                        slider.SetSliderValue((decimal)Convert.ToDouble(node.Value));
                    break;

                case GH_Panel panel:
                    if (node.Value != null)
                        panel.SetUserText(node.Value.ToString());
                    break;

                case GH_BooleanToggle toggle:
                    if (node.Value != null)
                        toggle.Value = Convert.ToBoolean(node.Value);
                    break;
            }
        }

        // --- Connections ---

        /// <summary>
        /// Clear all source connections from every component's inputs.
        /// </summary>
        private void ClearConnections(GH_Document doc)
        {
            // Standalone parameters and every component input lose all sources; outputs have no
            // source list of their own.
            foreach (var obj in doc.Objects)
            {
                if (obj is IGH_Param param)
                {
                    param.RemoveAllSources();
                }
                else if (obj is IGH_Component comp)
                {
                    foreach (var input in comp.Params.Input)
                        input.RemoveAllSources();
                }
            }
        }

        /// <summary>
        /// Clear connections only for components with the given IDs and
        /// for components that receive data from them.
        /// </summary>
        private void ClearConnectionsForNodes(GH_Document doc, Dictionary<string, IGH_DocumentObject> objectMap, HashSet<string> touchedIds)
        {
            // IDs become GUIDs through _idToGuid, not through objectMap. Example with wires a→b→c
            // and touched {b}: b loses the a→b wire as an incoming wire and c loses the b→c wire,
            // while wires among other nodes remain.
            var touchedGuids = new HashSet<Guid>();
            foreach (var id in touchedIds)
            {
                if (_idToGuid.TryGetValue(id, out var guid))
                    touchedGuids.Add(guid);
            }

            foreach (var obj in doc.Objects)
            {
                if (obj is IGH_Component comp)
                {
                    if (touchedGuids.Contains(obj.InstanceGuid))
                    {
                        foreach (var input in comp.Params.Input)
                            input.RemoveAllSources();
                    }
                    else
                    {
                        // Clear connections from touched sources to this component
                        foreach (var input in comp.Params.Input)
                        {
                            foreach (var source in input.Sources.ToList())
                            {
                                // The source's owning component is found through GetTopLevel; a
                                // standalone parameter falls back to its own GUID.
                                var sourceGuid = source.Attributes?.GetTopLevel?.DocObject?.InstanceGuid ?? source.InstanceGuid;
                                if (touchedGuids.Contains(sourceGuid))
                                    input.RemoveSource(source);
                            }
                        }
                    }
                }
                else if (obj is IGH_Param param)
                {
                    // A touched standalone parameter loses every incoming wire.
                    if (touchedGuids.Contains(obj.InstanceGuid))
                    {
                        param.RemoveAllSources();
                    }
                    else
                    {
                        foreach (var src in param.Sources.ToList())
                        {
                            // As above, a component output is traced to its owning component.
                            var sourceGuid = src.Attributes?.GetTopLevel?.DocObject?.InstanceGuid ?? src.InstanceGuid;
                            if (touchedGuids.Contains(sourceGuid))
                                param.RemoveSource(src);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Apply connections between source and target parameters.
        /// Uses fuzzy resolution for node IDs and parameter names.
        /// </summary>
        private void ApplyConnections(GH_Document doc, Dictionary<string, IGH_DocumentObject> objectMap, List<CanvasConnection> connections)
        {
            // Endpoints use "nodeId.paramName" with exactly one dot. Each failing connection
            // records an error and the rest continue, including failures thrown by Grasshopper.
            Log($"Applying {connections.Count} connections (known objects: {string.Join(", ", objectMap.Keys)})");
            foreach (var conn in connections)
            {
                try
                {
                    var fromParts = conn.From.Split('.');
                    var toParts = conn.To.Split('.');

                    if (fromParts.Length != 2 || toParts.Length != 2)
                    {
                        _errors.Add($"Invalid connection format: {conn.From} → {conn.To}");
                        continue;
                    }

                    // Node IDs are resolved exactly first, then fuzzily, and must lead to a single
                    // match.
                    if (!TryResolveObject(objectMap, fromParts[0], out var sourceObj) ||
                        !TryResolveObject(objectMap, toParts[0], out var targetObj))
                    {
                        _errors.Add($"Node not found for connection: {conn.From} → {conn.To}");
                        continue;
                    }

                    var sourceParam = FindOutputParam(sourceObj, fromParts[1]);
                    var targetParam = FindInputParam(targetObj, toParts[1]);
                    if (sourceParam == null)
                    {
                        _errors.Add($"Output param not found: {conn.From}");
                        continue;
                    }
                    if (targetParam == null)
                    {
                        _errors.Add($"Input param not found: {conn.To}");
                        continue;
                    }

                    // AddSource is called without checking for an existing identical wire.
                    targetParam.AddSource(sourceParam);
                    Log($"  Connected: {conn.From} → {conn.To}");

                    // Flatten wins when both flags are set; false flags do not reset an existing
                    // mapping.
                    if (conn.Flatten)
                        targetParam.DataMapping = GH_DataMapping.Flatten;
                    else if (conn.Graft)
                        targetParam.DataMapping = GH_DataMapping.Graft;

                    if (conn.Simplify)
                        targetParam.Simplify = true;
                    if (conn.Reverse)
                        targetParam.Reverse = true;
                }
                catch (Exception ex)
                {
                    _errors.Add($"Connection error ({conn.From} → {conn.To}): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Resolve a parameter name on an output (or standalone param).
        /// Tries exact NickName/Name match first, then fuzzy, then single-output fallback.
        /// </summary>
        private IGH_Param FindOutputParam(IGH_DocumentObject obj, string paramName)
        {
            // Tries fuzzy name matching, then the generic words, then the single-output fallback;
            // the generic-word check is case-sensitive and runs only after fuzzy matching found
            // nothing.
            if (obj is IGH_Component comp)
            {
                var match = FuzzyMatchParam(comp.Params.Output, paramName);
                if (match != null)
                    return match;
                // Generic fallback for "output" / "out" — use first output
                if (paramName == "output" || paramName == "out")
                {
                    if (comp.Params.Output.Count > 0)
                        match = comp.Params.Output[0];
                }
                // If only one output exists, accept it as a fallback
                if (match == null && comp.Params.Output.Count == 1)
                {
                    // With exactly one output, any name is accepted and logged as a fallback.
                    match = comp.Params.Output[0];
                    Log($"  Fuzzy: {paramName} → {match.NickName} (single-output fallback)");
                }
                return match;
            }
            // A standalone parameter is its own output, whatever name is requested.
            if (obj is IGH_Param param)
                return param;
            return null;
        }

        /// <summary>
        /// Resolve a node ID in the object map. Tries exact match first,
        /// then fuzzy: substring containment and normalized (alphanumeric) comparison.
        /// </summary>
        private bool TryResolveObject(Dictionary<string, IGH_DocumentObject> objectMap, string requestedId, out IGH_DocumentObject resolved)
        {
            // An empty request or a null map resolves to nothing.
            resolved = null;
            if (objectMap == null || string.IsNullOrWhiteSpace(requestedId))
                return false;

            // Exact match
            if (objectMap.TryGetValue(requestedId, out resolved))
                return true;

            // NormalizeId keeps only letters and digits in lower case. Example: "Num_Slider 1"
            // becomes "numslider1".
            string requestedNorm = NormalizeId(requestedId);

            // Pass 1: exact NickName/Name or normalized match
            var exactNorm = objectMap.Where(kvp =>
                string.Equals(kvp.Value.NickName, requestedId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(kvp.Value.Name, requestedId, StringComparison.OrdinalIgnoreCase) ||
                NormalizeId(kvp.Key) == requestedNorm ||
                NormalizeId(kvp.Value.NickName) == requestedNorm ||
                NormalizeId(kvp.Value.Name) == requestedNorm
            ).ToList();

            // A result is accepted only when exactly one entry matches; with several matches the
            // loose pass runs and must also find exactly one.
            if (exactNorm.Count == 1)
            {
                resolved = exactNorm[0].Value;
                Log($"  Fuzzy node: {requestedId} → {exactNorm[0].Key} (exact/normalized)");
                return true;
            }

            // Pass 2: loose match — containment either way in node key, NickName or Name
            var loose = objectMap.Where(kvp =>
            {
                // Containment is tested both ways on the key, NickName and Name. Example: "slider"
                // matches a key "slider_a" and also a nickname "Slider"; if those belong to two
                // different nodes, nothing resolves.
                var nodeNorm = NormalizeId(kvp.Key);
                var nick = NormalizeId(kvp.Value.NickName);
                var name = NormalizeId(kvp.Value.Name);

                if (!string.IsNullOrEmpty(requestedNorm) && !string.IsNullOrEmpty(nodeNorm) && nodeNorm.Contains(requestedNorm)) return true;
                if (!string.IsNullOrEmpty(requestedNorm) && !string.IsNullOrEmpty(nick) && nick.Contains(requestedNorm)) return true;
                if (!string.IsNullOrEmpty(requestedNorm) && !string.IsNullOrEmpty(name) && name.Contains(requestedNorm)) return true;
                if (!string.IsNullOrEmpty(requestedNorm) && !string.IsNullOrEmpty(nodeNorm) && requestedNorm.Contains(nodeNorm)) return true;
                if (!string.IsNullOrEmpty(requestedNorm) && !string.IsNullOrEmpty(nick) && requestedNorm.Contains(nick)) return true;
                return !string.IsNullOrEmpty(requestedNorm) && !string.IsNullOrEmpty(name) && requestedNorm.Contains(name);
            }).ToList();

            if (loose.Count == 1)
            {
                resolved = loose[0].Value;
                Log($"  Fuzzy node: {requestedId} → {loose[0].Key} (loose)");
                return true;
            }

            // Ambiguous or unknown requests return false, and the caller reports the node as not
            // found.
            return false;
        }

        /// <summary>
        /// Shared as internal static so other classes normalize IDs the same way; null or
        /// whitespace becomes an empty string.
        /// </summary>
        internal static string NormalizeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Resolve a parameter name on an input (or standalone param).
        /// Tries exact NickName/Name match first, then fuzzy, then single-input fallback.
        /// </summary>
        private IGH_Param FindInputParam(IGH_DocumentObject obj, string paramName)
        {
            // Mirror of FindOutputParam for inputs: fuzzy name, then "input"/"in", then the
            // single-input fallback; a standalone parameter is its own input.
            if (obj is IGH_Component comp)
            {
                var match = FuzzyMatchParam(comp.Params.Input, paramName);
                if (match != null)
                    return match;
                // Generic fallback for "input" / "in" — use first input
                if (paramName == "input" || paramName == "in")
                {
                    if (comp.Params.Input.Count > 0)
                        match = comp.Params.Input[0];
                }
                // If only one input exists, accept it as a fallback
                if (match == null && comp.Params.Input.Count == 1)
                {
                    // With exactly one input, any requested name connects to it.
                    match = comp.Params.Input[0];
                    Log($"  Fuzzy: {paramName} → {match.NickName} (single-input fallback)");
                }
                return match;
            }
            if (obj is IGH_Param param)
                return param;
            return null;
        }

        /// <summary>
        /// Fuzzy-match a parameter by name. Tries progressively looser criteria.
        /// </summary>
        private IGH_Param FuzzyMatchParam(IList<IGH_Param> paramList, string name)
        {
            // Each stage is tried in order and the first stage with any match wins, returning the
            // first parameter in list order that fits. Short nicknames make the reverse prefix
            // stage broad: a request for "Angle" matches a parameter nicknamed "A".
            if (paramList.Count == 0 || string.IsNullOrEmpty(name))
                return null;

            // 1. Exact NickName match (most common — we use NickNames in canvas.json)
            var match = paramList.FirstOrDefault(p =>
                string.Equals(p.NickName, name, StringComparison.OrdinalIgnoreCase));
            // Exact nickname matches are not logged, since they are the expected case.
            if (match != null)
                return match;

            // 2. Exact Name match (fallback for legacy canvas.json)
            match = paramList.FirstOrDefault(p =>
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return match;

            // 3. StartsWith on NickName or Name
            match = paramList.FirstOrDefault(p =>
                p.NickName.StartsWith(name, StringComparison.OrdinalIgnoreCase) ||
                p.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            // A request that is a prefix of a nickname or name, such as "Geo" for "Geometry".
            if (match != null)
            {
                Log($"  Fuzzy: {name} → {match.NickName} (startsWith)");
                return match;
            }

            // 3b. Reverse StartsWith: param NickName is a prefix of the requested name
            // Handles "Brep_1" requested when param is "Brep", or "Breps" requested when param is "Brep"
            match = paramList.FirstOrDefault(p =>
                name.StartsWith(p.NickName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                Log($"  Fuzzy: {name} → {match.NickName} (reverse startsWith)");
                return match;
            }

            // 4. Contains on Name either way
            match = paramList.FirstOrDefault(p =>
                p.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf(p.Name, StringComparison.OrdinalIgnoreCase) >= 0);
            // Containment is tested only on Name, in either direction.
            if (match != null)
            {
                Log($"  Fuzzy: {name} → {match.NickName} (contains)");
                return match;
            }

            // 5. Normalized: strip spaces/underscores/dashes and compare
            string normalized = name.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
            match = paramList.FirstOrDefault(p =>
            {
                var pNick = p.NickName.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
                var pName = p.Name.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
                return pNick == normalized || pName == normalized;
            });
            if (match != null)
            {
                Log($"  Fuzzy: {name} → {match.NickName} (normalized)");
                return match;
            }

            return null;
        }

        // --- Layout & Spatial Awareness ---

        private bool HasLayoutIntent(CanvasLayoutIntent intent)
        {
            // Only the anchor is required; side, align, gap and offset have defaults.
            return intent != null && !string.IsNullOrWhiteSpace(intent.Anchor);
        }

        /// <summary>
        /// Collects the nodes that carry an intent with an anchor; a null node map gives an empty
        /// result.
        /// </summary>
        private Dictionary<string, CanvasLayoutIntent> BuildLayoutIntents(Dictionary<string, CanvasNode> nodes)
        {
            var intents = new Dictionary<string, CanvasLayoutIntent>();
            if (nodes == null) return intents;

            foreach (var kvp in nodes)
            {
                if (HasLayoutIntent(kvp.Value.Layout))
                    intents[kvp.Key] = kvp.Value.Layout;
            }

            return intents;
        }

        /// <summary>
        /// Collects column/row hints, skipping excluded IDs; a missing row becomes 0.
        /// </summary>
        private Dictionary<string, (int col, int row)> BuildLayoutHints(Dictionary<string, CanvasNode> nodes, HashSet<string> excludeIds = null)
        {
            var hints = new Dictionary<string, (int col, int row)>();
            if (nodes == null) return hints;

            foreach (var kvp in nodes)
            {
                if (excludeIds != null && excludeIds.Contains(kvp.Key))
                    continue;
                if (kvp.Value.Column.HasValue)
                    hints[kvp.Key] = (kvp.Value.Column.Value, kvp.Value.Row ?? 0);
            }

            return hints;
        }

        /// <summary>
        /// Places intent nodes in anchor order against one shared list of occupied bounds, and
        /// returns the IDs actually placed so callers can exclude them from the column pass.
        /// </summary>
        private HashSet<string> ApplyLayoutIntents(GH_Document doc, Dictionary<string, IGH_DocumentObject> objectMap,
            Dictionary<string, CanvasLayoutIntent> layoutIntents, HashSet<string> excludeIds = null)
        {
            if (doc == null || objectMap == null || layoutIntents == null || layoutIntents.Count == 0)
                return new HashSet<string>();

            // Occupancy is collected once, excluding the nodes being laid out so their old spots
            // are free.
            var occupiedBounds = CollectOccupiedBounds(doc, objectMap, excludeIds);
            var orderedIds = OrderLayoutIntentIds(layoutIntents);
            var appliedIds = new HashSet<string>();

            foreach (var nodeId in orderedIds)
            {
                // IDs missing from the object map are skipped.
                if (!objectMap.TryGetValue(nodeId, out var obj) || !layoutIntents.TryGetValue(nodeId, out var intent))
                    continue;

                if (TryApplyLayoutIntent(doc, objectMap, nodeId, obj, intent, occupiedBounds))
                {
                    // Each placed node's new bounds join the occupied list so later intent nodes
                    // avoid it.
                    occupiedBounds.Add(obj.Attributes.Bounds);
                    appliedIds.Add(nodeId);
                }
            }

            return appliedIds;
        }

        /// <summary>
        /// Returns false without moving the node when the intent has no anchor or the anchor cannot
        /// be resolved.
        /// </summary>
        private bool TryApplyLayoutIntent(GH_Document doc, Dictionary<string, IGH_DocumentObject> objectMap,
            string nodeId, IGH_DocumentObject obj, CanvasLayoutIntent intent, List<RectangleF> occupiedBounds)
        {
            if (doc == null || obj == null || !HasLayoutIntent(intent))
                return false;

            // The anchor goes through fuzzy resolution, so it can be any node in the map, not only
            // one with its own intent.
            if (!TryResolveObject(objectMap, intent.Anchor, out var anchor) || anchor?.Attributes == null)
            {
                Log($"Layout intent skipped for {nodeId}: anchor '{intent?.Anchor}' not found");
                return false;
            }

            // Both layouts are refreshed so anchor bounds and node size match their current
            // pivots.
            EnsureObjectLayout(anchor);
            EnsureObjectLayout(obj);

            var metrics = MeasureObject(obj);
            var side = NormalizeLayoutSide(intent.Side);
            var align = NormalizeLayoutAlign(intent.Align);
            // Default gap is 90 for above or below and 110 for left or right.
            var gap = intent.Gap ?? (side == "above" || side == "below" ? 90f : 110f);
            // Offsets are optional, and a one-element array sets only the X offset.
            var offsetX = intent.Offset != null && intent.Offset.Length > 0 ? intent.Offset[0] : 0f;
            var offsetY = intent.Offset != null && intent.Offset.Length > 1 ? intent.Offset[1] : 0f;

            // Example: anchor bounds (0,0,100,40), node 80×60, side right, align middle, gap 110:
            // left = 100+110 = 210 and top = 0+(40-60)/2 = -10, giving (210,-10,80,60).
            var idealBounds = ComputeIdealBounds(anchor.Attributes.Bounds, metrics, side, align, gap, offsetX, offsetY);
            // Without a shared list, occupancy is built from the whole document, excluding only
            // this node.
            var occupied = occupiedBounds ?? CollectOccupiedBounds(doc, objectMap, new HashSet<string> { nodeId });
            var freeBounds = FindCollisionFreeBounds(idealBounds, metrics, side, occupied);

            // Moves the pivot so the node's bounds land on the chosen rectangle.
            SetObjectBounds(obj, metrics, freeBounds);
            Log($"Layout intent placed {nodeId} {side} of {intent.Anchor} at ({freeBounds.X:F0},{freeBounds.Y:F0})");
            return true;
        }

        /// <summary>
        /// Returns the bounds of every non-group document object with attributes, except the
        /// excluded IDs.
        /// </summary>
        private List<RectangleF> CollectOccupiedBounds(GH_Document doc, Dictionary<string, IGH_DocumentObject> objectMap,
            HashSet<string> excludeIds = null)
        {
            // Excluded IDs become GUIDs through the object map; IDs missing from it exclude
            // nothing.
            var excludeGuids = new HashSet<Guid>();
            if (excludeIds != null && objectMap != null)
            {
                foreach (var id in excludeIds)
                {
                    if (objectMap.TryGetValue(id, out var obj))
                        excludeGuids.Add(obj.InstanceGuid);
                }
            }

            var occupied = new List<RectangleF>();
            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                if (obj.Attributes == null) continue;
                if (excludeGuids.Contains(obj.InstanceGuid)) continue;
                // Layout is refreshed first so each occupied rectangle matches its current pivot.
                EnsureObjectLayout(obj);
                occupied.Add(obj.Attributes.Bounds);
            }

            return occupied;
        }

        /// <summary>
        /// Orders intent nodes so each comes after its anchor when the anchor has an intent too. A
        /// node is ready when its anchor is blank, has no intent, or is already ordered. When a
        /// pass makes no progress, as in a cycle where p anchors on q and q on p, all remaining
        /// nodes are appended.
        /// </summary>
        private List<string> OrderLayoutIntentIds(Dictionary<string, CanvasLayoutIntent> layoutIntents)
        {
            var ordered = new List<string>();
            var remaining = new HashSet<string>(layoutIntents.Keys);
            var seen = new HashSet<string>();

            while (remaining.Count > 0)
            {
                bool progressed = false;
                foreach (var nodeId in remaining.ToList())
                {
                    // Anchors are compared exactly against intent keys here, while placement
                    // resolves anchors fuzzily.
                    var anchorId = layoutIntents[nodeId]?.Anchor;
                    if (string.IsNullOrWhiteSpace(anchorId) || !layoutIntents.ContainsKey(anchorId) || seen.Contains(anchorId))
                    {
                        ordered.Add(nodeId);
                        seen.Add(nodeId);
                        remaining.Remove(nodeId);
                        progressed = true;
                    }
                }

                if (!progressed)
                {
                    foreach (var nodeId in remaining.ToList())
                    {
                        ordered.Add(nodeId);
                        seen.Add(nodeId);
                        remaining.Remove(nodeId);
                    }
                }
            }

            return ordered;
        }

        /// <summary>
        /// Unknown or missing sides become "right".
        /// </summary>
        private string NormalizeLayoutSide(string side)
        {
            var normalized = (side ?? string.Empty).Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "left":
                case "above":
                case "below":
                    return normalized;
                default:
                    return "right";
            }
        }

        /// <summary>
        /// Unknown alignments become "middle". "left" and "right" only have an effect for above or
        /// below, and "top" and "bottom" only for left or right; other values center the node.
        /// </summary>
        private string NormalizeLayoutAlign(string align)
        {
            var normalized = (align ?? string.Empty).Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "top":
                case "bottom":
                case "left":
                case "right":
                case "center":
                case "middle":
                    return normalized;
                default:
                    return "middle";
            }
        }

        /// <summary>
        /// Places the node's rectangle on the chosen side of the anchor with the gap between them,
        /// aligns it along the other axis, then adds the offset.
        /// </summary>
        private RectangleF ComputeIdealBounds(RectangleF anchorBounds, LayoutMetrics metrics,
            string side, string align, float gap, float offsetX, float offsetY)
        {
            float left;
            float top;

            switch (side)
            {
                case "left":
                    left = anchorBounds.Left - gap - metrics.Width;
                    top = AlignVertical(anchorBounds, metrics.Height, align);
                    break;
                case "above":
                    left = AlignHorizontal(anchorBounds, metrics.Width, align);
                    top = anchorBounds.Top - gap - metrics.Height;
                    break;
                case "below":
                    left = AlignHorizontal(anchorBounds, metrics.Width, align);
                    top = anchorBounds.Bottom + gap;
                    break;
                default:
                    left = anchorBounds.Right + gap;
                    top = AlignVertical(anchorBounds, metrics.Height, align);
                    break;
            }

            return new RectangleF(left + offsetX, top + offsetY, metrics.Width, metrics.Height);
        }

        /// <summary>
        /// Vertical alignment for left or right placement; any value other than top or bottom
        /// centers.
        /// </summary>
        private float AlignVertical(RectangleF anchorBounds, float height, string align)
        {
            switch (align)
            {
                case "top":
                    return anchorBounds.Top;
                case "bottom":
                    return anchorBounds.Bottom - height;
                default:
                    return anchorBounds.Top + ((anchorBounds.Height - height) / 2f);
            }
        }

        /// <summary>
        /// Horizontal alignment for above or below placement; any value other than left or right
        /// centers.
        /// </summary>
        private float AlignHorizontal(RectangleF anchorBounds, float width, string align)
        {
            switch (align)
            {
                case "left":
                    return anchorBounds.Left;
                case "right":
                    return anchorBounds.Right - width;
                default:
                    return anchorBounds.Left + ((anchorBounds.Width - width) / 2f);
            }
        }

        /// <summary>
        /// Searches a grid of 9 steps of 40 away from the anchor (0 to 320) times 21 sideways
        /// offsets (0, +1, -1 … ±10 steps), 189 candidates in all, and returns the first that
        /// clears every occupied rectangle. If none is free, the ideal rectangle is returned even
        /// though it overlaps.
        /// </summary>
        private RectangleF FindCollisionFreeBounds(RectangleF idealBounds, LayoutMetrics metrics,
            string side, List<RectangleF> occupiedBounds)
        {
            // Example: for side right and height 60 the sideways step is max(28, 45) = 45, so
            // candidates try Y offsets 0, +45, -45 up to ±450 before moving 40 further right.
            float stepPrimary = side == "above" || side == "below"
                ? Math.Max(36f, metrics.Width * 0.5f)
                : Math.Max(28f, metrics.Height * 0.75f);

            for (int outer = 0; outer <= 8; outer++)
            {
                float primaryShift = outer * 40f;

                foreach (var step in EnumerateSearchOffsets(10))
                {
                    float secondaryShift = step * stepPrimary;
                    RectangleF candidate;

                    switch (side)
                    {
                        case "left":
                            candidate = new RectangleF(idealBounds.X - primaryShift, idealBounds.Y + secondaryShift,
                                idealBounds.Width, idealBounds.Height);
                            break;
                        case "above":
                            candidate = new RectangleF(idealBounds.X + secondaryShift, idealBounds.Y - primaryShift,
                                idealBounds.Width, idealBounds.Height);
                            break;
                        case "below":
                            candidate = new RectangleF(idealBounds.X + secondaryShift, idealBounds.Y + primaryShift,
                                idealBounds.Width, idealBounds.Height);
                            break;
                        default:
                            candidate = new RectangleF(idealBounds.X + primaryShift, idealBounds.Y + secondaryShift,
                                idealBounds.Width, idealBounds.Height);
                            break;
                    }

                    // Padding 18 grows each side by 9, so a candidate must stay more than 18 units
                    // from any occupied rectangle.
                    if (!IntersectsAny(candidate, occupiedBounds, 18f))
                        return candidate;
                }
            }

            return idealBounds;
        }

        /// <summary>
        /// For radius 10 this yields 21 values: 0, 1, -1, 2, -2 … 10, -10.
        /// </summary>
        private IEnumerable<int> EnumerateSearchOffsets(int radius)
        {
            yield return 0;
            for (int i = 1; i <= radius; i++)
            {
                yield return i;
                yield return -i;
            }
        }

        /// <summary>
        /// An empty or null occupied list is free everywhere.
        /// </summary>
        private bool IntersectsAny(RectangleF rect, List<RectangleF> occupiedBounds, float padding)
        {
            if (occupiedBounds == null || occupiedBounds.Count == 0)
                return false;

            var padded = rect;
            padded.Inflate(padding / 2f, padding / 2f);

            return occupiedBounds.Any(existing => padded.IntersectsWith(existing));
        }

        /// <summary>
        /// Creates attributes if missing and forces a layout so Bounds match the current pivot.
        /// </summary>
        private void EnsureObjectLayout(IGH_DocumentObject obj)
        {
            if (obj?.Attributes == null)
                obj?.CreateAttributes();

            obj?.Attributes?.ExpireLayout();
            obj?.Attributes?.PerformLayout();
        }

        /// <summary>
        /// Records the distance from the pivot to the bounds' top-left corner and the size.
        /// Example: pivot (100,50) with bounds left 92, top 40 gives offsets -8 and -10.
        /// </summary>
        private LayoutMetrics MeasureObject(IGH_DocumentObject obj)
        {
            EnsureObjectLayout(obj);

            var pivot = obj.Attributes.Pivot;
            var bounds = obj.Attributes.Bounds;

            return new LayoutMetrics
            {
                LeftOffset = bounds.Left - pivot.X,
                TopOffset = bounds.Top - pivot.Y,
                Width = bounds.Width,
                Height = bounds.Height
            };
        }

        /// <summary>
        /// Reverses MeasureObject. Example: with offsets -8 and -10, target bounds at (210,-10)
        /// need pivot (218,0).
        /// </summary>
        private void SetObjectBounds(IGH_DocumentObject obj, LayoutMetrics metrics, RectangleF targetBounds)
        {
            var pivot = new PointF(targetBounds.Left - metrics.LeftOffset, targetBounds.Top - metrics.TopOffset);
            obj.Attributes.Pivot = pivot;
            EnsureObjectLayout(obj);
        }

        /// <summary>
        /// Builds a fresh tracker for each call, seeded from document objects outside the laid-out
        /// set so their old positions don't shape the columns.
        /// </summary>
        private void ApplyColumnLayout(GH_Document doc, Dictionary<string, IGH_DocumentObject> objectMap,
            Dictionary<string, (int col, int row)> layoutHints, HashSet<string> excludeIds = null)
        {
            if (doc == null || objectMap == null || layoutHints == null || layoutHints.Count == 0)
                return;

            // A null exclusion set means every document object seeds the tracker.
            HashSet<Guid> excludeGuids = null;
            if (excludeIds != null && excludeIds.Count > 0)
            {
                excludeGuids = new HashSet<Guid>(
                    excludeIds.Where(id => objectMap.ContainsKey(id))
                              .Select(id => objectMap[id].InstanceGuid));
            }

            // Column indexes refer to the tracker's columns: when the document has objects, column
            // 0 is its leftmost existing column, and new nodes stack below what is already there.
            var tracker = new ColumnLayoutTracker(50f, 100f);
            tracker.InitFromExisting(doc, excludeGuids);

            // Process hints in column order so x positions are determined left to right
            foreach (var kvp in layoutHints
                .Where(kvp => objectMap.ContainsKey(kvp.Key))
                .OrderBy(kvp => kvp.Value.col).ThenBy(kvp => kvp.Value.row))
            {
                // Sorting by column then row fixes each column's left edge before later columns
                // are created; hints for IDs not in the map are skipped.
                tracker.Place(kvp.Value.col, kvp.Value.row, objectMap[kvp.Key]);
            }
        }

        /// <summary>
        /// Pivot-to-bounds offsets and size, so a rectangle computed for the bounds can be turned
        /// back into a pivot.
        /// </summary>
        private class LayoutMetrics
        {
            public float LeftOffset;
            public float TopOffset;
            public float Width;
            public float Height;
        }

        /// <summary>
        /// Lightweight column tracker for incremental placement.
        /// Tracks x positions per column and ensures columns never overlap.
        /// Adds extra vertical spacing when rows are skipped and extra horizontal
        /// spacing after columns that contain sliders, panels or toggles.
        /// </summary>
        private class ColumnLayoutTracker
        {
            /// <summary>
            /// HGap is the space between a column's rightmost edge and the next column, VGap the
            /// space between stacked nodes, SkipGap the extra space when row numbers are skipped,
            /// and SliderExtraGap the extra space after a column holding a slider, panel or toggle.
            /// </summary>
            private const float HGap = 80f;
            private const float VGap = 35f;
            private const float SkipGap = 50f;
            private const float SliderExtraGap = 40f;

            /// <summary>
            /// Origin of column 0 and the starting Y of every new column.
            /// </summary>
            private float _baseX, _baseY;
            /// <summary>
            /// Columns holding a slider, panel or toggle, which widen the gap to the next column.
            /// </summary>
            private readonly HashSet<int> _colHasSlider = new HashSet<int>();

            /// <summary>
            /// Left X of each column, used as the pivot X of nodes placed there.
            /// </summary>
            private readonly Dictionary<int, float> _colX = new Dictionary<int, float>();
            /// <summary>
            /// Rightmost bounds edge of each column, which decides where the next column starts.
            /// </summary>
            private readonly Dictionary<int, float> _colMaxRight = new Dictionary<int, float>();
            /// <summary>
            /// Pivot Y for the next node placed in each column.
            /// </summary>
            private readonly Dictionary<int, float> _colNextY = new Dictionary<int, float>();
            /// <summary>
            /// Last row number placed in each column, used to detect skipped rows.
            /// </summary>
            private readonly Dictionary<int, int> _colLastRow = new Dictionary<int, int>();

            /// <summary>
            /// Bases are used as they are only when the document is empty or InitFromExisting is
            /// not called.
            /// </summary>
            public ColumnLayoutTracker(float baseX = 50f, float baseY = 100f)
            {
                _baseX = baseX;
                _baseY = baseY;
            }

            /// <summary>
            /// Seed tracker state from existing document nodes (incremental mode).
            /// </summary>
            public void InitFromExisting(GH_Document doc, HashSet<Guid> excludeGuids = null)
            {
                // Groups existing objects into columns by pivot X: a new column starts when X is
                // more than 120 past the first X of the current column. Example: X values 0, 50,
                // 110 and 200 give {0,50,110} and {200}.
                var existing = new List<(float x, float y, RectangleF bounds, bool isSlider)>();
                foreach (var obj in doc.Objects)
                {
                    if (obj is GH_Group) continue;
                    if (obj.Attributes == null) continue;
                    if (excludeGuids != null && excludeGuids.Contains(obj.InstanceGuid)) continue;
                    obj.Attributes.ExpireLayout();
                    obj.Attributes.PerformLayout();
                    bool isSlider = obj is GH_NumberSlider || obj is GH_Panel || obj is GH_BooleanToggle;
                    existing.Add((obj.Attributes.Pivot.X, obj.Attributes.Pivot.Y, obj.Attributes.Bounds, isSlider));
                }
                // With no existing objects the constructor's bases stay in effect.
                if (existing.Count == 0) return;

                // New columns start at the top of the existing content.
                _baseY = existing.Min(n => n.y);

                existing.Sort((a, b) => a.x.CompareTo(b.x));
                int curCol = 0;
                float curColX = existing[0].x;
                var curGroup = new List<(float x, float y, RectangleF bounds, bool isSlider)> { existing[0] };

                // The loop runs one index past the end so the last group is flushed into the
                // column tables.
                for (int i = 1; i <= existing.Count; i++)
                {
                    bool newCol = i == existing.Count || existing[i].x - curColX > 120f;
                    if (newCol)
                    {
                        float x = curGroup.Min(n => n.x);
                        float maxRight = curGroup.Max(n => n.bounds.Right);
                        var bottomNode = curGroup.OrderByDescending(n => n.bounds.Bottom).First();
                        float maxBottom = bottomNode.bounds.Bottom;
                        _colX[curCol] = x;
                        _colMaxRight[curCol] = maxRight;
                        _colNextY[curCol] = maxBottom + VGap;
                        // The last row is taken as the node count minus one. Example: three nodes
                        // give 2, so row 3 adds no extra gap while row 5 adds SkipGap.
                        _colLastRow[curCol] = curGroup.Count - 1;
                        if (curGroup.Any(n => n.isSlider)) _colHasSlider.Add(curCol);
                        if (i < existing.Count)
                        {
                            curCol++;
                            curColX = existing[i].x;
                            curGroup = new List<(float x, float y, RectangleF bounds, bool isSlider)> { existing[i] };
                        }
                    }
                    else
                    {
                        curGroup.Add(existing[i]);
                    }
                }

                // The leftmost column's X becomes the base, which column 0 already holds.
                _baseX = _colX.Count > 0 ? _colX.Values.Min() : _baseX;
                TLog($"InitFromExisting: {existing.Count} nodes → {_colX.Count} columns, baseX={_baseX:F0} baseY={_baseY:F0}");
                foreach (var col in _colX.Keys.OrderBy(k => k))
                    TLog($"  col[{col}]: x={_colX[col]:F0} maxRight={_colMaxRight[col]:F0} nextY={_colNextY[col]:F0}");
            }

            /// <summary>
            /// Place a node at the given column and row. Returns the computed position.
            /// </summary>
            public PointF Place(int column, int row, IGH_DocumentObject obj)
            {
                // Creates the column and every column to its left if missing.
                EnsureColumn(column);

                // A skip is counted only after an earlier row in this column and a jump of more
                // than one. Example: last row 1 and row 3 add 50; a lower row after a higher one
                // simply stacks below.
                int lastRow = _colLastRow.ContainsKey(column) ? _colLastRow[column] : -1;
                bool skippedRow = lastRow >= 0 && row - lastRow > 1;
                float x = _colX[column];
                float y = _colNextY[column] + (skippedRow ? SkipGap : 0f);

                // Set position and compute final bounds (account for editor extras like slider width)
                if (obj.Attributes == null) obj.CreateAttributes();
                // The pivot is placed first and the layout recomputed to learn the real bounds,
                // which include extras such as a slider's width.
                obj.Attributes.Pivot = new PointF(x, y);
                obj.Attributes.ExpireLayout();
                obj.Attributes.PerformLayout();
                var bounds = obj.Attributes.Bounds;

                TLog($"Place c={column} r={row}: {obj.Name} → ({x:F0},{y:F0}) bounds=[{bounds.X:F0},{bounds.Y:F0},{bounds.Width:F0},{bounds.Height:F0}]");

                // Track sliders for the extra gap of the next column
                if (obj is GH_NumberSlider || obj is GH_Panel || obj is GH_BooleanToggle)
                    _colHasSlider.Add(column);

                // A wider column pushes the columns to its right; column X values only move right.
                if (bounds.Right > _colMaxRight[column])
                {
                    _colMaxRight[column] = bounds.Right;
                    PropagateColumns(column);
                }
                // The next node in this column goes below this one's bounds.
                _colNextY[column] = bounds.Bottom + VGap;
                _colLastRow[column] = row;

                return new PointF(x, y);
            }

            /// <summary>
            /// Column 0 starts at the base; column n starts after column n-1's rightmost edge plus
            /// the gap. Example: column 0 reaching right edge 250 and holding a slider gives column
            /// 1 at 250+80+40 = 370.
            /// </summary>
            private void EnsureColumn(int col)
            {
                if (_colX.ContainsKey(col)) return;
                if (col == 0)
                {
                    _colX[0] = _baseX;
                    _colMaxRight[0] = _baseX;
                    _colNextY[0] = _baseY;
                    return;
                }

                // Ensure predecessor exists and compute its right edge
                EnsureColumn(col - 1);
                // A predecessor without a recorded right edge is assumed to be 150 wide.
                float predRight = _colMaxRight.ContainsKey(col - 1) ? _colMaxRight[col - 1] : (_colX[col - 1] + 150f);
                float gap = HGap + (_colHasSlider.Contains(col - 1) ? SliderExtraGap : 0f);
                _colX[col] = predRight + gap;
                _colMaxRight[col] = _colX[col];
                // Every new column starts at the base Y, level with the top of existing content.
                _colNextY[col] = _baseY;
            }

            /// <summary>
            /// After a column's maxRight changes, push downstream columns right if their left edge would
            /// collide with the new rightmost node. Cascades through any number of subsequent columns.
            /// </summary>
            private void PropagateColumns(int fromCol)
            {
                // Walks the consecutive existing columns after fromCol and stops at the first
                // missing index. Only the stored X changes: objects already placed in a shifted
                // column keep their pivots, and later placements there use the new X.
                for (int col = fromCol + 1; _colX.ContainsKey(col); col++)
                {
                    float predRight = _colMaxRight[col - 1];
                    float gap = HGap + (_colHasSlider.Contains(col - 1) ? SliderExtraGap : 0f);
                    float required = predRight + gap;
                    if (required > _colX[col])
                        _colX[col] = required;
                }
            }

            /// <summary>
            /// Writes under the "ColTracker" log category, separate from the deserializer's own
            /// log.
            /// </summary>
            private static void TLog(string msg)
            {
                PilotLog.Write("ColTracker", msg);
            }
        }

        /// <summary>
        /// DAG barycenter alignment: hierarchical layout that prevents overlaps.
        ///
        /// Algorithm:
        /// 1. Group nodes by X position into columns (tolerance 60px)
        /// 2. For each column (left to right), compute ideal Y = mean of connected
        ///    source nodes' Y. Sort by ideal Y. Assign Y positions top-down with
        ///    minimum gap = node height + fixed padding.
        ///
        /// Unlike AvoidOverlaps which only pushes nodes DOWN, this repositions
        /// nodes to maintain data-flow hierarchy while preventing overlaps.
        /// </summary>
        private void AlignToConnections(GH_Document doc, List<IGH_DocumentObject> newNodes)
        {
            // An empty list leaves everything in place.
            if (newNodes.Count == 0) return;
            // New nodes are excluded from the obstacle list below, so they are checked against
            // older objects and against each other only as they are placed.
            var newGuids = new HashSet<Guid>(newNodes.Select(n => n.InstanceGuid));

            // Ensure all nodes have attributes and bounds computed
            foreach (var obj in newNodes)
            {
                if (obj.Attributes == null) obj.CreateAttributes();
                obj.Attributes.ExpireLayout();
                obj.Attributes.PerformLayout();
            }

            // Group new nodes into columns by X position
            var sorted = newNodes.OrderBy(n => n.Attributes.Pivot.X).ToList();
            var columns = new List<List<IGH_DocumentObject>>();
            float curX = float.MinValue;
            foreach (var node in sorted)
            {
                float x = node.Attributes.Pivot.X;
                // Column membership is measured from the column's first X with a 60 threshold.
                if (columns.Count == 0 || x - curX > 60)
                {
                    columns.Add(new List<IGH_DocumentObject>());
                    curX = x;
                }
                columns[columns.Count - 1].Add(node);
            }

            // Process left to right: position each column at ideal Y from sources
            foreach (var column in columns)
            {
                var idealY = new Dictionary<Guid, float>();
                foreach (var node in column)
                {
                    float sum = 0; int count = 0;
                    if (node is IGH_Component comp)
                    {
                        foreach (var input in comp.Params.Input)
                            foreach (var src in input.Sources)
                            {
                                var srcObj = src.Attributes?.GetTopLevel?.DocObject;
                                if (srcObj != null) { sum += srcObj.Attributes.Pivot.Y; count++; }
                            }
                    }
                    else if (node is IGH_Param p)
                    {
                        foreach (var src in p.Sources)
                        {
                            var srcObj = src.Attributes?.GetTopLevel?.DocObject;
                            if (srcObj != null) { sum += srcObj.Attributes.Pivot.Y; count++; }
                        }
                    }
                    // Each source's top-level owner counts once per wire, and a node without
                    // sources keeps its own Y. Example: sources at Y 100 and 200 give 150.
                    idealY[node.InstanceGuid] = count > 0 ? sum / count : node.Attributes.Pivot.Y;
                }

                column.Sort((a, b) => idealY[a.InstanceGuid].CompareTo(idealY[b.InstanceGuid]));
                // Stacking starts at the column's smallest ideal Y.
                float currentY = idealY[column[0].InstanceGuid];

                foreach (var node in column)
                {
                    // A node goes to its ideal Y unless that would overlap the previous node, in
                    // which case it goes 35 below the previous bounds.
                    float targetY = Math.Max(currentY, idealY[node.InstanceGuid]);
                    node.Attributes.Pivot = new PointF(node.Attributes.Pivot.X, targetY);
                    node.Attributes.ExpireLayout();
                    node.Attributes.PerformLayout();
                    currentY = node.Attributes.Bounds.Bottom + 35;
                }
            }

            // Overlap detection against existing doc objects
            var allBounds = new List<RectangleF>();
            // Only objects that are not new count as obstacles at first; each new node is added
            // after it is placed.
            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                if (obj.Attributes == null) continue;
                if (newGuids.Contains(obj.InstanceGuid)) continue;
                allBounds.Add(obj.Attributes.Bounds);
            }

            float padding = 20f;
            foreach (var obj in newNodes)
            {
                if (obj.Attributes == null) continue;
                var b = obj.Attributes.Bounds;
                float pushDown = 0f;
                int maxIter = 30;
                // Each overlap moves the node below that obstacle plus 20, then rechecks; 30
                // iterations cap the search.
                while (maxIter-- > 0)
                {
                    var padded = new RectangleF(b.X, b.Y + pushDown, b.Width, b.Height);
                    padded.Inflate(padding / 2f, padding / 2f);
                    bool found = false;
                    foreach (var existing in allBounds)
                    {
                        if (!padded.IntersectsWith(existing)) continue;
                        // pushDown is measured from the original top, so it is replaced rather
                        // than added to.
                        pushDown = existing.Bottom + padding - b.Y;
                        found = true;
                        break;
                    }
                    if (!found) break;
                }
                // Shifts under half a unit are ignored.
                if (Math.Abs(pushDown) > 0.5f)
                {
                    obj.Attributes.Pivot = new PointF(
                        obj.Attributes.Pivot.X, obj.Attributes.Pivot.Y + pushDown);
                    obj.Attributes.ExpireLayout();
                    obj.Attributes.PerformLayout();
                }
                allBounds.Add(obj.Attributes.Bounds);
            }
            Log($"AlignToConnections: {columns.Count} columns, {newNodes.Count} nodes");
        }

        /// <summary>
        /// Moves new nodes level with their connections, then pushes each one down past older
        /// objects and earlier new nodes.
        /// </summary>
        private void AvoidOverlaps(GH_Document doc, List<IGH_DocumentObject> newNodes)
        {
            if (newNodes.Count == 0) return;

            var newGuids = new HashSet<Guid>(newNodes.Select(n => n.InstanceGuid));

            // Ensure all new nodes have attributes created and bounds computed
            foreach (var obj in newNodes)
            {
                if (obj.Attributes == null)
                    obj.CreateAttributes();
                obj.Attributes.ExpireLayout();
                obj.Attributes.PerformLayout();
            }

            // Step 1: Adjust Y to align vertically with connected nodes
            // (fixes nodes far from their upstream/downstream connections)
            foreach (var obj in newNodes)
            {
                // Averages the pivot Y of sources, new or old, and of recipients that are not new.
                float sumY = 0f;
                int connectedCount = 0;

                // Collect Y positions of connected nodes (both already-existing and new)
                if (obj is IGH_Component comp)
                {
                    // Sources (inputs pulling data FROM other nodes)
                    foreach (var input in comp.Params.Input)
                    {
                        foreach (var source in input.Sources)
                        {
                            var srcObj = source.Attributes?.GetTopLevel?.DocObject;
                            if (srcObj == null) continue;
                            sumY += srcObj.Attributes.Pivot.Y;
                            connectedCount++;
                        }
                    }
                    // Sinks (our outputs feeding INTO other nodes' inputs)
                    foreach (var output in comp.Params.Output)
                    {
                        foreach (var recipient in output.Recipients)
                        {
                            var recObj = recipient.Attributes?.GetTopLevel?.DocObject;
                            if (recObj == null) continue;
                            if (newGuids.Contains(recObj.InstanceGuid)) continue; // align to old/related only
                            sumY += recObj.Attributes.Pivot.Y;
                            connectedCount++;
                        }
                    }
                }
                else if (obj is IGH_Param param)
                {
                    foreach (var source in param.Sources)
                    {
                        var srcObj = source.Attributes?.GetTopLevel?.DocObject;
                        if (srcObj == null) continue;
                        sumY += srcObj.Attributes.Pivot.Y;
                        connectedCount++;
                    }
                    foreach (var recipient in param.Recipients)
                    {
                        var recObj = recipient.Attributes?.GetTopLevel?.DocObject;
                        if (recObj == null) continue;
                        if (newGuids.Contains(recObj.InstanceGuid)) continue;
                        sumY += recObj.Attributes.Pivot.Y;
                        connectedCount++;
                    }
                }

                if (connectedCount > 0)
                {
                    // Example: one source at Y 100 and one old recipient at 200 move the node to Y
                    // 150.
                    float targetY = sumY / connectedCount;
                    obj.Attributes.Pivot = new PointF(
                        obj.Attributes.Pivot.X, targetY);
                    obj.Attributes.ExpireLayout();
                    obj.Attributes.PerformLayout();
                }
            }

            // Step 2: Collect bounding boxes of ALL existing nodes (everything not in newGuids)
            // This includes nodes from previous deserialization passes in the session
            var allBounds = new List<RectangleF>();
            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                if (obj.Attributes == null) continue;
                if (newGuids.Contains(obj.InstanceGuid)) continue;
                allBounds.Add(obj.Attributes.Bounds);
            }

            float padding = 20f;

            foreach (var obj in newNodes)
            {
                if (obj.Attributes == null) continue;
                var bounds = obj.Attributes.Bounds;

                // Push down until no overlap — only DOWN, never up/left/right
                // (still needed after Step 1 for secondary overlaps)
                float totalPushDown = 0;
                int maxIter = 30;
                while (maxIter-- > 0)
                {
                    var padded = new RectangleF(bounds.X, bounds.Y + totalPushDown, bounds.Width, bounds.Height);
                    padded.Inflate(padding / 2f, padding / 2f);

                    bool foundOverlap = false;

                    foreach (var existing in allBounds)
                    {
                        if (!padded.IntersectsWith(existing)) continue;

                        // Push down below this existing bounds
                        totalPushDown = existing.Bottom + padding - bounds.Y;
                        // The node drops below the first overlapping obstacle plus padding and is
                        // checked again.
                        foundOverlap = true;
                        break;
                    }

                    if (!foundOverlap) break;
                }

                // Apply push-down only
                if (Math.Abs(totalPushDown) > 0.5f)
                {
                    obj.Attributes.Pivot = new PointF(
                        obj.Attributes.Pivot.X,
                        obj.Attributes.Pivot.Y + totalPushDown);
                    obj.Attributes.ExpireLayout();
                    obj.Attributes.PerformLayout();
                }

                // Add this node's bounds so subsequent nodes avoid it too
                allBounds.Add(obj.Attributes.Bounds);
            }
        }

        /// <summary>
        /// Compact layout: barycenter-based DAG ordering + connection-aware Y positioning.
        ///
        /// Algorithm:
        /// 1. Expire layouts, collect computed bounds for all nodes.
        /// 2. Build adjacency list (connections keyed by instance GUID).
        /// 3. Group nodes into columns by original X position (within 120px tolerance).
        /// 4. First column: preserve original Y order. Sequential X placement.
        /// 5. Subsequent columns: barycenter = average Y of upstream (incoming) connections.
        ///    Sort by barycenter, place at average Y, push down only.
        /// 6. Sequential X placement left-to-right using actual node widths.
        /// </summary>
        private void CompactLayout(GH_Document doc, Dictionary<string, IGH_DocumentObject> objectMap)
        {
            // An empty map changes nothing.
            if (objectMap.Count == 0) return;

            // Ensure all nodes have attributes and bounds computed
            foreach (var obj in objectMap.Values)
            {
                if (obj.Attributes == null)
                    obj.CreateAttributes();
                obj.Attributes.ExpireLayout();
                obj.Attributes.PerformLayout();
            }

            // Collect node layout info
            var nodes = new Dictionary<Guid, NodeLayoutInfo>();
            foreach (var kvp in objectMap)
            {
                var obj = kvp.Value;
                if (obj.Attributes == null) continue;
                if (obj is GH_Group) continue;

                nodes[obj.InstanceGuid] = new NodeLayoutInfo
                {
                    Id = kvp.Key,
                    Object = obj,
                    OriginalX = obj.Attributes.Pivot.X,
                    OriginalY = obj.Attributes.Pivot.Y,
                    Bounds = obj.Attributes.Bounds
                };
            }

            // With fewer than two non-group nodes there is nothing to arrange.
            if (nodes.Count < 2) return;

            // Build adjacency list keyed by instance GUID
            var predecessors = new Dictionary<Guid, HashSet<Guid>>();
            foreach (var nid in nodes.Keys)
                predecessors[nid] = new HashSet<Guid>();

            foreach (var kvp in nodes)
            {
                var info = kvp.Value;
                if (info.Object is IGH_Component comp)
                {
                    foreach (var input in comp.Params.Input)
                    {
                        foreach (var source in input.Sources)
                        {
                            var srcObj = source.Attributes?.GetTopLevel?.DocObject;
                            if (srcObj == null) continue;
                            // Only wires between nodes in this map count as predecessors.
                            if (!nodes.ContainsKey(srcObj.InstanceGuid)) continue;
                            predecessors[info.Object.InstanceGuid].Add(srcObj.InstanceGuid);
                        }
                    }
                }
                else if (info.Object is IGH_Param param)
                {
                    foreach (var source in param.Sources)
                    {
                        var srcObj = source.Attributes?.GetTopLevel?.DocObject;
                        if (srcObj == null) continue;
                        if (!nodes.ContainsKey(srcObj.InstanceGuid)) continue;
                        predecessors[info.Object.InstanceGuid].Add(srcObj.InstanceGuid);
                    }
                }
            }

            // Step 1: Group by original X (with tolerance)
            var sortedByX = nodes.Values.OrderBy(n => n.OriginalX).ToList();
            var xColumns = new List<List<NodeLayoutInfo>>();
            float colTolerance = 120f; // nodes within 120px of the previous group start are in the same column

            var currentCol = new List<NodeLayoutInfo> { sortedByX[0] };
            float currentColX = sortedByX[0].OriginalX;

            for (int i = 1; i < sortedByX.Count; i++)
            {
                if (sortedByX[i].OriginalX - currentColX > colTolerance)
                {
                    xColumns.Add(currentCol);
                    currentCol = new List<NodeLayoutInfo>();
                    currentColX = sortedByX[i].OriginalX;
                }
                currentCol.Add(sortedByX[i]);
            }
            xColumns.Add(currentCol);

            // Sort nodes within each column by original Y
            foreach (var col in xColumns)
                col.Sort((a, b) => a.OriginalY.CompareTo(b.OriginalY));

            // Step 2: Barycenter iteration per column, sequential X placement
            float placeX = xColumns[0].Min(n => n.OriginalX);
            // The first column keeps its leftmost X and topmost Y as the layout's origin.
            float placeY = xColumns[0].Min(n => n.OriginalY);
            float hGap = 50f;  // horizontal gap between column right edge and next column left edge
            float vGap = 20f;  // vertical gap between stacked nodes

            // Track where each node was placed (for downstream barycenter)
            var placedY = new Dictionary<Guid, float>();

            for (int c = 0; c < xColumns.Count; c++)
            {
                var col = xColumns[c];
                float colMaxRight = 0;

                if (c == 0)
                {
                    // First column: preserve original Y ordering, sequential placement
                    float y = placeY;
                    foreach (var node in col)
                    {
                        node.Object.Attributes.Pivot = new PointF(placeX, y);
                        node.Object.Attributes.ExpireLayout();
                        node.Object.Attributes.PerformLayout();
                        placedY[node.Object.InstanceGuid] = y;
                        var b = node.Object.Attributes.Bounds;
                        if (b.Right > colMaxRight) colMaxRight = b.Right;
                        y = b.Bottom + vGap;
                    }
                }
                else
                {
                    // Compute barycenter: average Y of upstream nodes already placed
                    foreach (var node in col)
                    {
                        var preds = predecessors[node.Object.InstanceGuid];
                        float sumY = 0;
                        int count = 0;
                        foreach (var predId in preds)
                        {
                            if (placedY.TryGetValue(predId, out float py))
                            {
                                sumY += py;
                                count++;
                            }
                        }
                        // Only predecessors in earlier columns have a placed Y when this runs;
                        // nodes without one keep their original Y.
                        node.Barycenter = count > 0 ? sumY / count : node.OriginalY;
                    }

                    // Sort by barycenter (ties: original Y)
                    col.Sort((a, b) =>
                    {
                        // Ties keep the original top-to-bottom order.
                        int cmp = a.Barycenter.CompareTo(b.Barycenter);
                        return cmp != 0 ? cmp : a.OriginalY.CompareTo(b.OriginalY);
                    });

                    // Place each node at its barycenter
                    foreach (var node in col)
                    {
                        node.Object.Attributes.Pivot = new PointF(placeX, node.Barycenter);
                        node.Object.Attributes.ExpireLayout();
                        node.Object.Attributes.PerformLayout();
                        placedY[node.Object.InstanceGuid] = node.Barycenter;
                    }

                    // Sort by actual Y
                    col.Sort((a, b) => a.Object.Attributes.Pivot.Y.CompareTo(b.Object.Attributes.Pivot.Y));

                    // Resolve any overlaps by pushing later nodes down
                    for (int i = 1; i < col.Count; i++)
                    {
                        // The pivot Y is compared with the previous node's bounds bottom plus 20.
                        // Example: bottom 140 and pivot 150 give a deficit of 10, so the node
                        // moves to 160.
                        var above = col[i - 1];
                        var curr = col[i];
                        float minY = above.Object.Attributes.Bounds.Bottom + vGap;
                        float currTopY = curr.Object.Attributes.Pivot.Y;
                        float deficit = minY - currTopY;
                        if (deficit > 0)
                        {
                            float newY = currTopY + deficit;
                            curr.Object.Attributes.Pivot = new PointF(placeX, newY);
                            curr.Object.Attributes.ExpireLayout();
                            curr.Object.Attributes.PerformLayout();
                            placedY[curr.Object.InstanceGuid] = newY;
                        }
                    }

                    // Find actual max right in this column
                    foreach (var node in col)
                    {
                        var b = node.Object.Attributes.Bounds;
                        if (b.Right > colMaxRight) colMaxRight = b.Right;
                    }
                }

                // Next column starts at max right + gap
                placeX = colMaxRight + hGap;
            }
        }

        /// <summary>
        /// Per-node data for CompactLayout; Barycenter is filled in column by column.
        /// </summary>
        private class NodeLayoutInfo
        {
            public string Id;
            public IGH_DocumentObject Object;
            public float OriginalX;
            public float OriginalY;
            public float Barycenter;
            public RectangleF Bounds;
        }

        /// <summary>
        /// Adds one new GH_Group per entry; members are found by exact ID and unknown IDs are
        /// skipped.
        /// </summary>
        private void ApplyGroups(GH_Document doc, Dictionary<string, IGH_DocumentObject> objectMap, List<CanvasGroup> groups)
        {
            foreach (var grp in groups)
            {
                var ghGroup = new GH_Group();
                ghGroup.NickName = grp.Name ?? "Group";

                // Needs exactly three colour components; alpha is fixed at 150.
                if (grp.Color != null && grp.Color.Length == 3)
                    ghGroup.Colour = Color.FromArgb(150, grp.Color[0], grp.Color[1], grp.Color[2]);

                foreach (var nodeId in grp.Nodes)
                {
                    if (objectMap.TryGetValue(nodeId, out var obj))
                        ghGroup.AddObject(obj.InstanceGuid);
                }

                doc.AddObject(ghGroup, false);
            }
        }

        // --- ID <-> GUID Mapping ---

        private string FindIdByGuid(Guid guid)
        {
            // Returns null for GUIDs this deserializer has not mapped.
            return _guidToId.TryGetValue(guid, out var id) ? id : null;
        }

        /// <summary>
        /// Get the current ID→GUID mapping for external consumers (lineage tracking).
        /// </summary>
        public Dictionary<string, Guid> GetIdMapping()
        {
            // Returns a new dictionary, so callers cannot change the live mapping through it.
            return new Dictionary<string, Guid>(_idToGuid);
        }

        private void Log(string msg)
        {
            // Writes under the "Deserializer" log category.
            PilotLog.Write("Deserializer", msg);
        }
    }
}
