using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    // <summary>
    // Pure layer-shape derivations for agent_sketcher_digest.
    //
    // Each derivation is pure: no Rhino document, no file IO - the caller supplies
    // segments / curves already pulled out of the drawing. The result is
    // DERIVATION, not geometry.
    //
    // angle_mix        length-weighted {ortho,diag90,other} orientation fractions per
    //                  layer.
    // gap_modes        the dominant parallel-line gaps, up to MaxGapModes.
    // frame detection  closed ring covering >= areaRatio of the sheet that fills at
    //                  least rectFill of its minimum-area rectangle.
    // swing discrimination  open chain fitted by a three-point circle, with every
    //                  vertex on the circle and radius / sweep inside the swing window.
    // </summary>
    public static class CadLayerShape
    {
        // 2 degrees ortho / diagonal tolerance.
        public const double AngleToleranceRad = 2.0 * Math.PI / 180.0;

        // gap_modes is capped at the 3 dominant modes.
        public const int MaxGapModes = 3;

        // Histogram bin width as a fraction of MaxGap; also the relative radius
        // tolerance of the arc fit.
        public const double GapBinRatio = 0.02;

        // Swing-door arc discrimination range.
        public const double SwingMinSweepDeg = 60;
        public const double SwingMaxSweepDeg = 120;
        public const double SwingMinRadius = 400;
        public const double SwingMaxRadius = 1500;

        // Frame-candidate scan budget (work ~= sum of candidate ring lengths).
        public const long DefaultFrameWork = 20000000;

        // Length-weighted {ortho, diag90, other} length fractions per layer, rounded
        // to two decimals; null when no segment has a usable length.
        public static double[] AngleMix(List<double[]> segs)
        {
            // A null or empty list yields null rather than three zeros, so callers can tell "no
            // line work" from "no ortho lines".
            if (segs == null || segs.Count == 0) return null;
            double ortho = 0, diag90 = 0, other = 0, total = 0;
            foreach (var f in segs)
            {
                // Segment layout read here: f[0] is the direction angle in radians, f[2]..f[3]
                // bound the extent along it, so f[3]-f[2] is the length.
                if (f == null || f.Length < 4) continue;
                double dl = f[3] - f[2];
                // The negated comparison also rejects NaN; zero-length or reversed extents add
                // nothing to any bucket.
                if (!(dl > 0) || double.IsNaN(dl) || double.IsInfinity(dl)) continue;
                double t = f[0];
                total += dl;
                // Angles are folded into [0, PI), so both ends of that range are horizontal; 179.5
                // degrees counts as ortho.
                if (t <= AngleToleranceRad || t >= Math.PI - AngleToleranceRad
                    || Math.Abs(t - Math.PI / 2) <= AngleToleranceRad) ortho += dl;
                else if (Math.Abs(t - Math.PI / 4) <= AngleToleranceRad
                    || Math.Abs(t - 3 * Math.PI / 4) <= AngleToleranceRad) diag90 += dl;
                else other += dl;
            }
            // Reached when every segment was skipped, which also keeps the divisions below from
            // dividing by zero.
            if (!(total > 0)) return null;
            // Each fraction is rounded on its own, so the three need not sum to exactly 1 (three
            // equal thirds give 0.99).
            return new double[] { Round2(ortho / total), Round2(diag90 / total), Round2(other / total) };
        }

        // The dominant parallel-line gaps for one layer. Up to MaxGapModes modes,
        // descending by pair count (tie break: smaller gap); each mode is
        // {gap, share of all pairs}.
        // Bounded - the scan budgets cap worst-case work on very dense layers; a
        // layer that hits a budget contributes no gap modes.
        public static List<double[]> GapModes(List<double[]> segs,
            double minGap = 20.0, double maxGap = 400.0)
        {
            // Rejects NaN bounds and an empty or inverted window before any scan work is spent.
            if (!(maxGap > minGap) || !(minGap >= 0)) return null;
            var scan = CadParallelPairs.Scan(segs, new CadPairOptions
            {
                MinGap = minGap,
                MaxGap = maxGap,
                BinWidth = Math.Max(1e-9, maxGap * GapBinRatio)
            });
            return GapModes(scan);
        }

        // Materialize the dominant modes from a bounded scan. A scan that exhausted
        // its budget yields no modes.
        public static List<double[]> GapModes(CadPairScan scan)
        {
            // An exhausted scan has cleared its counts, so reporting modes from it would present a
            // partial picture as a full one.
            if (scan == null || scan.Exhausted || scan.Pairs <= 0) return null;
            var ordered = new List<KeyValuePair<int, int>>(scan.GapHist);
            // Sorting by count, then by bin, makes the result independent of dictionary
            // enumeration order.
            ordered.Sort((a, b) => b.Value != a.Value
                ? b.Value.CompareTo(a.Value)
                : a.Key.CompareTo(b.Key));
            var modes = new List<double[]>();
            for (int i = 0; i < ordered.Count && i < MaxGapModes; i++)
                modes.Add(new[] { Math.Round(ordered[i].Key * scan.BinWidth, 1),
                                    Round2((double)ordered[i].Value / scan.Pairs) });
            return modes.Count > 0 ? modes : null;
        }

        // True if the open polyline fits a circular arc whose radius lies in
        // [minRadius, maxRadius] and whose sweep lies in the swing window. Closed
        // rings never qualify.
        public static bool IsSwingArc(CadPolyline c, double minRadius, double maxRadius)
        {
            // Door swings are drawn as open arcs; a full circle or a closed ring is some other
            // symbol.
            if (c == null || c.Closed) return false;
            double cx, cy, r, sweepDeg;
            if (!TryFitArc(c.X, c.Y, out cx, out cy, out r, out sweepDeg)) return false;
            // The radius window comes from the caller; only the sweep window is fixed by the
            // constants.
            if (r < minRadius || r > maxRadius) return false;
            return sweepDeg >= SwingMinSweepDeg && sweepDeg <= SwingMaxSweepDeg;
        }

        // Circle through first, middle and last vertex; every vertex must lie within
        // GapBinRatio * radius of it. sweepDeg is the unwrapped angle travelled.
        // Needs at least 5 vertices.
        public static bool TryFitArc(double[] x, double[] y,
            out double cx, out double cy, out double radius, out double sweepDeg)
        {
            cx = cy = radius = sweepDeg = 0;
            // Five vertices is the minimum, so the fit checks at least two points beyond the three
            // that define the circle.
            if (x == null || y == null || x.Length != y.Length || x.Length < 5) return false;
            int n = x.Length;
            // With n = 5 the defining points are vertices 0, 2 and 4.
            if (!Circle3(x[0], y[0], x[n / 2], y[n / 2], x[n - 1], y[n - 1],
                out cx, out cy, out radius)) return false;
            if (!(radius > 0) || double.IsNaN(radius) || double.IsInfinity(radius)) return false;
            // The tolerance is relative: a radius of 900 allows 18 units of deviation. The floor
            // keeps tiny circles from needing exact hits.
            double tol = Math.Max(radius * GapBinRatio, 1e-9);
            for (int i = 0; i < n; i++)
                if (Math.Abs(CadGeometry2d.Dist(x[i], y[i], cx, cy) - radius) > tol) return false;
            double sweep = 0;
            double prev = Math.Atan2(y[0] - cy, x[0] - cx);
            for (int i = 1; i < n; i++)
            {
                double cur = Math.Atan2(y[i] - cy, x[i] - cx);
                // Each step is wrapped into (-PI, PI] so crossing the +-180 degree seam does not
                // add a full turn.
                double d = cur - prev;
                while (d > Math.PI) d -= 2 * Math.PI;
                while (d < -Math.PI) d += 2 * Math.PI;
                sweep += d;
                prev = cur;
            }
            // Only the magnitude is kept, so clockwise and counter-clockwise swings are treated
            // alike.
            sweepDeg = Math.Abs(sweep) * 180.0 / Math.PI;
            return sweepDeg > 0;
        }

        // Circumcircle of three points; false when they are (nearly) collinear.
        public static bool Circle3(double ax, double ay, double bx, double by,
            double ccx, double ccy, out double cx, out double cy, out double r)
        {
            cx = cy = r = 0;
            double det = 2.0 * (ax * (by - ccy) + bx * (ccy - ay) + ccx * (ay - by));
            double scale = Math.Max(Math.Max(Math.Abs(ax) + Math.Abs(ay),
                Math.Abs(bx) + Math.Abs(by)), Math.Abs(ccx) + Math.Abs(ccy));
            // Relative collinearity test: the determinant scales with the square of the coordinate
            // size, so a fixed epsilon would fail for large drawing coordinates.
            if (Math.Abs(det) <= 1e-12 * Math.Max(1.0, scale * scale)) return false;
            double a2 = ax * ax + ay * ay;
            double b2 = bx * bx + by * by;
            double c2 = ccx * ccx + ccy * ccy;
            cx = (a2 * (by - ccy) + b2 * (ccy - ay) + c2 * (ay - by)) / det;
            cy = (a2 * (ccx - bx) + b2 * (ax - ccx) + c2 * (bx - ax)) / det;
            r = CadGeometry2d.Dist(ax, ay, cx, cy);
            return r > 0 && !double.IsNaN(r) && !double.IsInfinity(r);
        }

        // Closed ring with area >= areaRatio * sheet area that fills at least rectFill
        // of its minimum-area rectangle. Budget-bounded: exceeding maxWork, or abort,
        // returns null (no partial frame). abort polled between rings.
        public static CadDigestFrame FrameCandidates(IList<CadPolyline> curves,
            double sheetMinX, double sheetMinY, double sheetMaxX, double sheetMaxY,
            double areaRatio = 0.4, double rectFill = 0.8, long maxWork = DefaultFrameWork, Func<bool> abort = null)
        {
            if (curves == null || curves.Count == 0) return null;
            double sheetArea = (sheetMaxX - sheetMinX) * (sheetMaxY - sheetMinY);
            // A degenerate or inverted sheet, or NaN bounds, gives no frame at all.
            if (!(sheetArea > 0)) return null;
            double minArea = sheetArea * areaRatio;
            int count = 0;
            double bestArea = 0;
            double[] bestBbox = null;
            string bestLayer = null;
            CadRingKey bestKey = CadRingKey.Empty;
            bool bestKeyValid = false;
            long work = 0;

            foreach (var c in curves)
            {
                // A closed ring needs at least four stored vertices.
                if (c == null || !c.Closed || c.X == null || c.X.Length < 4) continue;
                work += c.X.Length;
                // The budget is checked after charging the ring, so one oversized ring is enough
                // to stop the scan. The caller gets null, never a best-so-far.
                if (work > maxWork || (abort != null && abort())) return null;
                double ax = Math.Abs(CadGeometry2d.SignedArea(c.X, c.Y));
                // The cheap area test runs first, so the costlier rectangle fit only runs on large
                // rings.
                if (ax < minArea) continue;
                // MinAreaRect is charged against the budget so a huge closed ring
                // can't pin the digest thread.
                work += c.X.Length * 4;
                if (work > maxWork) return null;
                double w, h; CadGeometry2d.MinAreaRect(c.X, c.Y, out w, out h);
                double rect = w * h;
                // ax / rect is the fill ratio. An L-shaped ring at 0.75 of its rectangle is
                // rejected at the default 0.8.
                if (!(rect > 0) || ax / rect < rectFill) continue;
                // Count includes every qualifying ring, not only the one reported.
                count++;
                // Best candidate by area, ties broken by the rotation-invariant ring
                // key, so the result does not depend on enumeration order.
                var key = CadGeometry2d.RingKeyOf(c.X, c.Y);
                // Equal area with a key not smaller than the best keeps the current best, so the
                // smallest key wins ties.
                if (ax < bestArea || (ax == bestArea && bestKeyValid && key.CompareTo(bestKey) >= 0)) continue;
                bestKey = key; bestKeyValid = true;
                bestArea = ax; bestLayer = c.Layer;
                // The bbox is axis-aligned and taken from the vertices, unlike the rotated
                // rectangle used for the fill test.
                double minX = c.X[0], maxX = c.X[0], minY = c.Y[0], maxY = c.Y[0];
                for (int i = 1; i < c.X.Length; i++)
                {
                    if (c.X[i] < minX) minX = c.X[i];
                    if (c.X[i] > maxX) maxX = c.X[i];
                    if (c.Y[i] < minY) minY = c.Y[i];
                    if (c.Y[i] > maxY) maxY = c.Y[i];
                }
                bestBbox = new[] { Math.Round(minX, 1), Math.Round(minY, 1),
                                     Math.Round(maxX, 1), Math.Round(maxY, 1) };
            }
            if (count == 0) return null;
            return new CadDigestFrame
            {
                Count = count,
                Area = Math.Round(bestArea, 1),
                BBox = bestBbox,
                Layer = bestLayer
            };
        }

        static double Round2(double v) => Math.Round(v, 2);
    }
}
