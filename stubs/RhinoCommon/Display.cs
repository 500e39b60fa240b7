// Stand-in for the Rhino API (RhinoCommon), not Rhino itself: views, viewports, display modes and a plain capture.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayModeDescription
    {
        static readonly DisplayModeDescription[] Standard = new[]
        {
            "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Raytraced"
        }.Select(n => new DisplayModeDescription(n)).ToArray();

        DisplayModeDescription(string name) { EnglishName = name; }

        public string EnglishName { get; }

        /// <summary>One shared instance per standard mode name (any case); null for other names.</summary>
        public static DisplayModeDescription FindByName(string englishName) =>
            Standard.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    public class ViewTable
    {
        public RhinoView ActiveView { get; set; } = new RhinoView();
    }

    public class RhinoViewport
    {
        public string Name { get; set; } = "Perspective";
        public Size Size { get; set; } = new Size(800, 600);
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Shaded");
        public Point3d CameraLocation { get; private set; } = new Point3d(30, -40, 25);
        public Vector3d CameraDirection { get; private set; } = new Vector3d(-30, 40, -25);
        public Vector3d CameraUp { get; set; } = new Vector3d(0, 0, 1);
        public double Camera35mmLensLength { get; private set; } = 50;
        public bool IsParallelProjection { get; private set; }

        public bool ChangeToParallelProjection(bool symmetricFrustum) { IsParallelProjection = true; return true; }

        /// <summary>Switches to perspective with the given 35mm lens length (kept if not positive).</summary>
        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
        {
            IsParallelProjection = false;
            if (lensLength > 0) Camera35mmLensLength = lensLength;
            return true;
        }

        /// <summary>Places the camera at location looking towards target; false if they coincide.</summary>
        public bool SetCameraLocations(Point3d target, Point3d location)
        {
            var d = target - location;
            if (d.X == 0 && d.Y == 0 && d.Z == 0) return false;
            CameraLocation = location;
            CameraDirection = d;
            return true;
        }
    }

    public class RhinoView
    {
        public RhinoViewport MainViewport { get; } = new RhinoViewport();
        public RhinoViewport ActiveViewport => MainViewport;

        public void Redraw() { }

        /// <summary>
        /// Draws a plain picture of the current camera: a background coloured by the camera location,
        /// the ground grid with a box at the origin, and text lines describing the camera.
        /// </summary>
        public Bitmap CaptureToBitmap(Size size)
        {
            var vp = MainViewport;
            int w = Math.Max(1, size.Width), h = Math.Max(1, size.Height);
            var loc = vp.CameraLocation;
            var d = Unit(vp.CameraDirection);
            var r = Unit(Cross(d, vp.CameraUp));
            if (Dot(r, r) < 0.5) r = Unit(Cross(d, new Vector3d(0, 1, 0)));
            var u = Cross(r, d);
            double dist = Math.Max(1, Math.Sqrt(loc.X * loc.X + loc.Y * loc.Y + loc.Z * loc.Z));
            double f = w * vp.Camera35mmLensLength / 36;

            // Screen position of a world point, or null behind the camera.
            PointF? Project(Point3d p)
            {
                var v = p - loc;
                double depth = vp.IsParallelProjection ? dist : Dot(v, d);
                if (depth < 0.5) return null;
                return new PointF((float)Clamp(w / 2.0 + f / depth * Dot(v, r)), (float)Clamp(h / 2.0 - f / depth * Dot(v, u)));
            }

            // Draws the part of a segment in front of the camera.
            void Segment(Graphics g, Pen pen, Point3d a, Point3d b)
            {
                var pts = Enumerable.Range(0, 41).Select(i => Project(a + (b - a) * (i / 40.0))).Where(q => q != null).ToList();
                if (pts.Count > 1) g.DrawLine(pen, pts[0].Value, pts[pts.Count - 1].Value);
            }

            var sky = Color.FromArgb(Tone(loc.X, 0), Tone(loc.Y, 2), Tone(loc.Z, 4));
            string mode = vp.DisplayMode?.EnglishName ?? "Shaded";
            bool filled = !new[] { "Wireframe", "X-Ray", "Technical", "Pen" }.Contains(mode);
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            using (var gridPen = new Pen(Color.FromArgb(160, 255, 255, 255), 1))
            using (var boxPen = new Pen(Color.Black, 2))
            using (var ground = new SolidBrush(Color.FromArgb(sky.R * 3 / 5, sky.G * 3 / 5, sky.B * 3 / 5)))
            using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(8f, h / 36f), GraphicsUnit.Pixel))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(sky);
                // Horizon: the screen height of a far point level with the camera, straight ahead.
                if (!vp.IsParallelProjection && Math.Abs(d.Z) < 0.999)
                {
                    float y = Project(new Point3d(loc.X + d.X * 1e6, loc.Y + d.Y * 1e6, loc.Z))?.Y ?? h / 2f;
                    if (filled) g.FillRectangle(ground, 0, loc.Z >= 0 ? y : 0, w, loc.Z >= 0 ? h - y : y);
                    g.DrawLine(Pens.White, 0, y, w, y);
                }
                for (int i = -50; i <= 50; i += 10)
                {
                    Segment(g, gridPen, new Point3d(-50, i, 0), new Point3d(50, i, 0));
                    Segment(g, gridPen, new Point3d(i, -50, 0), new Point3d(i, 50, 0));
                }
                // Box corners by bits: 1 = +x, 2 = +y, 4 = top; an edge joins corners one bit apart.
                Point3d Corner(int c) => new Point3d((c & 1) != 0 ? 5 : -5, (c & 2) != 0 ? 5 : -5, (c & 4) != 0 ? 10 : 0);
                for (int c = 0; c < 8; c++)
                    for (int bit = 1; bit < 8; bit <<= 1)
                        if ((c & bit) == 0) Segment(g, boxPen, Corner(c), Corner(c | bit));
                var dir = vp.CameraDirection;
                string[] text =
                {
                    vp.Name, "Camera: " + Show(loc.X, loc.Y, loc.Z), "Target direction: " + Show(dir.X, dir.Y, dir.Z),
                    "Display: " + mode, vp.IsParallelProjection ? "Parallel" : "Perspective " + Show(vp.Camera35mmLensLength) + "mm"
                };
                for (int i = 0; i < text.Length; i++)
                {
                    g.DrawString(text[i], font, Brushes.Black, 9, 7 + i * font.Height * 1.2f);
                    g.DrawString(text[i], font, Brushes.White, 8, 6 + i * font.Height * 1.2f);
                }
            }
            return bmp;
        }

        static int Tone(double v, double phase) => (int)(130 + 70 * Math.Sin(v * 0.13 + phase));
        static double Clamp(double v) => Math.Max(-1e5, Math.Min(1e5, v));
        static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        static Vector3d Cross(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        static Vector3d Unit(Vector3d v)
        {
            double l = Math.Sqrt(Dot(v, v));
            return l > 1e-12 ? new Vector3d(v.X / l, v.Y / l, v.Z / l) : v;
        }
        static string Show(params double[] v) =>
            string.Join(", ", v.Select(x => x.ToString("0.##", CultureInfo.InvariantCulture)));
    }
}
