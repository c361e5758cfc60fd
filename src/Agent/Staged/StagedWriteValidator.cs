using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoAIRender.Agent.Staged
{
    /// <summary>
    /// Per-object staged-write geometry judgement (Rhino-free, headlessly tested): finite bbox, no
    /// unit-scale cliff, and a boundary measure (solids' VOLUME / surfaces' AREA / a curve's length) that is
    /// finite and strictly positive. This is the guarantee that a degenerate thing a script tries to write
    /// is rejected instead of entering the document. The Rhino-side geometry facts + the unit
    /// context come from <see cref="StagedDocWriter"/>; the decision rules live here so a headless test pins
    /// the exact boundary values those facts feed in.
    /// </summary>
    public static class StagedWriteValidator
    {
        /// <summary>|coordinate| bound, adaptive to the unit: a point more than 1e8 metres from the origin is
        /// never a sane model and overflows later boolean/curvature math, so it is rejected as too-large.
        /// 1e8 m is 1e11 mm.</summary>
        public const double MaxAbsCoordMeters = 1.0e8;
        /// <summary>|diagonal| bound in metres, adaptive to the unit (1e6 m = 3.9e7 in).</summary>
        public const double MaxAbsDiagMeters  = 1.0e6;
        /// <summary>Relative ceiling: a write may be at most this many times larger than the whole doc's
        /// diagonal (floored at 1 m) — catches a wild unit slip even when the absolute size is "fine".</summary>
        public const double MaxRelDiagRatio   = 1000.0;
        /// <summary>Relative ceiling: the write may sit at most this many times the doc's bbox diagonal away
        /// from the doc's bbox centre — catches a wrong-coordinate-system object scattered far from the model.</summary>
        public const double MaxRelDistRatio   = 10000.0;
        /// <summary>Reference-size floor (metres) for the relative checks, so a tiny doc doesn't make a
        /// legitimate object look unbounded.</summary>
        public const double MinRefDiagMeters  = 1.0;

        /// <summary>
        /// Judge one object's facts against the unit/scene context. Returns null when it is safe to commit,
        /// or a reason code (bad_bbox / degenerate / too_large_abs / too_large_rel /
        /// too_far_rel / invalid / unsupported_type) for <c>rejected[].reason</c>.
        /// </summary>
        public static string Judge(StagedGeometryFacts f, StagedValidationContext ctx)
        {
            if (f == null) return "invalid";
            // Order matters: type support and validity are judged before any bbox math runs on the
            // facts.
            if (!f.Supported) return "unsupported_type";
            if (!f.IsValid) return "invalid";

            if (!f.BBoxValid || !IsFiniteBox(f.BBox)) return "bad_bbox";

            // A missing, zero, negative or infinite unit scale falls back to 1, treating units as
            // metres.
            double mpu = ctx != null && ctx.MetersPerUnit > 0.0 && !double.IsInfinity(ctx.MetersPerUnit)
                ? ctx.MetersPerUnit : 1.0;

            // Unit-scale plausibility (absolute, unit-agnostic): each |coordinate| and the bbox diagonal,
            // converted to metres via the doc unit, must stay under a sane ceiling — too-large-abs otherwise.
            double absCoordCeil = MaxAbsCoordMeters / mpu;   // doc units
            // Example: in millimetres (mpu 0.001), the ceilings become 1e11 for a coordinate and
            // 1e9 for the diagonal.
            double absDiagCeil  = MaxAbsDiagMeters  / mpu;   // doc units
            // Every ordinate is tested, so one far corner rejects the object even when its size is
            // small.
            for (int i = 0; i < 6; i++)
                if (Math.Abs(f.BBox[i]) > absCoordCeil) return "too_large_abs";
            double diag = Diagonal(f.BBox);
            if (diag > absDiagCeil) return "too_large_abs";

            // Relative to the doc (only meaningful when the doc already has geometry — an empty doc has no
            // scale to be wrong against): a wild slip stays large dwarfing the doc; a wrong-frame object sits far away.
            if (ctx != null && ctx.DocBoxValid && IsFiniteBox(ctx.DocBox))
            {
                // Example: a 0.2 m doc in metres uses a reference of 1, allowing diagonals up to
                // 1000 and centre distances up to 10000.
                double refDiag = Math.Max(Diagonal(ctx.DocBox), MinRefDiagMeters / mpu);
                if (diag > MaxRelDiagRatio * refDiag) return "too_large_rel";
                double dist = CenterDistance(f.BBox, ctx.DocBox);
                if (dist > MaxRelDistRatio * refDiag) return "too_far_rel";
            }

            // Boundary measure must be positive (else degenerate). Prefer the type's own measure; for a
            // type without one, accept a positive bbox diagonal — a zero-size extent is degenerate unless allowed.
            if (f.MeasureChecked)
            {
                // NaN fails every comparison, so it is tested explicitly; a zero measure such as a
                // flat solid's volume counts as degenerate.
                if (double.IsNaN(f.Measure) || double.IsInfinity(f.Measure) || f.Measure <= 0.0)
                    return "degenerate";
            }
            else if (!f.ZeroExtentOk && !(diag > 0.0))
            {
                return "degenerate";
            }

            return null;
        }

        /// <summary>True when every bbox ordinate is finite and the min<=max ordering holds (Min.X..Max.Z).</summary>
        public static bool IsFiniteBox(double[] b)
        {
            if (b == null || b.Length != 6) return false;
            for (int i = 0; i < 6; i++) if (double.IsNaN(b[i]) || double.IsInfinity(b[i])) return false;
            // An inverted box, such as an empty one with min greater than max, is treated as
            // non-finite.
            return b[0] <= b[3] && b[1] <= b[4] && b[2] <= b[5]; // Min <= Max on every axis
        }

        /// <summary>Diagonal of a 6-ordinate bbox (doc units).</summary>
        public static double Diagonal(double[] b)
        {
            double dx = b[3] - b[0], dy = b[4] - b[1], dz = b[5] - b[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Centre-to-centre distance of two 6-ordinate bboxes (doc units).</summary>
        public static double CenterDistance(double[] a, double[] b)
        {
            double cax = (a[0] + a[3]) / 2.0, cay = (a[1] + a[4]) / 2.0, caz = (a[2] + a[5]) / 2.0;
            double cbx = (b[0] + b[3]) / 2.0, cby = (b[1] + b[4]) / 2.0, cbz = (b[2] + b[5]) / 2.0;
            double dx = cax - cbx, dy = cay - cby, dz = caz - cbz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Axis-wise min/max union of two finite bboxes (doc units); a non-finite input is ignored.</summary>
        public static double[] Union(double[] a, double[] b)
        {
            bool aOk = IsFiniteBox(a), bOk = IsFiniteBox(b);
            // Clones are returned so the caller never aliases an input array; null only when both
            // inputs are unusable.
            if (!aOk) return bOk ? (double[])b.Clone() : null;
            if (!bOk) return (double[])a.Clone();
            return new[]
            {
                Math.Min(a[0], b[0]), Math.Min(a[1], b[1]), Math.Min(a[2], b[2]),
                Math.Max(a[3], b[3]), Math.Max(a[4], b[4]), Math.Max(a[5], b[5]),
            };
        }
    }
}
