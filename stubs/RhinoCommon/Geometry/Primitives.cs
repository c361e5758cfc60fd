// Stand-in for RhinoCommon (Rhino 8) geometry: Line, Circle, Arc, Ellipse, Rectangle3d, written for this project's callers.
using System;

namespace Rhino.Geometry
{
    public struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d start, Vector3d span) { From = start; To = start + span; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            From = new Point3d(x0, y0, z0);
            To = new Point3d(x1, y1, z1);
        }

        public Point3d From { get; set; }
        public Point3d To { get; set; }

        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });

        public Point3d PointAt(double t) => From + (To - From) * t;

        public bool Transform(Transform xform)
        {
            From = xform * From;
            To = xform * To;
            return true;
        }

        public bool Equals(Line other) => From == other.From && To == other.To;
        public override bool Equals(object obj) => obj is Line l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(From, To);
        public override string ToString() => From + "," + To;
    }

    public struct Circle
    {
        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Plane plane, Point3d center, double radius)
        {
            plane.Origin = center;
            Plane = plane;
            Radius = radius;
        }

        /// <summary>Circle through three points.</summary>
        public Circle(Point3d point1, Point3d point2, Point3d point3)
        {
            if (Geom.CircleThrough(point1, point2, point3, out var plane, out double r)) { Plane = plane; Radius = r; }
            else { Plane = Plane.Unset; Radius = 0; }
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public double Diameter => 2 * Radius;
        public double Circumference => 2 * Math.PI * Math.Abs(Radius);
        public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;
        public BoundingBox BoundingBox => Geom.EllipseBox(Plane, Radius, Radius);

        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));

        public bool Transform(Transform xform)
        {
            var p = Plane;
            var onCircle = xform * PointAt(0);
            if (!p.Transform(xform)) return false;
            Plane = p;
            Radius = p.Origin.DistanceTo(onCircle);
            return true;
        }

        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.CreateConic(Plane, Radius, Radius, 0, 2 * Math.PI) : null;
    }

    public struct Arc
    {
        public Arc(Circle circle, double angleRadians) : this(circle, new Interval(0, angleRadians)) { }

        public Arc(Circle circle, Interval angleIntervalRadians)
        {
            Plane = circle.Plane;
            Radius = circle.Radius;
            AngleDomain = angleIntervalRadians;
        }

        public Arc(Plane plane, double radius, double angleRadians)
        {
            Plane = plane;
            Radius = radius;
            AngleDomain = new Interval(0, angleRadians);
        }

        public Arc(Plane plane, Point3d center, double radius, double angleRadians)
        {
            plane.Origin = center;
            Plane = plane;
            Radius = radius;
            AngleDomain = new Interval(0, angleRadians);
        }

        /// <summary>Arc from <paramref name="startPoint"/> through <paramref name="pointOnInterior"/>
        /// to <paramref name="endPoint"/>.</summary>
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            Plane = Plane.Unset; Radius = 0; AngleDomain = new Interval(0, 0);
            if (!Geom.CircleThrough(startPoint, pointOnInterior, endPoint, out var plane, out double r)) return;
            // X axis towards the start; turn the frame so the interior point is passed going
            // counter-clockwise.
            var c = plane.Origin;
            var x = startPoint - c;
            var z = plane.ZAxis;
            var f = new Plane(c, x, Vector3d.CrossProduct(z, x));
            double am = Geom.AngleIn(f, pointOnInterior), ae = Geom.AngleIn(f, endPoint);
            if (am > ae) { f = new Plane(c, x, -Vector3d.CrossProduct(z, x)); ae = Geom.AngleIn(f, endPoint); }
            Plane = f;
            Radius = r;
            AngleDomain = new Interval(0, ae);
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public Point3d Center => Plane.Origin;
        public double StartAngle => AngleDomain.T0;
        public double EndAngle => AngleDomain.T1;
        public double Angle => AngleDomain.Length;
        public double AngleDegrees => RhinoMath.ToDegrees(Angle);
        public double Length => Math.Abs(Radius * Angle);
        public bool IsCircle => Math.Abs(Angle - 2 * Math.PI) <= RhinoMath.ZeroTolerance;
        public Point3d StartPoint => PointAt(AngleDomain.T0);
        public Point3d EndPoint => PointAt(AngleDomain.T1);
        public Point3d MidPoint => PointAt(AngleDomain.Mid);

        public bool IsValid
            => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0 && AngleDomain.IsValid
               && Angle > 0 && Angle <= 2 * Math.PI + RhinoMath.ZeroTolerance;

        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));

        public bool Transform(Transform xform)
        {
            var c = new Circle(Plane, Radius);
            if (!c.Transform(xform)) return false;
            Plane = c.Plane;
            Radius = c.Radius;
            return true;
        }

        public NurbsCurve ToNurbsCurve()
            => IsValid ? NurbsCurve.CreateConic(Plane, Radius, Radius, AngleDomain.T0, AngleDomain.T1) : null;
    }

    public struct Ellipse
    {
        public Ellipse(Plane plane, double radius1, double radius2)
        {
            Plane = plane;
            Radius1 = radius1;
            Radius2 = radius2;
        }

        public Plane Plane { get; set; }
        /// <summary>Radius along the plane's X axis.</summary>
        public double Radius1 { get; set; }
        /// <summary>Radius along the plane's Y axis.</summary>
        public double Radius2 { get; set; }

        public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius1) && RhinoMath.IsValidDouble(Radius2)
                               && Radius1 > 0 && Radius2 > 0;

        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.CreateConic(Plane, Radius1, Radius2, 0, 2 * Math.PI) : null;
    }

    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, double width, double height)
            : this(plane, new Interval(0, width), new Interval(0, height)) { }

        public Rectangle3d(Plane plane, Interval width, Interval height)
        {
            Plane = plane;
            X = width;
            Y = height;
        }

        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            Plane = plane;
            plane.ClosestParameter(cornerA, out double s0, out double t0);
            plane.ClosestParameter(cornerB, out double s1, out double t1);
            X = new Interval(Math.Min(s0, s1), Math.Max(s0, s1));
            Y = new Interval(Math.Min(t0, t1), Math.Max(t0, t1));
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public double Area => Width * Height;
        public double Circumference => 2 * (Width + Height);
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid);
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && X.Length != 0 && Y.Length != 0;

        /// <summary>Corner 0 (X.T0,Y.T0), 1 (X.T1,Y.T0), 2 (X.T1,Y.T1), 3 (X.T0,Y.T1).</summary>
        public Point3d Corner(int index)
        {
            switch (index)
            {
                case 0: return Plane.PointAt(X.T0, Y.T0);
                case 1: return Plane.PointAt(X.T1, Y.T0);
                case 2: return Plane.PointAt(X.T1, Y.T1);
                case 3: return Plane.PointAt(X.T0, Y.T1);
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }

        /// <summary>Closed polyline of the 4 corners (5 points, last = first).</summary>
        public Polyline ToPolyline()
        {
            var c0 = Corner(0);
            return new Polyline(new[] { c0, Corner(1), Corner(2), Corner(3), c0 });
        }
    }

    /// <summary>Small shared geometry helpers.</summary>
    internal static class Geom
    {
        /// <summary>Plane (origin at the center, Z the normal) and radius of the circle through 3 points.</summary>
        internal static bool CircleThrough(Point3d a, Point3d b, Point3d c, out Plane plane, out double radius)
        {
            plane = Plane.Unset;
            radius = 0;
            var ab = b - a;
            var ac = c - a;
            var n = Vector3d.CrossProduct(ab, ac);
            double n2 = n.SquareLength;
            if (!(n2 > 0)) return false;
            // Circumcenter: a + ((|ac|^2 (n x ab)) + (|ab|^2 (ac x n))) / (2 |n|^2)
            var t1 = Vector3d.CrossProduct(n, ab) * ac.SquareLength;
            var t2 = Vector3d.CrossProduct(ac, n) * ab.SquareLength;
            var center = a + (t1 + t2) / (2 * n2);
            radius = center.DistanceTo(a);
            plane = new Plane(center, a - center, Vector3d.CrossProduct(n, a - center));
            return plane.IsValid;
        }

        /// <summary>Angle of a point around the plane's origin, in [0, 2pi).</summary>
        internal static double AngleIn(Plane plane, Point3d p)
        {
            plane.ClosestParameter(p, out double s, out double t);
            double a = Math.Atan2(t, s);
            return a < 0 ? a + 2 * Math.PI : a;
        }

        /// <summary>Exact box of a full ellipse.</summary>
        internal static BoundingBox EllipseBox(Plane plane, double r1, double r2)
        {
            var x = plane.XAxis * r1;
            var y = plane.YAxis * r2;
            double ex = Math.Sqrt(x.X * x.X + y.X * y.X), ey = Math.Sqrt(x.Y * x.Y + y.Y * y.Y), ez = Math.Sqrt(x.Z * x.Z + y.Z * y.Z);
            var o = plane.Origin;
            return new BoundingBox(o.X - ex, o.Y - ey, o.Z - ez, o.X + ex, o.Y + ey, o.Z + ez);
        }

        /// <summary>Newell normal of a closed loop (length = twice the area).</summary>
        internal static Vector3d Newell(System.Collections.Generic.IReadOnlyList<Point3d> loop)
        {
            double x = 0, y = 0, z = 0;
            int n = loop.Count;
            if (n < 3) return Vector3d.Zero;
            // Relative to the first point to keep the sum accurate far from the origin.
            var o = loop[0];
            for (int i = 0; i < n; i++)
            {
                var p = loop[i] - o;
                var q = loop[(i + 1) % n] - o;
                x += (p.Y - q.Y) * (p.Z + q.Z);
                y += (p.Z - q.Z) * (p.X + q.X);
                z += (p.X - q.X) * (p.Y + q.Y);
            }
            return new Vector3d(x, y, z);
        }

        internal static double Scale(BoundingBox box)
            => box.IsValid ? Math.Max(box.Diagonal.Length, Math.Max(Math.Abs(box.Min.X), Math.Max(Math.Abs(box.Max.X),
               Math.Max(Math.Max(Math.Abs(box.Min.Y), Math.Abs(box.Max.Y)), Math.Max(Math.Abs(box.Min.Z), Math.Abs(box.Max.Z)))))) : 1.0;
    }
}
