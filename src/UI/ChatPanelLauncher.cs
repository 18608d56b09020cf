/*
 * Puts a chat panel beside the Grasshopper canvas by moving the canvas into a split container,
 * then builds the web-view chat control and its services the first time the panel opens.
 * Initialize inserts the container with the chat side collapsed. Toggle opens it, and on the first
 * open EnsureChatInitialized creates the chat view and WireAgent connects it to the agent client,
 * sign-in service and history manager. A user message passes a sign-in check, gets a conversation
 * record and goes to the agent. Agent events stream back into the view, and each finished reply is
 * saved and may trigger one automatic correction request. All state lives in static fields shared
 * by every handler; preferences persist through UserSettings, and telemetry goes out only while
 * signed in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Newtonsoft.Json;
using PilotGH.Agent;
using PilotGH.Core;
using PilotGH.Services;
using PilotGH.UI.Chat;

namespace PilotGH.UI
{
    /// <summary>
    /// Holds at most one split container and one chat view per process; every event handler below
    /// reads and writes the same static fields.
    /// </summary>
    internal static class ChatPanelLauncher
    {
        /// <summary>
        /// Created by Initialize with the canvas in Panel1 and the chat view in Panel2; null until
        /// injection succeeds.
        /// </summary>
        private static SplitContainer _splitContainer;
        /// <summary>
        /// Stays null until the panel first opens, which is why later methods reach it through
        /// null-conditional calls.
        /// </summary>
        private static ChatWebView _chatPanel;
        private static PilotApiService _api;
        private static AuthService _auth;
        private static AgentClient _agent;
        private static HistoryManager _history;
        /// <summary>
        /// Null means the current chat has no history record yet; EnsureConversation creates one
        /// when the next user message is sent.
        /// </summary>
        private static string _currentConversationId;
        /// <summary>
        /// Document path that scopes history; "untitled" is used when the document has no path.
        /// </summary>
        private static string _currentGhFile;
        /// <summary>
        /// Budget for automatic correction requests: each user message sets it to 1 and scheduling
        /// a correction spends it, so a correction's own completion cannot schedule another.
        /// </summary>
        private static int _autoFixRemaining;
        private static bool _injected = false;
        /// <summary>
        /// Once set, Initialize and Toggle stop trying to inject.
        /// </summary>
        private static bool _injectionFailed = false;
        /// <summary>
        /// Set before chat creation is attempted, so a failed attempt is not repeated on later
        /// opens.
        /// </summary>
        private static bool _chatInitialized = false;
        private static bool _isDarkTheme = true;
        /// <summary>
        /// Cached account values shown in settings; ResetAccountSettings restores these defaults
        /// when signed out.
        /// </summary>
        private static string _userPlan = "free";
        private static int _usagePercent = 0;
        private static string _subscriptionStatus = null;
        private static string _endsAt = null;

        /// <summary>
        /// Whether the chat panel has been successfully injected into GH.
        /// </summary>
        public static bool IsInjected => _injected;

        /// <summary>
        /// True if injection was attempted and permanently failed. We don't retry.
        /// </summary>
        public static bool InjectionFailed => _injectionFailed;

        /// <summary>
        /// Idempotent injector.
        /// </summary>
        public static void Initialize()
        {
            // Makes repeated calls no-ops once injection has either succeeded or failed for good.
            if (_injected || _injectionFailed) return;

            try
            {
                // Returning here without setting _injectionFailed leaves the door open for a later
                // call, such as from Toggle, to retry.
                var canvas = Instances.ActiveCanvas;
                if (canvas == null)
                {
                    Log("Injection deferred: no ActiveCanvas yet");
                    return;
                }
                var canvasParent = canvas.Parent;
                if (canvasParent == null)
                {
                    Log("Injection deferred: canvas has no parent yet");
                    return;
                }

                // Index and dock are captured so the container can take the canvas's exact slot
                // among its siblings.
                int canvasIndex = canvasParent.Controls.GetChildIndex(canvas);
                var canvasDock = canvas.Dock;

                // FixedPanel.Panel2 keeps the chat width steady when the window resizes; both
                // minimums start at 0 and the real 250 minimum is applied later, once the
                // container has a laid-out width.
                _splitContainer = new SplitContainer
                {
                    Dock = canvasDock,
                    Orientation = Orientation.Vertical,
                    FixedPanel = FixedPanel.Panel2,
                    Panel1MinSize = 0,
                    Panel2MinSize = 0,
                    BackColor = Color.FromArgb(60, 60, 60),
                    SplitterWidth = 2
                };

                // Suspending layout makes remove, add and reorder one layout pass, so the parent
                // never lays out a state with no canvas.
                canvasParent.SuspendLayout();
                canvasParent.Controls.Remove(canvas);

                // The canvas fills Panel1 whatever its old dock was; the container inherits that
                // old dock instead.
                canvas.Dock = DockStyle.Fill;
                _splitContainer.Panel1.Controls.Add(canvas);
                canvasParent.Controls.Add(_splitContainer);
                // Putting the container back at the canvas's old child index keeps docking order
                // among siblings, which follows that index, unchanged.
                canvasParent.Controls.SetChildIndex(_splitContainer, canvasIndex);
                canvasParent.ResumeLayout(true);

                // Starts collapsed; the chat view is not built until Toggle opens the panel.
                _splitContainer.Panel2Collapsed = true;

                // Restore settings from file
                var settings = UserSettings.Instance;
                // Any saved theme other than "light", including null, is treated as dark.
                _isDarkTheme = settings.Theme != "light";
                _splitContainer.BackColor = _isDarkTheme
                    ? Color.FromArgb(60, 60, 60)
                    : Color.FromArgb(230, 230, 228);

                // Posted through BeginInvoke so it runs after the pending layout, when Width is
                // the real on-screen width.
                _splitContainer.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        _splitContainer.Panel2MinSize = 250;
                        int total = _splitContainer.Width;
                        // Example: width 1200 gives a maximum of 950; saved ratio 0.7 gives 840,
                        // which the clamp to 50..950 keeps. At width 300 or less the saved ratio
                        // is not applied.
                        int maxSplitter = total - 250;
                        // Use saved ratio
                        double ratio = settings.PanelRatio;
                        int savedDistance = (int)(total * ratio);
                        if (maxSplitter > 50)
                            _splitContainer.SplitterDistance = Math.Max(50, Math.Min(savedDistance, maxSplitter));
                    }
                    catch { }
                }));

                // Saves the ratio after every drag so the next session can restore it; the width
                // check avoids dividing by zero. Example: distance 840 at width 1200 saves 0.7.
                _splitContainer.SplitterMoved += (s, e) =>
                {
                    if (_splitContainer.Width > 0)
                    {
                        var st = UserSettings.Instance;
                        st.PanelRatio = (double)_splitContainer.SplitterDistance / _splitContainer.Width;
                        st.Save();
                    }
                };

                // Set only after the re-parenting steps above finished without an exception.
                _injected = true;
                Log("SplitContainer injected (chat deferred until first open)");

                // Auto-open panel if it was open before Rhino restart
                if (UserSettings.Instance.PanelOpen)
                {
                    // Queued after the sizing callback on the same control, so the panel reopens
                    // with the restored splitter already set.
                    _splitContainer.BeginInvoke((Action)(() =>
                    {
                        try { Toggle(); }
                        catch (Exception ex) { Log("Auto-open failed: " + ex.Message); }
                    }));
                }
            }
            catch (Exception ex)
            {
                Log("Injection failed: " + ex.Message);
                // Any exception here stops all later injection attempts; the error only reaches
                // the log.
                _injectionFailed = true;
            }
        }

        /// <summary>
        /// Lazy-create ChatWebView + AgentClient on first panel open.
        /// </summary>
        private static void EnsureChatInitialized()
        {
            // The flag is set before the work so an exception below is logged once and not retried
            // on the next open.
            if (_chatInitialized) return;
            _chatInitialized = true;

            try
            {
                // ChatWebView control (WebView2 host)
                _chatPanel = new ChatWebView { Dock = DockStyle.Fill };
                _splitContainer.Panel2.Controls.Add(_chatPanel);

                // Restore saved settings (theme, font, animation, script, bold)
                var settings = UserSettings.Instance;
                // Restores the view's own options; the agent's matching switches are set below
                // because the agent exists only after WireAgent runs.
                _chatPanel.RestoreSettings(settings.Theme, settings.FontSize, settings.AnimationEnabled, settings.ScriptEnabled, settings.BoldEnabled);

                // AgentClient + AuthService + HistoryManager
                WireAgent();

                // Apply saved render settings to agent
                _agent?.SetAnimationEnabled(settings.AnimationEnabled);
                // Null-conditional because WireAgent catches its own exceptions and can leave
                // _agent unset.
                _agent?.SetScriptEnabled(settings.ScriptEnabled);

                Log("Chat panel + agent initialized on first open");
            }
            catch (Exception ex)
            {
                Log("Chat init failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates services in dependency order, with the API service first because the sign-in
        /// service and agent both take it. It then subscribes handlers that route view events to
        /// agent, history and sign-in, and agent events back to the view. It runs once, from
        /// EnsureChatInitialized.
        /// </summary>
        private static void WireAgent()
        {
            try
            {
                _api = new PilotApiService();
                // The environment variable is passed through unchanged, so it is null when unset.
                _api.BaseUrl = Environment.GetEnvironmentVariable("PILOT_API_URL");
                _auth = new AuthService(_api);
                // Restores any stored token before the sign-in state is pushed to the view at the
                // end of this method.
                _auth.TryRestoreToken();
                _history = new HistoryManager();
                _agent = new AgentClient(_api);

                // User message → agent
                _chatPanel.OnUserMessage += async (message) =>
                {
                    try
                    {
                        // An unsigned-in send first runs the browser login; if that fails the
                        // loading state is cleared and the message is not sent.
                        if (!_api.IsAuthenticated)
                        {
                            _chatPanel.ShowError("Not signed in. Opening browser to authenticate...");
                            var loginOk = await _auth.Login();
                            if (!loginOk)
                            {
                                _chatPanel.ShowError("Authentication failed. Please try again.");
                                _chatPanel.SetLoading(false);
                                return;
                            }
                            // Loading is switched back on after the login round trip, before the
                            // message goes to the agent.
                            _chatPanel.SetLoading(true);
                        }

                        // Only a length bucket is recorded, never the text; a 120-character
                        // message is sent as "51-200".
                        TrackTelemetry(
                            "chat_submit_received",
                            new { messageLengthBucket = GetMessageLengthBucket(message) },
                            includeCurrentRequestId: false);
                        // The conversation record must exist before sending so the completion and
                        // error handlers have an id to save under.
                        EnsureConversation();
                        _autoFixRemaining = 1; // each new user message gets one canvas error fix
                        await _agent.SendMessage(message, "user", true);
                    }
                    catch (Exception ex)
                    {
                        _chatPanel.ShowError("Error: " + ex.Message);
                        _chatPanel.SetLoading(false);
                    }
                };

                // Cancel generation
                _chatPanel.OnCancelRequested += () => _agent.Cancel();

                // Pasted image → next user prompt will include it
                _chatPanel.OnImagePasted += (base64, mimeType) => _agent.SetPendingImage(base64, mimeType);
                // The pasted image is held by the agent until it is cleared here or used by a
                // later send.
                _chatPanel.OnImageCleared += () => _agent.ClearPendingImage();

                // Start a fresh chat without closing the panel
                _chatPanel.OnNewChatRequested += () =>
                {
                    // The old chat is saved before its id is dropped; the next message then
                    // creates a fresh history record.
                    SaveCurrentConversation();
                    _currentConversationId = null;
                    _agent.ClearHistory();
                };

                // Agent events -> ChatWebView
                _agent.OnThinkingStatus += (status) =>
                {
                    _chatPanel.SetThinkingStatus(status);
                };

                _agent.OnTextChunk += (chunk) =>
                {
                    _chatPanel.AppendChunk(chunk);
                };

                _agent.OnCanvasApplyStarted += () =>
                {
                    // The fixed id "canvas-apply" lets the result handler update this same
                    // tool-call entry.
                    _chatPanel.ShowToolCall(
                        toolCallId: "canvas-apply",
                        toolName: "update_canvas",
                        status: "executing");
                };

                _agent.OnCanvasApplyResult += (report) =>
                {
                    // Example: a successful apply with 2 new runtime errors shows "Canvas updated
                    // with 2 new runtime error(s)"; a failed apply that rolled back shows the
                    // rollback text, and any other failure shows "Canvas apply had errors".
                    string status = report.Success ? "completed" : "error";
                    string message = report.Success
                        ? report.NewRuntimeErrorCount > 0
                            ? $"Canvas updated with {report.NewRuntimeErrorCount} new runtime error(s)"
                            : "Canvas updated and verified"
                        : report.RolledBack
                            ? "Canvas rolled back after apply failure"
                            : "Canvas apply had errors";

                    _chatPanel.UpdateToolCall(
                        toolCallId: "canvas-apply",
                        status: status,
                        summary: message);

                    // Each error string is cut to 500 characters and only the file name, not the
                    // full path, is sent.
                    TrackTelemetry(
                        "canvas_apply_result",
                        new
                        {
                            success = report.Success,
                            rolledBack = report.RolledBack,
                            errorCount = report.ErrorCount,
                            preflightFailed = report.PreflightFailed,
                            collisionCount = report.CollisionCount,
                            newRuntimeErrorCount = report.NewRuntimeErrorCount,
                            mode = report.Mode,
                            errors = report.Errors?.Select(e => TruncateForTelemetry(e, 500)).ToArray(),
                            newRuntimeErrors = report.NewRuntimeErrors?.Select(e => TruncateForTelemetry(e, 500)).ToArray(),
                            revisionBefore = report.RevisionBefore,
                            revisionAfter = report.RevisionAfter,
                            pluginVersion = GetPluginVersion(),
                            ghFileName = System.IO.Path.GetFileName(GetCurrentGhFile())
                        },
                        requestSource: _agent?.CurrentRequestSource,
                        includeCurrentRequestId: true);
                };

                // Each finished reply is saved; the correction text is consumed here, so the same
                // correction cannot be picked up twice.
                _agent.OnComplete += () =>
                {
                    _chatPanel.FinishMessage();
                    SaveCurrentConversation();

                    string preflightCorrection = _agent.ConsumePreflightCorrection();
                    // Requires both correction text and remaining budget, which limits automatic
                    // corrections to one per user message.
                    if (!string.IsNullOrWhiteSpace(preflightCorrection) && _autoFixRemaining > 0)
                    {
                        SchedulePreflightCorrection(preflightCorrection);
                    }
                };
                _agent.OnError += (msg) =>
                {
                    // Classified by the word "credits" in the message text; a null message counts
                    // as a plain stream error.
                    var eventName = msg?.Contains("credits") == true ? "usage_limit_hit" : "chat_stream_error";
                    TrackTelemetry(
                        eventName,
                        new { message = TruncateForTelemetry(msg, 240) },
                        requestSource: _agent?.CurrentRequestSource,
                        includeCurrentRequestId: true);
                    _chatPanel.ShowError(msg);
                    // Ends the in-progress message in the view, then saves whatever turns the
                    // agent already holds.
                    _chatPanel.FinishMessage();
                    SaveCurrentConversation();
                };

                // History
                _chatPanel.OnHistoryRequested += () =>
                {
                    // History listing is scoped to the current document's file.
                    var ghFile = GetCurrentGhFile();
                    var convos = _history.ListConversations(ghFile);
                    var json = JsonConvert.SerializeObject(convos);
                    _chatPanel.ShowHistory(json);
                };

                _chatPanel.OnLoadConversation += (id) =>
                {
                    // The current chat is saved before switching, then the agent's history is
                    // rebuilt from stored turns; only user and assistant roles are replayed, and
                    // other roles are skipped.
                    SaveCurrentConversation();
                    _currentConversationId = id;
                    var messages = _history.LoadMessages(id);
                    var convos = _history.ListConversations(GetCurrentGhFile());
                    var meta = convos.FirstOrDefault(c => c.Id == id);

                    _agent.ClearHistory();
                    foreach (var m in messages)
                    {
                        if (m.Role == "user") _agent.RestoreMessage("user", m.Content);
                        else if (m.Role == "assistant") _agent.RestoreMessage("assistant", m.Content);
                    }

                    var json = JsonConvert.SerializeObject(messages);
                    // If the id is not in this document's list, the title falls back to "Chat".
                    _chatPanel.LoadConversation(meta?.Title ?? "Chat", json);
                };

                // Deleting the open conversation also resets the agent and clears the view;
                // deleting any other one leaves the current chat alone.
                _chatPanel.OnDeleteConversation += (id) =>
                {
                    _history.DeleteConversation(id);
                    if (_currentConversationId == id)
                    {
                        _currentConversationId = null;
                        _agent.ClearHistory();
                        _chatPanel.ClearChat();
                    }
                };

                // Auth - login + logout
                _chatPanel.OnLoginRequested += async () =>
                {
                    try
                    {
                        TrackTelemetry("login_clicked");
                        var ok = await _auth.Login();
                        // When signed in without a known email, "Signed in" is shown instead.
                        _chatPanel.SetAuthState(ok, ok ? (_auth.UserEmail ?? "Signed in") : null);
                        // The refresh runs whatever the login outcome, so a failed login still
                        // pushes signed-out defaults.
                        await RefreshSettingsDataAsync().ConfigureAwait(false);
                        if (ok)
                        {
                            TrackTelemetry("login_completed");
                        }
                        else
                        {
                            TrackTelemetry("login_failed");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Login error: " + ex.Message);
                        TrackTelemetry(
                            "login_failed",
                            new { error = TruncateForTelemetry(ex.Message, 240) });
                    }
                };

                _chatPanel.OnLogoutRequested += () =>
                {
                    _auth.Logout();
                    _chatPanel.SetAuthState(false, null);
                    // Not awaited; it runs on its own and pushes the reset defaults because the
                    // user is now signed out.
                    RefreshSettingsDataAsync();
                };

                // Listen to auth state changes (works for both new login + logout)
                _auth.OnAuthStateChanged += (isAuth) =>
                {
                    // Mirrors the login handler's display rule: email, else "Signed in", else
                    // nothing when signed out.
                    _chatPanel.SetAuthState(isAuth, isAuth ? (_auth.UserEmail ?? "Signed in") : null);
                    RefreshSettingsDataAsync();
                };

                // Settings panel requests data on open
                _chatPanel.OnSettingsRequested += async () =>
                {
                    await RefreshSettingsDataAsync().ConfigureAwait(false);
                };

                // Theme toggle
                _chatPanel.OnThemeChanged += (theme) =>
                {
                    // Keeps the splitter color in step with the view's theme and saves the choice
                    // for the next session.
                    _isDarkTheme = theme != "light";
                    SyncSplitterColor();
                    var s = UserSettings.Instance;
                    s.Theme = theme;
                    s.Save();
                };

                // Font size
                _chatPanel.OnFontSizeChanged += (size) =>
                {
                    var s = UserSettings.Instance;
                    s.FontSize = size;
                    s.Save();
                };

                // Animation toggle
                _chatPanel.OnAnimationToggled += (enabled) =>
                {
                    // Null-conditional because wiring may have failed before the agent was
                    // created.
                    _agent?.SetAnimationEnabled(enabled);
                    var s = UserSettings.Instance;
                    s.AnimationEnabled = enabled;
                    s.Save();
                };

                // Script toggle
                _chatPanel.OnScriptToggled += (enabled) =>
                {
                    _agent?.SetScriptEnabled(enabled);
                    var s = UserSettings.Instance;
                    s.ScriptEnabled = enabled;
                    s.Save();
                };

                // Bold plate toggle
                _chatPanel.OnBoldToggled += (enabled) =>
                {
                    var s = UserSettings.Instance;
                    s.BoldEnabled = enabled;
                    s.Save();
                };

                // Upgrade - open checkout
                _chatPanel.OnUpgradeRequested += async (plan) =>
                {
                    await HandleUpgradeAsync(plan);
                };

                // Checkout window closed - refresh user plan
                _chatPanel.OnCheckoutClosed += async () =>
                {
                    Log("Checkout closed — refreshing plan");
                    await RefreshUserPlanAsync();
                };

                _chatPanel.OnCancelSubscriptionRequested += async () =>
                {
                    await HandleCancelSubscriptionAsync();
                };

                // Feedback submission
                _chatPanel.OnFeedbackSubmitted += async (content) =>
                {
                    // Only the first 50 characters are logged; Math.Min keeps Substring valid for
                    // shorter text.
                    Log($"Feedback submitted: {content.Substring(0, Math.Min(50, content.Length))}");
                    var success = await _api.SendFeedbackAsync(content);
                    _chatPanel.NotifyFeedbackResult(success);
                };

                _chatPanel.OnTelemetryFromWeb += (eventName, metadata) =>
                {
                    // Web-side events share the same telemetry path, so the sign-in gate and
                    // version stamps apply to them too.
                    TrackTelemetry(eventName, metadata);
                };

                // Runs after every handler is attached, so the view starts with the right project
                // name and sign-in state.
                SyncGhFile();
                _chatPanel.SetAuthState(_api.IsAuthenticated, _api.IsAuthenticated ? (_auth.UserEmail ?? "Signed in") : null);
                Log(_api.IsAuthenticated ? "Agent wired (authenticated)" : "Agent wired (not authenticated)");
            }
            catch (Exception ex)
            {
                Log("WireAgent error: " + ex.Message);
            }
        }

        /// <summary>
        /// Toggle the right-side chat panel. Idempotent. Safe to call repeatedly.
        /// </summary>
        public static void Toggle()
        {
            // Opening before injection tries to inject first; if the canvas is not ready yet
            // nothing opens.
            if (!_injected)
            {
                Initialize();
                if (!_injected) return; // injection failed
            }

            if (_splitContainer.Panel2Collapsed)
            {
                // The chat view and services are built just before the panel first becomes
                // visible.
                EnsureChatInitialized();
                _splitContainer.Panel2Collapsed = false;
                // Keeps at least 300 px for chat: at width 1200 a distance of 1000 exceeds 900, so
                // it resets to 780, leaving 420.
                if (_splitContainer.SplitterDistance > _splitContainer.Width - 300)
                {
                    _splitContainer.SplitterDistance = (int)(_splitContainer.Width * 0.65);
                }
                TrackTelemetry("panel_opened");
            }
            else
            {
                _splitContainer.Panel2Collapsed = true;
            }

            var settings = UserSettings.Instance;
            // Saved so the next Initialize can reopen the panel automatically.
            settings.PanelOpen = !_splitContainer.Panel2Collapsed;
            settings.Save();
        }

        public static bool IsVisible()
        {
            // True while the panel is open (chat may not be
            // initialized yet — initialization is deferred until first open).
            return _injected && !_splitContainer.Panel2Collapsed;
        }

        public static void ToggleTheme()
        {
            // If the chat view does not exist yet, only the splitter and the saved setting change;
            // the view picks up the saved theme through RestoreSettings on first open.
            _chatPanel?.ToggleTheme();
            _isDarkTheme = !_isDarkTheme;
            SyncSplitterColor();
            var s = UserSettings.Instance;
            s.Theme = _isDarkTheme ? "dark" : "light";
            s.Save();
        }

        private static void SyncSplitterColor()
        {
            if (_splitContainer == null) return;
            var color = _isDarkTheme
                ? Color.FromArgb(50, 50, 50)
                : Color.FromArgb(230, 230, 228);
            // Marshals the color change onto the control's UI thread when called from another
            // thread.
            if (_splitContainer.InvokeRequired)
                _splitContainer.BeginInvoke((Action)(() => _splitContainer.BackColor = color));
            else
                _splitContainer.BackColor = color;
        }

        public static ChatWebView GetChatPanel()
        {
            return _chatPanel;
        }

        /// <summary>
        /// Called when the active GH document changes (tab switch).
        /// Saves the previous conversation, switches history files, and clears the panel.
        /// </summary>
        public static void OnDocumentChanged(string filePath)
        {
            // Document switches before injection are ignored; GetCurrentGhFile later falls back to
            // the active document.
            if (!_injected) return;

            var newFile = filePath ?? "untitled";
            // A null path maps to "untitled", and switching to the same document returns early so
            // the chat is not cleared.
            if (newFile == _currentGhFile) return;

            // Must run before the id is cleared, since saving needs the current conversation id.
            SaveCurrentConversation();

            _currentGhFile = newFile;
            _currentConversationId = null;
            _agent?.ClearHistory();
            _chatPanel?.ClearChat();

            var projectName = System.IO.Path.GetFileName(newFile);
            // An empty file name, as when the path ends in a separator, is shown as "untitled".
            _chatPanel?.SetProjectName(string.IsNullOrEmpty(projectName) ? "untitled" : projectName);
        }

        /// <summary>
        /// Push combined account and app settings to the chat panel.
        /// </summary>
        private static void PushSettingsData()
        {
            if (_chatPanel == null) return;

            // Email is blanked when signed out; the usage percentage is sent under requestsToday
            // against a fixed requestLimit of 100.
            var isAuth = _api?.IsAuthenticated ?? false;
            var settings = new Dictionary<string, object>
            {
                ["authenticated"] = isAuth,
                ["email"] = isAuth ? (_auth?.UserEmail ?? "") : "",
                ["plan"] = _userPlan,
                ["subscriptionStatus"] = _subscriptionStatus,
                ["endsAt"] = _endsAt,
                ["requestsToday"] = _usagePercent,
                ["requestLimit"] = 100,
                ["version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.1.0",
                ["model"] = "Gemini 3.6 Flash + smart routing"
            };
            string json = JsonConvert.SerializeObject(settings);
            _chatPanel.UpdateSettings(json);
        }

        /// <summary>
        /// Pushes cached values right away so the panel has data while the status request runs,
        /// then pushes again with fresh values. When signed out it resets the cache and pushes only
        /// once.
        /// </summary>
        private static async System.Threading.Tasks.Task RefreshSettingsDataAsync()
        {
            if (_chatPanel == null) return;

            if (_api?.IsAuthenticated != true)
            {
                ResetAccountSettings();
                PushSettingsData();
                return;
            }

            PushSettingsData();

            try
            {
                var status = await _api.GetUserStatusAsync().ConfigureAwait(false);
                if (status != null)
                {
                    // An empty plan from the server keeps the cached plan; the other three fields
                    // are overwritten as returned.
                    if (!string.IsNullOrEmpty(status.Value.Plan))
                        _userPlan = status.Value.Plan;
                    _usagePercent = status.Value.UsagePercent;
                    _subscriptionStatus = status.Value.Status;
                    _endsAt = status.Value.EndsAt;
                }
            }
            catch (Exception ex) { Log("Refresh settings error: " + ex.Message); }

            PushSettingsData();
        }

        private static void ResetAccountSettings()
        {
            _userPlan = "free";
            _usagePercent = 0;
            _subscriptionStatus = null;
            _endsAt = null;
        }

        private static async System.Threading.Tasks.Task HandleUpgradeAsync(string plan)
        {
            Log($"HandleUpgrade: plan={plan} api={_api!=null} auth={_api?.IsAuthenticated} panel={_chatPanel!=null}");

            // Needs an API service, a sign-in and a view; otherwise only an error, if the view
            // exists, is shown.
            if (_api == null || !_api.IsAuthenticated || _chatPanel == null)
            {
                Log("HandleUpgrade: skipped — not authenticated");
                _chatPanel?.ShowError("Please sign in first to upgrade.");
                return;
            }

            try
            {
                var url = await _api.CreateCheckoutAsync(plan);
                // An empty or null checkout URL counts as failure and nothing opens.
                if (string.IsNullOrEmpty(url))
                {
                    Log("HandleUpgrade: no checkout URL returned");
                    _chatPanel.ShowError("Failed to create checkout. Please try again.");
                    return;
                }

                Log($"HandleUpgrade: checkout URL = {url}");
                _chatPanel.ShowCheckout(url);
            }
            catch (Exception ex)
            {
                Log($"HandleUpgrade error: {ex.Message}");
                _chatPanel.ShowError($"Checkout error: {ex.Message}");
            }
        }

        /// <summary>
        /// Requires a sign-in like HandleUpgradeAsync; on failure the server's message is shown as
        /// is.
        /// </summary>
        private static async System.Threading.Tasks.Task HandleCancelSubscriptionAsync()
        {
            if (_api == null || !_api.IsAuthenticated || _chatPanel == null)
            {
                _chatPanel?.ShowError("Please sign in first.");
                return;
            }

            try
            {
                var (success, message) = await _api.CancelSubscriptionAsync();
                Log($"CancelSubscription: success={success} message={message}");

                if (success)
                {
                    _chatPanel.NotifySubscriptionCanceled(message);
                    // Waits 2 s here, and RefreshUserPlanAsync waits another 2 s, so the status
                    // fetch comes about 4 s after the cancel succeeds.
                    await System.Threading.Tasks.Task.Delay(2000);
                    await RefreshUserPlanAsync();
                }
                else
                {
                    _chatPanel.ShowError(message);
                }
            }
            catch (Exception ex)
            {
                Log($"HandleCancelSubscription error: {ex.Message}");
                _chatPanel.ShowError("Failed to cancel subscription.");
            }
        }

        private static async System.Threading.Tasks.Task RefreshUserPlanAsync()
        {
            // Silently does nothing when signed out, so signed-in data is never overwritten with a
            // signed-out fetch.
            if (_api == null || !_api.IsAuthenticated)
                return;

            await System.Threading.Tasks.Task.Delay(2000);
            var status = await _api.GetUserStatusAsync();
            if (status != null)
            {
                var oldPlan = _userPlan;
                _userPlan = status.Value.Plan;
                _usagePercent = status.Value.UsagePercent;
                _subscriptionStatus = status.Value.Status;
                _endsAt = status.Value.EndsAt;
                Log($"Plan check: {oldPlan} -> {status.Value.Plan}, usage: {status.Value.UsagePercent}%, status: {status.Value.Status}");
                // Notifies only when the plan actually changed, for example "free" to another
                // plan; the settings push follows either way.
                if (oldPlan != status.Value.Plan && _chatPanel != null)
                {
                    _chatPanel.NotifyPlanUpgraded(status.Value.Plan);
                }
                PushSettingsData();
            }
        }

        /// <summary>
        /// Lazily create a history conversation for the current document on first message.
        /// </summary>
        private static void EnsureConversation()
        {
            // Creates at most one history record per chat; the id stays set until a new chat, a
            // document switch or deleting the open chat clears it.
            if (_currentConversationId != null) return;
            var ghFile = GetCurrentGhFile();
            var meta = _history.CreateConversation(ghFile);
            _currentConversationId = meta.Id;
        }

        private static void SaveCurrentConversation()
        {
            // Nothing is written without an id, agent or history manager, or when the agent holds
            // no messages.
            if (_currentConversationId == null || _agent == null || _history == null) return;
            var messages = _agent.GetMessages();
            if (messages == null || messages.Count == 0) return;
            // Only role and content are copied, and the full list is passed on every save.
            var hist = messages.Select(m => new HistoryMessage { Role = m.Role, Content = m.Content }).ToList();
            _history.SaveMessages(_currentConversationId, hist);
        }

        private static string GetCurrentGhFile()
        {
            // A cached path wins; otherwise the active document's path, else "untitled".
            if (!string.IsNullOrEmpty(_currentGhFile))
                return _currentGhFile;
            return Loader.ActiveDocument?.FilePath ?? "untitled";
        }

        private static void SyncGhFile()
        {
            // Caching the resolved path keeps history tied to this document until
            // OnDocumentChanged replaces it.
            _currentGhFile = GetCurrentGhFile();
            var projectName = System.IO.Path.GetFileName(_currentGhFile);
            if (string.IsNullOrEmpty(projectName)) projectName = "untitled";
            _chatPanel?.SetProjectName(projectName);
        }

        private static void SchedulePreflightCorrection(string correctionMessage)
        {
            // Started without awaiting; the async method catches its own exceptions, so none
            // escape here.
            _ = SchedulePreflightCorrectionAsync(correctionMessage);
        }

        private static async System.Threading.Tasks.Task SchedulePreflightCorrectionAsync(string correctionMessage)
        {
            // Spent before waiting, so a second completion during the wait finds no budget left.
            _autoFixRemaining--;

            try
            {
                int attempt = 0;
                // Waits up to 20 × 50 ms, about 1 s, for the agent to go idle; if it is still busy
                // the correction is dropped and the budget stays spent.
                while (attempt < 20 && _agent?.IsRunning == true)
                {
                    await System.Threading.Tasks.Task.Delay(50).ConfigureAwait(false);
                    attempt++;
                }
                if (_agent == null || _agent.IsRunning) return;

                Log("Canvas preflight rejected the plan; requesting one corrected plan");
                TrackTelemetry(
                    "preflight_correction_invoked",
                    new { failureCategory = "atomic_validation_failed" },
                    requestSource: "auto_fix",
                    includeCurrentRequestId: true);
                _chatPanel?.ShowToolCall(
                    toolCallId: "preflight-correction",
                    toolName: "validate_canvas",
                    status: "executing");

                // persistToLocalHistory is false, so the correction prompt isn't kept as a user turn
                // in the agent's history.
                await _agent.SendMessage(correctionMessage, requestSource: "auto_fix", persistToLocalHistory: false);
                // Marked completed once the send returns, whatever the reply contained.
                _chatPanel?.UpdateToolCall("preflight-correction", "completed", "Corrected plan checked");
                TrackTelemetry(
                    "preflight_correction_completed",
                    new { outcome = "completed" },
                    requestSource: "auto_fix",
                    includeCurrentRequestId: true);
            }
            catch (Exception fixEx)
            {
                Log("Preflight correction error: " + fixEx.Message);
                _chatPanel?.UpdateToolCall("preflight-correction", "error", "Correction failed");
                TrackTelemetry(
                    "preflight_correction_failed",
                    new { message = TruncateForTelemetry(fixEx.Message, 240) },
                    requestSource: "auto_fix",
                    includeCurrentRequestId: true);
            }
        }

        private static void TrackTelemetry(
            string eventName,
            object metadata = null,
            string requestSource = null,
            bool includeCurrentRequestId = false)
        {
            // Nothing is sent while signed out or for a blank event name.
            if (_api == null || !_api.IsAuthenticated || string.IsNullOrWhiteSpace(eventName))
                return;

            var sessionId = _agent?.SessionId;
            var requestId = includeCurrentRequestId ? _agent?.CurrentRequestId : null;
            // Source order: an explicit argument first, then the agent's current source, then
            // "user".
            var source = string.IsNullOrWhiteSpace(requestSource)
                ? _agent?.CurrentRequestSource ?? "user"
                : requestSource;

            Newtonsoft.Json.Linq.JObject metadataObj;
            try
            {
                // Metadata that fails to convert becomes an empty object, so the event is still
                // sent without it.
                metadataObj = metadata == null
                    ? new Newtonsoft.Json.Linq.JObject()
                    : Newtonsoft.Json.Linq.JObject.FromObject(metadata);
            }
            catch
            {
                metadataObj = new Newtonsoft.Json.Linq.JObject();
            }
            // Version keys are added last and overwrite any same-named keys from the caller's
            // metadata.
            metadataObj["pluginVersion"] = GetPluginVersion();
            metadataObj["rhinoVersion"] = $"{Rhino.RhinoApp.ExeVersion}.{Rhino.RhinoApp.ExeServiceRelease}";

            // Not awaited, so telemetry never delays the handler that triggered it.
            _api.SendTelemetryAsync(eventName, metadataObj, sessionId, source, requestId);
        }

        private static string TruncateForTelemetry(string text, int maxLength)
        {
            // Null or empty text comes back unchanged; a 600-character string becomes its first
            // 500.
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text;
            return text.Substring(0, maxLength);
        }

        private static string GetMessageLengthBucket(string message)
        {
            // Boundaries are inclusive: 50 gives "1-50", 51 gives "51-200", 1001 gives "1000+";
            // null counts as length 0.
            var length = message?.Length ?? 0;
            if (length <= 50) return "1-50";
            if (length <= 200) return "51-200";
            if (length <= 1000) return "201-1000";
            return "1000+";
        }

        private static string GetPluginVersion()
        {
            // Prefers the informational version, then the assembly version, then "0.0.0".
            var informationalVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            if (informationalVersion != null)
                return informationalVersion;

            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        }

        private static void Log(string msg)
        {
            // Logging errors are swallowed so a log failure cannot break the UI handlers that call
            // this.
            try { PilotLog.Write("Launcher", msg); } catch { }
        }
    }
}
