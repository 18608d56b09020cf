/*
 * Drives the chat panel end to end through a shared HostFixture. It posts JSON messages as the
 * page would and waits on the scripts the host runs back into the page. Msg builds each message as
 * an object with a type field, and Type or Send hands it to the host, while the fixture's fake
 * backend records chat requests, feedback and telemetry for inspection. The fixture and backend
 * are shared across the Host collection, so tests that change backend state (expired tokens,
 * delays, credit limits, plan) set it back, and most tests begin with EnsureSignedIn. ScriptCount
 * marks where new scripts begin, so each wait only looks at output from its own step.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Xunit;
using static PilotGH.Tests.CanvasTestKit;

namespace PilotGH.Tests
{
    /// <summary>The jobs that talk to the backend, driven from the page through the host example.</summary>
    [Collection("Host")]
    public class ChatJobTests
    {
        /// <summary>
        /// This fixture is shared by every test in the Host collection, so state left on its
        /// backend carries into the next test.
        /// </summary>
        readonly HostFixture _host;
        public ChatJobTests(HostFixture host) { _host = host; }

        /// <summary>
        /// Fields are serialised first and type is set after, so a type among the fields would be
        /// overwritten; Formatting.None keeps the message on one line.
        /// </summary>
        static string Msg(string type, object fields = null)
        {
            var json = fields == null ? new JObject() : JObject.FromObject(fields);
            json["type"] = type;
            return json.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// ChatRequests is read under its own lock because the backend fills it while the host
        /// runs; Last throws if no request was made yet.
        /// </summary>
        JObject LastChatRequest() { lock (_host.Backend.ChatRequests) return _host.Backend.ChatRequests.Last(); }

        [Fact]
        public void SignInPollsSavesRestoresRefreshesAndLogsOut()
        {
            // The test starts signed out, whatever earlier tests left behind.
            if (_host.SignedIn()) _host.Type(Msg("logout"));
            Assert.False(File.Exists(Path.Combine(HostFixture.DataDir, "auth.dat")));

            // A message sent while signed out starts the sign-in first, then goes out.
            int from = _host.Send("hello while signed out");
            _host.WaitForScript(from, "showError", "\"Not signed in. Opening browser to authenticate...\"");
            _host.WaitForScript(from, "setAuthState", "\"true\",\"designer@pilot.test\"");
            Assert.Equal("hello while signed out", (string)LastChatRequest()["message"]);
            var saved = File.ReadAllBytes(Path.Combine(HostFixture.DataDir, "auth.dat"));
            // auth.dat must exist after sign-in and must not hold "at-" as readable UTF-8 text.
            Assert.DoesNotContain("at-", Encoding.UTF8.GetString(saved));

            // An expired access token is refreshed on the 401 and the request retried.
            int issued = _host.Backend.TokensIssued;
            // With tokens expired, the next authenticated call gets a 401; the host is expected to
            // refresh once and retry, which shows as exactly one more issued token.
            _host.Backend.ExpireAccessTokens();
            from = _host.ScriptCount();
            _host.Type(Msg("open_settings"));
            HostFixture.WaitFor(() => _host.Scripts(from).Count(s => s.Contains("window.updateSettings(")) >= 2, 10);
            // The settings JSON reaches the page as a string argument, so its quotes appear
            // escaped in the script text.
            Assert.Contains("\\\"authenticated\\\":true", _host.Scripts(from).Last(s => s.Contains("window.updateSettings(")));
            Assert.Equal(issued + 1, _host.Backend.TokensIssued);

            // RunHostProgram runs the host program until a printed line mentions setAuthState, and
            // a signed-in state there shows the saved sign-in is restored by a fresh process.
            var printed = HostFixture.RunHostProgram(lines => lines.Any(l => l.Contains("setAuthState")));
            Assert.Contains(printed, l => l.Contains("window.setAuthState(\"true\",\"designer@pilot.test\")"));

            from = _host.ScriptCount();
            _host.Type(Msg("logout"));
            _host.WaitForScript(from, "setAuthState", "\"false\",\"\"");
            Assert.False(File.Exists(Path.Combine(HostFixture.DataDir, "auth.dat")));
            // Signing back in leaves the shared host the way later tests expect it.
            _host.EnsureSignedIn();
        }

        [Fact]
        public void ChatStreamsReplyWithCanvasContextErrorsCancelAndImage()
        {
            _host.EnsureSignedIn();
            var doc = _host.Open("/tmp/chat-context.gh");
            // The document is built inside Ui, so host objects are touched on the UI thread.
            _host.Ui(() =>
            {
                var slider = Place<GH_NumberSlider>(doc, "Number Slider", 0, 0);
                var div = Place<IGH_Component>(doc, "Division", 400, 0);
                div.Params.Input[0].AddSource(slider);
                // Both Division inputs come from the slider, which starts at 0, so the solution
                // produces a division-by-zero error for the chat context.
                div.Params.Input[1].AddSource(slider);
                div.Attributes.Selected = true;
                doc.NewSolution(true);
            });

            int from = _host.Send("what is on the canvas?");
            _host.WaitForScript(from, "updateThinkingStatus", "\"Reading canvas...\"");
            string chunk = _host.WaitForScript(from, "appendChunk");
            // The fake backend's reply echoes the canvas summary and errors it was sent, so the
            // chunk shows the context reached it.
            Assert.Contains("The canvas has 2 node(s): 1 NumberSlider, 1 Division.", chunk);
            Assert.Contains("Division by zero", chunk);
            var request = LastChatRequest();
            Assert.Contains("\"revision\"", (string)request["context"]["canvasSnapshot"]);
            Assert.Contains("Division by zero", (string)request["context"]["canvasErrors"]);
            Assert.Single(request["context"]["selectedNodeIds"]);
            // viewportBounds carries four numbers.
            Assert.Equal(4, request["context"]["viewportBounds"].Count());
            Assert.Contains("Maths>Operators: Addition#", (string)request["componentRef"]);
            Assert.Equal("what is on the canvas?", (string)request["message"]);

            // The pasted image rides only on the next message; the message after it goes without
            // one.
            _host.Type(Msg("image_paste", new { data = Convert.ToBase64String(new byte[] { 137, 80, 78, 71 }), mimeType = "image/png" }));
            Assert.Contains("image/png image", _host.WaitForScript(_host.Send("look at this"), "appendChunk"));
            Assert.Equal("iVBORw==", (string)LastChatRequest()["image"]["data"]);
            _host.Send("and now?");
            Assert.Null(LastChatRequest()["image"]);

            // A 4-second thinking delay leaves time to cancel mid-request; finishMessage within 3
            // seconds and no appendChunk show the cancel cut the request short.
            _host.Backend.ThinkingDelayMs = 4000;
            from = _host.ScriptCount();
            _host.Type(Msg("send_message", new { content = "slow question" }));
            _host.WaitForScript(from, "updateThinkingStatus", "\"Thinking...\"");
            System.Threading.Thread.Sleep(300);
            var started = DateTime.UtcNow;
            _host.Type(Msg("cancel"));
            _host.WaitForScript(from, "finishMessage");
            // The delay is set back before the asserts, so a failure there does not leave the
            // shared backend slow.
            _host.Backend.ThinkingDelayMs = 150;
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(3));
            Assert.DoesNotContain(_host.Scripts(from), s => s.Contains("window.appendChunk("));

            // With zero free requests the backend refuses and the host shows its credit message;
            // the limit goes back to 50 right after sending.
            _host.Backend.FreeRequestsPerCycle = 0;
            from = _host.Send("one more");
            _host.Backend.FreeRequestsPerCycle = 50;
            Assert.Contains("You've used all your credits for this cycle. Resets in 29d", _host.WaitForScript(from, "showError"));
        }

        [Fact]
        public void CanvasEditsApplyReportErrorsAndCorrectOnce()
        {
            _host.EnsureSignedIn();
            var doc = _host.Open("/tmp/chat-edit.gh");
            int from = _host.Send("add number slider");
            // The edit is first shown as an executing update_canvas tool call under the id
            // canvas-apply, then updated to completed once it is applied and verified.
            _host.WaitForScript(from, "showToolCall", "\"canvas-apply\",\"update_canvas\",\"executing\"");
            _host.WaitForScript(from, "updateToolCall", "\"canvas-apply\",\"completed\",\"Canvas updated and verified\"");
            _host.Send("add addition");
            _host.Send("add division");
            _host.Send("connect numberslider1 to addition1");
            _host.Send("connect numberslider1 to division1");
            // Naming input 1 here means the slider now feeds both Division inputs.
            _host.Send("connect numberslider1 to division1 input 1");
            // Objects are read on the UI thread; Single throws if any add ran twice.
            var (addition, division, slider) = _host.Ui(() => (
                (IGH_Component)doc.Objects.Single(o => o.Name == "Addition"),
                (IGH_Component)doc.Objects.Single(o => o.Name == "Division"),
                doc.Objects.OfType<GH_NumberSlider>().Single()));
            Assert.Same(slider, _host.Ui(() => addition.Params.Input[0].Sources.Single()));
            // The added Addition is placed to the right of the slider's bounds.
            Assert.True(_host.Ui(() => addition.Attributes.Pivot.X > slider.Attributes.Bounds.Right));

            from = _host.Send("set numberslider1 to 0");
            // Setting the slider to 0 makes the division divide by zero, so the apply completes
            // but reports one new runtime error.
            _host.WaitForScript(from, "updateToolCall", "\"canvas-apply\",\"completed\",\"Canvas updated with 1 new runtime error(s)\"");
            Assert.Contains("A/B: Division by zero", _host.WaitForScript(from, "appendChunk", "\"\\n\\nCanvas applied, but"));

            int fixesBefore;
            // auto_fix requests are counted before the failing edit, so the test can show that
            // exactly one correction request follows.
            lock (_host.Backend.ChatRequests) fixesBefore = _host.Backend.ChatRequests.Count(r => (string)r["requestSource"] == "auto_fix");
            // ghost1 names no node, so the edit is refused.
            from = _host.Send("connect ghost1 to addition1");
            _host.WaitForScript(from, "updateToolCall", "\"canvas-apply\",\"error\",\"Canvas apply had errors\"");
            Assert.Contains("Exact source node not found: ghost1", _host.WaitForScript(from, "appendChunk", "\"\\n\\n⚠ Canvas apply errors"));
            _host.WaitForScript(from, "updateToolCall", "\"preflight-correction\",\"completed\"");
            _host.WaitForScript(from, "appendChunk", "\"The last plan was refused because: Exact source node not found: ghost1");
            // The pause gives any further automatic fix time to be sent, so the count shows only
            // one was.
            System.Threading.Thread.Sleep(1500);
            lock (_host.Backend.ChatRequests)
                Assert.Equal(fixesBefore + 1, _host.Backend.ChatRequests.Count(r => (string)r["requestSource"] == "auto_fix"));
        }

        [Fact]
        public void HistoryIsKeptPerFileListedLoadedDeletedAndRestarted()
        {
            _host.EnsureSignedIn();
            _host.Open("/tmp/history-a.gh");
            _host.Send("first question for a");
            _host.Open("/tmp/history-b.gh");
            int from = _host.ScriptCount();
            _host.Type(Msg("open_history"));
            // History is kept per document, so b lists nothing while a holds a conversation titled
            // after its question.
            Assert.Contains("window.showHistory(\"[]\")", _host.WaitForScript(from, "showHistory"));

            _host.Open("/tmp/history-a.gh");
            from = _host.ScriptCount();
            _host.Type(Msg("open_history"));
            // The argument is a JSON string holding an array: the text after showHistory( is
            // parsed as a string token, then that string is parsed again as the array.
            var list = JArray.Parse(JToken.Parse(_host.WaitForScript(from, "showHistory").Split(new[] { "showHistory(" }, StringSplitOptions.None)[1].TrimEnd(')')).ToString());
            var conversation = list.Single(c => (string)c["title"] == "first question for a");
            string id = (string)conversation["id"];

            from = _host.ScriptCount();
            _host.Type(Msg("load_conversation", new { id }));
            Assert.Contains("first question for a", _host.WaitForScript(from, "loadConversation", "\"first question for a\""));
            _host.Send("a follow-up");
            // The loaded conversation's first message is sent back as history.
            Assert.Equal("first question for a", (string)LastChatRequest()["history"][0]["content"]);

            _host.Type(Msg("new_chat"));
            _host.Send("fresh start");
            Assert.Empty(LastChatRequest()["history"]);
            // new_chat clears both the history and the session id of the next request.
            Assert.Null(LastChatRequest()["sessionId"]);

            _host.Type(Msg("delete_conversation", new { id }));
            from = _host.ScriptCount();
            _host.Type(Msg("open_history"));
            // After the delete, the id no longer appears in this file's history list.
            Assert.DoesNotContain(id, _host.WaitForScript(from, "showHistory"));
        }

        [Fact]
        public void SettingsShowPlanAndUsage()
        {
            _host.EnsureSignedIn();
            int from = _host.ScriptCount();
            _host.Type(Msg("open_settings"));
            // The test waits for a second updateSettings call and reads the last one.
            HostFixture.WaitFor(() => _host.Scripts(from).Count(s => s.Contains("window.updateSettings(")) >= 2, 10);
            var call = _host.Scripts(from).Last(s => s.Contains("window.updateSettings("));
            // As with showHistory, the settings argument is a JSON string that has to be parsed
            // twice.
            var settings = JObject.Parse(JToken.Parse(call.Split(new[] { "updateSettings(" }, StringSplitOptions.None)[1].TrimEnd(')')).ToString());
            Assert.Equal("designer@pilot.test", (string)settings["email"]);
            Assert.Equal("free", (string)settings["plan"]);
            Assert.True((int)settings["requestsToday"] >= 0);
        }

        [Fact]
        public void BillingOpensCheckoutRefreshesPlanAndRefusesCancel()
        {
            _host.EnsureSignedIn();
            int from = _host.ScriptCount();
            _host.Type(Msg("cancel_subscription"));
            // On the free plan there is no subscription to cancel, so an error is shown.
            _host.WaitForScript(from, "showError", "\"No active subscription.\"");

            _host.Type(Msg("upgrade", new { plan = "pro" }));
            WebView2 checkout = null;
            // The checkout is a WebView2 added to the editor; the wait lasts until it exists and
            // has a Source.
            HostFixture.WaitFor(() => (checkout = _host.Ui(() => FindCheckout(_host.Host.Editor))) != null && _host.Ui(() => checkout.Source) != null, 10);
            // The checkout URL sits under the backend prefix and asks for the pro plan, embedded,
            // in the dark or light theme.
            Assert.Matches("^" + _host.Backend.Prefix + @"checkout\?plan=pro&embed=true&theme=(dark|light)$", _host.Ui(() => checkout.Source.ToString()));
            // The user clicks "Back to chat".
            _host.Ui(() => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(FindLabel(_host.Host.Editor, "← Back to chat"), new object[] { EventArgs.Empty }));
            // Control.OnClick is protected, hence the reflection call above; the click must remove
            // the checkout view from the editor.
            Assert.Null(_host.Ui(() => FindCheckout(_host.Host.Editor)));

            _host.Backend.SetPlan("pro");
            from = _host.ScriptCount();
            // Closing checkout after the plan changed makes the host pick up the new plan and call
            // onPlanUpgraded with pro; the wait allows 15 seconds.
            _host.Type(Msg("checkout_closed"));
            _host.WaitForScript(from, "onPlanUpgraded", "\"pro\"", 15);
            // The plan goes back to free and checkout is closed again, so the shared host returns
            // to the free plan.
            _host.Backend.SetPlan("free");
            _host.Type(Msg("checkout_closed"));
        }

        [Fact]
        public void FeedbackTelemetryAndLinks()
        {
            _host.EnsureSignedIn();
            int from = _host.ScriptCount();
            _host.Type(Msg("feedback", new { content = "The slider placement is great" }));
            _host.WaitForScript(from, "feedbackResult", "\"true\"");
            lock (_host.Backend.Feedback) Assert.Contains("The slider placement is great", _host.Backend.Feedback);

            _host.Type(Msg("telemetry", new { @event = "ui_click", metadata = new { target = "history" } }));
            // Telemetry arrives in the background, so the test polls for up to 5 seconds.
            Assert.True(HostFixture.WaitFor(() => { lock (_host.Backend.Telemetry) return _host.Backend.Telemetry.Any(t => (string)t["eventName"] == "ui_click" && (string)t["metadata"]?["target"] == "history"); }, 5));
            _host.Type(Msg("logout"));
            // Signed out, telemetry is dropped; after half a second the backend must still lack
            // the event.
            _host.Type(Msg("telemetry", new { @event = "ui_click_signed_out" }));
            System.Threading.Thread.Sleep(500);
            lock (_host.Backend.Telemetry) Assert.DoesNotContain(_host.Backend.Telemetry, t => (string)t["eventName"] == "ui_click_signed_out");

            // Only http and https links reach the shell; here the shell refuses URLs, which is logged.
            string log = Path.Combine(HostFixture.DataDir, "pilot.log");
            _host.Type(Msg("open_url", new { url = "file:///etc/passwd" }));
            _host.Type(Msg("open_url", new { url = "http://127.0.0.1:9/docs" }));
            // The log is searched from the last line naming the refused URL up to the first line
            // naming the second one; a WebMessage error there would mean handling the refused URL
            // threw.
            var lines = File.ReadAllLines(log);
            int start = Array.FindLastIndex(lines, l => l.Contains("file:///etc/passwd"));
            Assert.DoesNotContain(lines.Skip(start + 1).TakeWhile(l => !l.Contains("127.0.0.1:9")), l => l.Contains("WebMessage error"));
            // Signs back in after the logout above.
            _host.EnsureSignedIn();
        }

        /// <summary>
        /// Walks the control tree depth first and returns the first WebView2 whose CoreWebView2 is
        /// set and whose Html is null; that view is taken to be the checkout.
        /// </summary>
        static WebView2 FindCheckout(Control parent)
        {
            foreach (Control child in parent.Controls)
                if (child is WebView2 view && view.CoreWebView2?.Html == null && view.CoreWebView2 != null) return view;
                else if (FindCheckout(child) is WebView2 found) return found;
            return null;
        }

        /// <summary>
        /// Walks the control tree depth first for the first Label whose text matches exactly, or
        /// returns null.
        /// </summary>
        static Label FindLabel(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
                if (child is Label label && label.Text == text) return label;
                else if (FindLabel(child, text) is Label found) return found;
            return null;
        }
    }
}
