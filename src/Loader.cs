/*
 * Hooks the Pilot assistant into Grasshopper at load time. PriorityLoad pre-loads the native
 * WebView2 loader from the plugin folder, registers an assembly resolver, and starts a one-second
 * timer that finishes setup once the host is ready. Each tick first waits for the document editor
 * and installs the menu, status label and chat panel, then binds a document, creating a blank one
 * after ten empty tries. Later document changes arrive through DocumentAdded/Removed handlers, and
 * all changes except that blank-document case go through SetActiveDocument, which updates the
 * status label and notifies the chat panel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using PilotGH.UI;
using Rhino;

namespace PilotGH
{
  public class Loader : GH_AssemblyPriority
  {
    /// <summary>
    /// Current working document, exposed as ActiveDocument; null until one is bound, and reset to
    /// null when the last shown document is removed.
    /// </summary>
    static GH_Document _activeDoc;
    /// <summary>
    /// Non-null means the menu is already installed, which InstallMenu checks to avoid adding it
    /// twice.
    /// </summary>
    static System.Windows.Forms.ToolStripMenuItem _menuItem;

    public static GH_Document ActiveDocument => _activeDoc;

    /// <summary>
    /// SetLastError lets a failed load be reported through Marshal.GetLastWin32Error below.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true)]
    static extern IntPtr LoadLibrary(string lpLibFileName);

    public override GH_LoadingInstruction PriorityLoad()
    {
      try
      {
        // _pluginDir must be set before the resolver is registered, because OnAssemblyResolve
        // probes this folder.
        _pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        Log($"Plugin directory: {_pluginDir}");

        // Pre-load WebView2Loader.dll so WebView2 can find it in-process.
        string loaderPath = Path.Combine(_pluginDir, "WebView2Loader.dll");
        if (File.Exists(loaderPath))
        {
          IntPtr h = LoadLibrary(loaderPath);
          Log(h != IntPtr.Zero
            ? "Pre-loaded WebView2Loader.dll OK"
            : $"LoadLibrary failed (error {Marshal.GetLastWin32Error()})");
        }
        else
        {
          Log($"WebView2Loader.dll not found at {loaderPath}");
        }
      }
      catch (Exception ex)
      {
        Log($"Plugin dir / WebView2 pre-load failed: {ex.Message}");
      }

      // Registered outside both try blocks so the resolver is installed even if the pre-load step
      // throws.
      AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

      try
      {
        int exeVer = RhinoApp.ExeVersion;
        int exeSvc = RhinoApp.ExeServiceRelease;
        Log($"PriorityLoad called — Rhino {exeVer}.{exeSvc} ({RhinoApp.Version})");

        // A WinForms timer raises Tick on the UI thread, so setup polls for the editor once a
        // second without blocking loading.
        _initTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _initTimer.Tick += OnInitTimerTick;
        _initTimer.Start();
        Log("Timer started, waiting for DocumentEditor...");
      }
      catch (Exception ex)
      {
        Log($"PriorityLoad error: {ex.Message}");
      }

      // Proceed is returned even if setup failed, so such failures show only in the log.
      return GH_LoadingInstruction.Proceed;
    }

    /// <summary>
    /// Answers only when the requester is PilotGH or a WebView2 assembly and the wanted name is one
    /// of the three listed dependencies; anything else returns null for other resolvers. A null
    /// RequestingAssembly fails the first test. An already loaded assembly with the same full name
    /// is reused before &lt;pluginDir&gt;/&lt;name&gt;.dll is tried, e.g. Newtonsoft.Json resolves
    /// to Newtonsoft.Json.dll in that folder.
    /// </summary>
    static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
      AssemblyName name = new AssemblyName(args.Name);
      string simpleName = name.Name;
      string requestingName = args.RequestingAssembly?.GetName().Name;

      bool isPilotChain = string.Equals(requestingName, "PilotGH", StringComparison.OrdinalIgnoreCase)
        || (requestingName?.StartsWith("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase) == true);
      bool isDependency = string.Equals(simpleName, "Newtonsoft.Json", StringComparison.OrdinalIgnoreCase)
        || string.Equals(simpleName, "Microsoft.Web.WebView2.Core", StringComparison.OrdinalIgnoreCase)
        || string.Equals(simpleName, "Microsoft.Web.WebView2.WinForms", StringComparison.OrdinalIgnoreCase);

      if (!isPilotChain || !isDependency)
        return null;

      // Full-name matching includes version, culture and public key token, so a loaded copy with
      // another version is skipped and the folder copy is tried.
      foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
      {
        if (string.Equals(asm.GetName().FullName, name.FullName, StringComparison.OrdinalIgnoreCase))
          return asm;
      }

      if (_pluginDir != null)
      {
        string path = Path.Combine(_pluginDir, simpleName + ".dll");
        if (File.Exists(path))
        {
          try
          {
            Log($"AssemblyResolve: loading {simpleName} from plugin dir");
            // A load failure is logged and falls through to null instead of throwing out of the
            // resolve event.
            return Assembly.LoadFrom(path);
          }
          catch (Exception ex)
          {
            Log($"AssemblyResolve: failed to load {simpleName}: {ex.Message}");
          }
        }
      }

      return null;
    }

    // ═══════════════════════════════════════════════════════════════════
    // Timer-based initialization
    // ═══════════════════════════════════════════════════════════════════
    static System.Windows.Forms.Timer _initTimer;
    static string _pluginDir;
    /// <summary>
    /// _uiInitialized is set only after all three UI installs succeed; _docReady only after a
    /// document is bound or a blank one created.
    /// </summary>
    static bool _uiInitialized;
    static bool _docReady;

    /// <summary>
    /// The tick that first finds the editor only runs or schedules InitializeUI and returns, so
    /// document binding starts on a later tick.
    /// </summary>
    static void OnInitTimerTick(object sender, EventArgs e)
    {
      try
      {
        // Phase 1: wait for DocumentEditor and install UI.
        // Grasshopper.Instances.DocumentEditor is a STATIC property — no Current needed.
        if (!_uiInitialized)
        {
          GH_DocumentEditor editor = Grasshopper.Instances.DocumentEditor;
          if (editor == null)
          {
            return;
          }
          Log("DocumentEditor ready, installing UI...");

          if (editor.InvokeRequired)
          {
            editor.BeginInvoke((Action)(() => InitializeUI(editor)));
          }
          else
          {
            InitializeUI(editor);
          }
          return;
        }

        // Phase 2: wait for document and activate it.
        // Keep re-attempting until the document is actually bound — the tab
        // can report ready before the document is fully materialized.
        if (!_docReady)
        {
          TryActivateDocument();
        }

        // If both UI and document are initialized, we can stop the timer.
        if (_uiInitialized && _docReady)
        {
          if (_initTimer != null)
          {
            _initTimer.Stop();
            _initTimer.Tick -= OnInitTimerTick;
            _initTimer.Dispose();
            _initTimer = null;
          }
          Log("Initialization complete, timer stopped.");
        }
      }
      catch (Exception ex)
      {
        Log($"Timer tick error: {ex.Message}");
      }
    }

    static void InitializeUI(GH_DocumentEditor editor)
    {
      try
      {
        InstallMenu(editor);
        InstallStatusBar(editor);
        ChatPanelLauncher.Initialize();
        _uiInitialized = true;
        Log("UI initialized OK");
      }
      catch (Exception ex)
      {
        Log($"InitializeUI error: {ex}");
      }
    }

    /// <summary>
    /// Try to get the active document and subscribe to DocumentAdded/Removed events.
    /// Uses DocumentServer.Document(0) as fallback if ActiveCanvas.Document is null
    /// (common at startup before any canvas interaction).
    /// </summary>
    static int _retryCount;
    static bool _docEventsSubscribed; // keep separate — events only subscribe once, re-subscribing stacks up handlers

    /// <summary>
    /// Event subscription happens once, guarded by _docEventsSubscribed. The canvas document is
    /// preferred over the server's first document. Each empty call increments _retryCount: calls 1
    /// to 9 just return, and the tenth creates and registers a blank document, about ten seconds
    /// after the UI is ready.
    /// </summary>
    static void TryActivateDocument()
    {
      try
      {
        GH_DocumentServer server = Instances.DocumentServer;
        if (server == null) return;

        if (!_docEventsSubscribed)
        {
          server.DocumentAdded += OnDocumentAdded;
          server.DocumentRemoved += OnDocumentRemoved;
          _docEventsSubscribed = true;
        }

        GH_Document doc = Instances.ActiveCanvas?.Document;

        // Fallback: if ActiveCanvas doesn't have a document yet,
        // grab the first document from the server.
        if (doc == null && server.DocumentCount > 0)
        {
          doc = server.get_Document(0);
          Log("Used DocumentServer fallback for initial document.");
        }

        if (doc == null)
        {
          // No document yet — may be waiting for user to open one.
          // After several retries, create a new blank document so the
          // user can always interact.
          _retryCount++;
          if (_retryCount < 10)
          {
            Log($"No document yet (retry {_retryCount}/10).");
            return;
          }
          Log("No document after 10 retries — creating new blank document.");
          doc = new GH_Document();
          server.AddDocument(doc);
          var canvas = Instances.ActiveCanvas;
          // The blank document goes to the canvas only if one exists, and _docReady is set either
          // way so polling stops.
          if (canvas != null) canvas.Document = doc;
          _docReady = true;
          return;
        }

        SetActiveDocument(doc);
        _docReady = true; // only mark done once the document is actually bound
        Log($"Document ready (objects: {doc.ObjectCount})");
      }
      catch (Exception ex)
      {
        Log($"TryActivateDocument error: {ex.Message}");
      }
    }

    /// <summary>
    /// Every added document becomes the active one.
    /// </summary>
    static void OnDocumentAdded(GH_DocumentServer sender, GH_Document doc)
    {
      Log($"Document added: {doc.DisplayName ?? "(untitled)"}");
      SetActiveDocument(doc);
    }

    static void OnDocumentRemoved(GH_DocumentServer sender, GH_Document doc)
    {
      Log($"Document removed: {doc.DisplayName ?? "(untitled)"}");
      // When a document is closed, switch to the canvas's current document
      // instead of leaving a stale reference.
      GH_Document current = Instances.ActiveCanvas?.Document;
      // Reference comparison: if the canvas still shows the removed document or none, the active
      // document is cleared and the label shows Idle.
      if (current != null && current != doc)
      {
        SetActiveDocument(current);
      }
      else
      {
        // No other document — clear
        _activeDoc = null;
        UpdateStatus("Idle");
      }
    }

    /// <summary>
    /// doc?.FilePath passes null to the chat panel when doc is null.
    /// </summary>
    static void SetActiveDocument(GH_Document doc)
    {
      _activeDoc = doc;
      UpdateStatus("Ready");
      ChatPanelLauncher.OnDocumentChanged(doc?.FilePath);
    }

    /// <summary>
    /// Prefers the form's MainMenuStrip and falls back to a depth-first search of child controls.
    /// </summary>
    static void InstallMenu(GH_DocumentEditor editor)
    {
      if (_menuItem != null) return;

      System.Windows.Forms.MenuStrip menuStrip = editor.MainMenuStrip;
      if (menuStrip == null)
      {
        // Recursive walk to find MenuStrip.
        menuStrip = FindMenuStrip(editor);
      }
      if (menuStrip == null)
      {
        Log("Could not find MenuStrip");
        return;
      }

      _menuItem = new System.Windows.Forms.ToolStripMenuItem("Pilot");
      var chatToggle = new System.Windows.Forms.ToolStripMenuItem("Toggle Chat Panel");
      chatToggle.Click += (s, ev) => ChatPanelLauncher.Toggle();
      _menuItem.DropDownItems.Add(chatToggle);

      _menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Toggle Light/Dark", null, (s, ev) => ChatPanelLauncher.ToggleTheme()));
      // The check mark is read from the chat panel each time the menu opens, so it is not tracked
      // here.
      _menuItem.DropDownOpening += (s, ev) => { chatToggle.Checked = ChatPanelLauncher.IsVisible(); };
      menuStrip.Items.Add(_menuItem);
      Log("Menu registered");
    }

    /// <summary>
    /// Depth-first, returning the first MenuStrip in control order; any exception while walking a
    /// parent's children yields null for that parent.
    /// </summary>
    static System.Windows.Forms.MenuStrip FindMenuStrip(System.Windows.Forms.Control parent)
    {
      if (parent == null) return null;
      try
      {
        foreach (System.Windows.Forms.Control child in parent.Controls)
        {
          if (child is System.Windows.Forms.MenuStrip ms) return ms;
          var found = FindMenuStrip(child);
          if (found != null) return found;
        }
      }
      catch { }
      return null;
    }

    static System.Windows.Forms.ToolStripStatusLabel _statusLabel;

    /// <summary>
    /// The label is created even when no status strip is found, so UpdateStatus still has something
    /// to write to.
    /// </summary>
    static void InstallStatusBar(GH_DocumentEditor editor)
    {
      _statusLabel = new System.Windows.Forms.ToolStripStatusLabel("Pilot: Idle")
      {
        ForeColor = Color.Gray,
        Spring = false,
        IsLink = true,
        LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline,
        ToolTipText = "Click to toggle Pilot chat panel",
      };
      _statusLabel.Click += (s, ev) => ChatPanelLauncher.Toggle();

      // Insert into the editor's existing status strip
      var statusStrips = editor.Controls.Find("StatusStrip", true);
      if (statusStrips.Length > 0 && statusStrips[0] is System.Windows.Forms.StatusStrip strip)
      {
        strip.Items.Insert(0, _statusLabel);
        strip.Items.Insert(1, new System.Windows.Forms.ToolStripSeparator());
      }
    }

    /// <summary>
    /// Does nothing until InstallStatusBar has run; only the exact text Ready turns the label
    /// green, anything else shows gray.
    /// </summary>
    static void UpdateStatus(string text)
    {
      if (_statusLabel != null)
      {
        _statusLabel.Text = $"Pilot: {text}";
        _statusLabel.ForeColor = text == "Ready" ? Color.Green : Color.Gray;
      }
    }

    static void Log(string msg)
    {
      PilotGH.Core.PilotLog.Write("Loader", msg);
    }
  }
}
