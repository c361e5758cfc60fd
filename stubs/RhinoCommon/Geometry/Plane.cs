// Stand-in for RhinoCommon (Rhino 8) geometry: Plane, written for this project's callers.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>An origin and a right-handed orthonormal frame.</summary>
    public struct Plane : IEquatable<Plane>
    {
        /// <summary>Plane through <paramref name="origin"/>; the X axis is
        /// <paramref name="xDirection"/>, the Y axis is <paramref name="yDirection"/> made
        /// perpendicular to it, Z = X x Y.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) : this()
        {
            Origin = origin;
            var x = xDirection;
            var y = yDirection;
            if (!x.Unitize()) { XAxis = YAxis = ZAxis = Vector3d.Zero; return; }
            y = y - (y * x) * x;
            if (!y.Unitize()) { XAxis = YAxis = ZAxis = Vector3d.Zero; return; }
            XAxis = x;
            YAxis = y;
            ZAxis = Vector3d.CrossProduct(x, y);
        }

        /// <summary>Plane through <paramref name="origin"/> with the given normal.</summary>
        public Plane(Point3d origin, Vector3d normal) : this()
        {
            Origin = origin;
            var z = normal;
            if (!z.Unitize()) { XAxis = YAxis = ZAxis = Vector3d.Zero; return; }
            var x = PerpendicularTo(z);
            XAxis = x;
            ZAxis = z;
            YAxis = Vector3d.CrossProduct(z, x);
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;

        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

        public bool IsValid
        {
            get
            {
                if (!Origin.IsValid || !XAxis.IsValid || !YAxis.IsValid || !ZAxis.IsValid) return false;
                const double tol = 1e-8;
                return Math.Abs(XAxis.Length - 1) < tol && Math.Abs(YAxis.Length - 1) < tol && Math.Abs(ZAxis.Length - 1) < tol
                    && Math.Abs(XAxis * YAxis) < tol && Math.Abs(YAxis * ZAxis) < tol && Math.Abs(ZAxis * XAxis) < tol;
            }
        }

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;

        /// <summary>Plane coordinates of the projection of <paramref name="testPoint"/>.</summary>
        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            var d = testPoint - Origin;
            s = d * XAxis;
            t = d * YAxis;
            return IsValid;
        }

        /// <summary>Signed distance along the normal.</summary>
        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;

        /// <summary>Rotates the frame about <paramref name="axis"/> through the origin, in place.</summary>
        public bool Rotate(double angleRadians, Vector3d axis) => Rotate(angleRadians, axis, Origin);

        public bool Rotate(double angleRadians, Vector3d axis, Point3d centerOfRotation)
            => Transform(Rhino.Geometry.Transform.Rotation(angleRadians, axis, centerOfRotation));

        /// <summary>Moves the plane by <paramref name="xform"/>; the frame is re-orthonormalized.</summary>
        public bool Transform(Transform xform)
        {
            var o = xform * Origin;
            var x = (xform * (Origin + XAxis)) - o;
            var y = (xform * (Origin + YAxis)) - o;
            var p = new Plane(o, x, y);
            if (!p.IsValid) return false;
            this = p;
            return true;
        }

        internal static Vector3d PerpendicularTo(Vector3d unitNormal)
        {
            var z = unitNormal;
            // Pick the world axis least aligned with the normal and project it out.
            var seed = Math.Abs(z.X) <= Math.Abs(z.Y) && Math.Abs(z.X) <= Math.Abs(z.Z) ? Vector3d.XAxis
                : Math.Abs(z.Y) <= Math.Abs(z.Z) ? Vector3d.YAxis : Vector3d.ZAxis;
            if (Math.Abs(z.Z) > 0.9) seed = Vector3d.XAxis;
            var x = seed - (seed * z) * z;
            x.Unitize();
            return x;
        }

        public static bool operator ==(Plane a, Plane b)
            => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane other) => this == other;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => HashCode.Combine(Origin, XAxis, YAxis, ZAxis);
        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture, "Origin={0} XAxis={1}, YAxis={2}, ZAxis={3}", Origin, XAxis, YAxis, ZAxis);
    }
}
