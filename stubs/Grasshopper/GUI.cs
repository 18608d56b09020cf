// Stand-in for Grasshopper's editor window, canvas and viewport (the CAD host's UI). The canvas
// paints each object's bounds with its nickname and each wire as a line; a click selects.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_DocumentEditor DocumentEditor { get; set; }
        public static GH_Canvas ActiveCanvas { get; set; }
        public static GH_DocumentServer DocumentServer { get; set; } = new GH_DocumentServer();
        public static GH_ComponentServer ComponentServer { get; } = GH_ComponentServer.CreateDefault();
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Viewport
    {
        readonly Control _owner;
        internal GH_Viewport(Control owner) { _owner = owner; }

        public PointF MidPoint { get; set; }
        public float Zoom { get; set; } = 1f;
        PointF _origin;
        float _scale = 1f;

        /// <summary>The canvas area shown in the control, from its client size, midpoint and zoom.</summary>
        public RectangleF VisibleRegion
        {
            get
            {
                float w = _owner.ClientSize.Width / Zoom, h = _owner.ClientSize.Height / Zoom;
                return new RectangleF(MidPoint.X - w / 2, MidPoint.Y - h / 2, w, h);
            }
        }

        /// <summary>Fixes the canvas-to-screen mapping used by the next paint.</summary>
        public void ComputeProjection()
        {
            var region = VisibleRegion;
            _origin = region.Location;
            _scale = Zoom;
        }

        internal PointF ToScreen(PointF p) => new PointF((p.X - _origin.X) * _scale, (p.Y - _origin.Y) * _scale);
        internal PointF ToCanvas(Point p) => new PointF(p.X / _scale + _origin.X, p.Y / _scale + _origin.Y);
        internal RectangleF ToScreen(RectangleF r) =>
            new RectangleF(ToScreen(r.Location), new SizeF(r.Width * _scale, r.Height * _scale));
    }

    public class GH_Canvas : Control
    {
        GH_Document _document;

        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(212, 208, 200);
            Viewport = new GH_Viewport(this);
            Resize += (s, e) => { Viewport.ComputeProjection(); Invalidate(); };
        }

        public GH_Viewport Viewport { get; }
        public GH_Document Document { get => _document; set { _document = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_document == null) return;
            var g = e.Graphics;
            foreach (var obj in _document.Objects.Where(o => o.Attributes != null))
            {
                var r = Viewport.ToScreen(obj.Attributes.Bounds);
                g.FillRectangle(obj.Attributes.Selected ? Brushes.LightGreen : Brushes.WhiteSmoke, r);
                g.DrawRectangle(Pens.DimGray, r.X, r.Y, r.Width, r.Height);
                g.DrawString(obj.NickName ?? obj.Name, Font, Brushes.Black, r.X + 3, r.Y + 3);
                foreach (var p in GH_Document.ParamsOf(obj))
                    foreach (var s in p.Sources.Where(s => s.Attributes?.GetTopLevel != null))
                    {
                        var from = Viewport.ToScreen(s.Attributes.GetTopLevel.Bounds);
                        g.DrawLine(Pens.Black, from.Right, from.Y + from.Height / 2, r.Left, r.Y + r.Height / 2);
                    }
            }
        }

        /// <summary>A click selects the object under the pointer and clears the other selections.</summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Grasshopper's canvas uses modifier keys to add to or remove from the selection. This
            // stub ignores them, so every click replaces the whole selection.
            base.OnMouseDown(e);
            if (_document == null) return;
            var at = Viewport.ToCanvas(e.Location);
            var hit = _document.Objects.LastOrDefault(o => o.Attributes != null && o.Attributes.Bounds.Contains(at));
            foreach (var obj in _document.Objects.Where(o => o.Attributes != null))
                obj.Attributes.Selected = obj == hit;
            Invalidate();
        }
    }
}

namespace Grasshopper.GUI
{
    /// <summary>The editor window: a menu, a status strip and the canvas filling the rest.</summary>
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            ClientSize = new Size(1200, 760);
            var canvas = new GH_Canvas { Dock = DockStyle.Fill };
            var menu = new MenuStrip();
            // Grasshopper's File menu carries commands. This one has no items.
            menu.Items.Add(new ToolStripMenuItem("File"));
            var status = new StatusStrip { Name = "StatusStrip" };
            Controls.Add(canvas);
            Controls.Add(menu);
            Controls.Add(status);
            MainMenuStrip = menu;
            Instances.DocumentEditor = this;
            Instances.ActiveCanvas = canvas;
            Instances.DocumentServer = Instances.DocumentServer ?? new GH_DocumentServer();
        }
    }
}
