// Stand-in for the assistant backend: sign-in, account and billing (always unpaid unless a test's
// own call says otherwise), feedback, telemetry and the chat endpoint, on an HttpListener.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PilotBackend
{
    public class BackendServer : IDisposable
    {
        class SignIn { public bool Done; public Account Account; }

        public class Account
        {
            public string Email;
            public string Plan = "free";
            public string SubscriptionStatus;
            public string EndsAt;
            public int Used;
            public DateTime CycleStart = DateTime.UtcNow;
        }

        static readonly string[] Plans = { "pro", "max" };
        readonly HttpListener _listener = new HttpListener();
        readonly ConcurrentDictionary<string, SignIn> _signIns = new ConcurrentDictionary<string, SignIn>();
        readonly ConcurrentDictionary<string, Account> _accessTokens = new ConcurrentDictionary<string, Account>();
        readonly ConcurrentDictionary<string, Account> _refreshTokens = new ConcurrentDictionary<string, Account>();
        readonly Account _account = new Account { Email = "designer@pilot.test" };
        readonly Assistant _assistant;

        public BackendServer(string prefix)
        {
            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _listener.Prefixes.Add(Prefix);
            _assistant = new Assistant(this);
        }

        public string Prefix { get; }
        /// <summary>Chat requests a free account may make per cycle.</summary>
        public int FreeRequestsPerCycle { get; set; } = 50;
        /// <summary>Pause between streamed thinking events.</summary>
        public int ThinkingDelayMs { get; set; } = 150;
        public List<JObject> ChatRequests { get; } = new List<JObject>();
        public List<string> Feedback { get; } = new List<string>();
        public List<JObject> Telemetry { get; } = new List<JObject>();

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose() { try { _listener.Stop(); } catch (ObjectDisposedException) { } }

        /// <summary>A test's own call: every access token stops working, so clients must refresh.</summary>
        public void ExpireAccessTokens() => _accessTokens.Clear();

        /// <summary>A test's own call, the only way an account becomes paid ("free" makes it unpaid again).</summary>
        public void SetPlan(string plan)
        {
            _account.Plan = plan;
            _account.SubscriptionStatus = plan == "free" ? null : "active";
            _account.EndsAt = null;
        }

        /// <summary>How many refresh tokens have been handed out: each sign-in and refresh adds one.</summary>
        public int TokensIssued { get; private set; }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string path = request.Url.AbsolutePath;
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                JObject json = body.TrimStart().StartsWith("{") ? JObject.Parse(body) : new JObject();
                string method = request.HttpMethod;

                if (method == "POST" && path == "/api/auth/start") { StartSignIn(response); return; }
                if (method == "GET" && path == "/auth/signin") { CompleteSignIn(response, request.QueryString["sid"]); return; }
                if (method == "GET" && path == "/api/auth/poll") { Poll(response, request.QueryString["sid"]); return; }
                if (method == "POST" && path == "/api/auth/refresh") { Refresh(response, (string)json["refreshToken"]); return; }
                if (method == "GET" && path == "/checkout")
                {
                    Html(response, "<h1>Checkout</h1><p>Plan " + WebUtility.HtmlEncode(request.QueryString["plan"]) +
                        ". This stand-in takes no payment, so the checkout never completes.</p>");
                    return;
                }

                string auth = request.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("Bearer ") || !_accessTokens.TryGetValue(auth.Substring(7), out var account))
                {
                    Json(response, 401, new { code = "UNAUTHORIZED", error = "Sign in required." });
                    return;
                }

                switch (method + " " + path)
                {
                    case "POST /api/chat": Chat(response, account, json); break;
                    case "GET /api/status":
                        Json(response, 200, new
                        {
                            user = new { email = account.Email, plan = account.Plan, subscriptionStatus = account.SubscriptionStatus, endsAt = account.EndsAt },
                            usage = new { percentage = account.Used * 100 / FreeRequestsPerCycle, resetsIn = ResetsIn(account) }
                        });
                        break;
                    case "POST /api/checkout/create":
                        string plan = (string)json["plan"];
                        if (!Plans.Contains(plan)) Json(response, 400, new { error = "Unknown plan: " + plan });
                        else Json(response, 200, new { data = new { checkoutUrl = Prefix + "checkout?plan=" + plan } });
                        break;
                    case "POST /api/billing/cancel":
                        if (account.SubscriptionStatus != "active") { Json(response, 400, new { error = "No active subscription." }); break; }
                        account.SubscriptionStatus = "canceled";
                        account.EndsAt = account.CycleStart.AddDays(30).ToString("yyyy-MM-dd");
                        Json(response, 200, new { message = "Subscription canceled. It ends on " + account.EndsAt + "." });
                        break;
                    case "GET /api/billing/portal":
                        Json(response, 200, new { portalUrl = Prefix + "checkout?plan=" + account.Plan });
                        break;
                    case "POST /api/feedback":
                        string content = (string)json["content"];
                        if (string.IsNullOrWhiteSpace(content)) { Json(response, 400, new { error = "Feedback is empty." }); break; }
                        lock (Feedback) Feedback.Add(content);
                        Json(response, 200, new { ok = true });
                        break;
                    case "POST /api/telemetry":
                        lock (Telemetry) Telemetry.Add(json);
                        Json(response, 200, new { ok = true });
                        break;
                    default: Json(response, 404, new { error = "Not found: " + path }); break;
                }
            }
            catch (Exception ex)
            {
                try { Json(response, 500, new { error = ex.Message }); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Opens a sign-in session. Its authUrl is a small program that does what the browser
        /// would: it requests the session's sign-in page.
        /// </summary>
        void StartSignIn(HttpListenerResponse response)
        {
            string sid = Guid.NewGuid().ToString("N");
            _signIns[sid] = new SignIn();
            var uri = new Uri(Prefix);
            string dir = Path.Combine(Path.GetTempPath(), "pilot-backend");
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "signin-" + sid + ".sh");
            File.WriteAllText(script, "#!/bin/bash\n" +
                $"exec 3<>/dev/tcp/{uri.Host}/{uri.Port}\n" +
                $"printf 'GET /auth/signin?sid={sid} HTTP/1.0\\r\\nHost: {uri.Host}\\r\\n\\r\\n' >&3\n" +
                "cat <&3 >/dev/null\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            Json(response, 200, new { sessionId = sid, authUrl = script });
        }

        void CompleteSignIn(HttpListenerResponse response, string sid)
        {
            if (sid == null || !_signIns.TryGetValue(sid, out var signIn)) { Html(response, "<p>Unknown sign-in.</p>", 410); return; }
            signIn.Account = _account;
            signIn.Done = true;
            Html(response, "<p>Signed in as " + _account.Email + ". You can close this window.</p>");
        }

        void Poll(HttpListenerResponse response, string sid)
        {
            if (sid == null || !_signIns.TryGetValue(sid, out var signIn)) { Json(response, 410, new { status = "expired" }); return; }
            if (!signIn.Done) { Json(response, 200, new { status = "pending" }); return; }
            _signIns.TryRemove(sid, out _);
            var (access, refresh) = IssueTokens(signIn.Account);
            Json(response, 200, new { status = "ok", accessToken = access, refreshToken = refresh, email = signIn.Account.Email });
        }

        void Refresh(HttpListenerResponse response, string refreshToken)
        {
            if (refreshToken == null || !_refreshTokens.TryRemove(refreshToken, out var account))
            {
                Json(response, 401, new { code = "UNAUTHORIZED", error = "Unknown refresh token." });
                return;
            }
            var (access, refresh) = IssueTokens(account);
            Json(response, 200, new { data = new { access_token = access, refresh_token = refresh } });
        }

        (string, string) IssueTokens(Account account)
        {
            string access = "at-" + Guid.NewGuid().ToString("N"), refresh = "rt-" + Guid.NewGuid().ToString("N");
            TokensIssued++;
            _accessTokens[access] = account;
            _refreshTokens[refresh] = account;
            return (access, refresh);
        }

        int ResetsIn(Account account) => (int)(account.CycleStart.AddDays(30) - DateTime.UtcNow).TotalSeconds;

        void Chat(HttpListenerResponse response, Account account, JObject request)
        {
            lock (ChatRequests) ChatRequests.Add(request);
            if (account.Plan == "free" && account.Used >= FreeRequestsPerCycle)
            {
                Json(response, 429, new { code = "RATE_LIMIT_EXCEEDED", error = "Credits used up.", usage = new { resetsIn = ResetsIn(account) } });
                return;
            }
            account.Used++;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            using (var writer = new StreamWriter(response.OutputStream, new UTF8Encoding(false)))
            {
                void Send(object evt)
                {
                    writer.Write("data: " + JsonConvert.SerializeObject(evt) + "\n\n");
                    writer.Flush();
                }
                _assistant.Reply(request, Send);
                writer.Write("data: [DONE]\n\n");
            }
        }

        static void Json(HttpListenerResponse response, int status, object body) =>
            Write(response, status, "application/json", JsonConvert.SerializeObject(body));

        static void Html(HttpListenerResponse response, string body, int status = 200) =>
            Write(response, status, "text/html", "<!DOCTYPE html><html><body>" + body + "</body></html>");

        static void Write(HttpListenerResponse response, int status, string type, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = type + "; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }
    }
}
