/*
 * Shows a captured plan image stretched over a drawing area. A primary click sets a camera point
 * as fractions of the area's width and height, and a slider sets its direction in degrees. Both
 * handlers store the new value and invalidate the canvas. OnPaint then draws the image and, once a
 * point is placed, a translucent 60-degree wedge, a dot and a direction line. SetPlanImage swaps
 * the bitmap and clears the placed point, and GetCameraPixels maps the fractions back to pixels of
 * the image.
 */
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;

namespace WelmeTix
{
    /// <summary>
    /// A reusable widget that:
    /// 1. Shows the captured plan view as an image
    /// 2. Lets the user click to set camera X,Y position (normalised 0-1)
    /// 3. Shows a circle overlay at the clicked position
    /// 4. Lets the user rotate the camera arrow
    ///
    /// Usage:
    ///   var widget = new PlanCameraWidget();
    ///   widget.SetPlanImage(capturedPngBytes);
    ///   // read widget.CameraX, widget.CameraY, widget.CameraAngleDeg
    /// </summary>
    public class PlanCameraWidget : Panel
    {
        static readonly Color Blue      = Color.FromArgb(0x1A, 0x45, 0xCC);
        static readonly Color White     = Color.FromArgb(0xFF, 0xFF, 0xFF);
        static readonly Color BlueLight = Color.FromArgb(0xEB, 0xF0, 0xFF);
        static readonly Color BgInput   = Color.FromArgb(0xF1, 0xF5, 0xF9);
        static readonly Color TextMuted = Color.FromArgb(0x94, 0xA3, 0xB8);

        // Normalised camera position (0–1)
        public float CameraX { get; private set; } = 0.5f;
        /// <summary>
        /// Fractions from 0 to 1 of the canvas. Because the image is stretched over the whole
        /// canvas, the same fractions apply to the image. Both start at the centre.
        /// </summary>
        public float CameraY { get; private set; } = 0.5f;
        /// <summary>
        /// Degrees from 0 to 359, set only by the slider. 0 points up on the canvas and the
        /// direction turns clockwise as the value grows.
        /// </summary>
        public int   CameraAngleDeg { get; private set; } = 0;

        Drawable   _canvas;
        /// <summary>
        /// The bitmap is owned here and disposed when a new one replaces it. _hasCamera stays false
        /// until the first click after each image load, and OnPaint draws no marker until then.
        /// </summary>
        Bitmap     _planBitmap;
        bool       _hasCamera;
        Label      _hintLabel;
        Slider     _angleSlider;
        Label      _angleLabel;

        public PlanCameraWidget()
        {
            BackgroundColor = BgInput;

            // Fixed at 200 pixels high; its width comes from the table cell.
            _canvas = new Drawable
            {
                Height = 200,
            };
            _canvas.Paint += OnPaint;
            _canvas.MouseDown += OnCanvasClick;

            _hintLabel = new Label
            {
                Text      = "Click on the plan to place camera",
                Font      = new Font("Consolas", 7),
                TextColor = TextMuted,
                TextAlignment = TextAlignment.Center,
            };

            // The range covers one full turn. Value is set in the initializer before the handler
            // is attached, so construction does not fire it. The handler uses _angleLabel, which
            // is created just below, before any user change can occur.
            _angleSlider = new Slider { MinValue = 0, MaxValue = 359, Value = 0 };
            _angleSlider.ValueChanged += (s, e) =>
            {
                CameraAngleDeg = _angleSlider.Value;
                _angleLabel.Text = "Direction: " + CameraAngleDeg + "°";
                _canvas.Invalidate();
            };

            _angleLabel = new Label
            {
                Text      = "Direction: 0°",
                Font      = new Font("Consolas", 7),
                TextColor = TextMuted,
            };

            var layout = new TableLayout
            {
                Spacing = new Size(0, 6),
                Padding = new Padding(8, 8),
            };

            layout.Rows.Add(new TableRow(new TableCell(_canvas, true)));
            layout.Rows.Add(new TableRow(new TableCell(_hintLabel, true)));
            layout.Rows.Add(new TableRow(new TableCell(new Label
            {
                Text      = "CAMERA DIRECTION",
                Font      = new Font("Consolas", 7, FontStyle.Bold),
                TextColor = TextMuted,
            }, true)));
            layout.Rows.Add(new TableRow(new TableCell(_angleSlider, true)));
            layout.Rows.Add(new TableRow(new TableCell(_angleLabel, true)));
            // An empty trailing row. When no row is marked to scale, the table gives leftover
            // height to the last row, so this blank row takes it instead of the slider or labels.
            layout.Rows.Add(new TableRow { ScaleHeight = false });

            Content = layout;
        }

