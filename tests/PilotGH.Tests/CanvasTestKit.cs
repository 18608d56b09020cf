/*
 * Helpers the tests share: placing catalogue objects at given pivots, making scratch directories,
 * and building and applying edit JSON. Apply ties a serializer and a deserializer together, so the
 * ids an edit names are the ids the serializer handed out.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using PilotGH.Core;
using PilotGH.Models;

namespace PilotGH.Tests
{
    /// <summary>Builds documents from the host's component catalogue and runs edits as AgentClient does.</summary>
    internal static class CanvasTestKit
    {
        /// <summary>
        /// Single throws unless exactly one catalogue entry has this name, so a missing or
        /// duplicated name fails the test at once.
        /// </summary>
        public static IGH_ObjectProxy Proxy(string name) =>
            Instances.ComponentServer.ObjectProxies.Single(p => p.Desc.Name == name);

        public static T Place<T>(GH_Document doc, string name, float x, float y) where T : class, IGH_DocumentObject
        {
            var obj = Proxy(name).CreateInstance();
            // Attributes are created first because the pivot is set on them on the next line.
            obj.CreateAttributes();
            obj.Attributes.Pivot = new PointF(x, y);
            doc.AddObject(obj, false);
            // The cast is checked only at runtime: asking for the wrong T throws
            // InvalidCastException.
            return (T)obj;
        }

        public static string TempDir()
        {
            // A fresh guid per call keeps the directories of different tests apart.
            var dir = Path.Combine(Path.GetTempPath(), "pilot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Maps ids, parses the edit strictly and applies it against the current revision.</summary>
        public static CanvasEditApplyResult Apply(GH_Document doc, CanvasSerializer serializer,
            CanvasDeserializer deserializer, string editJson)
        {
            // The deserializer needs the serializer's guid-to-id mapping to resolve the node ids
            // named in the edit, so this runs first.
            deserializer.LoadMapping(serializer.GetIdMapping());
            // MissingMemberHandling.Error makes any JSON field unknown to CanvasEditV2 throw, so a
            // test edit with a typo fails instead of being silently dropped.
            var edit = JsonConvert.DeserializeObject<CanvasEditV2>(editJson, new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Error,
                NullValueHandling = NullValueHandling.Include
            });
            // The revision is computed from the document as it is right now and passed alongside
            // the edit's own baseRevision.
            return deserializer.ApplyV2(doc, edit, serializer.ComputeRevision(doc));
        }

        /// <summary>An edit with every required list; the given lists replace the empty ones.</summary>
        public static string Edit(string baseRevision, string lists) =>
            "{\"protocolVersion\":\"2.0\",\"baseRevision\":\"" + baseRevision + "\",\"summary\":\"test\"," +
            "\"addNodes\":[],\"updateNodes\":[],\"removeNodes\":[],\"addConnections\":[],\"removeConnections\":[],\"addGroups\":[]" +
            (string.IsNullOrEmpty(lists) ? "" : "," + lists) + "}";
    }
}
