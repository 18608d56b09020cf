/*
 * Tests for CanvasDeserializer that build a GH_Document from a canvas JSON file, patch it with
 * in-memory CanvasDocument objects, place nodes one at a time with rollback, and reapply a
 * CanvasSerializer snapshot. Each test starts from a new document. Results are read through the
 * deserializer's id mapping, which maps node ids to instance GUIDs, and through its collected
 * Errors, wires, groups and slider values. Temporary folders and object placement come from the
 * statically imported CanvasTestKit.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using PilotGH.Core;
using PilotGH.Models;
using Xunit;
using static PilotGH.Tests.CanvasTestKit;

namespace PilotGH.Tests
{
    public class CanvasDocumentTests
    {
        [Fact]
        public void ApplyFromFileBuildsTheCanvasAndPatchesIt()
        {
            // The workspace folder is the root for relative "file" paths, so "scripts/calc.py" in
            // the JSON resolves to the script written here.
            string ws = TempDir();
            Directory.CreateDirectory(Path.Combine(ws, "scripts"));
            File.WriteAllText(Path.Combine(ws, "scripts", "calc.py"), "a = x + y");
            string file = Path.Combine(ws, "canvas.json");
            // The payload mixes good and bad input: "len" has the unknown type Slider and no
            // position, "add" uses the type "Additions", "note.out" names the panel by its
            // nickname rather than its id, "add.Bee" with "f" targets the second input, and
            // "nowhere" is not a node.
            File.WriteAllText(file, @"{ ""cmdId"": ""c1"", ""nodes"": {
                ""len"": { ""type"": ""Slider"", ""p"": [0, 0] },
                ""s"": { ""type"": ""NumberSlider"", ""position"": [0, 100], ""range"": [0, 5], ""value"": 5 },
                ""t"": { ""type"": ""Panel"", ""position"": [0, 300], ""value"": ""12"", ""nickname"": ""note"" },
                ""b"": { ""type"": ""BooleanToggle"", ""position"": [0, 500], ""value"": true },
                ""add"": { ""type"": ""Additions"", ""position"": [400, 100] },
                ""div"": { ""type"": ""Maths:Division"", ""position"": [400, 300] },
                ""ops"": { ""type"": ""Maths:Operators:Addition"", ""position"": [400, 500] },
                ""py"": { ""type"": ""PythonScript"", ""position"": [800, 100], ""file"": ""scripts/calc.py"" },
                ""out"": { ""type"": ""Panel"", ""position"": [800, 300] } },
              ""connections"": [ { ""from"": ""s.output"", ""to"": ""add.A"" }, { ""from"": ""note.out"", ""to"": ""add.Bee"", ""f"": true },
                                  { ""from"": ""add.R"", ""to"": ""div.A"" }, { ""from"": ""nowhere.R"", ""to"": ""div.B"" },
                                  { ""from"": ""add.R"", ""to"": ""out.input"" } ],
              ""groups"": [ { ""name"": ""in"", ""nodes"": [ ""s"", ""t"" ] } ] }");

            var deserializer = new CanvasDeserializer();
            var doc = new GH_Document();
            deserializer.ApplyFromFile(doc, file, ws);

            // Bad nodes and wires are collected as Errors instead of thrown, so the rest of the
            // canvas is still built and checked below.
            Assert.Equal("c1", deserializer.LastCmdId);
            Assert.Contains("Component not found: Slider", deserializer.Errors);
            Assert.Contains("Could not create component: Slider (id: len)", deserializer.Errors);
            Assert.Contains("Node not found for connection: nowhere.R → div.B", deserializer.Errors);
            var map = deserializer.GetIdMapping();
            // Obj turns a JSON node id into the live object through the mapping; Single fails if
            // that GUID is missing or appears twice.
            IGH_DocumentObject Obj(string id) => doc.Objects.Single(o => o.InstanceGuid == map[id]);
            var add = (IGH_Component)Obj("add");
            Assert.Equal("Addition", add.Name);
            Assert.Equal("Division", Obj("div").Name);
            // The category-qualified type path resolves to the same Addition component as the
            // plain type name.
            Assert.Equal("Addition", Obj("ops").Name);
            // Value 5 sits at the top of the range [0, 5] and is kept exactly.
            Assert.Equal(5m, ((GH_NumberSlider)Obj("s")).CurrentValue);
            Assert.Equal("note", Obj("t").NickName);
            // The wire written as "note.out" lands on add's second input, so a source can be named
            // by its nickname and "Bee" maps to input index 1.
            Assert.Same(Obj("t"), add.Params.Input[1].Sources.Single());
            Assert.Equal(GH_DataMapping.Flatten, add.Params.Input[1].DataMapping);
            Assert.Equal("a = x + y", ScriptSync.ReadCode(Obj("py")));
            Assert.Equal(2, doc.Objects.OfType<GH_Group>().Single().ObjectIDs.Count);

            // A patch updates in place, removes only what it lists and drops wires it no longer lists.
            var sliderGuid = map["s"];
            // This patch lists no connections and removes only "div"; "s", "add", "t", "py" and
            // "out" are expected to stay.
            deserializer.Apply(doc, new CanvasDocument
            {
                Nodes = new Dictionary<string, CanvasNode> { ["s"] = new CanvasNode { Type = "NumberSlider", Value = 2.0 }, ["add"] = new CanvasNode { Type = "Addition" } },
                Remove = new List<string> { "div" }
            });
            Assert.Equal(2m, doc.Objects.OfType<GH_NumberSlider>().Single(o => o.InstanceGuid == sliderGuid).CurrentValue);
            Assert.DoesNotContain(doc.Objects, o => o.Name == "Division");
            // Before the patch, add's output fed div and out. Removing div drops one wire, and the
            // add-to-out wire disappears because the patch no longer lists it.
            Assert.Empty(add.Params.Output[0].Recipients);
        }

        [Fact]
        public void IncrementalPlacementWiresFinalizesAndRollsBack()
        {
            // The incremental path is BeginIncremental, then PlaceNodeIncremental for each node,
            // ApplySingleConnection for early wires, FinalizeIncremental, and
            // RollbackIncrementalNodes for nodes placed later.
            var doc = new GH_Document();
            var deserializer = new CanvasDeserializer();
            deserializer.BeginIncremental(doc);
            deserializer.PlaceNodeIncremental(doc, "s", new CanvasNode { Type = "NumberSlider", Value = 0.5, Column = 0, Row = 0 });
            deserializer.PlaceNodeIncremental(doc, "add", new CanvasNode { Type = "Addition", Column = 1, Row = 0 });
            Assert.Equal("Addition", deserializer.GetLastPlacedObject().Name);

            // ApplySingleConnection returns null on success and an error string otherwise; an
            // unknown target reports its id.
            Assert.Null(deserializer.ApplySingleConnection(doc, new CanvasConnection { From = "s.output", To = "add.B" }));
            Assert.StartsWith("Node not found (target 'zz')", deserializer.ApplySingleConnection(doc, new CanvasConnection { From = "s.output", To = "zz.A" }));

            var add = (IGH_Component)deserializer.GetLastPlacedObject();
            var slider = doc.Objects.OfType<GH_NumberSlider>().Single();
            // Column 1 is placed fully to the right of the column-0 slider's bounds.
            Assert.True(add.Attributes.Pivot.X > slider.Attributes.Bounds.Right);
            // After finalizing, input A holds the slider and input B is empty, so the early s-to-B
            // wire was replaced by the finalize connection list.
            deserializer.FinalizeIncremental(doc, "patch", new List<CanvasConnection> { new CanvasConnection { From = "s.output", To = "add.A" } },
                null, new List<CanvasGroup> { new CanvasGroup { Name = "g", Nodes = new List<string> { "s", "add" } } });
            Assert.Same(slider, add.Params.Input[0].Sources.Single());
            Assert.Empty(add.Params.Input[1].Sources);
            Assert.Single(doc.Objects.OfType<GH_Group>());

            deserializer.PlaceNodeIncremental(doc, "t", new CanvasNode { Type = "Panel", Position = new[] { 0f, 400f } });
            // The id appears twice, and the second removal is expected to do nothing rather than
            // fail.
            deserializer.RollbackIncrementalNodes(doc, new[] { "t", "t" });
            Assert.DoesNotContain(doc.Objects, o => o is GH_Panel);
            Assert.False(deserializer.GetIdMapping().ContainsKey("t"));
        }

        [Fact]
        public void ReappliedSnapshotKeepsSpecialValues()
        {
            string ws = TempDir(), file = Path.Combine(ws, "canvas.json");
            var doc = new GH_Document();
            var slider = Place<GH_NumberSlider>(doc, "Number Slider", 0, 0);
            // Maximum is raised first so that 5 lies inside the range when the value is set.
            slider.Slider.Maximum = 10m;
            slider.SetSliderValue(5m);
            Place<GH_Panel>(doc, "Panel", 0, 200).SetUserText("hello");
            var list = Place<GH_ValueList>(doc, "Value List", 0, 400);
            // The new item is read back at index 2 after the reapply.
            list.ListItems.Add(new GH_ValueListItem("Three", "3"));
            var serializer = new CanvasSerializer();
            serializer.SerializeToFile(doc, file, ws);

            var copy = new GH_Document();
            new CanvasDeserializer().ApplyFromFile(copy, file, ws);
            var copied = copy.Objects.OfType<GH_NumberSlider>().Single();
            // A tuple compares minimum, maximum and value in a single assert.
            Assert.Equal((0m, 10m, 5m), (copied.Slider.Minimum, copied.Slider.Maximum, copied.CurrentValue));
            Assert.Equal("hello", copy.Objects.OfType<GH_Panel>().Single().UserText);

            var deserializer = new CanvasDeserializer();
            // With the serializer's mapping loaded, the reapply targets the existing objects, so
            // the same value list instance survives with its added item.
            deserializer.LoadMapping(serializer.GetIdMapping());
            deserializer.ApplyFromFile(doc, file, ws);
            Assert.Same(list, doc.Objects.OfType<GH_ValueList>().Single());
            Assert.Equal("Three", list.ListItems[2].Name);
        }

        [Fact]
        public void SliderRangeOrderAndOutOfRangeValue()
        {
            var doc = new GH_Document();
            var deserializer = new CanvasDeserializer();
            deserializer.Apply(doc, new CanvasDocument
            {
                Nodes = new Dictionary<string, CanvasNode>
                {
                    ["hi"] = new CanvasNode { Type = "NumberSlider", Range = new[] { 20.0, 30.0 }, Value = 25.0, Position = new[] { 0f, 0f } },
                    ["bad"] = new CanvasNode { Type = "NumberSlider", Value = 3.0, Position = new[] { 0f, 200f } },
                }
            });
            var map = deserializer.GetIdMapping();
            var hi = doc.Objects.OfType<GH_NumberSlider>().Single(s => s.InstanceGuid == map["hi"]);
            Assert.Equal((20m, 30m, 25m), (hi.Slider.Minimum, hi.Slider.Maximum, hi.CurrentValue));
            Assert.Contains("Slider value 3 is outside [0, 1].", deserializer.Errors);
        }
    }
}
