/*
 * Sends one chat turn to the cloud agent over server-sent events and applies at most one atomic
 * canvas edit from the reply to the active Grasshopper document. SendMessage first gathers the
 * canvas snapshot, runtime errors, selection, viewport bounds and cluster details on the Rhino UI
 * thread. It posts them with the earlier session history to /api/chat and reads the stream line by
 * line into status, text, id and edit events. A single valid V2 edit is then applied on the UI
 * thread, and the outcome is raised through events and stored in the session history, including
 * runtime errors that were absent before the edit. The serializer and deserializer pass their id
 * mappings to each other every turn, and _cts ties each call's cleanup to its own token.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rhino;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI.Canvas;
using System.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PilotGH.Core;
using PilotGH.Models;
using PilotGH.Services;
using System.Collections.Generic;

namespace PilotGH.Agent
{
    /// <summary>
    /// Cloud agent client: SSE streaming, cancellation.
    /// </summary>
    internal class AgentClient
    {
        private readonly PilotApiService _api;
        private readonly AgentSession _session;
        /// <summary>
        /// The serializer and deserializer live as long as the client and swap id mappings each
        /// turn: the gather step seeds the serializer from the deserializer, and the apply step
        /// seeds the deserializer from the serializer.
        /// </summary>
        private readonly CanvasSerializer _serializer = new CanvasSerializer();
        private readonly CanvasDeserializer _deserializer = new CanvasDeserializer();
        private readonly ViewportAnimator _viewportAnimator = new ViewportAnimator();
        /// <summary>
        /// Non-null only while a call is in flight; SendMessage's finally block clears it only
        /// while it still holds that call's own source.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>The in-flight SSE response, if any. Kept so Cancel() can drop the network connection
        /// immediately (HttpClient's per-request timeout is off for SSE streams).</summary>
        private volatile HttpResponseMessage _activeResponse;
        /// <summary>
        /// An image set here goes with the next SendMessage that starts, which reads and clears
        /// both fields before building its request.
        /// </summary>
        private string _pendingImageBase64;
        private string _pendingImageMimeType;

        /// <summary>
        /// Receives whole blocks, not stream deltas: the buffered model text once the stream has
        /// ended, and separately any apply or runtime error summary.
        /// </summary>
        public event Action<string> OnTextChunk;
        public event Action OnCanvasApplyStarted;
        public event Action OnCanvasApplyCompleted;
        public event Action<CanvasApplyReport> OnCanvasApplyResult;
        /// <summary>
        /// Fires on success and on every cancellation path, but not after the early returns that
        /// report through OnError.
        /// </summary>
        public event Action OnComplete;
        public event Action<string> OnError;
        public event Action<string> OnSessionId;
        public event Action<string> OnThinkingStatus;

        /// <summary>
        /// True only when the last apply result reported Success; reset to false at the start of
        /// each SendMessage.
        /// </summary>
        internal bool CanvasWasModified { get; private set; }
        private string _currentRequestSource = "user";
        private string _currentRequestId;
        /// <summary>
        /// Runtime error signatures captured by the last canvas gather; after a successful apply,
        /// only signatures whose keys are absent here count as new.
        /// </summary>
        private Dictionary<string, string> _baselineRuntimeErrors = new Dictionary<string, string>();
        /// <summary>
        /// Written by the apply step on the UI thread and read by SendMessage after that task
        /// completes; null when no edit was attempted this turn or the apply threw before producing
        /// a result.
        /// </summary>
        private CanvasEditApplyResult _lastCanvasEditResult;

        public AgentClient(PilotApiService api)
        {
            _api = api;
            _session = new AgentSession();
        }

        /// <summary>
        /// Turns false as soon as Cancel is called, before the cancelled call has unwound, so a new
        /// SendMessage can start while the old one is still finishing.
        /// </summary>
        public bool IsRunning => _cts != null && !_cts.IsCancellationRequested;
        public string SessionId => _session.SessionId;
        public string CurrentRequestSource => _currentRequestSource;
        public string CurrentRequestId => _currentRequestId;

        /// <summary>Server-bound correction for deterministic preflight failures.</summary>
        internal string ConsumePreflightCorrection()
        {
            // Read-and-clear: the correction is handed out once, and later calls return null until
            // another preflight failure sets it again.
            var correction = _pendingPreflightCorrection;
            _pendingPreflightCorrection = null;
            return correction;
        }
        private string _pendingPreflightCorrection;

        /// <summary>
        /// Send a message to the cloud agent and process response.
        /// 1. Gather canvas snapshot (lightweight serialize)
        /// 2. POST to /api/chat with snapshot in request body
        /// 3. Process SSE stream: thinking status, text, session and request ids, errors
        /// 4. Apply the single atomic canvas edit, if any, to GH
        /// 5. Report apply result and new runtime errors
        /// </summary>
        public async Task SendMessage(string message, string requestSource = "user", bool persistToLocalHistory = true)
        {
            // A call made while another is in flight is dropped silently, with no event raised.
            if (IsRunning) return;

            var cts = _cts = new CancellationTokenSource();
            // History is copied before the new user message is added, so the request's history
            // holds only earlier turns and the current text travels separately as message.
            var localHistorySnapshot = _session.Messages.Select(item => new ChatMessage
            {
                Role = item.Role,
                Content = item.Content
            }).ToList();
            // With persistToLocalHistory false, neither this user message nor the reply is stored
            // in the session.
            if (persistToLocalHistory)
                _session.AddUserMessage(message);
            CanvasWasModified = false;
            _lastCanvasEditResult = null;
            _pendingPreflightCorrection = null;
            // Blank sources fall back to "user"; the request id starts as a fresh 32-digit hex
            // Guid that a later "request" event may replace.
            _currentRequestSource = string.IsNullOrWhiteSpace(requestSource) ? "user" : requestSource;
            _currentRequestId = Guid.NewGuid().ToString("N");
            Log($"SendMessage: \"{message}\"");

            try
            {
                // Phase 0: Pre-gather canvas context on UI thread
                OnThinkingStatus?.Invoke("Reading canvas...");
                string canvasSnapshot = null;
                string canvasErrors = null;
                List<string> selectedNodeIds = null;
                float[] viewportBounds = null;
                Dictionary<string, string> clusterDetails = null;
                // Awaited without ConfigureAwait(false), so the method resumes on the calling
                // context; if no document is open, no setter runs and all five values stay null.
                await GatherCanvasContext(s => canvasSnapshot = s, e => canvasErrors = e,
                    ids => selectedNodeIds = ids, vp => viewportBounds = vp,
                    cd => clusterDetails = cd);
                OnThinkingStatus?.Invoke("Thinking...");

                // Extract pending image
                string imageBase64 = _pendingImageBase64;
                string imageMimeType = _pendingImageMimeType;
                _pendingImageBase64 = null;
                _pendingImageMimeType = null;

                // Phase 1: Build and send request with canvas context (SSE)
                await Task.Run(() => { }).ConfigureAwait(false);

                Log($"Canvas context: snapshot={canvasSnapshot?.Length ?? 0}chars errors={canvasErrors?.Length ?? 0}chars selected={selectedNodeIds?.Count ?? 0}");
                if (canvasErrors != null && canvasErrors.Length > 0)
                    Log($"Canvas errors content: {canvasErrors}");

                // Empty scanner results are turned into null in the request below, so they are
                // left out of the JSON.
                string componentRef = ComponentScanner.GetCoreReference();
                string userCompIndex = ComponentScanner.GetUserComponentIndex();
                string pluginIndex = ComponentScanner.GetPluginDetails();

                // scriptEnabled reflects the last SetScriptEnabled call, and the image mime type
                // defaults to image/jpeg when none was given.
                var request = new
                {
                    protocolVersion = "2.0",
                    history = localHistorySnapshot,
                    sessionId = _session.SessionId,
                    requestId = _currentRequestId,
                    message,
                    requestSource = string.IsNullOrWhiteSpace(requestSource) ? "user" : requestSource,
                    context = new { canvasSnapshot, canvasErrors, selectedNodeIds, viewportBounds },
                    componentRef = !string.IsNullOrEmpty(componentRef) ? componentRef : null,
                    userComponentIndex = !string.IsNullOrEmpty(userCompIndex) ? userCompIndex : null,
                    installedPluginDetails = !string.IsNullOrEmpty(pluginIndex) ? pluginIndex : null,
                    scriptEnabled = _scriptEnabled,
                    clusters = clusterDetails != null && clusterDetails.Count > 0 ? clusterDetails : null,
                    image = !string.IsNullOrEmpty(imageBase64) ? new { data = imageBase64, mimeType = imageMimeType ?? "image/jpeg" } : null
                };

                // NullValueHandling.Ignore also applies inside the nested context and image
                // objects, so every null field is omitted rather than sent as null.
                var bodyJson = JsonConvert.SerializeObject(request, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                var body = new StringContent(bodyJson, Encoding.UTF8, "application/json");

                // Use raw HttpResponseMessage for SSE streaming
                var response = await _api.SendStreamingRequest("/api/chat", body, cts.Token).ConfigureAwait(false);

                // Refresh token if 401 and retry once
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _api.TokenRefresher != null)
                {
                    bool refreshed = await _api.TokenRefresher().ConfigureAwait(false);
                    if (refreshed)
                    {
                        Log("Token refreshed, retrying SSE request");
                        body = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                        response.Dispose();
                        response = await _api.SendStreamingRequest("/api/chat", body, cts.Token).ConfigureAwait(false);
                    }
                }
                // Published only after any retry, so Cancel disposes the response that is actually
                // being read.
                _activeResponse = response;

                // This path raises OnError and returns without OnComplete; a user message already
                // added to history stays there.
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    OnError?.Invoke(FormatServerError(response.StatusCode, errorBody));
                    return;
                }

                // Phase 2: Process SSE stream from server
                var fullResponse = new StringBuilder();
                var canvasOperations = new List<CanvasOperation>();
                bool receivedCanvasEditV2 = false;
                string protocolError = null;
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var reader = new StreamReader(stream))
                {
                    // ReadLineAsync takes no token, so cancellation is noticed here between lines,
                    // or mid-read when Cancel disposes the response and the read throws.
                    while (!reader.EndOfStream && !cts.IsCancellationRequested)
                    {
                        var line = await reader.ReadLineAsync().ConfigureAwait(false);
                        // Blank separator lines and SSE comment lines starting with a colon are
                        // skipped; lines without the exact "data: " prefix, such as event: lines,
                        // fall through and are ignored.
                        if (string.IsNullOrEmpty(line) || line.StartsWith(":")) continue;

                        if (line.StartsWith("data: "))
                        {
                            var data = line.Substring(6);
                            // The [DONE] marker ends reading even if more lines follow it.
                            if (data == "[DONE]") break;

                            try
                            {
                                var evt = JObject.Parse(data);
                                // Events with a missing or unknown type match no case and are
                                // ignored.
                                var type = evt["type"]?.Value<string>();

                                switch (type)
                                {
                                    case "thinking":
                                        var thinking = evt["content"]?.Value<string>();
                                        if (!string.IsNullOrEmpty(thinking))
                                            OnThinkingStatus?.Invoke(thinking);
                                        break;
                                    // Text is buffered, not forwarded: nothing reaches OnTextChunk
                                    // until the stream ends and the apply outcome is known.
                                    case "text":
                                        var content = evt["content"]?.Value<string>();
                                        if (!string.IsNullOrEmpty(content))
                                            fullResponse.Append(content);
                                        break;
                                    case "canvas_edit":
                                        var editJson = evt["edit"] as JObject;
                                        var protocolVersion = evt["protocolVersion"]?.Value<string>();
                                        // Only the first edit counts, since receivedCanvasEditV2
                                        // is never reset. Example: two valid edits arrive, the
                                        // first is queued, the second sets protocolError and
                                        // clears the list, so nothing is applied.
                                        if (receivedCanvasEditV2)
                                        {
                                            protocolError = "The server returned more than one canvas edit. Nothing was changed.";
                                            canvasOperations.Clear();
                                            break;
                                        }
                                        // Anything other than protocolVersion "2.0" with an
                                        // object-valued edit is rejected, including a missing
                                        // version.
                                        if (protocolVersion != "2.0" || editJson == null)
                                        {
                                            protocolError = "The server returned an invalid canvas edit. Nothing was changed.";
                                            canvasOperations.Clear();
                                            break;
                                        }
                                        receivedCanvasEditV2 = true;
                                        OnThinkingStatus?.Invoke("Validating canvas plan...");
                                        // The edit is re-serialized without indentation and
                                        // carried as a string to the UI-thread apply step, which
                                        // parses it strictly; this is the only place an operation
                                        // is queued.
                                        canvasOperations.Add(new CanvasOperation { Type = "canvas_edit_v2", Data = editJson.ToString(Formatting.None) });
                                        break;
                                    // Each of these event types aborts the whole turn, with the
                                    // same effect as an error event.
                                    case "canvas_node":
                                    case "canvas_done":
                                    case "canvas_diff":
                                    case "write_script":
                                    case "set_value":
                                        protocolError = "The server returned an obsolete canvas protocol. Nothing was changed.";
                                        canvasOperations.Clear();
                                        break;
                                    case "session":
                                        // sessionId is preferred over content; if both are absent,
                                        // the session id becomes null.
                                        _session.SessionId = evt["sessionId"]?.Value<string>() ?? evt["content"]?.Value<string>();
                                        OnSessionId?.Invoke(_session.SessionId);
                                        break;
                                    case "request":
                                        // Unlike the session case, a missing id keeps the locally
                                        // generated one.
                                        _currentRequestId = evt["requestId"]?.Value<string>()
                                            ?? evt["content"]?.Value<string>()
                                            ?? _currentRequestId;
                                        break;
                                    case "error":
                                        protocolError = evt["error"]?.Value<string>()
                                            ?? evt["content"]?.Value<string>()
                                            ?? "Unknown error";
                                        canvasOperations.Clear();
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A malformed data line is logged and skipped, so one bad event
                                // does not end the stream.
                                Log($"Event parse error: {ex.Message}");
                            }
                        }
                    }
                }

                // Routes a loop exit caused by Cancel into the TaskCanceledException handler, so
                // OnComplete fires and no buffered text or edit is applied.
                if (cts.IsCancellationRequested)
                    throw new TaskCanceledException();

                // Phase 3: Apply canvas operations if server returned any
                if (!string.IsNullOrWhiteSpace(protocolError))
                {
                    // Protocol errors win over buffered text: only the error is shown, and neither
                    // the text nor an assistant message is stored.
                    OnError?.Invoke(protocolError);
                    return;
                }

                if (canvasOperations.Count > 0)
                {
                    OnCanvasApplyStarted?.Invoke();
                    var errors = await ApplyCanvasOperations(canvasOperations).ConfigureAwait(false);
                    var applyResult = _lastCanvasEditResult;
                    var rolledBack = applyResult?.RolledBack ?? false;
                    // An apply that fails, rolls back or is rejected in preflight counts as
                    // unmodified.
                    CanvasWasModified = applyResult?.Success ?? false;

                    // A successful edit shows the model text first; when the edit did not take,
                    // the text is discarded, so the user sees, and history stores, only the error
                    // summary added below.
                    if (CanvasWasModified && fullResponse.Length > 0)
                    {
                        OnTextChunk?.Invoke(fullResponse.ToString());
                    }
                    else if (!CanvasWasModified)
                    {
                        fullResponse.Clear();
                    }

                    // Set only when preflight rejected the plan and at least one error was
                    // recorded. Example: errors "a" and "b" give a correction ending in
                    // "failures:\n- a\n- b", and at most ten errors are listed.
                    if (applyResult?.PreflightFailed == true && errors.Count > 0)
                    {
                        _pendingPreflightCorrection = "[PREFLIGHT-CORRECTION] The previous canvas plan was NOT applied. " +
                            "Return a corrected atomic edit using the unchanged current canvas snapshot. " +
                            "Do not repeat these validation failures:\n- " + string.Join("\n- ", errors.Take(10));
                    }

                    OnCanvasApplyCompleted?.Invoke();
                    // The fallback of errors.Count == 0 matters only when no result was produced,
                    // and the outer apply catch always adds an error in that case, so it reports
                    // failure. Both error lists in the report are capped at ten.
                    OnCanvasApplyResult?.Invoke(new CanvasApplyReport
                    {
                        Success = applyResult?.Success ?? errors.Count == 0,
                        RolledBack = rolledBack,
                        PreflightFailed = applyResult?.PreflightFailed ?? false,
                        ErrorCount = errors.Count,
                        CollisionCount = applyResult?.CollisionCount ?? 0,
                        NewRuntimeErrorCount = applyResult?.NewRuntimeErrors?.Count ?? 0,
                        Mode = "atomic_v2",
                        RevisionBefore = applyResult?.RevisionBefore,
                        RevisionAfter = applyResult?.RevisionAfter,
                        Errors = errors.Take(10).ToList(),
                        NewRuntimeErrors = applyResult?.NewRuntimeErrors?.Take(10).ToList()
                    });
                    Log($"Canvas apply complete. Errors: {errors.Count}");
                    // Apply errors take priority: when both kinds exist, runtime errors are
                    // counted in the report but not summarized as text. This summary lists every
                    // apply error, not just ten.
                    if (errors.Count > 0)
                    {
                        foreach (var err in errors) Log($"  Apply error: {err}");
                        var errorSummary = "\n\n⚠ Canvas apply errors:\n" + string.Join("\n", errors.Select(e => $"• {e}"));
                        OnTextChunk?.Invoke(errorSummary);
                        fullResponse.Append(errorSummary);
                    }
                    else if (applyResult?.NewRuntimeErrors?.Count > 0)
                    {
                        // Lists at most five of the up to twenty new runtime errors collected
                        // after the apply.
                        var runtimeSummary = "\n\nCanvas applied, but Grasshopper reported new runtime errors. " +
                            "Pilot did not make another automatic edit:\n" +
                            string.Join("\n", applyResult.NewRuntimeErrors.Take(5).Select(error => $"• {error}"));
                        OnTextChunk?.Invoke(runtimeSummary);
                        fullResponse.Append(runtimeSummary);
                    }
                }
                else if (fullResponse.Length > 0)
                {
                    // No canvas ops — just text response
                    OnTextChunk?.Invoke(fullResponse.ToString());
                }

                // The stored assistant message is whatever fullResponse holds now: model text, an
                // error or runtime summary, or both. An empty buffer stores nothing.
                if (persistToLocalHistory && fullResponse.Length > 0)
                    _session.AddAssistantMessage(fullResponse.ToString());

                OnComplete?.Invoke();
            }
            catch (TaskCanceledException)
            {
                // A TaskCanceledException, whether thrown above or raised by the HTTP calls, ends
                // the call quietly through OnComplete.
                OnComplete?.Invoke();
            }
            catch (ObjectDisposedException)
            {
                // Cancel() disposed the response mid-read — that is a quiet shutdown, not an error.
                OnComplete?.Invoke();
            }
            catch (IOException) when (cts.IsCancellationRequested)
            {
                // An IOException counts as a shutdown only when this call's token was cancelled;
                // otherwise it reaches the general handler below.
                OnComplete?.Invoke();
            }
            catch (Exception ex)
            {
                // Other failures are also quiet once cancelled; otherwise only the log keeps the
                // exception message, and the user gets a generic connection text.
                if (cts.IsCancellationRequested)
                    OnComplete?.Invoke();
                else
                {
                    Log($"Connection error: {ex.Message}");
                    OnError?.Invoke("Connection failed. Please check your internet and try again.");
                }
            }
            finally
            {
                // Clearing _cts here makes IsRunning false, so the next SendMessage is accepted. A
                // cancelled call that unwinds after a newer one started leaves the newer call's state.
                if (_cts == cts)
                {
                    _activeResponse = null;
                    _cts = null;
                }
            }
        }

        public void SetAnimationEnabled(bool enabled)
        {
            // Toggles the animator that zooms to the touched objects after a successful apply.
            _viewportAnimator.Enabled = enabled;
        }

        /// <summary>
        /// Sent as scriptEnabled with each request; true until SetScriptEnabled changes it.
        /// </summary>
        private bool _scriptEnabled = true;

        public void SetScriptEnabled(bool enabled)
        {
            _scriptEnabled = enabled;
        }

        public void Cancel()
        {
            Log("Cancel requested");
            // Cancelling first makes IsRunning false at once. With no call in flight, both fields
            // are null and only the log entry is written; exceptions from Dispose are swallowed.
            _cts?.Cancel();
            // Drop the network connection now. Dispose forces the blocked read in the streaming
            // loop to throw, so the loop unwinds without waiting on data that will never arrive.
            try { _activeResponse?.Dispose(); } catch { }
        }

        public void ClearHistory()
        {
            _session.Clear();
        }

        public void SetPendingImage(string base64Data, string mimeType)
        {
            // Replaces any image set earlier.
            _pendingImageBase64 = base64Data;
            _pendingImageMimeType = mimeType;
        }

        public void ClearPendingImage()
        {
            _pendingImageBase64 = null;
            _pendingImageMimeType = null;
        }

        public void RestoreMessage(string role, string content)
        {
            // Roles other than "user" and "assistant" are ignored.
            if (role == "user")
                _session.AddUserMessage(content);
            else if (role == "assistant")
                _session.AddAssistantMessage(content);
        }

        public List<ChatMessage> GetMessages()
        {
            // Hands back the session's Messages list itself; no copy is made here.
            return _session.Messages;
        }

        #region Canvas Context & Application

        /// <summary>
        /// Carries an event type and its JSON text from the stream loop to the apply step, which
        /// accepts only canvas_edit_v2.
        /// </summary>
        private class CanvasOperation
        {
            public string Type;
            public string Data;
        }

        /// <summary>
        /// Collects the canvas snapshot, runtime errors, selection and viewport bounds on the Rhino UI thread.
        /// Only strings, lists and dictionaries are handed back through the setters.
        /// </summary>
        private Task GatherCanvasContext(Action<string> setSnapshot, Action<string> setErrors, Action<List<string>> setSelectedNodeIds, Action<float[]> setViewportBounds,
            Action<Dictionary<string, string>> setClusterDetails = null)
        {
            // PullContext completes this with true on success, and with false when no document
            // exists or gathering throws; SendMessage ignores the value and relies on which
            // setters ran.
            var tcs = new TaskCompletionSource<bool>();

            void PullContext()
            {
                // Access to Instances.ActiveCanvas and the document must run on the Rhino UI thread.
                try
                {
                    var canvas = Instances.ActiveCanvas;
                    var doc = canvas?.Document;
                    // With no document nothing is set, so every context field stays null and is
                    // left out of the request.
                    if (doc == null) { tcs.SetResult(false); return; }

                    RectangleF? vpBounds = null;
                    // Viewport failures are isolated: the snapshot is still gathered, just without
                    // bounds.
                    try
                    {
                        var viewport = canvas.Viewport;
                        // Bounds are sent as an array in the order X, Y, Width, Height.
                        if (viewport != null) { vpBounds = viewport.VisibleRegion; if (vpBounds.HasValue) { var vb = vpBounds.Value; setViewportBounds(new float[] { vb.X, vb.Y, vb.Width, vb.Height }); } }
                    }
                    catch (Exception vpEx) { Log($"Viewport bounds error: {vpEx.Message}"); }

                    var selObjs = doc.SelectedObjects();
                    // Groups are excluded from the selection; a null SelectedObjects result leaves
                    // selGuids null.
                    List<Guid> selGuids = selObjs?.Where(o => !(o is GH_Group)).Select(o => o.InstanceGuid).ToList();

                    // The serializer is seeded with the deserializer's mapping before it scans the
                    // document, and the mapping that results is what the apply step later loads
                    // into the deserializer.
                    _serializer.LoadMapping(_deserializer.GetGuidToIdMapping());
                    _serializer.PopulateIdMapping(doc);
                    var idMapping = _serializer.GetIdMapping();
                    var errorGuidList = new List<Guid>();
                    // The collector fills errorGuidList, which is reused below to mark erroring
                    // objects in the compact snapshot.
                    var errors = RuntimeErrorCollector.CollectToJson(doc, idMapping, errorGuidList);
                    // Captured before the request as the baseline that ApplyOps compares against
                    // after the edit; a turn that finds no document leaves the previous baseline
                    // in place.
                    _baselineRuntimeErrors = RuntimeErrorCollector.CollectErrorSignatures(doc);
                    setErrors(errors);

                    var compactOpts = new CompactOptions
                    {
                        ViewportBounds = vpBounds,
                        SelectedGuids = selGuids,
                        ErrorGuids = errorGuidList.Count > 0 ? errorGuidList : null
                    };
                    setSnapshot(_serializer.SerializeCompact(doc, compactOpts));

                    // Cluster details for the server.
                    if (_serializer.LastClusterDetails != null)
                        setClusterDetails?.Invoke(_serializer.LastClusterDetails);

                    // Map selected Guids to IDs
                    if (selGuids != null && selGuids.Count > 0)
                    {
                        // Guids without an id are dropped; if none remain, the selection setter is
                        // not called and selectedNodeIds stays null.
                        var selIds = selGuids.Select(g => idMapping.TryGetValue(g, out string id) ? id : null)
                                             .Where(id => id != null).ToList();
                        if (selIds.Count > 0) setSelectedNodeIds(selIds);
                    }
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    Log($"GatherContext error: {ex.Message}");
                    tcs.SetResult(false);
                }
            }

            // Application.MessageLoop is true when the current thread runs a WinForms message
            // loop, so the work runs inline; otherwise it is queued to Rhino's UI thread, and the
            // task completes only when it runs there.
            if (Application.MessageLoop)
                PullContext();
            else
                RhinoApp.InvokeOnUiThread((Action)PullContext);
            return tcs.Task;
        }

        /// <summary>Apply the atomic canvas edit on UI thread and return errors</summary>
        private Task<List<string>> ApplyCanvasOperations(List<CanvasOperation> ops)
        {
            var tcs = new TaskCompletionSource<List<string>>();
            void ApplyOps()
            {
                // Every path completes the task with this list; an empty list after a successful
                // edit means no errors.
                var errors = new List<string>();
                try
                {
                    var doc = Instances.ActiveCanvas?.Document;
                    // Each early rejection marks PreflightFailed with its own copy of the errors,
                    // so SendMessage can build a correction; the canvas is left untouched.
                    if (doc == null) { errors.Add("No active Grasshopper document."); _lastCanvasEditResult = new CanvasEditApplyResult { PreflightFailed = true, Errors = new List<string>(errors) }; tcs.SetResult(errors); return; }
                    // The stream loop queues at most one operation, always of type canvas_edit_v2,
                    // so these checks guard other callers.
                    if (ops == null || ops.Count != 1 || ops[0].Type != "canvas_edit_v2")
                    {
                        errors.Add("Pilot accepts exactly one atomic V2 canvas edit.");
                        _lastCanvasEditResult = new CanvasEditApplyResult { PreflightFailed = true, Errors = new List<string>(errors) };
                        tcs.SetResult(errors); return;
                    }
                    if (string.IsNullOrWhiteSpace(ops[0].Data))
                    {
                        errors.Add("Canvas edit payload is empty.");
                        _lastCanvasEditResult = new CanvasEditApplyResult { PreflightFailed = true, Errors = new List<string>(errors) };
                        tcs.SetResult(errors); return;
                    }

                    // The deserializer gets the same mapping that assigned the ids in the snapshot
                    // sent to the server.
                    _deserializer.LoadMapping(_serializer.GetIdMapping());
                    try
                    {
                        // Strict parsing: an unknown JSON property raises an error, and explicit
                        // nulls are assigned rather than skipped; any JsonException becomes a
                        // schema rejection below.
                        var edit = JsonConvert.DeserializeObject<CanvasEditV2>(ops[0].Data, new JsonSerializerSettings
                        {
                            MissingMemberHandling = MissingMemberHandling.Error,
                            NullValueHandling = NullValueHandling.Include
                        });
                        if (edit == null) throw new JsonSerializationException("Canvas edit payload deserialized to null.");
                        // The document's revision as it stands now is passed to ApplyV2 along with
                        // the edit.
                        var revision = _serializer.ComputeRevision(doc);
                        _lastCanvasEditResult = _deserializer.ApplyV2(doc, edit, revision);
                        errors.AddRange(_lastCanvasEditResult.Errors);
                        if (_lastCanvasEditResult.Success)
                        {
                            var postSignatures = RuntimeErrorCollector.CollectErrorSignatures(doc);
                            // Example: baseline keys {k1} and post-apply keys {k1, k2, k3}, where
                            // k2 and k3 share one message, yield that message once. Up to twenty
                            // are kept.
                            _lastCanvasEditResult.NewRuntimeErrors = postSignatures
                                .Where(pair => !_baselineRuntimeErrors.ContainsKey(pair.Key))
                                .Select(pair => pair.Value)
                                .Distinct(StringComparer.Ordinal)
                                .Take(20)
                                .ToList();
                            // Reset before tracking, so only objects touched by this edit are
                            // fitted.
                            _viewportAnimator.Reset();
                            foreach (var touched in doc.Objects.Where(item => _lastCanvasEditResult.TouchedGuids.Contains(item.InstanceGuid)))
                                _viewportAnimator.TrackForFit(touched);
                            _viewportAnimator.ZoomToFitTouched();
                        }
                    }
                    catch (JsonException ex)
                    {
                        // A schema rejection counts as a preflight failure, so SendMessage can
                        // prepare a correction from it.
                        errors.Add($"Canvas edit schema rejected: {ex.Message}");
                        _lastCanvasEditResult = new CanvasEditApplyResult { PreflightFailed = true, Errors = new List<string>(errors) };
                    }

                    // The refresh runs on every path that reaches here, including a schema
                    // rejection.
                    Instances.ActiveCanvas?.Refresh();
                    tcs.SetResult(errors);
                }
                catch (Exception ex) { Log($"ApplyCanvasOps error: {ex.Message}"); errors.Add($"Canvas apply failed: {ex.Message}"); tcs.SetResult(errors); }
            }
            if (Application.MessageLoop)
                ApplyOps();
            else
                RhinoApp.InvokeOnUiThread((Action)ApplyOps);
            return tcs.Task;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Turns an error body into user text: known codes first, then a short error field, then a
        /// message chosen by status code when the body is not JSON or gives nothing usable.
        /// </summary>
        private string FormatServerError(System.Net.HttpStatusCode statusCode, string body)
        {
            Log($"Server error {(int)statusCode}: {body}");

            try
            {
                var json = JObject.Parse(body);
                // A missing code becomes an empty string, which matches none of the known codes.
                var code = json["code"]?.Value<string>() ?? "";

                if (code == "RATE_LIMIT_EXCEEDED")
                {
                    // Example: resetsIn 90000 gives "1d 1h", 7200 gives "2h" and 1800 gives "30m";
                    // zero or a missing value gives the message without a reset time.
                    int secs = json["usage"]?["resetsIn"]?.Value<int>() ?? 0;
                    if (secs > 0)
                    {
                        int d = secs / 86400, h = (secs % 86400) / 3600;
                        string resetTime = d > 0 ? $"{d}d {h}h" : h > 0 ? $"{h}h" : $"{secs / 60}m";
                        return $"You've used all your credits for this cycle. Resets in {resetTime}.\nUpgrade your plan for more credits.";
                    }
                    return "You've used all your credits. Upgrade your plan for more.";
                }
                if (code == "REQUEST_IN_PROGRESS")
                {
                    // The previous request of this session is still winding down; give the user
                    // a clear, recoverable instruction.
                    int retry = json["retryAfterSeconds"]?.Value<int?>() ?? 1;
                    if (retry > 0)
                    {
                        string unit = retry == 1 ? "second" : "seconds";
                        return $"The previous request is still finishing up. Please wait about {retry} {unit} and try again.";
                    }
                    return "The previous request is still finishing up. Please wait a moment and try again.";
                }
                if (code == "UNAUTHORIZED")
                    return "Please sign in to use GH Pilot.";
                if (code == "VALIDATION_ERROR")
                    return json["error"]?.Value<string>() ?? "Invalid input.";
                if (code == "PLUGIN_UPDATE_REQUIRED")
                    return "This Pilot plugin is out of date. Update it through Rhino Package Manager, then restart Rhino.";

                // Any other error text shorter than 200 characters is shown as is; longer text
                // falls through to the status-code message.
                var message = json["error"]?.Value<string>();
                if (!string.IsNullOrEmpty(message) && message.Length < 200)
                    return message;
            }
            catch { }

            // Reached when the body is not JSON or supplies no usable message; unlisted status
            // codes get the generic text.
            return statusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "Please sign in to use GH Pilot.",
                System.Net.HttpStatusCode.Forbidden => "Access denied. Please check your account.",
                (System.Net.HttpStatusCode)429 => "Too many requests. Please wait a moment.",
                System.Net.HttpStatusCode.InternalServerError => "Server error. Please try again later.",
                System.Net.HttpStatusCode.BadGateway
                    or System.Net.HttpStatusCode.ServiceUnavailable
                    or System.Net.HttpStatusCode.GatewayTimeout
                    => "Server is temporarily unavailable. Please try again.",
                _ => "Something went wrong. Please try again."
            };
        }

        private void Log(string msg) => PilotLog.Write("Agent", msg);

        #endregion
    }
}
