/*
 * Animates the active Grasshopper canvas viewport from its current midpoint and zoom toward a
 * target, stepping a WinForms timer every 16 ms over a fixed number of frames. PanToNode records a
 * node and starts a 30-frame pan that keeps the zoom unchanged. ZoomToFitTouched takes the padded
 * bounding box of all recorded nodes and starts a 50-frame pan and zoom, replacing any running
 * timer. Both write the shared start, target and frame fields that OnTick reads to interpolate
 * with an easing curve and redraw the canvas. OnTick disposes the timer when the frames run out or
 * an error occurs, and Reset clears the recorded nodes and stops the animation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace PilotGH.Core
{
    /// <summary>
    /// Animates the Grasshopper canvas viewport when AI places nodes.
    /// Smooth pan + zoom-to-fit for new node batches.
    /// </summary>
    class ViewportAnimator
    {
        /// <summary>
        /// Non-null only while an animation is running, and set back to null whenever it is
        /// stopped.
        /// </summary>
        Timer _timer;
        float _startX, _startY, _startZoom;
        float _targetX, _targetY, _targetZoom;
        int _frame;
        int _totalFrames;
        GH_Canvas _canvas;
        /// <summary>
        /// Chooses the easing curve in OnTick: the cubic ease-in-out for zoom-to-fit, and the
        /// quadratic ease-out for a pan.
        /// </summary>
        bool _isZoomPhase;

        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Accumulates across calls until Reset and supplies the set that ZoomToFitTouched frames.
        /// </summary>
        readonly List<IGH_DocumentObject> _touchedNodes = new List<IGH_DocumentObject>();

        /// <summary>Track a node that was added/modified by AI</summary>
        public void TrackForFit(IGH_DocumentObject obj)
        {
            if (obj == null) return;
            if (!_touchedNodes.Contains(obj))
                _touchedNodes.Add(obj);
        }

        /// <summary>Animate viewport to first node pivot</summary>
        public void PanToNode(IGH_DocumentObject obj)
        {
            try
            {
                _canvas = Instances.ActiveCanvas;
                if (_canvas == null || _canvas.Viewport == null) return;

                // The node is recorded before the Enabled check, so a later fit still includes it
                // while animation is off.
                TrackForFit(obj);
                if (!Enabled) return;

                var pivot = obj.Attributes?.Pivot ?? PointF.Empty;
                // A pivot lying exactly at the origin is handled like a missing one, and no pan
                // starts.
                if (pivot == PointF.Empty) return;

                var vp = _canvas.Viewport;
                _startX = vp.MidPoint.X;
                _startY = vp.MidPoint.Y;
                _startZoom = vp.Zoom;
                _targetX = pivot.X;
                _targetY = pivot.Y;
                _targetZoom = _startZoom;
                _isZoomPhase = false;
                _frame = 0;
                _totalFrames = 30;

                // A timer that is already running is kept, and because the fields were just reset,
                // the tween restarts from the current viewport.
                if (_timer == null)
                {
                    _timer = new Timer { Interval = 16 };
                    _timer.Tick += OnTick;
                    _timer.Start();
                }
            }
            catch { }
        }

        /// <summary>Animate to fit all touched nodes in view</summary>
        public void ZoomToFitTouched()
        {
            try
            {
                _canvas = Instances.ActiveCanvas;
                if (_canvas == null || _canvas.Viewport == null) return;
                if (_touchedNodes.Count == 0) return;
                if (!Enabled) return;

                // Compute bounding box of all touched nodes
                float minX = float.MaxValue, minY = float.MaxValue;
                float maxX = float.MinValue, maxY = float.MinValue;

                foreach (var obj in _touchedNodes)
                {
                    if (obj.Attributes == null) continue;
                    var bounds = obj.Attributes.Bounds;
                    if (bounds.Left < minX) minX = bounds.Left;
                    if (bounds.Top < minY) minY = bounds.Top;
                    if (bounds.Right > maxX) maxX = bounds.Right;
                    if (bounds.Bottom > maxY) maxY = bounds.Bottom;
                }

                // Add some padding
                float pad = 80f;
                minX -= pad; minY -= pad;
                maxX += pad; maxY += pad;

                float totalW = maxX - minX;
                float totalH = maxY - minY;
                float centerX = (minX + maxX) / 2;
                float centerY = (minY + maxY) / 2;

                // Calculate zoom to fit
                var canvasSize = _canvas.ClientSize;
                // For example, a 1000×600 canvas and a padded box of 2000×800 give zoomW 0.5 and
                // zoomH 0.75, so the smaller value, 0.5, fits both axes.
                float zoomW = canvasSize.Width / totalW;
                float zoomH = canvasSize.Height / totalH;
                float targetZoom = Math.Min(zoomW, zoomH);
                // Clamps the zoom to the range 0.1 to 1.2, so a small group of nodes is not
                // magnified beyond 1.2.
                targetZoom = Math.Max(0.1f, Math.Min(targetZoom, 1.2f));

                var vp = _canvas.Viewport;
                _startX = vp.MidPoint.X;
                _startY = vp.MidPoint.Y;
                _startZoom = vp.Zoom;
                _targetX = centerX;
                _targetY = centerY;
                _targetZoom = targetZoom;
                _isZoomPhase = true;
                _frame = 0;
                _totalFrames = 50;

                // Unlike PanToNode, this always starts a fresh timer, which cuts off any pan
                // already in progress.
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Tick -= OnTick;
                    _timer.Dispose();
                }

                _timer = new Timer { Interval = 16 };
                _timer.Tick += OnTick;
                _timer.Start();
            }
            catch { }
        }

        /// <summary>Reset touched nodes tracking</summary>
        public void Reset()
        {
            _touchedNodes.Clear();
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= OnTick;
                _timer.Dispose();
                _timer = null;
            }
        }

        void OnTick(object sender, EventArgs e)
        {
            try
            {
                _frame++;
                // Frames run from 1 to _totalFrames. The last frame has t = 1 and an ease of 1, so
                // the viewport lands exactly on the target, and the next tick stops the timer.
                if (_frame > _totalFrames || _canvas == null)
                {
                    if (_timer != null)
                    {
                        _timer.Stop();
                        _timer.Tick -= OnTick;
                        _timer.Dispose();
                        _timer = null;
                    }
                    return;
                }

                // For example, frame 15 of 30 gives t = 0.5. The pan curve then gives an ease of
                // 0.75, while the zoom curve gives 0.5.
                float t = (float)_frame / _totalFrames;
                float ease;

                if (_isZoomPhase)
                {
                    // Strong easeInOut: smooth acceleration + deceleration
                    ease = t < 0.5f
                        ? 4.0f * t * t * t
                        : 1.0f - (float)Math.Pow(-2.0f * t + 2.0f, 3) / 2.0f;
                }
                else
                {
                    // Pan: easeOutQuad — fast start, smooth stop
                    ease = 1.0f - (1.0f - t) * (1.0f - t);
                }

                float x = _startX + (_targetX - _startX) * ease;
                float y = _startY + (_targetY - _startY) * ease;
                float zoom = _startZoom + (_targetZoom - _startZoom) * ease;

                var vp = _canvas.Viewport;
                vp.Zoom = zoom;
                vp.MidPoint = new PointF(x, y);
                // Recomputes the projection after both zoom and midpoint have changed, so the
                // refresh draws with the new transform.
                vp.ComputeProjection();

                // Smooth refresh
                _canvas.Refresh();
            }
            catch
            {
                // Any exception during a frame ends the animation quietly and leaves the viewport
                // wherever the last frame put it.
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Tick -= OnTick;
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }
    }
}
