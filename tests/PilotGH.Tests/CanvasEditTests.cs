/*
 * Tests that send JSON edit lists through CanvasTestKit.Apply against one document, with a
 * serializer and a deserializer that share node ids. Run syncs the two id mappings and stamps each
 * edit with the current revision. The tests cover a successful edit, preflight refusals that must
 * leave the revision and object count unchanged, validation that reports every broken rule, a wire
 * check on script inputs, and a rollback after a live write fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using PilotGH.Core;
using Xunit;
using static PilotGH.Tests.CanvasTestKit;

namespace PilotGH.Tests
{
    public class CanvasEditTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with an empty document
        /// and fresh mappings.
        /// </summary>
        readonly GH_Document _doc = new GH_Document();
        readonly CanvasSerializer _serializer = new CanvasSerializer();
        readonly CanvasDeserializer _deserializer = new CanvasDeserializer();

        /// <summary>
        /// Run uses this as the base revision by default, so edits are not refused as stale unless
        /// a test passes another revision.
        /// </summary>
        string Revision() => _serializer.ComputeRevision(_doc);

        CanvasEditApplyResult Run(string lists, string baseRevision = null)
        {
            // The deserializer's mapping is copied into the serializer first, so ids from earlier
            // edits such as s1 and a1 stay stable. PopulateIdMapping then gives ids to objects
            // placed directly on the document.
            _serializer.LoadMapping(_deserializer.GetGuidToIdMapping());
            _serializer.PopulateIdMapping(_doc);
            return Apply(_doc, _serializer, _deserializer, Edit(baseRevision ?? Revision(), lists));
        }

        /// <summary>
        /// The edit adds slider s1 with range [0, 10] and value 4, adds addition a1 at x 500, wires
        /// s1 output 0 to a1 input 0 (cross-checked by the name A), and groups both nodes. The
        /// placeholder {ADD} is replaced with a real GUID.
        /// </summary>
        const string SliderAndAddition =
            "\"addNodes\":[{\"id\":\"s1\",\"type\":\"NumberSlider\",\"position\":{\"x\":0,\"y\":0},\"range\":[0,10],\"value\":4}," +
            "{\"id\":\"a1\",\"type\":\"Addition\",\"componentId\":\"{ADD}\",\"position\":{\"x\":500,\"y\":0}}]," +
            "\"addConnections\":[{\"from\":{\"nodeId\":\"s1\",\"portIndex\":0},\"to\":{\"nodeId\":\"a1\",\"portIndex\":0,\"portName\":\"A\"}}]," +
            "\"addGroups\":[{\"name\":\"inputs\",\"color\":[255,0,0],\"nodeIds\":[\"s1\",\"a1\"]}]";

        /// <summary>
        /// An added component needs its exact GUID; without componentId the validation test reports
        /// "requires an exact component GUID".
        /// </summary>
        string AddSliderAndAddition() => SliderAndAddition.Replace("{ADD}", Proxy("Addition").Guid.ToString());

        [Fact]
        public void AtomicEditAddsWiresAndGroupsNodes()
        {
            var result = Run(AddSliderAndAddition());

            Assert.True(result.Success, string.Join("; ", result.Errors));
            Assert.NotEqual(result.RevisionBefore, result.RevisionAfter);
            var slider = _doc.Objects.OfType<GH_NumberSlider>().Single();
            var addition = (IGH_Component)_doc.Objects.Single(o => o.Name == "Addition");
            Assert.Equal(4m, slider.CurrentValue);
            Assert.Equal(10m, slider.Slider.Maximum);
            Assert.Same(slider, addition.Params.Input[0].Sources.Single());
            Assert.Equal(new[] { slider.InstanceGuid, addition.InstanceGuid }, _doc.Objects.OfType<GH_Group>().Single().ObjectIDs);
            Assert.Contains(slider.InstanceGuid, result.TouchedGuids);
            Assert.Equal("s1", _deserializer.GetGuidToIdMapping()[slider.InstanceGuid]);
            // The solution ran: B has no data.
            Assert.Contains("Input parameter B failed to collect data", ((IGH_ActiveObject)addition).RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void PreflightRefusesStaleUnknownBadPortAndCollisionLeavingDocumentUnchanged()
        {
            Assert.True(Run(AddSliderAndAddition()).Success);
            string before = Revision();

            // This hard-coded base revision does not match the current one, so the edit is refused
            // before any change.
            var stale = Run("\"removeNodes\":[\"s1\"]", "0123456789abcdef01234567");
            Assert.True(stale.PreflightFailed);
            Assert.Contains("Canvas changed while Pilot was thinking", stale.Errors[0]);

            var unknown = Run("\"removeNodes\":[\"nope\"],\"updateNodes\":[{\"id\":\"ghost\",\"nickname\":\"x\"}]");
            Assert.Contains("Cannot remove unknown node: nope", unknown.Errors);
            Assert.Contains("Cannot update unknown node: ghost", unknown.Errors);

            var badPort = Run("\"addConnections\":[{\"from\":{\"nodeId\":\"s1\",\"portIndex\":0},\"to\":{\"nodeId\":\"a1\",\"portIndex\":5}}]");
            // a1 has two inputs, so index 5 is rejected and the port count is reported.
            Assert.Equal("Input index 5 is invalid for a1 (2 ports).", badPort.Errors[0]);

            // Index 1 is B, so the given name A fails the cross-check.
            var crossCheck = Run("\"addConnections\":[{\"from\":{\"nodeId\":\"s1\",\"portIndex\":0},\"to\":{\"nodeId\":\"a1\",\"portIndex\":1,\"portName\":\"A\"}}]");
            Assert.StartsWith("Port cross-check failed for a1[1]", crossCheck.Errors[0]);

            // A toggle at (60, 40) would overlap the slider at the origin, which counts as one
            // layout collision.
            var collision = Run("\"addNodes\":[{\"id\":\"t1\",\"type\":\"BooleanToggle\",\"position\":{\"x\":60,\"y\":40},\"value\":true}]");
            Assert.True(collision.PreflightFailed);
            Assert.Equal(1, collision.CollisionCount);
            Assert.StartsWith("Layout clearance: t1", collision.Errors.Single());

            Assert.Equal(before, Revision());
            // The three objects are the slider, the addition and the group, the same as before the
            // refused edits.
            Assert.Equal(3, _doc.ObjectCount);
        }

        [Fact]
        public void ValidationReportsEveryBrokenRule()
        {
            Assert.True(Run(AddSliderAndAddition()).Success);
            // Every entry breaks at least one rule. p is duplicated, has a range on a Panel, has
            // the empty range [5, 5] and the text value "high". s1 already exists and lacks a
            // componentId. q has value 3 outside [0, 1]. a1 gets a value and is also removed. s1's
            // value 11 is outside [0, 10]. The groups cite zz or are empty, and one wire both
            // flattens and grafts.
            var result = Run(
                "\"addNodes\":[{\"id\":\"p\",\"type\":\"Panel\",\"position\":{\"x\":0,\"y\":900},\"range\":[1,2]}," +
                "{\"id\":\"p\",\"type\":\"NumberSlider\",\"position\":{\"x\":0,\"y\":1200},\"range\":[5,5],\"value\":\"high\"}," +
                "{\"id\":\"s1\",\"type\":\"Addition\",\"position\":{\"x\":0,\"y\":1500}}," +
                "{\"id\":\"q\",\"type\":\"NumberSlider\",\"position\":{\"x\":0,\"y\":1800},\"range\":[0,1],\"value\":3}]," +
                "\"updateNodes\":[{\"id\":\"a1\",\"value\":3},{\"id\":\"s1\",\"value\":11}]," +
                "\"removeNodes\":[\"a1\"]," +
                "\"addConnections\":[{\"from\":{\"nodeId\":\"s1\",\"portIndex\":0},\"to\":{\"nodeId\":\"a1\",\"portIndex\":1},\"flatten\":true,\"graft\":true}]," +
                "\"addGroups\":[{\"name\":\"g\",\"nodeIds\":[\"zz\"]},{\"name\":\"empty\",\"nodeIds\":[]}]");

            Assert.True(result.PreflightFailed);
            var expected = new[]
            {
                "Node p does not support a slider range.",
                "Duplicate added node ID: p",
                "Node p has an invalid slider range.",
                "Node p requires a numeric slider value.",
                "Cannot add existing node: s1",
                "Node s1 requires an exact component GUID.",
                "Node q slider value must be inside its range.",
                "Node a1 does not support a direct value.",
                "Node s1 slider value must be inside its range.",
                "Conflicting node operations: a1",
                "Group references unknown node: zz",
                "Every group must contain at least one node.",
                "Connection cannot flatten and graft the same target: s1[0] → a1[1]",
            };
            foreach (var message in expected) Assert.Contains(message, result.Errors);
            // An edit with no lists at all yields this single error.
            Assert.Equal("Canvas edit contains no operations.", Run("").Errors.Single());
        }

        [Fact]
        public void WireInvariantCatchesScriptParamsDroppingWires()
        {
            var slider = Place<GH_NumberSlider>(_doc, "Number Slider", 0, 0);
            var script = Place<IGH_Component>(_doc, "Python 3 Script", 400, 0);
            script.Params.Input[0].AddSource(slider);
            _serializer.PopulateIdMapping(_doc);
            string scriptId = _serializer.GetIdMapping()[script.InstanceGuid];

            // Declaring new script inputs would rebuild the script's parameters and drop the
            // slider wire. Preflight reports this, and the live wire is still attached afterwards.
            var result = Run("\"updateNodes\":[{\"id\":\"" + scriptId + "\",\"scriptInputs\":[{\"name\":\"pts\",\"type\":\"point3d\"}]}]");

            Assert.True(result.PreflightFailed);
            Assert.StartsWith("Unexpected wire deletion during preflight: ", result.Errors.Single());
            Assert.Same(slider, script.Params.Input[0].Sources.Single());
        }

        [Fact]
        public void FailureOnLiveDocumentRollsBackToSameRevision()
        {
            // The script is added before the first Run so that PopulateIdMapping gives it an id.
            var script = new HostRefusingScript();
            script.CreateAttributes();
            script.Attributes.Pivot = new System.Drawing.PointF(0, 400);
            _doc.AddObject(script, false);
            Assert.True(Run(AddSliderAndAddition()).Success);
            string before = Revision();
            var ids = _deserializer.GetGuidToIdMapping();
            // Writes are refused only after setup, so the first edit succeeds and the failure
            // comes in the edit below.
            script.RefuseWrites = true;

            // The code update fails on the live document after preflight passed, and the removal
            // of s1 in the same edit must be undone with it.
            var result = Run("\"updateNodes\":[{\"id\":\"" + ids[script.InstanceGuid] + "\",\"code\":\"a = 1\"}]," +
                "\"removeNodes\":[\"s1\"]");

            Assert.False(result.Success);
            Assert.False(result.PreflightFailed);
            Assert.True(result.RolledBack);
            Assert.Equal(before, Revision());
            // The four objects are the script, the slider, the addition and the group, so the
            // removed slider is back.
            Assert.Equal(4, _doc.ObjectCount);
            // The restored slider still answers to its id.
            Assert.True(Run("\"updateNodes\":[{\"id\":\"s1\",\"value\":7}]").Success);
            Assert.Equal(7m, _doc.Objects.OfType<GH_NumberSlider>().Single().CurrentValue);
        }

        /// <summary>A script component whose host refuses code changes on the live document only.</summary>
        public class HostRefusingScript : GH_Component
        {
            public HostRefusingScript() : base("Test Script", "TS", "Maths", "Script") { }
            public bool RefuseWrites;
            string _text = "";
            public string Text
            {
                get => _text;
                // Once RefuseWrites is set, this setter throws, which is what makes the live apply
                // fail after preflight passed.
                set { if (RefuseWrites) throw new InvalidOperationException("host refused"); _text = value; }
            }
            /// <summary>
            /// The solution produces no outputs for this component.
            /// </summary>
            protected override object[] SolveInstance(object[] inputs) => null;
        }
    }
}
