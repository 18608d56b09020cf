// Stand-in for RhinoCommon (the CAD host's SDK): the application facts and geometry types that
// PilotGH names. Geometry types carry no geometry; they exist so script type hints can name them.
using System;
using System.Windows.Forms;

namespace Rhino
{
    public static class RhinoApp
    {
        public static int ExeVersion => 8;
        public static int ExeServiceRelease => 0;
        public static Version Version => new Version(ExeVersion, ExeServiceRelease);

        /// <summary>Runs the delegate on the editor's UI thread when the editor has a handle, else at once.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            Control editor = Grasshopper.Instances.DocumentEditor;
            if (editor != null && editor.IsHandleCreated && !editor.IsDisposed)
                editor.BeginInvoke(method, args);
            else
                method.DynamicInvoke(args);
        }
    }
}

namespace Rhino.Geometry
{
    public struct Point3d { public double X, Y, Z; }
    public struct Vector3d { public double X, Y, Z; }
    public struct Plane { public Point3d Origin; }
    public struct Line { public Point3d From, To; }
    public struct Circle { public Plane Plane; public double Radius; }
    public struct Arc { public Circle Circle; }
    public struct Transform { }
    public abstract class GeometryBase { }
    public class Curve : GeometryBase { }
    public class Surface : GeometryBase { }
    public class Brep : GeometryBase { }
    public class Mesh : GeometryBase { }
}
