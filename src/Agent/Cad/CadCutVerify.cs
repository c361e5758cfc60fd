using System;
using System.Collections.Generic;
using System.Globalization;

namespace RhinoAIRender.Agent.Cad
{
    public static class CadCutVerify
    {
        // 1% relative tolerance for the volume agreement check — measured against real
        // wall dumps: 8 perpendicular cuts of 810×~353×1200
        // on 480×9000×2700 odd miters give ~0.02% relative disagreement between the
        // disjoint-interval union sum and the engine's BooleanDifference volume, so
        // 1% clears real residuals by an order of magnitude while still rejecting any
        // genuinely parallel/duplicate (double-counted) cutter.
        public const double DefaultVolumeTolerance = 0.01;

        public static bool Accept(double v0, double vCut, int resultCount, bool isSolid,
            double vResult, double relTol, out string reason)
        {
            reason = null;
            // A null result and a multi-piece result are both rejected. A cut that splits the wall
            // into parts fails even when the volume adds up.
            if (resultCount <= 0) { reason = "boolean_null"; return false; }
            if (resultCount > 1) { reason = "boolean_split"; return false; }
            if (!isSolid) { reason = "not_closed"; return false; }
            if (double.IsNaN(vResult) || double.IsInfinity(vResult) || vResult <= 0) { reason = "bad_volume"; return false; }
            // Checked after the result volume so that a bad result is reported first, with the
            // same reason code.
            if (!(v0 > 0)) { reason = "bad_volume"; return false; }
            double expected = v0 - vCut;
            // Expected removal at or above the original volume means the cutter plan cannot be
            // right for this solid.
            if (expected <= 0) { reason = "cut_exceeds_wall"; return false; }
            // The tolerance scales with the cut volume, with a floor of v0×1e-6 so that tiny cuts
            // are not held to near-zero slack. For example, vCut = 3e8 at 1% allows 3e6.
            double tol = (relTol > 0 ? relTol : DefaultVolumeTolerance) * Math.Max(vCut, v0 * 1e-6);
            if (Math.Abs(vResult - expected) > tol) { reason = "volume_mismatch"; return false; }
            return true;
        }

        // Raw summed box volume (no overlap dedupe) — retained overhead for the operator.
        public static double RawBoxVolume(IList<CadCutBox> cuts)
        {
            double v = 0;
            if (cuts == null) return 0;
            foreach (var c in cuts) if (c != null) v += c.BoxVolume;
            return v;
        }

        // Expected removed volume of one solid's cuts. Cuts are grouped by
        // line: direction angle folded into [0, π), offset along the line normal, and
        // thickness. Within a group the (along, z) rectangles are unioned so co-linear
        // overlapping openings are not double-counted, then scaled by the thickness.
        // Degenerate cuts (empty z range, no length, no thickness) are skipped.
        public static double ExpectedRemoved(IList<CadCutBox> cuts)
        {
            if (cuts == null || cuts.Count == 0) return 0;
            var groups = new Dictionary<string, List<double[]>>(StringComparer.Ordinal);
            foreach (var c in cuts)
            {
                if (c == null || !(c.Z1 > c.Z0 && c.HalfLength > 0)) continue;
                // Without a thickness, the cutter's full depth is used instead, and that includes
                // Epsilon on both sides.
                double t = c.Thickness > 0 ? c.Thickness : Math.Max(0.0, 2.0 * c.HalfDepth);
                if (!(t > 0)) continue;
                double ang = Math.Atan2(c.Dy, c.Dx);
                // The direction angle is folded into [0, π), so opposite directions such as (1,0)
                // and (-1,0) land in the same group.
                if (ang < 0) ang += Math.PI;
                // Atan2 can return exactly π, for example for (-1, +0). This folds it to 0.
                if (ang >= Math.PI) ang -= Math.PI;
                double nx = -Math.Sin(ang), ny = Math.Cos(ang);
                double offset = c.Cx * nx + c.Cy * ny;
                // Keys are rounded to 6 decimals with the invariant culture, so nearly identical
                // lines share a group whatever the locale.
                string key = Key(ang) + "|" + Key(offset) + "|" + Key(t);
                List<double[]> rects;
                if (!groups.TryGetValue(key, out rects))
                {
                    rects = new List<double[]>();
                    groups[key] = rects;
                }
                double along = c.Cx * Math.Cos(ang) + c.Cy * Math.Sin(ang);
                rects.Add(new[] { along - c.HalfLength, along + c.HalfLength, c.Z0, c.Z1, t });
            }
            double removed = 0;
            foreach (var g in groups)
                removed += RectUnionArea(g.Value) * g.Value[0][4];
            return removed;
        }

        // Area of the union of rectangles given as [u0, u1, z0, z1, ...]: slabs between
        // consecutive sorted u breakpoints, each times the interval union of the z ranges
        // of the rectangles spanning that slab.
        public static double RectUnionArea(List<double[]> rects)
        {
            if (rects == null || rects.Count == 0) return 0;
            var lines = new List<double>();
            foreach (var r in rects) { lines.Add(r[0]); lines.Add(r[1]); }
            lines.Sort();
            double union = 0;
            for (int i = 1; i < lines.Count; i++)
            {
                double a = lines[i - 1], b = lines[i];
                // Repeated breakpoints give empty slabs, which are skipped.
                if (b <= a) continue;
                var bands = new List<double[]>();
                foreach (var r in rects)
                    if (r[0] <= a + 1e-12 && r[1] >= b - 1e-12) bands.Add(new[] { r[2], r[3] });
                double cov = 0;
                foreach (var u in CadWallFromBands.Union(bands)) cov += u[1] - u[0];
                union += (b - a) * cov;
            }
            return union;
        }

        static string Key(double v) => Math.Round(v, 6).ToString(CultureInfo.InvariantCulture);
    }
}
