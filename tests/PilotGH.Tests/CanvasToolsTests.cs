/*
 * Exercises the script, catalogue, runtime-error and logging helpers directly against the host.
 * ScriptSync is driven through a full round trip: write code, read it back, extract it to a
 * workspace file, edit the file and inject it again, then replace the script's parameters. The
 * three text catalogues from ComponentScanner are checked for which components each one lists and
 * for the port notation they use. RuntimeErrorCollector runs over a Division whose second input
 * switches between bad text, zero, empty and a valid number. The last tests cover when errors.json
 * gets rewritten and how Logger rotates and prunes its files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using PilotGH.Core;
using PilotGH.Models;
using Xunit;
using static PilotGH.Tests.CanvasTestKit;

namespace PilotGH.Tests
{
    public class CanvasToolsTests
    {
        [Fact]
        public void ScriptSyncReadsWritesExtractsInjectsAndConfigures()
        {
            var doc = new GH_Document();
            var script = Place<IGH_Component>(doc, "Python 3 Script", 0, 0);
            Assert.True(ScriptSync.IsScriptComponent(script));
            // Addition is the non-script control case; it is never added to a document.
            Assert.False(ScriptSync.IsScriptComponent(Proxy("Addition").CreateInstance()));
            Assert.Equal(ScriptLanguage.Python, ScriptSync.DetectLanguage(script));

            Assert.True(ScriptSync.WriteCode(script, "a = x"));
            Assert.Equal("a = x", ScriptSync.ReadCode(script));
            string ws = TempDir();
            // The nickname "my script" becomes my_script.py, and the returned path is relative to
            // the workspace with forward slashes.
            Assert.Equal("scripts/my_script.py", ScriptSync.ExtractToFile(script, Path.Combine(ws, "scripts"), "my script"));
            File.WriteAllText(Path.Combine(ws, "scripts", "my_script.py"), "a = y");
            Assert.True(ScriptSync.InjectFromFile(script, ws, "scripts/my_script.py"));
            Assert.Equal("a = y", ScriptSync.ReadCode(script));
            // A missing file makes InjectFromFile return false.
            Assert.False(ScriptSync.InjectFromFile(script, ws, "scripts/missing.py"));

            // "point3d" and "int" are expected to map to Param_Point and Param_Integer, and the
            // new inputs replace the defaults in the given order.
            ScriptSync.ConfigureScriptParams(script,
                new List<ScriptParam> { new ScriptParam { Name = "pts", Type = "point3d" }, new ScriptParam { Name = "n", Type = "int" } },
                new List<ScriptParam> { new ScriptParam { Name = "grid" } });
            Assert.Equal(new[] { "pts", "n" }, script.Params.Input.Select(p => p.NickName));
            Assert.IsType<Param_Point>(script.Params.Input[0]);
            Assert.IsType<Param_Integer>(script.Params.Input[1]);
            Assert.Equal("grid", script.Params.Output.Single().NickName);
        }

        [Fact]
        public void ComponentCataloguesListCoreUserAndPluginComponents()
        {
            string core = ComponentScanner.GetCoreReference();
            Guid add = Proxy("Addition").Guid;
            Assert.Contains($"Maths>Operators: Addition#{add:D}[", core);
            Assert.Contains("(I0:A:Number,I1:B:Number→O0:R:Number)", core);
            Assert.Contains($"Params>Primitive: Number#{Proxy("Number").Guid:D}", core);
            // Number Slider is left out of the core reference even though it is in the catalogue.
            Assert.DoesNotContain("Number Slider", core);

            string index = ComponentScanner.GetUserComponentIndex();
            Assert.Contains($"Sets>List: List Length#{Proxy("List Length").Guid:D}", index);
            Assert.Contains($"User>Clusters: Sample Cluster#{Proxy("Sample Cluster").Guid:D}", index);
            // Addition belongs to the core reference, so the user index is expected to leave it
            // out.
            Assert.DoesNotContain("Addition", index);

            string details = ComponentScanner.GetPluginDetails();
            Assert.Contains("(I0:L:Goo→O0:N:Integer)", details);
            // A cluster has no readable ports, so it is tagged in brackets instead of getting a
            // port list.
            Assert.Contains("Sample Cluster#" + Proxy("Sample Cluster").Guid.ToString("D") + "[user-object;ports-unavailable]", details);
        }

        [Fact]
        public void RuntimeErrorsAreCollectedWrittenAndDiffed()
        {
            var doc = new GH_Document();
            var a = Place<GH_NumberSlider>(doc, "Number Slider", 0, 0);
            var b = Place<GH_Panel>(doc, "Panel", 0, 200);
            var div = Place<IGH_Component>(doc, "Division", 400, 0);
            div.Params.Input[0].AddSource(a);
            div.Params.Input[1].AddSource(b);
            // Text in a numeric input makes the solution fail with a conversion error before any
            // division happens.
            b.SetUserText("two");
            doc.NewSolution(true);

            // The mapping gives the division the id "d1", and the summary reports it under that
            // id.
            string json = RuntimeErrorCollector.CollectToJson(doc, new Dictionary<Guid, string> { [div.InstanceGuid] = "d1" });
            var summary = JObject.Parse(json);
            Assert.Equal(1, (int)summary["errors"]);
            Assert.Equal("d1", (string)summary["components"][0]["id"]);
            Assert.Equal("Data conversion failed from Text to Number", (string)summary["components"][0]["messages"][0]["message"]);
            // These signatures are the baseline for the diff below.
            var baseline = RuntimeErrorCollector.CollectErrorSignatures(doc);

            string ws = TempDir();
            var collector = new RuntimeErrorCollector(ws);
            collector.SetCmdId("cmd-9");
            collector.Collect(doc);
            var written = JObject.Parse(File.ReadAllText(Path.Combine(ws, "errors.json")));
            Assert.Equal("cmd-9", (string)written["cmdId"]);
            Assert.Equal(1, (int)written["totalErrors"]);
            // sourceCount counts the wires into the first input: one, from the slider.
            Assert.Equal(1, (int)written["components"][0]["inputs"][0]["sourceCount"]);

            // Zero produces a new error signature the baseline lacks, so the diff holds just that
            // one.
            b.SetUserText("0");
            doc.NewSolution(false);
            var after = RuntimeErrorCollector.CollectErrorSignatures(doc);
            var fresh = after.Where(p => !baseline.ContainsKey(p.Key)).Select(p => p.Value).ToList();
            Assert.Equal(new[] { "A/B: Division by zero" }, fresh);

            // An empty panel gives a warning, not an error: 0 errors and 1 warning.
            b.SetUserText("");
            doc.NewSolution(false);
            var warned = JObject.Parse(RuntimeErrorCollector.CollectToJson(doc));
            Assert.Equal((0, 1), ((int)warned["errors"], (int)warned["warnings"]));
            Assert.Equal("Input parameter B failed to collect data", (string)warned["components"][0]["messages"][0]["message"]);

            b.SetUserText("2");
            doc.NewSolution(false);
            // With no errors or warnings left, CollectToJson returns null.
            Assert.Null(RuntimeErrorCollector.CollectToJson(doc));
        }

        [Fact]
        public void UnchangedErrorsAreNotRewritten()
        {
            var doc = new GH_Document();
            var div = Place<IGH_Component>(doc, "Division", 0, 0);
            doc.NewSolution(true);
            string ws = TempDir();
            var collector = new RuntimeErrorCollector(ws);
            string path = Path.Combine(ws, "errors.json");
            // Both Collect calls must fall within one clock second for the check to hold, so the
            // loop retries, at most four times, when a second boundary is crossed.
            for (int attempt = 0; ; attempt++)
            {
                var second = DateTime.Now.ToString("yyyyMMddHHmmss");
                collector.Collect(doc);
                File.Delete(path);
                // The second Collect sees the same errors as the first, so it must not write the
                // deleted file again.
                collector.Collect(doc);
                if (DateTime.Now.ToString("yyyyMMddHHmmss") == second || attempt == 3) break;
            }
            Assert.False(File.Exists(path));
            // A renamed component changes what is collected, so the next Collect writes the file
            // again.
            div.NickName = "renamed";
            collector.Collect(doc);
            Assert.True(File.Exists(path));
        }

        [Fact]
        public void LoggerRotatesAndKeepsAtMostFiveFiles()
        {
            string ws = TempDir();
            string logs = Path.Combine(ws, "logs");
            Directory.CreateDirectory(logs);
            // The six old logs are named by date and sort oldest first by name, which the final
            // OrderBy relies on.
            for (int i = 1; i <= 6; i++) File.WriteAllText(Path.Combine(logs, $"ghcli-2020010{i}-000000.log"), "old");
            using (var logger = new Logger(ws))
            {
                // Debug lines fall below the logger's level and never reach the file.
                logger.Debug("hidden");
                var line = new string('x', 1000);
                // 2200 lines of 1000 characters give about 2.2 million characters of output,
                // enough for the test to expect rotation.
                for (int i = 0; i < 2200; i++) logger.Info(line);
            }
            var files = Directory.GetFiles(logs).Select(Path.GetFileName).OrderBy(f => f).ToList();
            Assert.True(files.Count <= 5);
            // Pruning drops the oldest of the old files and keeps the newest of them.
            Assert.DoesNotContain("ghcli-20200101-000000.log", files);
            Assert.Contains("ghcli-20200106-000000.log", files);
            // By name, the last file is the newest one, the file the logger was writing to.
            var current = File.ReadAllText(Path.Combine(logs, files.Last()));
            Assert.Contains("[INFO ] " + new string('x', 1000), current);
            Assert.DoesNotContain("hidden", current);
        }
    }
}
