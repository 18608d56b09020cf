// Stand-in for Grasshopper's data types, parameters and script type hints (the CAD host's
// node-graph engine). Number parameters convert what they receive; the others pass it on.
using System;
using System.Globalization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// IGH_Goo declares no members in this stub, unlike Grasshopper, where it carries members such
    /// as IsValid, TypeName, CastFrom and CastTo.
    /// </summary>
    public interface IGH_Goo { }
    public interface IGH_GeometricGoo : IGH_Goo { }
    /// <summary>
    /// GH_Number holds no number in this stub, unlike Grasshopper, where it wraps a double in its
    /// Value property.
    /// </summary>
    public class GH_Number : IGH_Goo { }
    public class GH_Integer : IGH_Goo { }
    public class GH_Boolean : IGH_Goo { }
    public class GH_String : IGH_Goo { }
    public class GH_Colour : IGH_Goo { }
    public class GH_Transform : IGH_Goo { }
    /// <summary>
    /// GH_Point holds no point in this stub, unlike Grasshopper, where it wraps a Point3d in its
    /// Value property.
    /// </summary>
    public class GH_Point : IGH_GeometricGoo { }
    public class GH_Vector : IGH_GeometricGoo { }
    public class GH_Plane : IGH_GeometricGoo { }
    public class GH_Line : IGH_GeometricGoo { }
    public class GH_Circle : IGH_GeometricGoo { }
    public class GH_Arc : IGH_GeometricGoo { }
    public class GH_Curve : IGH_GeometricGoo { }
    public class GH_Surface : IGH_GeometricGoo { }
    public class GH_Brep : IGH_GeometricGoo { }
    public class GH_Mesh : IGH_GeometricGoo { }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_Param<GH_Number>
    {
        public Param_Number() : base("Number", "Num") { }

        internal override bool TryConvert(object item, out object value)
        {
            value = null;
            switch (item)
            {
                case double d: value = d; return true;
                case decimal m: value = (double)m; return true;
                case int i: value = (double)i; return true;
                case bool b: value = b ? 1.0 : 0.0; return true;
                case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed):
                    value = parsed; return true;
                default: return false;
            }
        }
    }

    public class Param_Integer : GH_Param<GH_Integer> { public Param_Integer() : base("Integer", "Int") { } }
    public class Param_Boolean : GH_Param<GH_Boolean> { public Param_Boolean() : base("Boolean", "Bool") { } }
    public class Param_String : GH_Param<GH_String> { public Param_String() : base("Text", "Txt") { } }
    public class Param_Colour : GH_Param<GH_Colour> { public Param_Colour() : base("Colour", "Col") { } }
    public class Param_Transform : GH_Param<GH_Transform> { public Param_Transform() : base("Transform", "X") { } }
    public class Param_Point : GH_Param<GH_Point> { public Param_Point() : base("Point", "Pt", "Params", "Geometry") { } }
    public class Param_Vector : GH_Param<GH_Vector> { public Param_Vector() : base("Vector", "Vec", "Params", "Geometry") { } }
    public class Param_Plane : GH_Param<GH_Plane> { public Param_Plane() : base("Plane", "Pln", "Params", "Geometry") { } }
    public class Param_Line : GH_Param<GH_Line> { public Param_Line() : base("Line", "Ln", "Params", "Geometry") { } }
    public class Param_Circle : GH_Param<GH_Circle> { public Param_Circle() : base("Circle", "Circle", "Params", "Geometry") { } }
    public class Param_Arc : GH_Param<GH_Arc> { public Param_Arc() : base("Arc", "Arc", "Params", "Geometry") { } }
    public class Param_Curve : GH_Param<GH_Curve> { public Param_Curve() : base("Curve", "Crv", "Params", "Geometry") { } }
    public class Param_Surface : GH_Param<GH_Surface> { public Param_Surface() : base("Surface", "Srf", "Params", "Geometry") { } }
    public class Param_Brep : GH_Param<GH_Brep> { public Param_Brep() : base("Brep", "Brep", "Params", "Geometry") { } }
    public class Param_Mesh : GH_Param<GH_Mesh> { public Param_Mesh() : base("Mesh", "Mesh", "Params", "Geometry") { } }
    public class Param_Geometry : GH_Param<IGH_GeometricGoo> { public Param_Geometry() : base("Geometry", "Geo", "Params", "Geometry") { } }
    public class Param_GenericObject : GH_Param<IGH_Goo> { public Param_GenericObject() : base("Generic Data", "Data") { } }

    public class Param_ScriptVariable : GH_Param<IGH_Goo>
    {
        public Param_ScriptVariable() : base("Variable", "x") { }
        public IGH_TypeHint TypeHint { get; set; }
    }

    public interface IGH_TypeHint
    {
        string TypeName { get; }
    }
}

namespace Grasshopper.Kernel.Parameters.Hints
{
    public abstract class GH_TypeHintBase : IGH_TypeHint
    {
        public string TypeName { get; }
        protected GH_TypeHintBase(string typeName) { TypeName = typeName; }
    }

    public class GH_DoubleHint_CS : GH_TypeHintBase { public GH_DoubleHint_CS() : base("double") { } }
    public class GH_IntegerHint_CS : GH_TypeHintBase { public GH_IntegerHint_CS() : base("int") { } }
    public class GH_BooleanHint_CS : GH_TypeHintBase { public GH_BooleanHint_CS() : base("bool") { } }
    public class GH_StringHint_CS : GH_TypeHintBase { public GH_StringHint_CS() : base("string") { } }
    public class GH_ColorHint_CS : GH_TypeHintBase { public GH_ColorHint_CS() : base("Color") { } }
    public class GH_Point3dHint : GH_TypeHintBase { public GH_Point3dHint() : base("Point3d") { } }
    public class GH_Vector3dHint : GH_TypeHintBase { public GH_Vector3dHint() : base("Vector3d") { } }
    public class GH_PlaneHint : GH_TypeHintBase { public GH_PlaneHint() : base("Plane") { } }
    public class GH_LineHint : GH_TypeHintBase { public GH_LineHint() : base("Line") { } }
    public class GH_CircleHint : GH_TypeHintBase { public GH_CircleHint() : base("Circle") { } }
    public class GH_ArcHint : GH_TypeHintBase { public GH_ArcHint() : base("Arc") { } }
    public class GH_CurveHint : GH_TypeHintBase { public GH_CurveHint() : base("Curve") { } }
    public class GH_SurfaceHint : GH_TypeHintBase { public GH_SurfaceHint() : base("Surface") { } }
    public class GH_BrepHint : GH_TypeHintBase { public GH_BrepHint() : base("Brep") { } }
    public class GH_MeshHint : GH_TypeHintBase { public GH_MeshHint() : base("Mesh") { } }
    public class GH_TransformHint : GH_TypeHintBase { public GH_TransformHint() : base("Transform") { } }
    public class GH_GeometryBaseHint : GH_TypeHintBase { public GH_GeometryBaseHint() : base("GeometryBase") { } }
}
