// Stand-in for RhinoCommon (Rhino 8) geometry: 4x4 Transform, written for this project's callers.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>Row-major 4x4 matrix acting on column vectors: p' = M * p.</summary>
    public struct Transform : IEquatable<Transform>
    {
        public double M00 { get; set; }
        public double M01 { get; set; }
        public double M02 { get; set; }
        public double M03 { get; set; }
        public double M10 { get; set; }
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M20 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M30 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }

        /// <summary>Diagonal matrix with <paramref name="diagonalValue"/> (1 gives the identity).</summary>
        public Transform(double diagonalValue) : this()
        {
            M00 = M11 = M22 = diagonalValue;
            M33 = 1.0;
        }

        public static Transform Identity => new Transform(1.0);
        public static Transform ZeroTransformation => new Transform { };

        public double this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; case 15: return M33;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                if (row < 0 || row > 3 || column < 0 || column > 3) throw new IndexOutOfRangeException();
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                }
            }
        }

        public bool IsIdentity => Equals(Identity);

        public bool IsValid
        {
            get
            {
                for (int i = 0; i < 16; i++)
                    if (!RhinoMath.IsValidDouble(this[i / 4, i % 4])) return false;
                return true;
            }
        }

        /// <summary>Determinant of the upper-left 3x3 (linear) part.</summary>
        public double Determinant
            => M00 * (M11 * M22 - M12 * M21) - M01 * (M10 * M22 - M12 * M20) + M02 * (M10 * M21 - M11 * M20);

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t.M03 = dx; t.M13 = dy; t.M23 = dz;
            return t;
        }

        public static Transform Scale(Point3d anchor, double scaleFactor)
            => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), scaleFactor, scaleFactor, scaleFactor);

        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            // Into plane coordinates, scale, and back.
            var toPlane = ChangeBasis(Plane.WorldXY, plane);
            var fromPlane = ChangeBasis(plane, Plane.WorldXY);
            var s = Identity;
            s.M00 = xScaleFactor; s.M11 = yScaleFactor; s.M22 = zScaleFactor;
            return fromPlane * s * toPlane;
        }

        /// <summary>Rotation about the world Z direction through <paramref name="rotationCenter"/>.</summary>
        public static Transform Rotation(double angleRadians, Point3d rotationCenter)
            => Rotation(angleRadians, Vector3d.ZAxis, rotationCenter);

        /// <summary>Right-handed rotation about <paramref name="rotationAxis"/> through
        /// <paramref name="rotationCenter"/>.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            if (!a.Unitize()) return ZeroTransformation;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            // Snap the exact quarter turns so that 90 degree rotations stay exact.
            if (Math.Abs(c) < 1e-15) c = 0; if (Math.Abs(s) < 1e-15) s = 0;
            t = 1 - c;
            double x = a.X, y = a.Y, z = a.Z;
            var r = Identity;
            r.M00 = t * x * x + c; r.M01 = t * x * y - s * z; r.M02 = t * x * z + s * y;
            r.M10 = t * x * y + s * z; r.M11 = t * y * y + c; r.M12 = t * y * z - s * x;
            r.M20 = t * x * z - s * y; r.M21 = t * y * z + s * x; r.M22 = t * z * z + c;
            var p = rotationCenter;
            r.M03 = p.X - (r.M00 * p.X + r.M01 * p.Y + r.M02 * p.Z);
            r.M13 = p.Y - (r.M10 * p.X + r.M11 * p.Y + r.M12 * p.Z);
            r.M23 = p.Z - (r.M20 * p.X + r.M21 * p.Y + r.M22 * p.Z);
            return r;
        }

        /// <summary>Reflection through <paramref name="mirrorPlane"/>.</summary>
        public static Transform Mirror(Plane mirrorPlane)
        {
            var n = mirrorPlane.ZAxis;
            if (!n.Unitize()) return ZeroTransformation;
            var o = mirrorPlane.Origin;
            double d = n.X * o.X + n.Y * o.Y + n.Z * o.Z;
            var m = Identity;
            m.M00 = 1 - 2 * n.X * n.X; m.M01 = -2 * n.X * n.Y; m.M02 = -2 * n.X * n.Z; m.M03 = 2 * d * n.X;
            m.M10 = -2 * n.Y * n.X; m.M11 = 1 - 2 * n.Y * n.Y; m.M12 = -2 * n.Y * n.Z; m.M13 = 2 * d * n.Y;
            m.M20 = -2 * n.Z * n.X; m.M21 = -2 * n.Z * n.Y; m.M22 = 1 - 2 * n.Z * n.Z; m.M23 = 2 * d * n.Z;
            return m;
        }

        /// <summary>Maps plane0 onto plane1 (a point with plane0 coordinates (u,v,w) goes to the
        /// point with the same plane1 coordinates).</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
            => ChangeBasis(plane1, Plane.WorldXY) * ChangeBasis(Plane.WorldXY, plane0);

        /// <summary>Turns coordinates relative to plane0 into coordinates relative to plane1.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            // World from plane0 coordinates.
            var w0 = Identity;
            w0.M00 = plane0.XAxis.X; w0.M01 = plane0.YAxis.X; w0.M02 = plane0.ZAxis.X; w0.M03 = plane0.Origin.X;
            w0.M10 = plane0.XAxis.Y; w0.M11 = plane0.YAxis.Y; w0.M12 = plane0.ZAxis.Y; w0.M13 = plane0.Origin.Y;
            w0.M20 = plane0.XAxis.Z; w0.M21 = plane0.YAxis.Z; w0.M22 = plane0.ZAxis.Z; w0.M23 = plane0.Origin.Z;
            // plane1 coordinates from world (orthonormal axes: transpose).
            var p1 = Identity;
            Vector3d x = plane1.XAxis, y = plane1.YAxis, z = plane1.ZAxis;
            var o = plane1.Origin;
            p1.M00 = x.X; p1.M01 = x.Y; p1.M02 = x.Z; p1.M03 = -(x.X * o.X + x.Y * o.Y + x.Z * o.Z);
            p1.M10 = y.X; p1.M11 = y.Y; p1.M12 = y.Z; p1.M13 = -(y.X * o.X + y.Y * o.Y + y.Z * o.Z);
            p1.M20 = z.X; p1.M21 = z.Y; p1.M22 = z.Z; p1.M23 = -(z.X * o.X + z.Y * o.Y + z.Z * o.Z);
            return p1 * w0;
        }

        public bool TryGetInverse(out Transform inverseTransform)
        {
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
                a[r, 4 + r] = 1.0;
            }
            for (int col = 0; col < 4; col++)
            {
                int piv = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[piv, col])) piv = r;
                if (Math.Abs(a[piv, col]) < 1e-300)
                {
                    inverseTransform = ZeroTransformation;
                    return false;
                }
                if (piv != col)
                    for (int c = 0; c < 8; c++) { double t = a[col, c]; a[col, c] = a[piv, c]; a[piv, c] = t; }
                double d = a[col, col];
                for (int c = 0; c < 8; c++) a[col, c] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col];
                    if (f == 0) continue;
                    for (int c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
                }
            }
            var inv = new Transform();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++) inv[r, c] = a[r, 4 + c];
            inverseTransform = inv;
            return true;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var m = new Transform();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03;
            double y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13;
            double z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23;
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w != 1.0 && w != 0.0) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }

        public static Vector3d operator *(Transform m, Vector3d v)
            => new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
                            m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z,
                            m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);

        public static bool operator ==(Transform a, Transform b) => a.Equals(b);
        public static bool operator !=(Transform a, Transform b) => !a.Equals(b);

        public bool Equals(Transform other)
        {
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    if (this[r, c] != other[r, c]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is Transform t && Equals(t);

        public override int GetHashCode()
            => HashCode.Combine(HashCode.Combine(M00, M01, M02, M03, M10, M11, M12, M13),
                                HashCode.Combine(M20, M21, M22, M23, M30, M31, M32, M33));

        public override string ToString()
        {
            var ci = CultureInfo.InvariantCulture;
            return string.Format(ci, "R0=({0},{1},{2},{3}), R1=({4},{5},{6},{7}), R2=({8},{9},{10},{11}), R3=({12},{13},{14},{15})",
                M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33);
        }
    }
}
