/*
 * Tests drive the one shared host through the fixture: menu clicks, lines typed as on standard
 * input, and chat-page JSON messages. They then check the editor's controls, the scripts the page
 * ran, and the saved settings file. Since every test shares one host and one settings file, tests
 * that change settings set them back before they end. Two tests start the host again as a separate
 * program to see what a fresh start sends the page.
 */
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Xunit;

namespace PilotGH.Tests
{
    /// <summary>
    /// xUnit hands the single HostFixture of the "Host" collection to this class, so the host
    /// starts once for all these tests.
    /// </summary>
    [Collection("Host")]
    public class HostTests
    {
        readonly HostFixture _host;
        public HostTests(HostFixture host) { _host = host; }

        ToolStripMenuItem PilotMenu() => _host.Ui(() =>
            _host.Host.Editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Pilot"));

        /// <summary>
        /// Single throws if the item is missing or appears twice, which fails the test.
        /// </summary>
        void Click(string item) => _host.Ui(() => PilotMenu().DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick());

        [Fact]
        public void LoadInstallsMenuStatusAndFollowsDocuments()
        {
            Assert.Equal(new[] { "Toggle Chat Panel", "Toggle Light/Dark" },
                _host.Ui(() => PilotMenu().DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray()));
            // The fixture records status texts in the order first seen while waiting for startup,
            // so this checks Idle came before Ready.
            Assert.Equal(new[] { "Pilot: Idle", "Pilot: Ready" }, _host.StatusSeen);
            // The blank document opened at startup has no file path.
            Assert.Null(_host.Ui(() => Instances.DocumentServer.get_Document(0).FilePath));

            _host.Type("open /tmp/load-one.gh");
            // Type runs through a synchronous Invoke on the UI thread, so the active document has
            // already changed when it returns.
            Assert.Equal("/tmp/load-one.gh", _host.Ui(() => Loader.ActiveDocument.FilePath));
            _host.Type("close");
            // After closing, the active document may be another one or none, hence the
            // null-conditional.
            Assert.NotEqual("/tmp/load-one.gh", _host.Ui(() => Loader.ActiveDocument?.FilePath));
            Assert.Equal("Pilot: Ready", _host.Ui(() => _host.StatusLabel().Text));
        }

        [Fact]
        public void ChatPanelIsInjectedOpenedToggledAndSaved()
        {
            var split = _host.Ui(() => (SplitContainer)Instances.ActiveCanvas.Parent.Parent);
            Assert.True(_host.Ui(() => !split.Panel2Collapsed && split.Panel2.Controls.Count == 1));

            Click("Toggle Chat Panel");
            Assert.True(_host.Ui(() => split.Panel2Collapsed));
            Assert.False((bool)HostFixture.Settings()["PanelOpen"]);

            // Clicking the status label reopens the panel, the same as the menu item.
            _host.Ui(() => _host.StatusLabel().PerformClick());
            Assert.True(_host.Ui(() => !split.Panel2Collapsed));
            Assert.True((bool)HostFixture.Settings()["PanelOpen"]);

            _host.Ui(() => split.SplitterDistance = split.Width / 2);
            // Setting the splitter to half the width should save a ratio near 0.5, and the range
            // leaves room on either side.
            Assert.InRange((double)HostFixture.Settings()["PanelRatio"], 0.45, 0.55);
        }

        [Fact]
        public void ThemeSwitchesFromMenuAndPageAndIsRestored()
        {
            int from = _host.ScriptCount();
            string before = (string)HostFixture.Settings()["Theme"];
            Click("Toggle Light/Dark");
            // For example, "light" flips to "dark", and any other saved value flips to "light".
            string flipped = before == "light" ? "dark" : "light";
            _host.WaitForScript(from, "setTheme", "\"" + flipped + "\"");
            Assert.Equal(flipped, (string)HostFixture.Settings()["Theme"]);

            _host.Type("{\"type\":\"theme_changed\",\"theme\":\"dark\"}");
            // Ending on light leaves the theme as the next program start and later tests expect
            // it.
            _host.Type("{\"type\":\"theme_changed\",\"theme\":\"light\"}");
            Assert.Equal("light", (string)HostFixture.Settings()["Theme"]);

            // The second program reads the saved settings and is stopped once it has printed
            // setAuthState.
            var printed = HostFixture.RunHostProgram(lines => lines.Any(l => l.Contains("setAuthState")));
            Assert.Contains(printed, l => l.Contains("window.setTheme(\"light\")"));
        }

        [Fact]
        public void PageSettingsAreSavedAndSentBackAtStart()
        {
            _host.Type("{\"type\":\"font_size_changed\",\"size\":15}");
            _host.Type("{\"type\":\"set_animation\",\"enabled\":false}");
            _host.Type("{\"type\":\"set_script\",\"enabled\":false}");
            _host.Type("{\"type\":\"set_bold\",\"enabled\":false}");
            var settings = HostFixture.Settings();
            Assert.Equal(15, (int)settings["FontSize"]);
            // The OR is false only when all three flags were saved as false.
            Assert.False((bool)settings["AnimationEnabled"] || (bool)settings["ScriptEnabled"] || (bool)settings["BoldEnabled"]);

            var printed = HostFixture.RunHostProgram(lines => lines.Any(l => l.Contains("setAuthState")));
            // The fresh program is not signed in, so it sends false with an empty second argument.
            foreach (var call in new[] { "setFontSize(\"15\")", "setAnimation(\"false\")", "setScript(\"false\")", "setBold(\"false\")", "setAuthState(\"false\",\"\")" })
                Assert.Contains(printed, l => l.Contains("window." + call));

            // Puts the size back to 13 and the three flags back on, so later tests and starts see
            // these values.
            _host.Type("{\"type\":\"font_size_changed\",\"size\":13}");
            foreach (var name in new[] { "animation", "script", "bold" })
                _host.Type("{\"type\":\"set_" + name + "\",\"enabled\":true}");
        }

        [Fact]
        public void DocumentSwitchClearsChatAndNamesProject()
        {
            int from = _host.ScriptCount();
            _host.Type("open /tmp/switch-to.gh");
            // Switching documents clears the chat before the page is given the new project name.
            _host.WaitForScript(from, "clearChat");
            _host.WaitForScript(from, "setProjectName", "\"switch-to.gh\"");
            _host.Type("close");
        }
    }
}
