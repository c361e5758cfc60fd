// Stand-in for RhinoCommon (Rhino 8) geometry: GeometryBase, Point, PointCloud, TextDot, written for this project's callers.
using System;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>Base of every piece of geometry. Disposing is allowed and harmless (there is no
    /// native memory behind these objects).</summary>
    public abstract class GeometryBase : IDisposable
    {
        public abstract ObjectType ObjectType { get; }

        public virtual bool IsValid => true;

        public bool IsDisposed { get; private set; }

        /// <summary>World-axis box. The box is tight whether or not <paramref name="accurate"/> is set.</summary>
        public abstract BoundingBox GetBoundingBox(bool accurate);

        /// <summary>Box of a transformed copy; the geometry itself is not changed.</summary>
        public virtual BoundingBox GetBoundingBox(Transform xform)
        {
            var copy = Duplicate();
            if (copy == null || !copy.Transform(xform)) return BoundingBox.Empty;
            return copy.GetBoundingBox(true);
        }

        /// <summary>Applies <paramref name="xform"/> in place.</summary>
        public abstract bool Transform(Transform xform);

        public bool Translate(Vector3d translationVector) => Transform(Rhino.Geometry.Transform.Translation(translationVector));

        public bool Translate(double x, double y, double z) => Transform(Rhino.Geometry.Transform.Translation(x, y, z));

        public bool Scale(double scaleFactor) => Transform(Rhino.Geometry.Transform.Scale(Point3d.Origin, scaleFactor));

        public bool Rotate(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
            => Transform(Rhino.Geometry.Transform.Rotation(angleRadians, rotationAxis, rotationCenter));

        /// <summary>Deep copy.</summary>
        public abstract GeometryBase Duplicate();

        /// <summary>
        /// Only a flag is set, and every member keeps working afterwards. RhinoCommon releases the
        /// underlying native object on Dispose, so a disposed object there can no longer be used.
        /// </summary>
        public void Dispose() { IsDisposed = true; }
    }

    /// <summary>A single point object.</summary>
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }

        public Point3d Location { get; set; }

        public override ObjectType ObjectType => ObjectType.Point;
        public override bool IsValid => Location.IsValid;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);

        public override bool Transform(Transform xform)
        {
            Location = xform * Location;
            return true;
        }

        public override GeometryBase Duplicate() => new Point(Location);
    }

    public class PointCloud : GeometryBase
    {
        readonly List<Point3d> _points;

        public PointCloud() { _points = new List<Point3d>(); }
        public PointCloud(IEnumerable<Point3d> points) { _points = points == null ? new List<Point3d>() : new List<Point3d>(points); }

        public int Count => _points.Count;

        public void Add(Point3d point) => _points.Add(point);
        public void AddRange(IEnumerable<Point3d> points) => _points.AddRange(points);
        public void ClearPoints() => _points.Clear();
        public Point3d[] GetPoints() => _points.ToArray();

        public override ObjectType ObjectType => ObjectType.PointSet;

        public override bool IsValid
        {
            get
            {
                foreach (var p in _points) if (!p.IsValid) return false;
                return true;
            }
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(_points);

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _points.Count; i++) _points[i] = xform * _points[i];
            return true;
        }

        public override GeometryBase Duplicate() => new PointCloud(_points);
    }

    /// <summary>A text label pinned to a point.</summary>
    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location)
        {
            Text = text;
            Point = location;
        }

        public string Text { get; set; }
        public Point3d Point { get; set; }
        public int FontHeight { get; set; } = 14;

        public override ObjectType ObjectType => ObjectType.TextDot;
        public override bool IsValid => Point.IsValid && !string.IsNullOrEmpty(Text);
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);

        public override bool Transform(Transform xform)
        {
            Point = xform * Point;
            return true;
        }

        public override GeometryBase Duplicate() => new TextDot(Text, Point) { FontHeight = FontHeight };
    }
}
