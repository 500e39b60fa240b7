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
        public RhinoView ActiveView { get; } = new RhinoView();
    }

    public class RhinoViewport
    {
        public Size Size { get; } = new Size(800, 600);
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
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();

        public void Redraw() { }

        /// <summary>
        /// The renderer stand-in: a plain picture of the current camera, a background coloured by the
        /// camera location with text lines that describe the view.
        /// </summary>
        public Bitmap CaptureToBitmap(Size size)
        {
            var vp = ActiveViewport;
            var loc = vp.CameraLocation;
            var dir = vp.CameraDirection;
            string[] text =
            {
                "Perspective", "Camera: " + Show(loc.X, loc.Y, loc.Z), "Target direction: " + Show(dir.X, dir.Y, dir.Z),
                "Display: " + vp.DisplayMode?.EnglishName, vp.IsParallelProjection ? "Parallel" : "Perspective " + Show(vp.Camera35mmLensLength) + "mm"
            };
            var bmp = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(8f, size.Height / 24f), GraphicsUnit.Pixel))
            {
                g.Clear(Color.FromArgb(Tone(loc.X), Tone(loc.Y), Tone(loc.Z)));
                g.DrawLine(Pens.White, 0, size.Height * 2 / 3, size.Width, size.Height * 2 / 3);
                for (int i = 0; i < text.Length; i++)
                    g.DrawString(text[i], font, Brushes.White, 8, 6 + i * font.Height * 1.2f);
            }
            return bmp;
        }

        static int Tone(double v) => (int)(100 + 80 * Math.Sin(v * 0.13));
        static string Show(params double[] v) =>
            string.Join(", ", v.Select(x => x.ToString("0.##", CultureInfo.InvariantCulture)));
    }
}
