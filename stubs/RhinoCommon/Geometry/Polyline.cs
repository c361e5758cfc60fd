// Stand-in for RhinoCommon (Rhino 8) geometry: Polyline (an ordered point list), written for this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>
    /// Implements only IReadOnlyList here, while the RhinoCommon Polyline derives from Point3dList,
    /// a RhinoList with full IList support and many list helpers.
    /// </summary>
    public class Polyline : IReadOnlyList<Point3d>
    {
        readonly List<Point3d> _points;

        public Polyline() { _points = new List<Point3d>(); }
        public Polyline(int initialCapacity) { _points = new List<Point3d>(Math.Max(0, initialCapacity)); }
        public Polyline(IEnumerable<Point3d> collection) { _points = collection == null ? new List<Point3d>() : new List<Point3d>(collection); }

        public int Count => _points.Count;

        public Point3d this[int index]
        {
            get => _points[index];
            set => _points[index] = value;
        }

        public Point3d First => _points[0];
        public Point3d Last => _points[_points.Count - 1];
        public int SegmentCount => Math.Max(0, _points.Count - 1);

        /// <summary>At least one segment, valid points and no zero-length segment.</summary>
        public bool IsValid
        {
            get
            {
                if (_points.Count < 2) return false;
                for (int i = 0; i < _points.Count; i++)
                {
                    if (!_points[i].IsValid) return false;
                    if (i > 0 && _points[i] == _points[i - 1]) return false;
                }
                return true;
            }
        }

        /// <summary>Start equals end; never true for fewer than 4 points.</summary>
        public bool IsClosed => _points.Count >= 4 && Curve.SamePoint(_points[0], _points[_points.Count - 1]);

        public double Length
        {
            get
            {
                double len = 0;
                for (int i = 1; i < _points.Count; i++) len += _points[i - 1].DistanceTo(_points[i]);
                return len;
            }
        }

        public BoundingBox BoundingBox => new BoundingBox(_points);

        public void Add(Point3d item) => _points.Add(item);
        public void Add(double x, double y, double z) => _points.Add(new Point3d(x, y, z));
        public void AddRange(IEnumerable<Point3d> collection) => _points.AddRange(collection);
        public void Insert(int index, Point3d item) => _points.Insert(index, item);
        public void RemoveAt(int index) => _points.RemoveAt(index);
        public void Clear() => _points.Clear();
        public Point3d[] ToArray() => _points.ToArray();

        public bool Transform(Transform xform)
        {
            for (int i = 0; i < _points.Count; i++) _points[i] = xform * _points[i];
            return true;
        }

        public Polyline Duplicate() => new Polyline(_points);

        /// <summary>Curve copy of this polyline; null for fewer than 2 points.</summary>
        public PolylineCurve ToPolylineCurve() => _points.Count < 2 ? null : new PolylineCurve(_points);

        public IEnumerator<Point3d> GetEnumerator() => _points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _points.GetEnumerator();
    }
}
