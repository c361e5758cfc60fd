using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    // <summary>
    // Bounded parallel-pair summaries for agent_sketcher_digest.
    //
    // Counts segment pairs that are parallel within a tolerance, lie within a gap
    // window of each other and have OVERLAPPING extents along their direction, and
    // histograms the gaps.
    //
    // Bounded worst case throughout: the scan stops after MaxChecks comparisons or
    // when the index budget trips, and the summary then carries Exhausted and the
    // stop reason instead of counts.
    public static class CadParallelPairs
    {
        /// <summary>
        /// Fields per pair segment: [0] is the angle in radians, [4..7] are x0, y0, x1, y1. Slots 1
        /// to 3 are not read here.
        /// </summary>
        public const int Width = 8;

        public static bool WellFormed(double[] s)
        {
            if (s == null || s.Length < Width) return false;
            for (int k = 0; k < Width; k++)
                if (Double.IsNaN(s[k]) || Double.IsInfinity(s[k])) return false;
            return true;
        }

        public static CadPairScan Scan(List<double[]> segs, CadPairOptions opt)
        {
            if (opt == null) opt = new CadPairOptions();
            var res = new CadPairScan
            {
                BinWidth = Math.Max(1e-9, opt.BinWidth)
            };
            if (segs == null || segs.Count < 2) return res;
            if (!(opt.MaxGap > opt.MinGap) || !(opt.MinGap >= 0)) return res;
            if (!(opt.AngleTolRad >= 0)) return res;

            var prepared = new List<double[]>(segs.Count);
            var grid = new List<CadSegment>(segs.Count);
            foreach (var s in segs)
            {
                // Malformed rows are dropped here, so prepared and grid stay index-aligned; a
                // neighbour index from the grid addresses both lists.
                if (!WellFormed(s)) continue;
                prepared.Add(s);
                grid.Add(new CadSegment
                {
                    X0 = s[4],
                    Y0 = s[5],
                    X1 = s[6],
                    Y1 = s[7]
                });
            }
            res.Total = prepared.Count;
            if (res.Total < 2) return res;
            // A zero budget is reported as exhausted rather than as "no pairs".
            if (opt.MaxChecks <= 0 || opt.MaxIndexWork <= 0)
                return Stop(res, "pair_checks", null);

            // Every candidate is within MaxGap. A capped index means we cannot
            // distinguish "no pair" from "not enough budget to look".
            var index = new SegmentGrid(
                grid,
                Math.Max(1e-9, opt.MaxGap),
                opt.MaxIndexCells);
            if (index.Overflowed)
                return Stop(res, "index_overflow", index);
            index.Budget = opt.MaxIndexWork;
            index.Abort = opt.Abort;

            for (int i = 0; i < prepared.Count; i++)
            {
                // Abort is polled every 256 segments to keep its cost low.
                if (opt.Abort != null && (i & 255) == 0 && opt.Abort())
                    return Stop(res, "aborted", index);
                var a = prepared[i];
                double ang = a[0];
                // u is the unit normal of segment a and v its direction; the gap is measured along
                // u, and overlap along v.
                double ux = -Math.Sin(ang), uy = Math.Cos(ang);
                double vx = Math.Cos(ang), vy = Math.Sin(ang);
                double offA = a[4] * ux + a[5] * uy;
                double alongLo = a[4] * vx + a[5] * vy;
                double alongHi = a[6] * vx + a[7] * vy;
                if (alongLo > alongHi) { double tmp = alongLo; alongLo = alongHi; alongHi = tmp; }
                bool paired = false;
                foreach (int near in index.NearSegment(
                    grid[i].X0, grid[i].Y0, grid[i].X1, grid[i].Y1, opt.MaxGap))
                {
                    if (near == i) continue;
                    if (++res.Checks > opt.MaxChecks)
                        return Stop(res, "pair_checks", index);
                    var b = prepared[near];
                    if (CadBands.AngleDiff(ang, b[0]) > opt.AngleTolRad) continue;
                    // The gap is taken from b's midpoint to a's line, so slightly non-parallel
                    // partners still give one value.
                    double gap = Math.Abs(
                        (b[4] * ux + b[5] * uy + b[6] * ux + b[7] * uy) / 2.0 - offA);
                    if (gap < opt.MinGap || gap > opt.MaxGap) continue;
                    double bLo = b[4] * vx + b[5] * vy;
                    double bHi = b[6] * vx + b[7] * vy;
                    if (bLo > bHi) { double tmp = bLo; bLo = bHi; bHi = tmp; }
                    // Parallel lines within the gap but end to end with no shared extent are not a
                    // pair.
                    if (bHi < alongLo || bLo > alongHi) continue;
                    paired = true;
                    // Each unordered pair is found from both ends, so Pairs counts it twice while
                    // Paired counts segments.
                    res.Pairs++;
                    int bin = (int)Math.Round(gap / res.BinWidth);
                    int seen;
                    res.GapHist.TryGetValue(bin, out seen);
                    res.GapHist[bin] = seen + 1;
                }
                // A stopped query may have skipped neighbours, so the partial counts are
                // discarded.
                if (index.QueryStopped)
                    return Stop(res, index.StopReason, index);
                if (paired) res.Paired++;
            }
            res.IndexWork = index.Work;
            res.IndexCells = index.Cells;
            return res;
        }

        private static CadPairScan Stop(CadPairScan res, string reason, SegmentGrid grid)
        {
            res.Exhausted = true;
            res.StopReason = String.IsNullOrEmpty(reason) ? "budget" : reason;
            if (grid != null)
            {
                res.IndexWork = grid.Work;
                res.IndexCells = grid.Cells;
            }
            res.Paired = 0;
            res.Pairs = 0;
            res.GapHist.Clear();
            return res;
        }
    }

    public sealed class CadPairOptions
    {
        // Optional sampler for long bounded scans (cooperative, no Thread.Abort).
        public Func<bool> Abort;

        public double MinGap = 20;

        public double MaxGap = 400;

        // Parallel tolerance between paired segments.
        public double AngleTolRad = 5.0 * Math.PI / 180.0;

        // Gap histogram bin width.
        public double BinWidth = 8.0;

        // Comparison budget; exceeding it stops the scan and clears the counts.
        public long MaxChecks = 8000000;

        // Spatial index query budget.
        public long MaxIndexWork = 8000000;

        // Spatial index cell cap.
        public long MaxIndexCells = 4000000;
    }

    // <summary>Bounded scan summary.</summary>
    public sealed class CadPairScan
    {
        public int Total;
        public int Paired;
        public long Pairs;
        public long Checks;
        public long IndexWork;
        public long IndexCells;

        // True when a budget tripped or the scan was aborted - Paired, Pairs and
        // GapHist are then cleared.
        public bool Exhausted;
        public string StopReason;

        public readonly Dictionary<int, int> GapHist = new Dictionary<int, int>();

        public double BinWidth;

        /// <summary>
        /// -1 marks an exhausted scan, so it cannot be mistaken for a real zero ratio.
        /// </summary>
        public double Ratio => Exhausted
            ? -1
            : (Total <= 0 ? 0 : (double)Paired / Total);
    }
}
