/*
 * Hosts a WebView2 browser that renders a chat page loaded from an embedded HTML resource, and
 * bridges it in both directions with the hosting code. Calls from C# become guarded
 * `window.<function>(...)` scripts with JSON-encoded string arguments, and those scripts are
 * dropped until the page's first navigation completes. JSON messages posted by the page are parsed
 * by their "type" field and re-raised as the public events. Initialization runs when the window
 * handle is created: it checks for the runtime (installing it if needed), builds a shared
 * environment and then loads the page, while failures show a status label instead. A second,
 * temporary WebView2 shows a checkout page in a sliding overlay, with a loading mask, a reveal
 * delay, a 12-second fallback timer and teardown that resets all checkout fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PilotGH.UI.Chat
{
    /// <summary>
    /// WebView2-based chat UI. Loads embedded HTML and bridges C# ↔ JS for messaging.
    /// </summary>
    internal class ChatWebView : UserControl
    {
        // Persistent log — survives panel destruction and plugin UNLOAD
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Grasshopper", "PilotGH", "pilot.log");

        /// <summary>
        /// Main chat browser; set to null by Cleanup so later calls and handle re-creation find
        /// nothing to initialize.
        /// </summary>
        private WebView2 _webView;
        /// <summary>
        /// Becomes true only when the main document finishes navigating; ExecuteJs returns early
        /// while it is false, and Cleanup resets it.
        /// </summary>
        private bool _webViewReady;
        /// <summary>
        /// Set by any failure during control creation or runtime initialization; OnHandleCreated
        /// skips initialization when it is true.
        /// </summary>
        private bool _initFailed;
        /// <summary>
        /// Environment built once with a custom user data folder; the checkout browser reuses it,
        /// so both browsers share the same profile folder.
        /// </summary>
        private CoreWebView2Environment _wv2Env;
        /// <summary>
        /// Null until SetAuthState is first called; OnMainNavigationCompleted replays a non-null
        /// value once the page can receive it.
        /// </summary>
        private bool? _pendingAuthState;
        private string _pendingAuthUser;
        /// <summary>
        /// Theme to apply once the document loads; cleared after it is sent.
        /// </summary>
        private string _pendingTheme;
        /// <summary>
        /// Font size to apply once the document loads; 0 means nothing pending, and a value of 13
        /// is never sent.
        /// </summary>
        private int _pendingFontSize;

        // Checkout WebView2 overlay (embedded in panel — avoids COM conflicts)
        private Panel _checkoutOverlay;
        /// <summary>
        /// Exists only while the overlay is shown; HideCheckoutOverlay disposes it and sets it to
        /// null.
        /// </summary>
        private WebView2 _checkoutWebView;
        /// <summary>
        /// URL as passed in, without the embed and theme parameters, so the browser fallback opens
        /// the plain page.
        /// </summary>
        private string _checkoutUrl;
        /// <summary>
        /// Fires the browser fallback if the checkout page has not been revealed in time; stopped
        /// by both reveal and hide.
        /// </summary>
        private Timer _checkoutTimeoutTimer;
        /// <summary>
        /// Set by RevealCheckoutWebView; the timeout handler checks it so it never replaces a page
        /// that is already visible.
        /// </summary>
        private bool _checkoutRevealed;

        // Fallback status label while WebView2 is downloading or failing to load
        private Label _statusLabel;

        /// <summary>Fired when the user submits a message from the chat input.</summary>
        public event Action<string> OnUserMessage;

        /// <summary>Fired when the user clicks the Stop button to cancel generation.</summary>
        public event Action OnCancelRequested;

        /// <summary>Fired when the user pastes an image into the chat input (Base64 + MIME type).</summary>
        public event Action<string, string> OnImagePasted;

        /// <summary>Fired when the user removes the attached image.</summary>
        public event Action OnImageCleared;

        /// <summary>Fired when the user clicks "New Chat" (saves current conversation and starts fresh).</summary>
        public event Action OnNewChatRequested;

        /// <summary>True if WebView2 initialization failed entirely.</summary>
        public bool InitializationFailed => _initFailed;

        // Track theme state for the host backcolor
        private bool _isDarkTheme = true;
        /// <summary>
        /// These three flags start true, and only a false value is pushed to the page, so the
        /// page's own state is used when a feature is enabled.
        /// </summary>
        private bool _pendingAnimation = true;
        private bool _pendingScript = true;
        private bool _pendingBold = true;

        /// <summary>
        /// Creating the control does not start WebView2; that waits for OnHandleCreated, which
        /// needs a valid window handle.
        /// </summary>
        public ChatWebView()
        {
            BuildUI();
        }

        // ─── Public methods for C# → JS ───

        public void AppendChunk(string text)
        {
            // Like every C# → JS method here, the call is silently dropped if the document has not
            // finished loading.
            ExecuteJs("appendChunk", text);
        }

        public void ShowToolCall(string toolCallId, string toolName, string status)
        {
            // Arguments are forwarded as JSON strings, so the script receives the three values as
            // string literals.
            ExecuteJs("showToolCall", toolCallId, toolName, status);
        }

        public void UpdateToolCall(string toolCallId, string status, string summary = null)
        {
            // Without a summary the script gets only two arguments, so its third parameter is
            // undefined rather than null.
            if (summary != null)
                ExecuteJs("updateToolCall", toolCallId, status, summary);
            else
                ExecuteJs("updateToolCall", toolCallId, status);
        }

        public void FinishMessage()
        {
            ExecuteJs("finishMessage");
        }

        public void ShowError(string message)
        {
            ExecuteJs("showError", message);
        }

        public void SetLoading(bool loading)
        {
            // The flag travels as the string "true" or "false" because ExecuteJs serializes every
            // argument as a JSON string.
            ExecuteJs("setLoading", loading ? "true" : "false");
        }

        public void SetThinkingStatus(string status)
        {
            ExecuteJs("updateThinkingStatus", status);
        }

        public void ToggleTheme()
        {
            // Flips the local theme flag, the host background colour and the page theme together;
            // it does not raise OnThemeChanged.
            _isDarkTheme = !_isDarkTheme;
            BackColor = _isDarkTheme ? Color.FromArgb(0x1e, 0x1e, 0x1e) : Color.FromArgb(0xfa, 0xfa, 0xf8);
            ExecuteJs("setTheme", _isDarkTheme ? "dark" : "light");
        }

        public void RestoreSettings(string theme, int fontSize, bool animationEnabled = true, bool scriptEnabled = true, bool boldEnabled = true)
        {
            // Any value other than "light", including null, selects dark. The values are only
            // stored here and are sent to the page when OnMainNavigationCompleted runs.
            _isDarkTheme = theme != "light";
            BackColor = _isDarkTheme ? Color.FromArgb(0x1e, 0x1e, 0x1e) : Color.FromArgb(0xfa, 0xfa, 0xf8);
            _pendingTheme = theme;
            _pendingFontSize = fontSize;
            _pendingAnimation = animationEnabled;
            _pendingScript = scriptEnabled;
            _pendingBold = boldEnabled;
        }

        public void SetStatus(string status)
        {
            ExecuteJs("setStatus", status);
        }

        public void ClearChat()
        {
            ExecuteJs("clearChat");
        }

        public void ShowHistory(string conversationsJson)
        {
            ExecuteJs("showHistory", conversationsJson);
        }

        public void LoadConversation(string title, string messagesJson)
        {
            ExecuteJs("loadConversation", title, messagesJson);
        }

        public void SetProjectName(string name)
        {
            ExecuteJs("setProjectName", name);
        }

        public void SetAuthState(bool authenticated, string userName = null)
        {
            // The state is stored before the call as well as sent, so a call made before the page
            // loads is replayed once the document is ready.
            _pendingAuthState = authenticated;
            _pendingAuthUser = userName ?? "";
            ExecuteJs("setAuthState", authenticated ? "true" : "false", _pendingAuthUser);
        }

        public void UpdateSettings(string settingsJson)
        {
            ExecuteJs("updateSettings", settingsJson);
        }

        /// <summary>
        /// Show checkout in a native WebView2 overlay embedded in the panel.
        /// No separate browser window, no COM threading issues.
        /// </summary>
        public void ShowCheckout(string checkoutUrl)
        {
            // Only one overlay at a time; HideCheckoutOverlay clears the field in its finally
            // block so a later call can open a new overlay.
            if (_checkoutOverlay != null) return;

            try
            {
                // Pass current theme to checkout URL so it renders correctly
                string themeParam = _isDarkTheme ? "dark" : "light";
                // The overlay background and the dimmed backdrop both follow the current theme
                // flag.
                Color overlayBg = _isDarkTheme ? Color.FromArgb(0, 0, 0) : Color.FromArgb(255, 255, 255);
                Color dimBg = _isDarkTheme ? Color.FromArgb(0, 0, 0) : Color.FromArgb(120, 120, 120);

                // WebView2 for checkout
                _checkoutWebView = new WebView2
                {
                    Dock = DockStyle.Fill,
                    DefaultBackgroundColor = overlayBg,
                };
                // Handles success redirects and schedules the reveal after each page load.
                _checkoutWebView.NavigationCompleted += OnCheckoutNavigationCompleted;

                // Loading label shown until the checkout page is ready
                var loadingLabel = new Label
                {
                    Name = "_checkoutLoading",
                    Text = "Loading...",
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 10f),
                    ForeColor = Color.FromArgb(140, 140, 140),
                    BackColor = overlayBg,
                    TextAlign = ContentAlignment.MiddleCenter,
                };

                // Close link at the bottom (dim gray, like settings page)
                Color linkColor = _isDarkTheme
                    ? Color.FromArgb(150, 150, 150)
                    : Color.FromArgb(120, 120, 120);
                // Two fonts are created once, and the hover handlers swap between them so the link
                // looks underlined while the pointer is over it.
                var linkFont = new Font("Segoe UI", 8.5f);
                var hoverFont = new Font("Segoe UI", 8.5f, FontStyle.Underline);
                var closeLink = new Label
                {
                    Text = "← Back to chat",
                    Dock = DockStyle.Fill,
                    Font = linkFont,
                    ForeColor = linkColor,
                    BackColor = overlayBg,
                    Cursor = Cursors.Hand,
                    TextAlign = ContentAlignment.MiddleCenter,
                };
                // Each of these handlers captures closeLink and the two fonts, so they live as
                // long as the label.
                closeLink.Click += (s, ev) => HideCheckoutOverlay();
                closeLink.MouseEnter += (s, ev) => closeLink.Font = hoverFont;
                closeLink.MouseLeave += (s, ev) => closeLink.Font = linkFont;

                // Bottom footer panel for close link
                var closePanel = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 30,
                    BackColor = overlayBg,
                };
                closePanel.Controls.Add(closeLink);

                // Dimmed overlay covering the entire panel
                _checkoutOverlay = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = dimBg,
                };

                // Clicking outside the card closes the overlay
                _checkoutOverlay.Click += (s, ev) => HideCheckoutOverlay();

                // The overlay is added and docked before the card size is computed, so its Width
                // and Height already match this control's client area.
                this.Controls.Add(_checkoutOverlay);
                _checkoutOverlay.BringToFront();

                // Example: for a 400×600 overlay the card is 360×564 at x = 20, leaving 20 px on
                // each side, 16 px above once it settles and 20 px below.
                int cardWidth = _checkoutOverlay.Width - 40;
                int cardHeight = _checkoutOverlay.Height - 16 - 20;
                const int cardFinalY = 16;
                // The card starts 40 px below its final position; the animation below moves it up
                // to y = 16.
                int cardStartY = 56;

                // Anchoring to all four edges keeps the 20 px margins when the panel is resized
                // after the animation.
                var card = new Panel
                {
                    Location = new Point(20, cardStartY),
                    Size = new Size(cardWidth, cardHeight),
                    BackColor = overlayBg,
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                };

                // WebView2 fills the card first (bottom of z-order)
                card.Controls.Add(_checkoutWebView);
                // Loading label overlaps WebView until page is ready (middle z-order)
                card.Controls.Add(loadingLabel);
                // Close link anchored at bottom, on top of everything
                card.Controls.Add(closePanel);
                // Lifts the loading label above the browser so it masks the page until
                // RevealCheckoutWebView hides it.
                loadingLabel.BringToFront();
                _checkoutOverlay.Controls.Add(card);

                // Enter animation: slide up from below (same easing as settings page)
                double animY = cardStartY;
                // A WinForms timer ticks on the UI thread, so the handler can move the card
                // directly; 16 ms is about 60 frames per second.
                var animTimer = new System.Windows.Forms.Timer { Interval = 16 };
                animTimer.Tick += (s, ev) =>
                {
                    // Each tick covers a quarter of the remaining distance, with at least 0.5 px,
                    // so the slide eases out. Trace from 56: step 10 → 46, step 7.5 → 38.5, step
                    // 5.625 → 32.875, and so on, until a step reaches 16 and the timer stops
                    // itself.
                    double step = (animY - cardFinalY) * 0.25;
                    if (step < 0.5) step = 0.5;
                    animY -= step;
                    if (animY <= cardFinalY)
                    {
                        animY = cardFinalY;
                        animTimer.Stop();
                        animTimer.Dispose();
                    }
                    card.Top = (int)animY;
                };
                animTimer.Start();

                // Append embed=true and theme so checkout renders correctly in WebView2
                string sep = checkoutUrl.Contains("?") ? "&" : "?";
                // The separator depends on whether the URL already has a query. For example
                // "…/pay" becomes "…/pay?embed=true&theme=dark", while "…/pay?x=1" becomes
                // "…/pay?x=1&embed=true&theme=dark".
                string embedUrl = checkoutUrl + sep + "embed=true&theme=" + themeParam;

                // The original URL is kept without the added parameters for the Open in Browser
                // fallback.
                _checkoutUrl = checkoutUrl; // store original URL for fallback
                // Cleared for each new overlay so the timeout handler can tell whether this page
                // has been revealed.
                _checkoutRevealed = false;
                Log($"Checkout overlay: {embedUrl}");

                // Initialize WebView2 after the control is visible (avoids silent hang when
                // trying to initialize a hidden control)
                _checkoutWebView.CoreWebView2InitializationCompleted += (s, ev) =>
                {
                    // Navigation starts only if the browser core came up; on failure nothing is
                    // loaded, and the 12-second timer will show the fallback.
                    if (ev.IsSuccess)
                    {
                        _checkoutWebView.CoreWebView2.Navigate(embedUrl);
                    }
                    else
                    {
                        Log($"Checkout WebView2 init failed: {ev.InitializationException?.Message}");
                        // Will show fallback on timeout below
                    }
                };
                // Not awaited; completion is handled by the event subscribed above. The handler is
                // attached first so the result is always seen.
                _checkoutWebView.EnsureCoreWebView2Async(_wv2Env);

                // 12-second timeout — if checkout page doesn't load, show browser fallback
                _checkoutTimeoutTimer = new Timer { Interval = 12000 };
                // The timer fires once: it stops, disposes itself and clears the field, so reveal
                // and hide do not touch a disposed timer.
                _checkoutTimeoutTimer.Tick += (s2, e2) =>
                {
                    _checkoutTimeoutTimer.Stop();
                    _checkoutTimeoutTimer.Dispose();
                    _checkoutTimeoutTimer = null;
                    // If the page was revealed in time, the timer does nothing more.
                    if (!_checkoutRevealed)
                    {
                        Log("Checkout timeout — showing browser fallback");
                        ShowCheckoutFallback();
                    }
                };
                // The 12 seconds cover both browser initialization and the first page load.
                _checkoutTimeoutTimer.Start();
            }
            catch (Exception ex)
            {
                Log($"ShowCheckout error: {ex.Message}");
                // Any setup failure tears down whatever part of the overlay exists, so the guard
                // at the top lets a later call try again.
                HideCheckoutOverlay();
            }
        }

        /// <summary>
        /// Runs after every navigation in the checkout browser, including redirects, and decides
        /// between closing the overlay and revealing the page.
        /// </summary>
        private void OnCheckoutNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string url = _checkoutWebView?.Source?.ToString() ?? "";
            Log($"Checkout loaded: {url}");

            // Success redirect — hide overlay immediately
            if (url.Contains("/checkout/success") || url.Contains("checkout_id="))
            {
                Log("Checkout success detected");
                // A URL containing "/checkout/success" or "checkout_id=" counts as a finished
                // checkout. OnCheckoutClosed is raised before the overlay is torn down.
                OnCheckoutClosed?.Invoke();
                HideCheckoutOverlay();
                return;
            }

            // Give embedded checkout a moment to render before revealing
            var revealTimer = new Timer { Interval = 600 };
            // Each completed navigation starts its own one-shot 600 ms timer, so a redirect chain
            // can call RevealCheckoutWebView more than once.
            revealTimer.Tick += (s2, e2) =>
            {
                revealTimer.Stop();
                revealTimer.Dispose();
                RevealCheckoutWebView();
            };
            revealTimer.Start();
        }

        /// <summary>
        /// Hides the loading mask, cancels the fallback timeout and injects the script that hides
        /// close buttons; running it again only repeats these steps.
        /// </summary>
        private void RevealCheckoutWebView()
        {
            // A reveal timer can still fire after the overlay was hidden; the null fields make
            // that late call do nothing.
            if (_checkoutWebView == null || _checkoutOverlay == null) return;

            _checkoutRevealed = true;
            // Stopping the timeout here keeps the fallback panel from covering a page that has
            // already loaded.
            if (_checkoutTimeoutTimer != null)
            {
                _checkoutTimeoutTimer.Stop();
                _checkoutTimeoutTimer.Dispose();
                _checkoutTimeoutTimer = null;
            }

            // Hide loading label
            var loadingLabel = _checkoutWebView.Parent?.Controls["_checkoutLoading"];
            // The label is found by the Name set when it was built; if it is missing, the step is
            // skipped.
            if (loadingLabel != null) loadingLabel.Visible = false;

            Log("Checkout: revealed");

            // Inject JS to hide the page's own close buttons
            try
            {
                var checkoutCore = _checkoutWebView.CoreWebView2;
                if (checkoutCore != null)
                {
                    // Adds a stylesheet that hides close buttons by common selectors. It also
                    // hides any button containing an SVG that is smaller than 50×50 and within 80
                    // px of the top and right edges, and a MutationObserver repeats that check
                    // whenever the page's DOM changes.
                    string inject = @"(function(){
                        var css=document.createElement('style');
                        css.textContent='button[aria-label=""Close""],button[data-testid=""close""],.close-button,#close-button{display:none!important}';
                        document.head.appendChild(css);
                        function hideCloseButtons(){
                            document.querySelectorAll('button').forEach(function(b){
                                var svg=b.querySelector('svg');
                                var rect=b.getBoundingClientRect();
                                if(svg&&rect.width<50&&rect.height<50&&rect.top<80&&rect.right>window.innerWidth-80){
                                    b.style.display='none';
                                }
                            });
                        }
                        hideCloseButtons();
                        new MutationObserver(function(){hideCloseButtons()}).observe(document.body,{childList:true,subtree:true});
                    })()";
                    // The returned task is not awaited, so the catch below only sees exceptions
                    // raised while starting the call, not errors inside the script.
                    checkoutCore.ExecuteScriptAsync(inject);
                    Log("Checkout: injected CSS/JS overrides");
                }
            }
            catch (Exception ex) { Log($"Checkout inject error: {ex.Message}"); }
        }

        /// <summary>
        /// Show a simple fallback panel when the checkout page
        /// fails to load within the timeout (firewall, CDN issue, offline).
        /// </summary>
        private void ShowCheckoutFallback()
        {
            // Does nothing if the overlay was already hidden before the timeout fired.
            if (_checkoutOverlay == null || _checkoutWebView == null) return;
            try
            {
                // The card is reached through the browser's parent, so the fallback is sized to
                // the card's current dimensions.
                var card = _checkoutWebView.Parent;
                if (card == null) return;

                // Replace WebView2 with a simple panel
                _checkoutWebView.Visible = false;
                // The browser and loading label are hidden, not removed, so HideCheckoutOverlay
                // can still dispose them the usual way.
                var loadingLabel = card.Controls["_checkoutLoading"];
                if (loadingLabel != null) loadingLabel.Visible = false;

                // Filling the card and using its colour lets the fallback fully cover the hidden
                // browser.
                var fallbackPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = card.BackColor,
                };

                // Example: for a 360×564 card the message sits at (20, 232) with size 320×50, and
                // the button below it sits at (100, 292), centred horizontally.
                var msgLabel = new Label
                {
                    Text = "Unable to load checkout page.\nThis may be caused by a firewall or network issue.",
                    Dock = DockStyle.None,
                    AutoSize = false,
                    Size = new Size(card.Width - 40, 50),
                    Location = new Point(20, card.Height / 2 - 50),
                    Font = new Font("Segoe UI", 9.5f),
                    ForeColor = Color.FromArgb(160, 160, 160),
                    TextAlign = ContentAlignment.MiddleCenter,
                };

                var openBtn = new Button
                {
                    Text = "Open in Browser",
                    Size = new Size(160, 34),
                    Location = new Point((card.Width - 160) / 2, card.Height / 2 + 10),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(0x87, 0xb3, 0x40),
                    Cursor = Cursors.Hand,
                };
                openBtn.FlatAppearance.BorderSize = 0;
                // Opens the original URL without the embed parameters, then closes the overlay
                // whether or not a URL was stored.
                openBtn.Click += (s, ev) =>
                {
                    if (!string.IsNullOrEmpty(_checkoutUrl))
                        Process.Start(_checkoutUrl);
                    HideCheckoutOverlay();
                };

                fallbackPanel.Controls.Add(msgLabel);
                fallbackPanel.Controls.Add(openBtn);
                card.Controls.Add(fallbackPanel);
                // Raised above the card's other children; the close footer stays docked underneath
                // it.
                fallbackPanel.BringToFront();
            }
            catch (Exception ex)
            {
                Log($"ShowCheckoutFallback error: {ex.Message}");
            }
        }

        /// <summary>
        /// Tears down the checkout overlay; it is called from the close link, backdrop clicks,
        /// success redirects, setup failures, NotifyPlanUpgraded and Cleanup.
        /// </summary>
        private void HideCheckoutOverlay()
        {
            // Repeated calls are harmless: after the first one the overlay field is null.
            if (_checkoutOverlay == null) return;

            try
            {
                // The pending timeout is stopped first so it cannot fire against disposed
                // controls.
                if (_checkoutTimeoutTimer != null)
                {
                    _checkoutTimeoutTimer.Stop();
                    _checkoutTimeoutTimer.Dispose();
                    _checkoutTimeoutTimer = null;
                }

                if (_checkoutWebView != null)
                {
                    // Unsubscribing before navigating to about:blank keeps that blank load from
                    // starting another reveal timer.
                    _checkoutWebView.NavigationCompleted -= OnCheckoutNavigationCompleted;
                    try { _checkoutWebView.CoreWebView2?.Navigate("about:blank"); } catch { }
                }

                // The overlay is removed from this control before disposal; disposing the overlay
                // also disposes the card, label and footer it contains.
                this.Controls.Remove(_checkoutOverlay);
                _checkoutWebView?.Dispose();
                _checkoutOverlay?.Dispose();
            }
            catch (Exception ex)
            {
                Log($"HideCheckoutOverlay error: {ex.Message}");
            }
            finally
            {
                // Fields are cleared in finally, so even a failed teardown re-arms ShowCheckout's
                // guard.
                _checkoutOverlay = null;
                _checkoutWebView = null;
                _checkoutUrl = null;
            }
        }

        /// <summary>
        /// Called after checkout redirect detected — hides overlay and notifies the chat UI.
        /// </summary>
        public void NotifyPlanUpgraded(string newPlan)
        {
            // The overlay is closed before the page is told, so the upgrade message appears in the
            // chat view and not behind the overlay.
            HideCheckoutOverlay();
            ExecuteJs("onPlanUpgraded", newPlan);
        }

        public void NotifySubscriptionCanceled(string message)
        {
            // Forwards the message unchanged; like the other calls it is dropped before the
            // document is ready.
            ExecuteJs("onSubscriptionCanceled", message);
        }

        /// <summary>
        /// Called after feedback API succeeds — re-enables the send button in the modal.
        /// </summary>
        public void NotifyFeedbackResult(bool success)
        {
            // The result reaches the page as the string "true" or "false".
            ExecuteJs(
                "feedbackResult",
                success ? "true" : "false"
            );
        }

        /// <summary>Fired when the user clicks "Chat History" to load past conversations.</summary>
        public event Action OnHistoryRequested;

        /// <summary>Fired when the user clicks a conversation in the history list.</summary>
        public event Action<string> OnLoadConversation;

        /// <summary>Fired when the user deletes a conversation in the history view.</summary>
        public event Action<string> OnDeleteConversation;

        /// <summary>Fired when the user clicks the Login button in the quota bar.</summary>
        public event Action OnLoginRequested;

        /// <summary>Fired when the user logs out via the avatar dropdown.</summary>
        public event Action OnLogoutRequested;

        /// <summary>Fired when the user opens settings (avatar menu or quota bar tip).</summary>
        public event Action OnSettingsRequested;

        /// <summary>Fired when the user toggles theme in the custom context menu.</summary>
        public event Action<string> OnThemeChanged;

        /// <summary>Fired when the user toggles the tool-card pulse animation.</summary>
        public event Action<bool> OnAnimationToggled;

        /// <summary>Fired when the user toggles the per-message script block in the settings modal. True = enabled.</summary>
        public event Action<bool> OnScriptToggled;

        /// <summary>Fired when the user toggles auto-bold on code/numbers in the settings modal. True = enabled.</summary>
        public event Action<bool> OnBoldToggled;

        /// <summary>Fired when the user changes font size in the settings modal.</summary>
        public event Action<int> OnFontSizeChanged;

        /// <summary>Fired when the user requests a plan upgrade from the settings panel.</summary>
        public event Action<string> OnUpgradeRequested;

        /// <summary>Fired when the user closes the checkout modal (Escape or X button).</summary>
        public event Action OnCheckoutClosed;

        /// <summary>Fired when the user cancels their subscription via the settings panel.</summary>
        public event Action OnCancelSubscriptionRequested;

        /// <summary>Fired when the user submits feedback from the menu modal.</summary>
        public event Action<string> OnFeedbackSubmitted;

        /// <summary>Fired when the web UI sends a telemetry event (Pilot GH click tracking).</summary>
        public event Action<string, object> OnTelemetryFromWeb;

        // ─── UI Build ───

        private void BuildUI()
        {
            // The host background is dark from the start, matching the initial _isDarkTheme value,
            // until settings or a theme change update it.
            BackColor = Color.FromArgb(0x1e, 0x1e, 0x1e);
            Log("BuildUI starting...");

            try
            {
                // Create WebView2 control; the environment is created later in InitializeWebView().
                _webView = new WebView2
                {
                    Dock = DockStyle.Fill,
                    DefaultBackgroundColor = Color.FromArgb(0x1e, 0x1e, 0x1e),
                };
                Log("WebView2 control created OK");

                // Subscribed before initialization starts, so the completion event raised by
                // InitializeWebView is never missed.
                _webView.CoreWebView2InitializationCompleted += OnCoreWebView2Ready;

                Controls.Add(_webView);
            }
            catch (Exception ex)
            {
                _initFailed = true;
                Log($"WebView2 creation failed: {ex}");
                // On failure no browser is added, and the status label fills the control with the
                // error text.
                ShowStatusLabel($"WebView2 error: {ex.GetType().Name}: {ex.Message}\nTry installing Edge: https://go.microsoft.com/fwlink/?linkid=2124701");
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Initialize WebView2 after the handle is created to guarantee
            // the HWND is valid for the WebView2 controller to attach to.
            if (!_initFailed && _webView != null)
            {
                // Initialization is skipped if creation failed, or after Cleanup has set the
                // browser to null, so a re-created handle does not start it again.
                InitializeWebView();
            }
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Cleanup runs before the base method, while the handle still exists, so the browser
            // and overlay are released first.
            Cleanup();
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Async void, so every exception must be caught here. Any failure marks initialization as
        /// failed and shows the status label; success continues in OnCoreWebView2Ready.
        /// </summary>
        private async void InitializeWebView()
        {
            try
            {
                // Check if WebView2 Runtime is installed
                try
                {
                    // Throws when no WebView2 runtime is installed, and that exception sends
                    // control to the install branch.
                    string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                    Log($"WebView2 Runtime found: {version}");
                }
                catch
                {
                    Log("WebView2 Runtime not found, auto-installing...");
                    // The label stays visible over the browser while the installer runs; after a
                    // failed install, the environment creation below throws and the outer catch
                    // takes over.
                    ShowStatusLabel("Installing WebView2 Runtime...");

                    // Auto-install WebView2 Runtime
                    await InstallWebView2Runtime();
                }

                // A per-user data folder under LocalApplicationData is created up front, so the
                // environment does not fall back to a folder next to the host executable.
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GHPilot", "WebView2");
                Directory.CreateDirectory(userDataFolder);
                Log($"WebView2 user data: {userDataFolder}");

                // The first argument is null, so the installed runtime is used instead of a fixed
                // browser folder.
                _wv2Env = await CoreWebView2Environment.CreateAsync(
                    null, userDataFolder, null);

                // Use the pre-created _wv2Env so the custom user data folder is used.
                Log("Initializing WebView2...");
                // When this completes, the CoreWebView2InitializationCompleted event raises
                // OnCoreWebView2Ready, which loads the page.
                await _webView.EnsureCoreWebView2Async(_wv2Env);
            }
            catch (Exception ex)
            {
                _initFailed = true;
                Log($"WebView2 init failed: {ex}");
                ShowStatusLabel($"WebView2 init failed: {ex.GetType().Name}: {ex.Message}\nTry installing Edge: https://go.microsoft.com/fwlink/?linkid=2124701");
            }
        }

        /// <summary>
        /// Auto-install WebView2 Runtime by downloading the standalone installer
        /// and running it silently in the background.
        /// </summary>
        private async Task InstallWebView2Runtime()
        {
            // A fixed file name in the temp folder; an older copy is overwritten by WriteAllBytes.
            string tempPath = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            try
            {
                // Download the standalone installer
                using (var http = new System.Net.Http.HttpClient())
                {
                    // The HttpClient is disposed after the download, and the bytes are written
                    // before the installer is started.
                    var bytes = await http.GetByteArrayAsync(
                        "https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                    File.WriteAllBytes(tempPath, bytes);
                }

                // Run the installer silently
                var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = tempPath,
                    Arguments = "/silent /install",
                    UseShellExecute = true,
                    Verb = "runas"  // Request admin elevation
                });

                // Waits up to 120000ms off the UI thread. If the installer is still running at the
                // timeout, reading ExitCode throws, and the catch logs that too.
                await Task.Run(() => proc?.WaitForExit(120000));  // 2 minute timeout
                Log($"WebView2 installer exited: {proc?.ExitCode}");
            }
            catch (Exception ex)
            {
                // Covers download errors, a declined elevation prompt (Process.Start throws) and
                // the ExitCode read after a timeout; none of these stop InitializeWebView from
                // continuing.
                Log($"WebView2 auto-install failed: {ex.Message}");
            }
            finally
            {
                // Delete errors, such as the file still being used by a running installer, are
                // ignored.
                try { File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Runs when the main browser core is ready, or failed; on success it wires the message
        /// bridge and loads the chat document.
        /// </summary>
        private void OnCoreWebView2Ready(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // The failure path mirrors the catch in InitializeWebView: it sets the flag and shows
            // a status label with the exception type and message.
            if (!e.IsSuccess)
            {
                _initFailed = true;
                Log($"CoreWebView2 init failed: {e.InitializationException}");
                ShowStatusLabel($"WebView2 init failed: {e.InitializationException?.GetType().Name}: {e.InitializationException?.Message}\nTry installing Edge: https://go.microsoft.com/fwlink/?linkid=2124701");
                return;
            }

            Log("CoreWebView2 ready");

            // Message bridge: JS → C#
            _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

            // Log navigation completion
            _webView.NavigationCompleted += OnMainNavigationCompleted;

            // Navigate to embedded HTML
            string html = LoadEmbeddedHtml();
            // The page is loaded from a string, with no file or URL; its completion raises
            // OnMainNavigationCompleted, which marks the bridge ready.
            _webView.CoreWebView2.NavigateToString(html);

            Log("WebView2 initialized, HTML loading...");
        }

        /// <summary>
        /// Entry point for messages the page posts; only string messages are handled, and each one
        /// should be a JSON object.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json = e.TryGetWebMessageAsString();
            // Empty or null messages are ignored before parsing.
            if (string.IsNullOrEmpty(json)) return;

            // Only the first 100 characters are logged, so long payloads such as pasted images do
            // not bloat the log file.
            Log($"Bridge: {json.Substring(0, Math.Min(100, json.Length))}");
            HandleWebMessage(json);
        }

        /// <summary>
        /// Marks the bridge ready and pushes every value that was stored before the document could
        /// receive it.
        /// </summary>
        private void OnMainNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // This must be set before the calls below, since ExecuteJs returns early while it is
            // false.
            _webViewReady = true;
            Log("Chat UI document loaded");

            // Apply pending theme and font size restored from settings
            if (_pendingTheme != null)
            {
                ExecuteJs("setTheme", _pendingTheme);
                _pendingTheme = null;
            }
            // Example: a restored size of 15 is sent and then reset to 0, while 13 or 0 sends
            // nothing and leaves the page at its own size.
            if (_pendingFontSize > 0 && _pendingFontSize != 13)
            {
                ExecuteJs("setFontSize", _pendingFontSize.ToString());
                _pendingFontSize = 0;
            }
            // Only a disabled feature is sent; the page's own default applies when it is enabled.
            if (!_pendingAnimation)
            {
                ExecuteJs("setAnimation", "false");
            }
            if (!_pendingScript)
            {
                ExecuteJs("setScript", "false");
            }
            if (!_pendingBold)
            {
                ExecuteJs("setBold", "false");
            }

            // Restore pending auth state set before document was loaded
            if (_pendingAuthState.HasValue)
            {
                // Replays the last SetAuthState values; _pendingAuthState is not cleared, so a
                // later navigation would replay it again.
                ExecuteJs("setAuthState", _pendingAuthState.Value ? "true" : "false", _pendingAuthUser ?? "");
            }
        }

        /// <summary>
        /// Lazily creates one full-size label above everything else; later calls only replace its
        /// text.
        /// </summary>
        private void ShowStatusLabel(string text)
        {
            // The label is created on first use only, so repeated errors reuse the same control.
            if (_statusLabel == null)
            {
                _statusLabel = new Label
                {
                    Text = text,
                    ForeColor = Color.FromArgb(0xb4, 0xb4, 0xb4),
                    BackColor = Color.FromArgb(0x1e, 0x1e, 0x1e),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 10)
                };
                Controls.Add(_statusLabel);
                _statusLabel.BringToFront();
            }
            else
            {
                _statusLabel.Text = text;
            }
        }

        /// <summary>
        /// Turns one JSON message into at most one event. Unknown types and malformed JSON raise
        /// nothing, and parse or type-conversion errors are logged and swallowed.
        /// </summary>
        private void HandleWebMessage(string json)
        {
            try
            {
                Log($"HandleWebMessage: {json.Substring(0, Math.Min(120, json.Length))}");
                // Throws on input that is not a JSON object, such as an array or plain text; the
                // catch below handles it.
                var obj = JObject.Parse(json);
                // A missing "type" gives null, which matches no case.
                var type = obj["type"]?.Value<string>();

                switch (type)
                {
                    case "send_message":
                        var content = obj["content"]?.Value<string>();
                        if (!string.IsNullOrEmpty(content))
                            OnUserMessage?.Invoke(content);
                        break;

                    case "cancel":
                        OnCancelRequested?.Invoke();
                        break;

                    case "ready":
                        Log("Chat UI ready");
                        break;

                    case "image_paste":
                        var data = obj["data"]?.Value<string>();
                        // The MIME type defaults to "image/png"; the paste is forwarded only if
                        // the Base64 data is non-empty.
                        var mimeType = obj["mimeType"]?.Value<string>() ?? "image/png";
                        if (!string.IsNullOrEmpty(data))
                            OnImagePasted?.Invoke(data, mimeType);
                        break;

                    case "image_clear":
                        OnImageCleared?.Invoke();
                        break;

                    case "new_chat":
                        OnNewChatRequested?.Invoke();
                        break;

                    case "open_history":
                        OnHistoryRequested?.Invoke();
                        break;

                    case "load_conversation":
                        var convId = obj["id"]?.Value<string>();
                        if (!string.IsNullOrEmpty(convId))
                            OnLoadConversation?.Invoke(convId);
                        break;

                    case "delete_conversation":
                        var delConvId = obj["id"]?.Value<string>();
                        if (!string.IsNullOrEmpty(delConvId))
                            OnDeleteConversation?.Invoke(delConvId);
                        break;

                    case "login":
                        OnLoginRequested?.Invoke();
                        break;

                    case "logout":
                        OnLogoutRequested?.Invoke();
                        break;

                    case "open_settings":
                    case "settings_request":
                        OnSettingsRequested?.Invoke();
                        break;

                    case "theme_changed":
                        var theme = obj["theme"]?.Value<string>();
                        // Any value other than "light", including a missing one, is treated as
                        // dark; the raw value, even null, is passed to OnThemeChanged.
                        _isDarkTheme = theme != "light";
                        BackColor = _isDarkTheme
                            ? Color.FromArgb(0x1e, 0x1e, 0x1e)
                            : Color.FromArgb(0xfa, 0xfa, 0xf8);
                        OnThemeChanged?.Invoke(theme);
                        break;

                    case "set_animation":
                        // A missing "enabled" counts as true; a non-boolean value throws during
                        // conversion and is logged by the catch.
                        var animEnabled = obj["enabled"]?.Value<bool>() ?? true;
                        OnAnimationToggled?.Invoke(animEnabled);
                        break;

                    case "set_script":
                        var scriptEnabled = obj["enabled"]?.Value<bool>() ?? true;
                        OnScriptToggled?.Invoke(scriptEnabled);
                        break;

                    case "set_bold":
                        var boldEnabled = obj["enabled"]?.Value<bool>() ?? true;
                        OnBoldToggled?.Invoke(boldEnabled);
                        break;

                    case "font_size_changed":
                        // A missing size falls back to 13, the same value
                        // OnMainNavigationCompleted treats as needing no push.
                        var fontSizeVal = obj["size"]?.Value<int>() ?? 13;
                        OnFontSizeChanged?.Invoke(fontSizeVal);
                        break;

                    case "upgrade":
                        var plan = obj["plan"]?.Value<string>();
                        if (!string.IsNullOrEmpty(plan))
                            OnUpgradeRequested?.Invoke(plan);
                        break;

                    case "checkout_closed":
                        OnCheckoutClosed?.Invoke();
                        break;

                    case "cancel_subscription":
                        OnCancelSubscriptionRequested?.Invoke();
                        break;

                    case "open_url":
                        var url = obj["url"]?.Value<string>();
                        // Only absolute http or https URLs are opened, so other schemes and
                        // relative paths from the page are ignored.
                        if (!string.IsNullOrEmpty(url)
                            && Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl)
                            && (parsedUrl.Scheme == Uri.UriSchemeHttp || parsedUrl.Scheme == Uri.UriSchemeHttps))
                            Process.Start(url);
                        break;

                    case "feedback":
                        var feedbackContent = obj["content"]?.Value<string>();
                        if (!string.IsNullOrEmpty(feedbackContent))
                            OnFeedbackSubmitted?.Invoke(feedbackContent);
                        break;

                    case "telemetry":
                        var telEvent = obj["event"]?.Value<string>();
                        // Metadata is optional and may be null; the event is raised only when an
                        // event name is present.
                        var telMeta = obj["metadata"]?.ToObject<object>();
                        if (!string.IsNullOrEmpty(telEvent))
                            OnTelemetryFromWeb?.Invoke(telEvent, telMeta);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log($"WebMessage error: {ex.Message}");
            }
        }

        /// <summary>
        /// Calls a page function by name. Each argument is serialized as a JSON string, so quotes
        /// and newlines are escaped, and the call is skipped if the function is not defined on
        /// window.
        /// </summary>
        private void ExecuteJs(string functionName, params string[] args)
        {
            // Before the document loads, or after Cleanup, calls are dropped rather than queued;
            // the values that must survive are stored separately as pending fields.
            if (!_webViewReady || _webView == null) return;

            try
            {
                // Example: ("updateToolCall", "a1", "done") yields the arguments "a1","done", and
                // the script becomes if(window.updateToolCall)window.updateToolCall("a1","done").
                var serializedArgs = string.Join(",", args.Select(a =>
                    JsonConvert.SerializeObject(a)));
                // The window check turns a function the page lacks into a no-op instead of a
                // script error.
                string script = $"if(window.{functionName})window.{functionName}({serializedArgs})";

                // ExecuteJs may be called from JS message handlers or C# callbacks
                // which run on the thread-pool. WebView2's CoreWebView2.ExecuteScriptAsync
                // MUST be invoked on the control's message loop thread (COM thread).
                if (InvokeRequired)
                {
                    // BeginInvoke queues the call on the UI thread and returns at once; the
                    // browser is checked again there because it may have been disposed in the
                    // meantime.
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (_webView?.CoreWebView2 != null)
                                _webView.CoreWebView2.ExecuteScriptAsync(script);
                        }
                        catch (Exception exInv) { Log($"ExecuteJs({functionName}) invoke error: {exInv.Message}"); }
                    }));
                    return;
                }

                try
                {
                    if (_webView?.CoreWebView2 != null)
                        _webView.CoreWebView2.ExecuteScriptAsync(script);
                }
                catch (Exception exDirect) { Log($"ExecuteJs({functionName}) error: {exDirect.Message}"); }
            }
            catch (Exception ex)
            {
                Log($"ExecuteJs({functionName}) outer error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the page's HTML from an embedded resource whose name is fixed, decoding it as
        /// UTF-8.
        /// </summary>
        private string LoadEmbeddedHtml()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "PilotGH.UI.Chat.chat.html";
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                // Throws when the resource is absent; OnCoreWebView2Ready does not catch this.
                if (stream == null)
                    throw new FileNotFoundException("Embedded resource 'chat.html' not found");
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Releases everything when the handle is destroyed: it detaches the message bridge, tears
        /// down the checkout overlay, then disposes the main browser.
        /// </summary>
        private void Cleanup()
        {
            if (_webView?.CoreWebView2 != null)
            {
                try { _webView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived; }
                catch (Exception exUnsub) { Log($"Cleanup unsubscribe error: {exUnsub.Message}"); }
            }
            HideCheckoutOverlay();
            if (_webView != null)
            {
                try { _webView.Dispose(); }
                catch (Exception exDispose) { Log($"Cleanup WebView dispose error: {exDispose.Message}"); }
                // Nulling the browser stops OnHandleCreated from initializing again and makes
                // ExecuteJs return early.
                _webView = null;
            }
            _wv2Env = null;
            // Reset last, so any call arriving after disposal is dropped by ExecuteJs.
            _webViewReady = false;
        }

        /// <summary>
        /// Appends one timestamped line per call to the shared log file, creating its folder each
        /// time; any I/O error is swallowed so logging never throws.
        /// </summary>
        private void Log(string msg)
        {
            // The timestamp has only a time of day with milliseconds, so lines from different days
            // cannot be told apart.
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] {msg}";
            // Only log to file
            try { Directory.CreateDirectory(Path.GetDirectoryName(LogFile)); File.AppendAllText(LogFile, line + "\n"); } catch { }
        }
    }
}
