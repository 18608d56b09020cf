// Stand-in for Grasshopper's kernel (the CAD host's node-graph engine): document objects, components,
// parameters with their wires, attributes with a plain layout, and the plug-in entry types.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_DataMapping { None, Flatten, Graft }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_Exposure { primary, secondary, tertiary, hidden }
    public enum GH_ObjectType { CompiledObject, UserObject }
    public enum GH_LoadingInstruction { Proceed, Abort }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string Version => null;
        public virtual Bitmap Icon => null;
    }

    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Category { get; }
        string SubCategory { get; }
        IGH_Attributes Attributes { get; }
        void CreateAttributes();
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void ExpireSolution(bool recompute);
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        GH_ParamAccess Access { get; set; }
        GH_DataMapping DataMapping { get; set; }
        bool Simplify { get; set; }
        bool Reverse { get; set; }
        bool Optional { get; set; }
        int VolatileDataCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes GetTopLevel { get; }
        void ExpireLayout();
        void PerformLayout();
    }

    public class GH_InstanceDescription
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public string Description { get; set; }
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        GH_InstanceDescription Desc { get; }
        GH_Exposure Exposure { get; }
        GH_ObjectType Kind { get; }
        bool Obsolete { get; }
        IGH_DocumentObject CreateInstance();
    }

    /// <summary>
    /// Plain layout: bounds start at the pivot, with a size that follows from the object alone.
    /// </summary>
    public class GH_Attributes : IGH_Attributes
    {
        public GH_Attributes(GH_DocumentObject owner) { Owner = owner; }
        public GH_DocumentObject Owner { get; }
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }
        public bool Selected { get; set; }
        public IGH_DocumentObject DocObject => Owner;
        public IGH_Attributes GetTopLevel =>
            (Owner as GH_ParamBase)?.OwnerComponent?.Attributes?.GetTopLevel ?? this;
        public void ExpireLayout() => Bounds = RectangleF.Empty;
        public void PerformLayout()
        {
            SizeF size = Owner.LayoutSize();
            Bounds = new RectangleF(Pivot, size);
        }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickName, string category, string subCategory)
        {
            Name = name;
            NickName = nickName;
            Category = category;
            SubCategory = subCategory;
            ComponentGuid = GH_ComponentServer.GuidOf(GetType());
        }

        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
        public Guid ComponentGuid { get; internal set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Category { get; internal set; }
        public string SubCategory { get; internal set; }
        public IGH_Attributes Attributes { get; protected set; }
        internal GH_Document Document { get; set; }

        public virtual void CreateAttributes() => Attributes = new GH_Attributes(this);

        /// <summary>The laid-out size: it grows with the nickname, the same every time.</summary>
        internal virtual SizeF LayoutSize() => new SizeF(30 + 7 * (NickName ?? "").Length, 20);

        /// <summary>Copies state for a duplicate document; InstanceGuid and pivot are copied by the caller.</summary>
        internal virtual void CopyFrom(GH_DocumentObject other)
        {
            Name = other.Name;
            NickName = other.NickName;
            ComponentGuid = other.ComponentGuid;
            Category = other.Category;
            SubCategory = other.SubCategory;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject(string name, string nickName, string category, string subCategory)
            : base(name, nickName, category, subCategory) { }

        internal bool Expired { get; set; } = true;

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) =>
            _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));

        internal void ClearRuntimeMessages() => _messages.Clear();

        public void ExpireSolution(bool recompute)
        {
            // Grasshopper also clears this object's data and expires the objects downstream at
            // once. This stub only sets the flag; downstream objects are expired when NewSolution
            // next runs, and the old VolatileData stays until the next Solve clears it.
            Expired = true;
            if (recompute) Document?.NewSolution(false);
        }

        /// <summary>Computes this object's output data from its inputs' data.</summary>
        internal abstract void Solve();

        /// <summary>The params whose data this object reads: their sources must be solved first.</summary>
        internal abstract IEnumerable<GH_ParamBase> InputParams { get; }
        internal abstract IEnumerable<GH_ParamBase> OutputParams { get; }
    }

    /// <summary>
    /// A parameter: a standalone document object or a port of a component. Wires are kept on the
    /// receiving side (Sources) and mirrored on the sending side (Recipients).
    /// </summary>
    public abstract class GH_ParamBase : GH_ActiveObject, IGH_Param
    {
        readonly List<IGH_Param> _sources = new List<IGH_Param>();
        readonly List<IGH_Param> _recipients = new List<IGH_Param>();

        protected GH_ParamBase(string name, string nickName, string category, string subCategory)
            : base(name, nickName, category, subCategory) { }

        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;
        public int SourceCount => _sources.Count;
        public GH_ParamAccess Access { get; set; }
        /// <summary>
        /// DataMapping, Simplify and Reverse are only stored and copied in this stub; Solve never
        /// applies them. In Grasshopper they flatten or graft, simplify and reverse the collected
        /// data.
        /// </summary>
        public GH_DataMapping DataMapping { get; set; }
        public bool Simplify { get; set; }
        public bool Reverse { get; set; }
        public bool Optional { get; set; }
        public int VolatileDataCount => VolatileData.Count;
        /// <summary>
        /// Grasshopper keeps a parameter's data in a data tree of goo values. This stub keeps one
        /// flat list of plain objects, so branch paths are lost.
        /// </summary>
        internal List<object> VolatileData { get; } = new List<object>();
        internal GH_ActiveObject OwnerComponent { get; set; }

        public void AddSource(IGH_Param source)
        {
            if (_sources.Contains(source)) return;
            _sources.Add(source);
            source.Recipients.Add(this);
            ExpireSolution(false);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (_sources.Remove(source)) source.Recipients.Remove(this);
            ExpireSolution(false);
        }

        public void RemoveAllSources()
        {
            foreach (var source in _sources.ToList()) RemoveSource(source);
        }

        /// <summary>Cuts every wire into and out of this param.</summary>
        internal void Isolate()
        {
            RemoveAllSources();
            foreach (var recipient in _recipients.ToList()) recipient.RemoveSource(this);
        }

        /// <summary>Collects the data of every source, or null when nothing is wired in.</summary>
        internal List<object> CollectSourceData()
        {
            if (_sources.Count == 0) return null;
            return _sources.OfType<GH_ParamBase>().SelectMany(s => s.VolatileData).ToList();
        }

        internal override IEnumerable<GH_ParamBase> InputParams => new[] { this };
        internal override IEnumerable<GH_ParamBase> OutputParams => new[] { this };

        /// <summary>A standalone param passes its sources' data on, converted to its own type.</summary>
        internal override void Solve()
        {
            VolatileData.Clear();
            foreach (var item in CollectSourceData() ?? new List<object>())
            {
                if (TryConvert(item, out object value)) VolatileData.Add(value);
                else AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Data conversion failed from {DataTypeName(item)} to {TypeName}");
            }
        }

        internal abstract string TypeName { get; }
        internal virtual bool TryConvert(object item, out object value) { value = item; return true; }

        internal static string DataTypeName(object item) =>
            item is string ? "Text" : item is bool ? "Boolean" : item is double ? "Number" : item?.GetType().Name ?? "Null";

        internal override void CopyFrom(GH_DocumentObject other)
        {
            base.CopyFrom(other);
            var p = (GH_ParamBase)other;
            Access = p.Access;
            DataMapping = p.DataMapping;
            Simplify = p.Simplify;
            Reverse = p.Reverse;
            Optional = p.Optional;
        }
    }

    /// <summary>A parameter of data type T; the type name comes from T.</summary>
    public abstract class GH_Param<T> : GH_ParamBase
    {
        protected GH_Param(string name, string nickName, string category = "Params", string subCategory = "Primitive")
            : base(name, nickName, category, subCategory) { }

        internal override string TypeName => typeof(T).Name.StartsWith("GH_") ? typeof(T).Name.Substring(3) : typeof(T).Name;
    }

    public class GH_ComponentParamServer
    {
        readonly GH_Component _owner;
        internal GH_ComponentParamServer(GH_Component owner) { _owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param param) { Register(param, Input); return true; }
        public bool RegisterOutputParam(IGH_Param param) { Register(param, Output); return true; }

        void Register(IGH_Param param, List<IGH_Param> side)
        {
            var p = (GH_ParamBase)param;
            p.OwnerComponent = _owner;
            if (p.Attributes == null) p.CreateAttributes();
            side.Add(p);
        }

        public bool UnregisterInputParameter(IGH_Param param, bool isolate) => Unregister(param, isolate, Input);
        public bool UnregisterOutputParameter(IGH_Param param, bool isolate) => Unregister(param, isolate, Output);

        bool Unregister(IGH_Param param, bool isolate, List<IGH_Param> side)
        {
            if (!side.Remove(param)) return false;
            if (isolate) ((GH_ParamBase)param).Isolate();
            ((GH_ParamBase)param).OwnerComponent = null;
            return true;
        }

        public void OnParametersChanged() => _owner.ExpireSolution(false);
    }

    /// <summary>
    /// A component: named inputs and outputs; Solve reads the inputs' collected data and writes
    /// the outputs, warning about non-optional inputs that got no data.
    /// </summary>
    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickName, string category, string subCategory)
            : base(name, nickName, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
        }

        public GH_ComponentParamServer Params { get; }

        internal override SizeF LayoutSize()
        {
            int ports = Math.Max(1, Math.Max(Params.Input.Count, Params.Output.Count));
            int label = Params.Input.Concat(Params.Output).Select(p => (p.NickName ?? "").Length).DefaultIfEmpty(0).Max();
            // Grasshopper measures its labels with the canvas font. This stub estimates widths
            // instead, at 7 units per character of the nickname and 14 per character of the
            // longest port nickname. For example, NickName "A+B" with ports A, B and R gives 40 +
            // 21 + 14 = 75 wide and 2 × 20 + 4 = 44 tall.
            return new SizeF(40 + 7 * (NickName ?? "").Length + 14 * label, 20 * ports + 4);
        }

        internal override IEnumerable<GH_ParamBase> InputParams => Params.Input.OfType<GH_ParamBase>();
        internal override IEnumerable<GH_ParamBase> OutputParams => Params.Output.OfType<GH_ParamBase>();

        internal override void Solve()
        {
            foreach (var output in OutputParams) output.VolatileData.Clear();
            bool missing = false;
            foreach (var input in InputParams)
            {
                input.ClearRuntimeMessages();
                input.Solve();
                foreach (var error in input.RuntimeMessages(GH_RuntimeMessageLevel.Error))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                if (input.VolatileData.Count == 0 && !input.Optional)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data");
                    missing = true;
                }
            }
            if (missing || RuntimeMessages(GH_RuntimeMessageLevel.Error).Count > 0) return;

            var ins = InputParams.ToList();
            int count = ins.Count == 0 ? 1 : ins.Max(p => p.Access == GH_ParamAccess.item ? p.VolatileData.Count : 1);
            for (int i = 0; i < count; i++)
            {
                // Tree access is treated like list access here, so a flat list is passed. In
                // Grasshopper, a tree-access input gets the whole data tree.
                var args = ins.Select(p => p.Access == GH_ParamAccess.item
                    ? p.VolatileData[Math.Min(i, p.VolatileData.Count - 1)]
                    : (object)p.VolatileData.ToList()).ToArray();
                // Grasshopper's SolveInstance receives an IGH_DataAccess and sets outputs through
                // it. This stub passes an argument array and takes the returned values in output
                // order; a null result skips the iteration, and null entries leave that output
                // empty.
                object[] results = SolveInstance(args);
                if (results == null) continue;
                var outs = OutputParams.ToList();
                for (int o = 0; o < outs.Count && o < results.Length; o++)
                    if (results[o] != null) outs[o].VolatileData.Add(results[o]);
            }
        }

        /// <summary>One iteration: one value per input (a list for list access), one per output.</summary>
        protected abstract object[] SolveInstance(object[] inputs);

        internal override void CopyFrom(GH_DocumentObject other)
        {
            base.CopyFrom(other);
            var source = (GH_Component)other;
            CopyParams(source.Params.Input, Params.Input);
            CopyParams(source.Params.Output, Params.Output);
        }

        void CopyParams(List<IGH_Param> from, List<IGH_Param> to)
        {
            to.Clear();
            foreach (GH_ParamBase p in from)
            {
                var copy = (GH_ParamBase)Activator.CreateInstance(p.GetType(), true);
                copy.CopyFrom(p);
                copy.InstanceGuid = p.InstanceGuid;
                copy.OwnerComponent = this;
                copy.CreateAttributes();
                to.Add(copy);
            }
        }
    }
}
