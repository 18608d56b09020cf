// Stand-in for Grasshopper's document, document server, undo records and solution (the CAD host's
// node-graph engine). A solution runs each expired object after its sources, so data flows along wires.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo;

namespace Grasshopper.Kernel
{
    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public class GH_Document : IDisposable
    {
        readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();

        public GH_Document()
        {
            UndoServer = new GH_UndoServer();
            UndoUtil = new GH_UndoUtil(UndoServer);
        }

        public ReadOnlyCollection<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public int ObjectCount => _objects.Count;
        public string FilePath { get; set; }
        public string DisplayName => FilePath == null ? null : Path.GetFileNameWithoutExtension(FilePath);
        public GH_UndoUtil UndoUtil { get; }
        public GH_UndoServer UndoServer { get; }

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            var o = (GH_DocumentObject)obj;
            if (o.Attributes == null) o.CreateAttributes();
            o.Attributes.PerformLayout();
            o.Document = this;
            _objects.Add(o);
            if (update) NewSolution(false);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            foreach (var p in ParamsOf(obj)) p.Isolate();
            ((GH_DocumentObject)obj).Document = null;
            if (update) NewSolution(false);
            return true;
        }

        public int RemoveObjects(IEnumerable<IGH_DocumentObject> objects, bool update)
        {
            int removed = objects.ToList().Count(o => RemoveObject(o, false));
            if (update) NewSolution(false);
            return removed;
        }

        public List<IGH_DocumentObject> SelectedObjects() =>
            _objects.Where(o => o.Attributes != null && o.Attributes.Selected).ToList();

        internal static IEnumerable<GH_ParamBase> ParamsOf(IGH_DocumentObject obj) =>
            obj is GH_Component c ? c.Params.Input.Concat(c.Params.Output).OfType<GH_ParamBase>()
            : obj is GH_ParamBase p ? new[] { p } : Enumerable.Empty<GH_ParamBase>();

        /// <summary>
        /// Solves every expired object (all of them when expireAll) and everything downstream of
        /// it, each after its sources. Objects are never moved or resized.
        /// </summary>
        public void NewSolution(bool expireAll)
        {
            var active = _objects.OfType<GH_ActiveObject>().ToList();
            if (expireAll) active.ForEach(a => a.Expired = true);
            var owners = active.SelectMany(a => a.OutputParams.Select(p => (p, a))).ToDictionary(x => (IGH_Param)x.p, x => x.a);
            // Expiry flows downstream along the wires.
            var queue = new Queue<GH_ActiveObject>(active.Where(a => a.Expired));
            while (queue.Count > 0)
                foreach (var r in queue.Dequeue().OutputParams.SelectMany(p => p.Recipients))
                {
                    var owner = ((GH_ParamBase)r).OwnerComponent ?? (GH_ActiveObject)r;
                    if (!owner.Expired && active.Contains(owner)) { owner.Expired = true; queue.Enqueue(owner); }
                }
            var done = new HashSet<GH_ActiveObject>(active.Where(a => !a.Expired));
            void Run(GH_ActiveObject obj, HashSet<GH_ActiveObject> visiting)
            {
                if (done.Contains(obj) || !visiting.Add(obj)) return;
                foreach (var source in obj.InputParams.SelectMany(p => p.Sources))
                    if (owners.TryGetValue(source, out var upstream)) Run(upstream, visiting);
                obj.ClearRuntimeMessages();
                obj.Solve();
                obj.Expired = false;
                done.Add(obj);
            }
            foreach (var obj in active) Run(obj, new HashSet<GH_ActiveObject>());
        }

