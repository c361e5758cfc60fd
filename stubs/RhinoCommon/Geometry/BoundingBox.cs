// Stand-in for RhinoCommon (Rhino 8) geometry: axis-aligned BoundingBox, written for this project's callers.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct BoundingBox : IEquatable<BoundingBox>
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            Min = new Point3d(minX, minY, minZ);
            Max = new Point3d(maxX, maxY, maxZ);
        }

        /// <summary>Smallest box holding all valid points; Empty when there are none.</summary>
        public BoundingBox(IEnumerable<Point3d> points) : this()
        {
            this = Empty;
            if (points == null) return;
            foreach (var p in points) Union(p);
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        /// <summary>The invalid box with Min (1,0,0) and Max (-1,0,0).</summary>
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

        public bool IsValid
            => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public Point3d Center => new Point3d(0.5 * (Min.X + Max.X), 0.5 * (Min.Y + Max.Y), 0.5 * (Min.Z + Max.Z));
        public Vector3d Diagonal => Max - Min;
        /// <summary>Grows this box in place to hold <paramref name="other"/>. An invalid other is
        /// ignored; an invalid this becomes other.</summary>
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }

        public void Union(Point3d point)
        {
            if (!point.IsValid) return;
            Union(new BoundingBox(point, point));
        }

        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            var r = a;
            r.Union(b);
            return r;
        }

        public bool Contains(Point3d point) => Contains(point, false);

        /// <summary>With <paramref name="strict"/> false a point on the boundary counts as inside.</summary>
        public bool Contains(Point3d point, bool strict)
        {
            if (!IsValid || !point.IsValid) return false;
            if (strict)
                return point.X > Min.X && point.X < Max.X && point.Y > Min.Y && point.Y < Max.Y
                    && point.Z > Min.Z && point.Z < Max.Z;
            return point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y
                && point.Z >= Min.Z && point.Z <= Max.Z;
        }

        /// <summary>The 8 corners: bottom (z = Min.Z) counter-clockwise from Min, then top.</summary>
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            double x0 = Min.X, y0 = Min.Y, z0 = Min.Z, x1 = Max.X, y1 = Max.Y, z1 = Max.Z;
            return new[]
            {
                new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0),
                new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1),
            };
        }

        public void Inflate(double amount) => Inflate(amount, amount, amount);

        public void Inflate(double xAmount, double yAmount, double zAmount)
        {
            if (!IsValid) return;
            Min = new Point3d(Min.X - xAmount, Min.Y - yAmount, Min.Z - zAmount);
            Max = new Point3d(Max.X + xAmount, Max.Y + yAmount, Max.Z + zAmount);
        }

        /// <summary>Replaces this box, in place, by the box of its transformed corners.</summary>
        public bool Transform(Transform xform)
        {
            var corners = GetCorners();
            if (corners == null) return false;
            var b = Empty;
            foreach (var c in corners) b.Union(xform * c);
            this = b;
            return b.IsValid;
        }

        /// <summary>Closed box brep; a box flat in one direction gives a single planar face;
        /// null for lower-dimensional or invalid boxes.</summary>
        public Brep ToBrep()
        {
            if (!IsValid) return null;
            var d = Diagonal;
            int flat = (d.X == 0 ? 1 : 0) + (d.Y == 0 ? 1 : 0) + (d.Z == 0 ? 1 : 0);
            if (flat == 0) return new Box(this).ToBrep();
            if (flat > 1) return null;
            var c = GetCorners();
            Point3d[] loop;
            if (d.Z == 0) loop = new[] { c[0], c[1], c[2], c[3] };
            else if (d.Y == 0) loop = new[] { c[0], c[1], c[5], c[4] };
            else loop = new[] { c[0], c[3], c[7], c[4] };
            var brep = new Brep();
            brep.Faces.Add(loop, null);
            return brep;
        }

        public static bool operator ==(BoundingBox a, BoundingBox b) => a.Min == b.Min && a.Max == b.Max;
        public static bool operator !=(BoundingBox a, BoundingBox b) => !(a == b);
        public bool Equals(BoundingBox other) => this == other;
        public override bool Equals(object obj) => obj is BoundingBox b && this == b;
        public override int GetHashCode() => HashCode.Combine(Min, Max);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} - {1}", Min, Max);
    }
}