        /// <summary>Load a PNG/JPG image as the plan background.</summary>
        public void SetPlanImage(byte[] jpegBytes)
        {
            // The new bitmap is decoded before the old one is disposed. If decoding throws,
            // including on null input, the catch keeps the previous image and camera state. The
            // angle is never reset here.
            try
            {
                var previous = _planBitmap;
                using (var stream = new MemoryStream(jpegBytes))
                    _planBitmap = new Bitmap(stream);
                previous?.Dispose();

                // Reset camera to centre
                CameraX   = 0.5f;
                // Clearing _hasCamera hides the marker until the user clicks on the new image.
                CameraY   = 0.5f;
                _hasCamera = false;
                _hintLabel.Text = "Click on the plan to place camera";
                _canvas.Invalidate();
            }
            catch { }
        }

        /// <summary>Returns the pixel coordinates of the camera on the plan image.</summary>
        public (int x, int y) GetCameraPixels()
        {
            // Returns (0, 0) before any image is loaded. The fractions are multiplied by the
            // bitmap's own size and truncated: CameraX 0.5 on a 1001-pixel-wide image gives 500.
            if (_planBitmap == null) return (0, 0);
            int px = (int)(CameraX * _planBitmap.Width);
            int py = (int)(CameraY * _planBitmap.Height);
            return (px, py);
        }

        void OnCanvasClick(object sender, MouseEventArgs e)
        {
            // Other mouse buttons are ignored. The click position is divided by the current canvas
            // size and clamped to 0–1: a click at (150, 50) on a 300×200 canvas gives 0.5 and
            // 0.25.
            if (e.Buttons != MouseButtons.Primary) return;
            int w = _canvas.Width;
            int h = _canvas.Height;
            CameraX = Math.Max(0f, Math.Min(1f, e.Location.X / w));
            CameraY = Math.Max(0f, Math.Min(1f, e.Location.Y / h));
            _hasCamera = true;
            _hintLabel.Text = "Camera placed  ·  drag slider to rotate direction";
            _canvas.Invalidate();
        }

        void OnPaint(object sender, PaintEventArgs e)
        {
            var g     = e.Graphics;
            int w     = _canvas.Width;
            int h     = _canvas.Height;

            // Draw plan background
            if (_planBitmap != null)
            {
                // Stretched over the whole canvas regardless of aspect ratio. This is what keeps
                // canvas fractions equal to image fractions.
                g.DrawImage(_planBitmap, new RectangleF(0, 0, w, h));
            }
            else
            {
                // Without an image only a placeholder is drawn, and the early return means no
                // camera marker ever appears.
                g.FillRectangle(BgInput, new RectangleF(0, 0, w, h));
                g.DrawText(new Font("Consolas", 8), TextMuted,
                    new PointF(w / 2f - 60, h / 2f - 8), "Capture plan first");
                return;
            }

            if (!_hasCamera) return;

            // Converts the stored fractions back to canvas pixels, so the marker follows the
            // canvas if its size changes.
            float cx = CameraX * w;
            float cy = CameraY * h;

            // Draw camera direction arrow
            double rad   = (CameraAngleDeg - 90) * Math.PI / 180.0;
            // rad is the heading shifted by −90° so that 0 points up. With y growing downward, 0°
            // gives cos 0 and sin −1, so from (100, 100) the arrow tip lands at (100, 72). 90°
            // points right.
            double arrowLen = 28;
            float  ax    = (float)(cx + Math.Cos(rad) * arrowLen);
            float  ay    = (float)(cy + Math.Sin(rad) * arrowLen);

            // Cone / fan
            double halfAngle = 30 * Math.PI / 180.0;
            // The wedge edges lie 30° either side of the heading and 40 pixels out, reaching past
            // the 28-pixel arrow.
            double coneLen   = 40;
            float  lx = (float)(cx + Math.Cos(rad - halfAngle) * coneLen);
            float  ly = (float)(cy + Math.Sin(rad - halfAngle) * coneLen);
            float  rx = (float)(cx + Math.Cos(rad + halfAngle) * coneLen);
            float  ry = (float)(cy + Math.Sin(rad + halfAngle) * coneLen);

            using var cone = new GraphicsPath();
            cone.MoveTo(cx, cy);
            cone.LineTo(lx, ly);
            cone.LineTo(rx, ry);
            cone.CloseFigure();

            // Same RGB as Blue with alpha 60, so the plan shows through the wedge. The solid
            // outline is drawn over the fill.
            g.FillPath(Color.FromArgb(26, 69, 204, 60), cone);
            using (var pen = new Pen(Blue, 1f)) g.DrawPath(pen, cone);

            // Camera dot
            float dot = 7f;
            // A blue disc with a 7-pixel radius and a 3-pixel white centre, drawn after the wedge
            // so it covers the wedge's apex.
            g.FillEllipse(Blue, cx - dot, cy - dot, dot * 2, dot * 2);
            g.FillEllipse(White, cx - 3, cy - 3, 6, 6);

            // Arrow line
            using (var pen = new Pen(Blue, 2f)) g.DrawLine(pen, cx, cy, ax, ay);
        }
    }
}