        /// <summary>Once the delay has passed, runs the callback and then a solution.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            Task.Delay(delay).ContinueWith(_ => Rhino.RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                callback?.Invoke(this);
                NewSolution(false);
            })));
        }

        /// <summary>
        /// An independent deep copy: same order, types, ids, pivots, laid-out bounds, params and
        /// state, with the wires rebuilt between the copies.
        /// </summary>
        public static GH_Document DuplicateDocument(GH_Document source)
        {
            var copy = new GH_Document { FilePath = source.FilePath };
            var paramMap = new Dictionary<IGH_Param, IGH_Param>();
            foreach (GH_DocumentObject obj in source._objects)
            {
                var clone = (GH_DocumentObject)Activator.CreateInstance(obj.GetType(), true);
                clone.CopyFrom(obj);
                clone.InstanceGuid = obj.InstanceGuid;
                clone.CreateAttributes();
                clone.Attributes.Pivot = obj.Attributes.Pivot;
                clone.Attributes.Selected = obj.Attributes.Selected;
                copy.AddObject(clone, false);
                clone.Attributes.Bounds = obj.Attributes.Bounds;
                foreach (var pair in ParamsOf(obj).Zip(ParamsOf(clone), (a, b) => (a, b)))
                    paramMap[pair.a] = pair.b;
            }
            foreach (var pair in paramMap)
                foreach (var s in pair.Key.Sources)
                    if (paramMap.TryGetValue(s, out var mapped)) pair.Value.AddSource(mapped);
            return copy;
        }

        /// <summary>Moves the other document's objects in, keeping ids and wires; the other is left empty.</summary>
        public bool MergeDocument(GH_Document other, bool avoidUndo, bool selectNew)
        {
            foreach (GH_DocumentObject obj in other._objects.ToList())
            {
                other._objects.Remove(obj);
                obj.Attributes.Selected = selectNew;
                obj.Document = this;
                _objects.Add(obj);
            }
            return true;
        }

        public void Dispose() => _objects.Clear();
    }

    public delegate void GH_DocumentServerEventHandler(GH_DocumentServer sender, GH_Document doc);

    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        readonly List<GH_Document> _documents = new List<GH_Document>();

        public event GH_DocumentServerEventHandler DocumentAdded;
        public event GH_DocumentServerEventHandler DocumentRemoved;

        public int DocumentCount => _documents.Count;
        public GH_Document get_Document(int index) => _documents[index];

        public void AddDocument(GH_Document doc)
        {
            _documents.Add(doc);
            DocumentAdded?.Invoke(this, doc);
        }

        public void RemoveDocument(GH_Document doc)
        {
            if (_documents.Remove(doc)) DocumentRemoved?.Invoke(this, doc);
        }

        public IEnumerator<GH_Document> GetEnumerator() => _documents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Grasshopper.Kernel.Undo
{
    public class GH_UndoRecord
    {
        public Guid Guid { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public int ActionCount { get; set; } = 1;
    }

    public class GH_UndoServer
    {
        public List<GH_UndoRecord> Records { get; } = new List<GH_UndoRecord>();
        public int UndoCount => Records.Count;

        public void RemoveRecord(Guid id) => Records.RemoveAll(r => r.Guid == id);

        internal Guid Push(string name)
        {
            var record = new GH_UndoRecord { Name = name };
            Records.Add(record);
            return record.Guid;
        }
    }

    public class GH_UndoUtil
    {
        readonly GH_UndoServer _server;
        internal GH_UndoUtil(GH_UndoServer server) { _server = server; }

        /// <summary>
        /// In Grasshopper, these calls store undoable actions for the objects passed in. Here each
        /// call only pushes a record holding a name and an action count, so nothing can be undone;
        /// the objects and params passed in are ignored.
        /// </summary>
        public Guid RecordAddObjectEvent(string name, IGH_DocumentObject obj) => _server.Push(name);
        public Guid RecordRemoveObjectEvent(string name, IEnumerable<IGH_DocumentObject> objects) => _server.Push(name);
        public Guid RecordGenericObjectEvent(string name, IGH_DocumentObject obj) => _server.Push(name);
        public Guid RecordWireEvent(string name, IGH_Param param) => _server.Push(name);

        /// <summary>Merges the newest n records into one.</summary>
        public void MergeRecords(int n)
        {
            var records = _server.Records;
            n = Math.Min(n, records.Count);
            if (n < 2) return;
            var merged = records.Skip(records.Count - n).ToList();
            records.RemoveRange(records.Count - n, n);
            records.Add(new GH_UndoRecord { Name = merged[0].Name, ActionCount = merged.Sum(r => r.ActionCount) });
        }
    }
}
