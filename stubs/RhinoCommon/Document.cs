// Stand-in for the Rhino API (RhinoCommon), not Rhino itself: the document and its named views.
using System.Collections;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        static RhinoDoc _active;

        /// <summary>The one open document, created on first use.</summary>
        public static RhinoDoc ActiveDoc => _active ?? (_active = new RhinoDoc());

        public ViewTable Views { get; } = new ViewTable();
        public NamedViewTable NamedViews { get; } = new NamedViewTable();
    }
}

namespace Rhino.DocObjects
{
    /// <summary>A saved camera with a name.</summary>
    public class ViewInfo
    {
        internal ViewInfo(string name, Point3d location, Vector3d direction, Vector3d up, double lens, bool parallel)
        {
            Name = name; CameraLocation = location; CameraDirection = direction;
            CameraUp = up; LensLength = lens; IsParallelProjection = parallel;
        }

        public string Name { get; }
        public Point3d CameraLocation { get; }
        public Vector3d CameraDirection { get; }
        public Vector3d CameraUp { get; }
        public double LensLength { get; }
        public bool IsParallelProjection { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class NamedViewTable : IEnumerable<ViewInfo>
    {
        readonly List<ViewInfo> _views = new List<ViewInfo>();

        public int Count => _views.Count;

        public ViewInfo this[int index] => _views[index];

        /// <summary>
        /// Adds a perspective 50mm camera at location looking at target; returns its index.
        /// </summary>
        public int Add(string name, Point3d location, Point3d target)
        {
            _views.Add(new ViewInfo(name, location, target - location, new Vector3d(0, 0, 1), 50, false));
            return _views.Count - 1;
        }

        /// <summary>Copies the saved camera into the viewport.</summary>
        public bool Restore(int index, RhinoViewport viewport)
        {
            if (viewport == null || index < 0 || index >= _views.Count) return false;
            var v = _views[index];
            viewport.SetCameraLocations(v.CameraLocation + v.CameraDirection, v.CameraLocation);
            viewport.CameraUp = v.CameraUp;
            if (v.IsParallelProjection)
                viewport.ChangeToParallelProjection(true);
            else
                viewport.ChangeToPerspectiveProjection(true, v.LensLength);
            return true;
        }

        public IEnumerator<ViewInfo> GetEnumerator() => _views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
