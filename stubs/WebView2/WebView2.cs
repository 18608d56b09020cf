// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.Core / .WinForms). The real one
// drives the Edge runtime through a Windows-only native loader. This one runs no page: it keeps the
// page it was given, logs every script the host runs (to a list, to standard output and on screen),
// and lets a caller post a message in the page's place.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public const string StandInVersion = "0.0.0-stand-in";

        CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }
        public string UserDataFolder { get; }

        public static string GetAvailableBrowserVersionString() => StandInVersion;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) =>
            Task.FromResult(new CoreWebView2Environment(userDataFolder));
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public CoreWebView2InitializationCompletedEventArgs(Exception error) { InitializationException = error; }
        public bool IsSuccess => InitializationException == null;
        public Exception InitializationException { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string _message;
        public CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }
        public string TryGetWebMessageAsString() => _message;
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 _control;
        internal CoreWebView2(WinForms.WebView2 control) { _control = control; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>The page given by NavigateToString, or null after Navigate.</summary>
        public string Html { get; private set; }

        /// <summary>Every script the host ran, in order.</summary>
        public List<string> ScriptLog { get; } = new List<string>();

        public void NavigateToString(string html)
        {
            Html = html;
            _control.CompleteNavigation(null);
        }

        public void Navigate(string uri)
        {
            Html = null;
            _control.CompleteNavigation(new Uri(uri));
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            lock (ScriptLog) ScriptLog.Add(script);
            Console.WriteLine("[webview] " + script.Replace("\r", " ").Replace("\n", " "));
            _control.Invalidate();
            return Task.FromResult("null");
        }

        /// <summary>Raises WebMessageReceived as if the page had posted this message.</summary>
        public void PostMessageFromPage(string message) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2() { DoubleBuffered = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public Uri Source { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                Later(() => CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null)));
            }
            return Task.CompletedTask;
        }

        internal void CompleteNavigation(Uri source)
        {
            Source = source;
            Invalidate();
            Later(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()));
        }

        /// <summary>Like the real control, completions arrive later through the UI message loop.</summary>
        static void Later(Action action)
        {
            var context = SynchronizationContext.Current;
            if (context != null) context.Post(_ => action(), null);
            else action();
        }

        /// <summary>Paints where the page came from and the last scripts the host ran.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var fore = BackColor.GetBrightness() < 0.5f ? Brushes.Gainsboro : Brushes.Black;
            var lines = new List<string> { "WebView2 stand-in: " + (Source?.ToString() ?? (CoreWebView2?.Html != null ? "chat page" : "no page")) };
            if (CoreWebView2 != null)
                lock (CoreWebView2.ScriptLog)
                {
                    int fit = Math.Max(1, ClientSize.Height / (Font.Height + 2) - 1);
                    lines.AddRange(CoreWebView2.ScriptLog.Skip(Math.Max(0, CoreWebView2.ScriptLog.Count - fit)));
                }
            for (int i = 0; i < lines.Count; i++)
                e.Graphics.DrawString(lines[i], Font, fore, new RectangleF(4, 4 + i * (Font.Height + 2), ClientSize.Width - 8, Font.Height + 2));
        }
    }
}
