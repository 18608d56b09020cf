using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Microsoft.Web.WebView2.WinForms;

namespace PilotHost
{
    /// <summary>
    /// Does Grasshopper's part for the plug-in: the editor window, the plug-in load, and page input
    /// read from standard input.
    /// </summary>
    public class HostApp
    {
        public GH_DocumentEditor Editor { get; private set; }

        [STAThread]
        public static void Main()
        {
            var host = new HostApp();
            host.Start();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string input = line;
                    host.Editor.BeginInvoke((Action)(() => host.Handle(input)));
                }
            }) { IsBackground = true };
            reader.Start();
            Application.Run(host.Editor);
        }

        /// <summary>Creates the editor and loads the plug-in; call on the UI thread.</summary>
        public void Start()
        {
            Editor = new GH_DocumentEditor();
            Editor.Show();
            var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PilotGH.dll"));
            foreach (var type in plugin.GetTypes().Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t) && !t.IsAbstract))
                ((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad();
        }

        /// <summary>
        /// One line of input: "{...}" is posted as the chat page's message, "open PATH" opens a new
        /// document with that file path, "close" closes the active document.
        /// </summary>
        public void Handle(string line)
        {
            line = line.Trim();
            var canvas = Instances.ActiveCanvas;
            var server = Instances.DocumentServer;
            if (line.StartsWith("{"))
            {
                var page = FindChatPage(Editor);
                if (page?.CoreWebView2 == null) Console.WriteLine("[host] the chat page is not open");
                else page.CoreWebView2.PostMessageFromPage(line);
            }
            else if (line.StartsWith("open "))
            {
                var doc = new GH_Document { FilePath = line.Substring(5).Trim() };
                canvas.Document = doc;
                server.AddDocument(doc);
            }
            else if (line == "close" && canvas.Document != null)
            {
                var closing = canvas.Document;
                canvas.Document = server.LastOrDefault(d => d != closing);
                server.RemoveDocument(closing);
            }
            else if (line.Length > 0)
            {
                Console.WriteLine("[host] type a page message ({\"type\":...}), open PATH or close");
            }
        }

        /// <summary>The chat page's browser control: the WebView2 that was given the page itself.</summary>
        public static WebView2 FindChatPage(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is WebView2 view && view.CoreWebView2?.Html != null) return view;
                var found = FindChatPage(child);
                if (found != null) return found;
            }
            return null;
        }
    }
}
