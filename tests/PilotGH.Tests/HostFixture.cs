using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using PilotHost;
using Xunit;

// The host's UI thread also runs the documents' scheduled solutions, so tests do not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PilotGH.Tests
{
    /// <summary>
    /// The host example started once in this process on its own UI thread, as a user starts it:
    /// the editor, the plug-in load, and the wait for the blank document after ten empty ticks.
    /// </summary>
    public class HostFixture : IDisposable
    {
        public HostApp Host { get; private set; }
        public PilotBackend.BackendServer Backend { get; }
        public List<string> StatusSeen { get; } = new List<string>();
        public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "PilotGH");

        public HostFixture()
        {
            // The plug-in's types are loaded here first, so the host's LoadFrom finds the same assembly.
            GC.KeepAlive(typeof(Loader));
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Backend = new PilotBackend.BackendServer("http://127.0.0.1:" + port + "/");
            Backend.Start();
            Environment.SetEnvironmentVariable("PILOT_API_URL", Backend.Prefix);
            var started = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                Host = new HostApp();
                Host.Start();
                started.Set();
                Application.Run(Host.Editor);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            started.Wait();
            WaitFor(() =>
            {
                string status = Ui(() => StatusLabel()?.Text);
                if (status != null && !StatusSeen.Contains(status)) StatusSeen.Add(status);
                return Ui(() => Instances.DocumentServer.DocumentCount) > 0 && status == "Pilot: Ready" && Page() != null;
            }, 30);
        }

        public T Ui<T>(Func<T> f) => (T)Host.Editor.Invoke(f);
        public void Ui(Action a) => Host.Editor.Invoke(a);

        /// <summary>Types one line into the host, as on its standard input.</summary>
        public void Type(string line) => Ui(() => Host.Handle(line));

        public ToolStripItem StatusLabel() =>
            ((StatusStrip)Host.Editor.Controls.Find("StatusStrip", true)[0]).Items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text.StartsWith("Pilot:"));

        public WebView2 Page() => Ui(() => HostApp.FindChatPage(Host.Editor));

        /// <summary>Scripts the plug-in ran in the chat page since the given count.</summary>
        public List<string> Scripts(int from = 0)
        {
            var log = Page().CoreWebView2.ScriptLog;
            lock (log) return log.Skip(from).ToList();
        }

        public int ScriptCount() { var log = Page().CoreWebView2.ScriptLog; lock (log) return log.Count; }

        /// <summary>Waits until a script calling fn with these JSON arguments has run since `from`.</summary>
        public string WaitForScript(int from, string fn, string args = null, int seconds = 10)
        {
            string call = "window." + fn + "(" + (args ?? "");
            string found = null;
            WaitFor(() => (found = Scripts(from).FirstOrDefault(s => s.Contains(call))) != null, seconds);
            Assert.True(found != null, "no " + call + " in:\n" + string.Join("\n", Scripts(from)));
            return found;
        }

        /// <summary>The last sign-in state the page was given.</summary>
        public bool SignedIn() => Scripts().LastOrDefault(s => s.Contains("window.setAuthState("))?.Contains("(\"true\"") == true;

        public void EnsureSignedIn()
        {
            if (SignedIn()) return;
            int from = ScriptCount();
            Type("{\"type\":\"login\"}");
            WaitForScript(from, "setAuthState", "\"true\"", 20);
        }

        /// <summary>Sends a chat message from the page and waits for the reply to finish.</summary>
        public int Send(string message, int seconds = 20)
        {
            WaitForAgent(seconds);
            int from = ScriptCount();
            Type(new JObject { ["type"] = "send_message", ["content"] = message }.ToString(Newtonsoft.Json.Formatting.None));
            WaitForScript(from, "finishMessage", null, seconds);
            WaitForAgent(seconds);
            return from;
        }

        /// <summary>
        /// Waits until the agent's last call has returned: the page hears finishMessage a little
        /// before that, and a message sent in between is ignored.
        /// </summary>
        static void WaitForAgent(int seconds)
        {
            var agent = typeof(PilotGH.UI.ChatPanelLauncher).GetField("_agent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            WaitFor(() => (agent.GetValue(null) as PilotGH.Agent.AgentClient)?.IsRunning != true, seconds);
        }

        /// <summary>Opens a new document with this file path and waits until the plug-in follows it.</summary>
        public Grasshopper.Kernel.GH_Document Open(string path)
        {
            int from = ScriptCount();
            Type("open " + path);
            WaitForScript(from, "setProjectName", "\"" + Path.GetFileName(path) + "\"");
            return Ui(() => Loader.ActiveDocument);
        }

        public static JObject Settings() => JObject.Parse(File.ReadAllText(Path.Combine(DataDir, "settings.json")));

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// Starts the host example as a separate program (the next start), types the lines, and
        /// returns what it printed once `until` holds or the time is up.
        /// </summary>
        public static List<string> RunHostProgram(Func<List<string>, bool> until, params string[] input)
        {
            var lines = new List<string>();
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PilotHost.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(info))
            {
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                process.BeginOutputReadLine();
                foreach (var line in input) process.StandardInput.WriteLine(line);
                WaitFor(() => { lock (lines) return until(lines); }, 25);
                try { process.Kill(); } catch (InvalidOperationException) { }
                process.WaitForExit(5000);
            }
            lock (lines) return lines.ToList();
        }

        public void Dispose()
        {
            Ui(() => Host.Editor.Close());
            Backend.Dispose();
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
