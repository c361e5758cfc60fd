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
            // M33 is set to 1 whatever diagonalValue is, so new Transform(0) keeps M33 = 1 and is
            // not equal to ZeroTransformation. Scale relies on this to keep a bottom row of
            // 0,0,0,1. RhinoCommon's constructor puts diagonalValue in M33 as well.
            M00 = M11 = M22 = diagonalValue;
            M33 = 1.0;
        }

        public static Transform Identity => new Transform(1.0);
        public static Transform ZeroTransformation => new Transform { };

        public double this[int row, int column]
        {
            get
            {
                // Only the combined index row * 4 + column is checked here. An out-of-range pair
                // such as [0, 5] therefore reads M11, and [1, -1] reads M03, where RhinoCommon's
                // indexer throws IndexOutOfRangeException. The setter below does check row and
                // column separately.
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

        /// <summary>Uniform scale about <paramref name="anchor"/>.</summary>
        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var s = new Transform(scaleFactor);
            s.M03 = anchor.X * (1 - scaleFactor);
            s.M13 = anchor.Y * (1 - scaleFactor);
            s.M23 = anchor.Z * (1 - scaleFactor);
            return s;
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
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians);
            // Snap the exact quarter turns so that 90 degree rotations stay exact.
            if (Math.Abs(c) < 1e-15) c = 0;
            if (Math.Abs(s) < 1e-15) s = 0;
            double t = 1 - c;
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
