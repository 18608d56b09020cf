/*
 * Checks the canvas serializer end to end on documents built from the host catalogue. The compact
 * test seeds one id and lets PopulateIdMapping fill in the rest. It then reads the compact JSON
 * for the revision, the slider value, selection, port strings, off-viewport nodes and connections.
 * Next it shows that a second serializer loaded with the same mapping keeps every id and folds a
 * large off-screen crowd into clusters. The full test serializes a script component into a
 * workspace and expects its code in a scripts file, which both the in-memory model and the written
 * canvas.json point to.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using PilotGH.Core;
using PilotGH.Models;
using Xunit;
using static PilotGH.Tests.CanvasTestKit;

namespace PilotGH.Tests
{
    public class CanvasSnapshotTests
    {
        [Fact]
        public void CompactSnapshotKeepsIdsAndFiltersToViewport()
        {
            var doc = new GH_Document();
            var slider = Place<GH_NumberSlider>(doc, "Number Slider", 0, 0);
            var add = Place<IGH_Component>(doc, "Addition", 400, 0);
            var far = Place<GH_Panel>(doc, "Panel", 5000, 5000);
            add.Params.Input[0].AddSource(slider);
            add.Attributes.Selected = true;

            var serializer = new CanvasSerializer();
            // Seeding the slider's guid with "n7" checks that a loaded mapping wins over a
            // generated id; the later lookups by "n7" depend on it.
            serializer.LoadMapping(new Dictionary<Guid, string> { [slider.InstanceGuid] = "n7" });
            serializer.PopulateIdMapping(doc);
            var ids = serializer.GetIdMapping();
            string addId = ids[add.InstanceGuid];
            // Unseeded objects are expected to get "n" plus the first 12 hex digits of their guid
            // in N format.
            Assert.Equal("n" + add.InstanceGuid.ToString("N").Substring(0, 12), addId);

            // The viewport spans x from -100 to 900 and y from -100 to 500, so the slider at 0,0
            // and the addition at 400,0 fall inside it and the panel at 5000,5000 does not.
            var json = JObject.Parse(serializer.SerializeCompact(doc, new CompactOptions
            {
                ViewportBounds = new RectangleF(-100, -100, 1000, 600),
                SelectedGuids = new List<Guid> { add.InstanceGuid }
            }));

            Assert.Equal(serializer.ComputeRevision(doc), (string)json["revision"]);
            Assert.Equal(0.0, (double)json["nodes"]["n7"]["value"]);
            Assert.True((bool)json["nodes"][addId]["selected"]);
            Assert.StartsWith("I0:A:Number:item,I1:B:Number:item→O0:R:Number:item", (string)json["nodes"][addId]["ports"]);
            // The far panel still appears under its id, but only as a ghost: a position under "p"
            // and no value.
            var ghost = (JObject)json["nodes"][ids[far.InstanceGuid]];
            Assert.Null(ghost["value"]);
            Assert.NotNull(ghost["p"]);
            Assert.Equal("n7", (string)json["connections"][0]["from"]["node"]);
            // With three nodes nothing is clustered, so no cluster details are kept.
            Assert.Null(serializer.LastClusterDetails);

            // A second turn keeps every id.
            var next = new CanvasSerializer();
            next.LoadMapping(ids);
            next.PopulateIdMapping(doc);
            Assert.Equal(ids, next.GetIdMapping());

            // More than 80 nodes off-screen are summarised as clusters.
            for (int i = 0; i < 81; i++) Place<GH_BooleanToggle>(doc, "Boolean Toggle", 9000, 200 * i);
            // The 81 toggles at x 9000 plus the far panel make 82 off-screen nodes, which the test
            // expects folded into clusters while only the two visible nodes stay listed.
            var clustered = JObject.Parse(next.SerializeCompact(doc, new CompactOptions { ViewportBounds = new RectangleF(-100, -100, 1000, 600) }));
            Assert.Equal(82, clustered["clusters"].Sum(c => (int)c["count"]));
            Assert.Equal(2, ((JObject)clustered["nodes"]).Count);
            // LastClusterDetails holds one entry per cluster emitted by the latest call.
            Assert.Equal(clustered["clusters"].Count(), next.LastClusterDetails.Count);
        }

        [Fact]
        public void FullSnapshotExtractsScriptsIntoWorkspace()
        {
            var doc = new GH_Document();
            var script = Place<IGH_Component>(doc, "Python 3 Script", 0, 0);
            script.NickName = "make grid";
            ScriptSync.WriteCode(script, "a = x * 2");
            var toggle = Place<GH_BooleanToggle>(doc, "Boolean Toggle", 0, 300);
            toggle.Value = true;
            script.Params.Input[1].AddSource(toggle);
            string ws = TempDir();

            var serializer = new CanvasSerializer();
            var canvas = serializer.Serialize(doc, ws);
            var node = canvas.Nodes.Values.Single(n => n.Type == "PythonScript");
            Assert.Equal("scripts/make_grid.py", node.File);
            Assert.Equal("a = x * 2", File.ReadAllText(Path.Combine(ws, "scripts", "make_grid.py")));
            Assert.Equal(true, canvas.Nodes.Values.Single(n => n.Type == "BooleanToggle").Value);
            Assert.EndsWith(".y", canvas.Connections.Single().To);

            string file = Path.Combine(ws, "canvas.json");
            serializer.SerializeToFile(doc, file, ws);
            var written = JObject.Parse(File.ReadAllText(file));
            Assert.Equal("scripts/make_grid.py", (string)written["nodes"][canvas.Nodes.Single(n => n.Value.Type == "PythonScript").Key]["file"]);
        }
    }
}
