// Stand-in for RhinoCommon (Rhino 8) geometry: Curve, LineCurve, PolylineCurve, written for this project's callers.
using System;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class Curve : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Curve;

        public abstract Interval Domain { get; }
        public abstract Point3d PointAt(double t);
        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);

        /// <summary>Start and end coincide (and the curve is not a single point).</summary>
        public virtual bool IsClosed => SamePoint(PointAtStart, PointAtEnd) && GetLength() > 0;

        public abstract double GetLength();

        /// <summary>True, with the exact vertices, when this curve is a polyline.</summary>
        public virtual bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            return false;
        }

        /// <summary>Polyline approximation. Segments turn by at most
        /// <paramref name="maxAngleRadians"/>, stay within <paramref name="tolerance"/> of the
        /// curve and are no longer than <paramref name="maxEdgeLength"/> (each bound only when
        /// positive); at least <paramref name="mainSegmentCount"/> segments.</summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians,
            double maxChordLengthRatio, double maxAspectRatio, double tolerance, double minEdgeLength,
            double maxEdgeLength, bool keepStartPoint)
        {
            // Of the nine arguments, only mainSegmentCount, maxAngleRadians, tolerance,
            // minEdgeLength and maxEdgeLength reach the tessellation. subSegmentCount,
            // maxChordLengthRatio, maxAspectRatio and keepStartPoint are ignored in this stub,
            // unlike RhinoCommon, which passes them all to its polyline conversion.
            var pts = Tessellate(Math.Max(0, mainSegmentCount), maxAngleRadians, tolerance, minEdgeLength, maxEdgeLength);
            return pts == null || pts.Count < 2 ? null : new PolylineCurve(pts);
        }

        /// <summary>Subdivision of each smooth piece of the curve until the bounds hold.</summary>
        internal virtual List<Point3d> Tessellate(int minSegments, double maxAngle, double tolerance, double minEdge, double maxEdge)
        {
            var spans = SpanParameters();
            var pts = new List<Point3d> { PointAt(spans[0]) };
            int pieces = Math.Max(1, (int)Math.Ceiling(minSegments / (double)(spans.Count - 1)));
            for (int s = 0; s + 1 < spans.Count; s++)
            {
                double a = spans[s], b = spans[s + 1];
                for (int k = 0; k < pieces; k++)
                {
                    double t0 = a + (b - a) * k / pieces, t1 = a + (b - a) * (k + 1) / pieces;
                    Subdivide(t0, PointAt(t0), t1, PointAt(t1), maxAngle, tolerance, minEdge, maxEdge, 0, pts);
                }
            }
            return pts;
        }

        /// <summary>Parameters that split the curve into smooth pieces (at least start and end).
        /// Each piece is first cut in two so that a piece never hides a bulge.</summary>
        internal virtual List<double> SpanParameters()
        {
            var d = Domain;
            return new List<double> { d.T0, d.Mid, d.T1 };
        }

        void Subdivide(double t0, Point3d p0, double t1, Point3d p1, double maxAngle, double tol,
            double minEdge, double maxEdge, int depth, List<Point3d> output)
        {
            double tm = 0.5 * (t0 + t1);
            var pm = PointAt(tm);
            bool split = false;
            double chord = p0.DistanceTo(p1);
            if (depth < 18 && !(minEdge > 0 && chord < 2 * minEdge))
            {
                if (maxEdge > 0 && chord > maxEdge) split = true;
                if (!split && tol > 0)
                {
                    var d = p1 - p0;
                    double len2 = d.SquareLength;
                    double dev = len2 > 0 ? Vector3d.CrossProduct(pm - p0, d).Length / Math.Sqrt(len2) : pm.DistanceTo(p0);
                    if (dev > tol) split = true;
                }
                if (!split && maxAngle > 0)
                {
                    // Turning between the two half chords is about half the turning of the piece.
                    double turn = Vector3d.VectorAngle(pm - p0, p1 - pm);
                    if (turn != RhinoMath.UnsetValue && 2 * turn > maxAngle) split = true;
                }
            }
            if (split)
            {
                Subdivide(t0, p0, tm, pm, maxAngle, tol, minEdge, maxEdge, depth + 1, output);
                Subdivide(tm, pm, t1, p1, maxAngle, tol, minEdge, maxEdge, depth + 1, output);
            }
            else
            {
                output.Add(p1);
            }
        }

        /// <summary>Length of a smooth piece by chord refinement with extrapolation.</summary>
        internal double PieceLength(double t0, Point3d p0, double t1, Point3d p1, int depth)
        {
            double tm = 0.5 * (t0 + t1);
            var pm = PointAt(tm);
            double l0 = p0.DistanceTo(p1);
            double l1 = p0.DistanceTo(pm) + pm.DistanceTo(p1);
            if (depth >= 4 && (l1 - l0 <= 1e-9 * Math.Max(l1, 1e-300) || depth >= 22))
                return l1 + (l1 - l0) / 3.0;
            return PieceLength(t0, p0, tm, pm, depth + 1) + PieceLength(tm, pm, t1, p1, depth + 1);
        }

        public Curve DuplicateCurve() => (Curve)Duplicate();

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            // The box is taken from a tessellation that turns by at most 0.02 radians per segment,
            // so on a curved span it can fall slightly short of the curve. RhinoCommon's accurate
            // box encloses the curve itself.
            var pts = Tessellate(0, 0.02, 0, 0, 0);
            return new BoundingBox(pts);
        }

        internal static bool SamePoint(Point3d a, Point3d b)
        {
            double scale = Math.Max(1.0, Math.Max(Math.Abs(a.X), Math.Max(Math.Abs(a.Y), Math.Abs(a.Z))));
            return a.DistanceTo(b) <= RhinoMath.ZeroTolerance * scale;
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) { Line = new Line(from, to); }
        public LineCurve(Line line) { Line = line; }

        public Line Line { get; set; }

        /// <summary>
        /// In this stub the domain is always 0 to 1, so t is the fraction of the way from From to
        /// To. RhinoCommon gives a LineCurve built from two points the domain 0 to the line's
        /// length.
        /// </summary>
        public override Interval Domain => new Interval(0, 1);
        public override Point3d PointAt(double t) => Line.PointAt(t);
        public override bool IsValid => Line.IsValid;
        public override bool IsClosed => false;
        public override double GetLength() => Line.Length;

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(new[] { Line.From, Line.To });
            return true;
        }

        internal override List<Point3d> Tessellate(int minSegments, double maxAngle, double tolerance, double minEdge, double maxEdge)
        {
            int n = Math.Max(1, minSegments);
            if (maxEdge > 0) n = Math.Max(n, (int)Math.Ceiling(Line.Length / maxEdge));
            var pts = new List<Point3d>(n + 1);
            for (int i = 0; i <= n; i++) pts.Add(i == n ? Line.To : Line.PointAt((double)i / n));
            return pts;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => Line.BoundingBox;

        public override bool Transform(Transform xform)
        {
            var l = Line;
            l.Transform(xform);
            Line = l;
            return true;
        }

        public override GeometryBase Duplicate() => new LineCurve(Line);
    }

    public class PolylineCurve : Curve
    {
        readonly List<Point3d> _points;

        public PolylineCurve() { _points = new List<Point3d>(); }
        public PolylineCurve(IEnumerable<Point3d> points) { _points = points == null ? new List<Point3d>() : new List<Point3d>(points); }

        public int PointCount => _points.Count;
        public Point3d Point(int index) => _points[index];

        /// <summary>Parameter i is vertex i.</summary>
        public override Interval Domain => new Interval(0, Math.Max(0, _points.Count - 1));

        public override Point3d PointAt(double t)
        {
            if (_points.Count == 0) return Point3d.Unset;
            if (t <= 0) return _points[0];
            if (t >= _points.Count - 1) return _points[_points.Count - 1];
            int i = (int)Math.Floor(t);
            return _points[i] + (_points[i + 1] - _points[i]) * (t - i);
        }

        /// <summary>At least 2 valid points and no zero-length segment.</summary>
        public override bool IsValid => ToPolyline().IsValid;

        public override bool IsClosed => _points.Count >= 4 && SamePoint(_points[0], _points[_points.Count - 1]);

        public override double GetLength() => ToPolyline().Length;

        public Polyline ToPolyline() => new Polyline(_points);

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = ToPolyline();
            return true;
        }

        internal override List<Point3d> Tessellate(int minSegments, double maxAngle, double tolerance, double minEdge, double maxEdge)
        {
            var pts = new List<Point3d>();
            if (_points.Count == 0) return pts;
            pts.Add(_points[0]);
            for (int i = 1; i < _points.Count; i++)
            {
                var a = _points[i - 1];
                var b = _points[i];
                int n = maxEdge > 0 ? Math.Max(1, (int)Math.Ceiling(a.DistanceTo(b) / maxEdge)) : 1;
                for (int k = 1; k < n; k++) pts.Add(a + (b - a) * ((double)k / n));
                pts.Add(b);
            }
            return pts;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(_points);

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _points.Count; i++) _points[i] = xform * _points[i];
            return true;
        }

        public override GeometryBase Duplicate() => new PolylineCurve(_points);
    }
}
