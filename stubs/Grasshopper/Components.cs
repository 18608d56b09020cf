// Stand-in for Grasshopper's component library and component server (the CAD host's node-graph
// engine): a small catalogue of working components, each with a made-up fixed Guid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace Grasshopper.Kernel.Components
{
    public abstract class GH_BinaryNumberComponent : GH_Component
    {
        protected GH_BinaryNumberComponent(string name, string nickName)
            : base(name, nickName, "Maths", "Operators")
        {
            Params.RegisterInputParam(new Param_Number { Name = "A", NickName = "A" });
            Params.RegisterInputParam(new Param_Number { Name = "B", NickName = "B" });
            Params.RegisterOutputParam(new Param_Number { Name = "Result", NickName = "R" });
        }
    }

    public class Component_Addition : GH_BinaryNumberComponent
    {
        public Component_Addition() : base("Addition", "A+B") { }
        protected override object[] SolveInstance(object[] inputs) => new object[] { (double)inputs[0] + (double)inputs[1] };
    }

    public class Component_Division : GH_BinaryNumberComponent
    {
        public Component_Division() : base("Division", "A/B") { }

        protected override object[] SolveInstance(object[] inputs)
        {
            if ((double)inputs[1] == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Division by zero");
                return null;
            }
            return new object[] { (double)inputs[0] / (double)inputs[1] };
        }
    }

    public class Component_ListLength : GH_Component
    {
        public Component_ListLength() : base("List Length", "Lng", "Sets", "List")
        {
            Params.RegisterInputParam(new Param_GenericObject { Name = "List", NickName = "L", Access = GH_ParamAccess.list });
            Params.RegisterOutputParam(new Param_Integer { Name = "Length", NickName = "N" });
        }

        protected override object[] SolveInstance(object[] inputs) => new object[] { ((List<object>)inputs[0]).Count };
    }

    /// <summary>
    /// A Python script component: it keeps its code in Text; the stand-in has no Python engine, so
    /// a solution reports that and gives no output.
    /// </summary>
    public class Component_Python3Script : GH_Component
    {
        public Component_Python3Script() : base("Python 3 Script", "Py3", "Maths", "Script")
        {
            Params.RegisterInputParam(new Param_GenericObject { Name = "x", NickName = "x", Optional = true });
            Params.RegisterInputParam(new Param_GenericObject { Name = "y", NickName = "y", Optional = true });
            Params.RegisterOutputParam(new Param_GenericObject { Name = "a", NickName = "a" });
        }

        string _text = "";
        public string Text { get => _text; set { _text = value ?? ""; ExpireSolution(false); } }

        /// <summary>
        /// Rhino 8's Python 3 Script component runs its script. This stub adds a remark instead and
        /// gives no output data.
        /// </summary>
        protected override object[] SolveInstance(object[] inputs)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No Python engine in this host; the script was not run.");
            return null;
        }

        internal override void CopyFrom(GH_DocumentObject other)
        {
            base.CopyFrom(other);
            _text = ((Component_Python3Script)other).Text;
        }
    }
}

namespace Grasshopper.Kernel
{
    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        readonly Func<IGH_DocumentObject> _factory;

        public GH_ObjectProxy(Guid guid, GH_InstanceDescription desc, GH_ObjectType kind, Func<IGH_DocumentObject> factory)
        {
            Guid = guid;
            Desc = desc;
            Kind = kind;
            _factory = factory;
        }

        public Guid Guid { get; }
        public GH_InstanceDescription Desc { get; }
        public GH_Exposure Exposure { get; set; } = GH_Exposure.primary;
        public GH_ObjectType Kind { get; }
        public bool Obsolete { get; set; }

        /// <summary>A new object with a fresh InstanceGuid whose ComponentGuid is this proxy's Guid.</summary>
        public IGH_DocumentObject CreateInstance()
        {
            var obj = (GH_DocumentObject)_factory();
            obj.ComponentGuid = Guid;
            return obj;
        }
    }

    public class GH_ComponentServer
    {
        public List<IGH_ObjectProxy> ObjectProxies { get; } = new List<IGH_ObjectProxy>();

        /// <summary>The fixed Guid of a stand-in type, made from its full name.</summary>
        public static Guid GuidOf(Type type)
        {
            // Grasshopper has each component class declare its own fixed ComponentGuid. This stub
            // instead derives one by MD5-hashing the type's full name, so a renamed or moved type
            // gets a different Guid.
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(type.FullName)));
        }

        /// <summary>
        /// Grasshopper's component server holds proxies for the objects of every loaded assembly.
        /// This stub builds a fixed catalogue of ten proxies, and the user-object entry creates a
        /// plain generic parameter.
        /// </summary>
        internal static GH_ComponentServer CreateDefault()
        {
            var server = new GH_ComponentServer();
            void Add<T>(string description) where T : GH_DocumentObject, new()
            {
                var sample = new T();
                server.ObjectProxies.Add(new GH_ObjectProxy(GuidOf(typeof(T)),
                    new GH_InstanceDescription { Name = sample.Name, Category = sample.Category, SubCategory = sample.SubCategory, Description = description },
                    GH_ObjectType.CompiledObject, () => new T()));
            }
            Add<GH_NumberSlider>("Numeric slider for single values");
            Add<GH_Panel>("A panel for custom notes and text values");
            Add<GH_BooleanToggle>("Boolean (true/false) toggle");
            Add<GH_ValueList>("Provides a list of preset values to choose from");
            Add<Param_Number>("Contains a collection of floating point numbers");
            Add<Components.Component_Addition>("Mathematical addition");
            Add<Components.Component_Division>("Mathematical division");
            Add<Components.Component_Python3Script>("A Python 3 script component");
            Add<Components.Component_ListLength>("Measure the length of a list");
            server.ObjectProxies.Add(new GH_ObjectProxy(new Guid("7d3c6a52-1f0e-4b8a-9c41-5e2f0a9b8c10"),
                new GH_InstanceDescription { Name = "Sample Cluster", Category = "User", SubCategory = "Clusters", Description = "A user object" },
                GH_ObjectType.UserObject, () => new Param_GenericObject()));
            return server;
        }
    }
}
