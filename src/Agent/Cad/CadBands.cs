using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    // <summary>
    // Wall bands from cleaned line work: the "keep the pairs" version of CadParallelPairs.Scan.
    //
    //   Pair   — every stroke is tested against the strokes a SegmentGrid finds within
    //            MaxThickness, with Scan's pair test: parallel within the angle tolerance, the
    //            partner's midpoint at a face distance in [MinThickness, MaxThickness] from the
    //            longer stroke's line, and enough shared extent along it. Pairs with a stroke
    //            that is a chord of a drawn arc are skipped (a straight band cannot follow it).
    //   Merge  — pairs on the same two face lines join into one run while the along gap
    //            between them is at most MaxRunGap, so a wall broken by doors stays one band.
    //   Bands  — each run gives the strokes on its low and high face, the face lines, the
    //            centre line, the thickness and the extent.
    //
    // Bounded like Scan, with the CadPairOptions budgets: a tripped budget refuses the whole
    // run (BudgetExceeded, no bands) instead of returning part of it.
    public static class CadBands
    {
        // A stroke is an arc chord when one of its ends meets another stroke's end at a turn in
        // this window: tessellated arcs turn a few degrees per chord, straight runs split into
        // pieces turn not at all, and wall corners turn far more.
        private const double ArcJoinMinRad = 0.2 * Math.PI / 180.0;
        private const double ArcJoinMaxRad = 20.0 * Math.PI / 180.0;

        // Pairs kept for the merge, each with its frame; past this the run is refused.
        private const int MaxPairs = 1000000;

        // Frame of one kept pair, taken from its longer stroke: direction, the two face
        // offsets, the shared along range, and one world point on each face.
        private struct PairFrame
        {
            public double Angle, Dx, Dy;
            public double Low, High;
            public double S0, S1;
            public double LowX, LowY, HighX, HighY;
        }

        /// <summary>
        /// Difference of two line angles in radians, modulo π, in [0, π/2]: a stroke and its
        /// reverse are the same line. For example 10° and 175° differ by 15°.
        /// </summary>
        public static double AngleDiff(double a, double b)
        {
            double d = Math.Abs(a - b) % Math.PI;
            return d > Math.PI / 2.0 ? Math.PI - d : d;
        }

        public static CadBandsResult Build(CadSegmentSet segments, CadBandsOptions opt)
        {
            opt = opt ?? new CadBandsOptions();
            var res = new CadBandsResult();
            if (segments == null || segments.Segments.Count == 0) return res;
            double tolRad = opt.AngleToleranceDeg * Math.PI / 180.0;
            if (!(opt.MaxThickness > opt.MinThickness) || !(opt.MinThickness >= 0) || !(tolRad >= 0)) return res;
            var budget = new CadPairOptions();
            var segs = segments.Segments;
            // Zero or negative tolerance falls back to 1, as in the gap bridge.
            double tol = segments.Tolerance > 0 ? segments.Tolerance : 1.0;

            // Rows in the CadParallelPairs layout ([0] angle, [4..7] x0, y0, x1, y1), with the
            // length in slot 1. Rows stay aligned with the source list, so Low and High can hold
            // source indices; strokes without a length get no row and are never paired.
            var rows = new double[segs.Count][];
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                double len = s.Length();
                if (!(len > 0)) continue;
                var row = new double[CadParallelPairs.Width];
                row[0] = Math.Atan2(s.Y1 - s.Y0, s.X1 - s.X0);
                row[1] = len;
                row[4] = s.X0; row[5] = s.Y0; row[6] = s.X1; row[7] = s.Y1;
                if (!CadParallelPairs.WellFormed(row)) continue;
                rows[i] = row;
                res.SegmentsIn++;
            }
            if (res.SegmentsIn < 2) return res;

            // Every partner lies within MaxThickness. A capped index cannot tell "no pair" from
            // "not enough budget to look".
            var grid = new SegmentGrid(segs, Math.Max(1e-9, opt.MaxThickness), budget.MaxIndexCells);
            if (grid.Overflowed) return Stop(res, "index_cells", grid, null);
            grid.Budget = budget.MaxIndexWork;
            grid.Abort = opt.Abort;

            var pairA = new List<int>();
            var pairB = new List<int>();
            var paired = new bool[segs.Count];
            var arc = new sbyte[segs.Count];   // 0 not yet known, 1 arc chord, -1 not
            for (int i = 0; i < segs.Count; i++)
            {
                // Abort is polled every 256 strokes to keep its cost low, as in Scan.
                if (opt.Abort != null && (i & 255) == 0 && opt.Abort()) return Stop(res, "aborted", grid, null);
                if (rows[i] == null) continue;
                var g = segs[i];
                foreach (int j in grid.NearSegment(g.X0, g.Y0, g.X1, g.Y1, opt.MaxThickness))
                {
                    // Each unordered pair is tested once, from its lower index.
                    if (j <= i || rows[j] == null) continue;
                    if (++res.PairChecks > budget.MaxChecks) return Stop(res, "pair_checks", grid, null);
                    if (!Facing(rows[i], rows[j], tolRad, opt)) continue;
                    if (IsArcChord(i, segs, rows, grid, tol, arc) || IsArcChord(j, segs, rows, grid, tol, arc))
                    {
                        res.ArcPairsSkipped++;
                        continue;
                    }
                    if (pairA.Count >= MaxPairs) return Stop(res, "pairs", grid, null);
                    pairA.Add(i);
                    pairB.Add(j);
                    paired[i] = paired[j] = true;
                }
                // A stopped query may have skipped partners, so nothing found so far is trusted.
                if (grid.QueryStopped) return Stop(res, grid.StopReason, grid, null);
            }
            res.PairsFound = pairA.Count;
            foreach (bool p in paired) if (p) res.SegmentsPaired++;
            res.IndexCells = grid.Cells;
            res.IndexWork = grid.Work;
            if (pairA.Count == 0) return res;

            int np = pairA.Count;
            var frames = new PairFrame[np];
            var lines = new List<CadSegment>(np);
            for (int p = 0; p < np; p++)
            {
                frames[p] = Frame(rows[pairA[p]], rows[pairB[p]]);
                double c = (frames[p].Low + frames[p].High) / 2.0;
                // The pair's centre line over its shared range indexes it for the merge.
                lines.Add(new CadSegment
                {
                    X0 = frames[p].S0 * frames[p].Dx - c * frames[p].Dy,
                    Y0 = frames[p].S0 * frames[p].Dy + c * frames[p].Dx,
                    X1 = frames[p].S1 * frames[p].Dx - c * frames[p].Dy,
                    Y1 = frames[p].S1 * frames[p].Dy + c * frames[p].Dx,
                });
            }

            // The run index draws on what the pair index left of the same budgets.
            long cellsLeft = budget.MaxIndexCells - grid.Cells;
            long workLeft = budget.MaxIndexWork - grid.Work;
            if (cellsLeft <= 0) return Stop(res, "index_cells", grid, null);
            if (workLeft <= 0) return Stop(res, "index_work", grid, null);
            double reach = Math.Max(opt.MaxRunGap, 0.0);
            var runs = new SegmentGrid(lines, Math.Max(reach, opt.MaxThickness), cellsLeft)
            {
                Budget = workLeft,
                Abort = opt.Abort,
            };
            if (runs.Overflowed) return Stop(res, "index_cells", grid, runs);

            // Union-find over pairs: one set per run.
            var parent = new int[np];
            for (int p = 0; p < np; p++) parent[p] = p;
            // Faces of one line differ only by drawing noise.
            double offTol = 2.0 * tol;
            for (int p = 0; p < np; p++)
            {
                if (opt.Abort != null && (p & 255) == 0 && opt.Abort()) return Stop(res, "aborted", grid, runs);
                var l = lines[p];
                foreach (int q in runs.NearSegment(l.X0, l.Y0, l.X1, l.Y1, reach))
                {
                    if (q <= p) continue;
                    if (++res.MergeChecks > budget.MaxChecks) return Stop(res, "merge_checks", grid, runs);
                    int rp = Find(parent, p), rq = Find(parent, q);
                    if (rp == rq) continue;
                    if (!SameRun(frames[p], frames[q], tolRad, offTol, reach)) continue;
                    // The lower root wins, so a run is named by its first pair.
                    if (rp < rq) parent[rq] = rp; else parent[rp] = rq;
                }
                if (runs.QueryStopped) return Stop(res, runs.StopReason, grid, runs);
            }
            res.IndexCells = grid.Cells + runs.Cells;
            res.IndexWork = grid.Work + runs.Work;

            // Runs in the order of their first pair, which follows the source order.
            var byRun = new Dictionary<int, List<int>>();
            var order = new List<int>();
            for (int p = 0; p < np; p++)
            {
                int r = Find(parent, p);
                List<int> list;
                if (!byRun.TryGetValue(r, out list)) { byRun[r] = list = new List<int>(); order.Add(r); }
                list.Add(p);
            }
            int id = 1;
            for (int k = 0; k < order.Count; k++)
            {
                if (opt.Abort != null && (k & 255) == 0 && opt.Abort()) return Stop(res, "aborted", grid, runs);
                double p0, p1;
                CadBand band = MakeBand(byRun[order[k]], pairA, pairB, rows, out p0, out p1);
                if (band == null) continue;
                // A corner is closed once: a reach that runs into an earlier band's wall stops at
                // that wall's near face, so two walls meeting at an L do not both fill the corner.
                foreach (CadBand other in res.Bands) TrimReach(band, other, p0, p1, tolRad);
                band.Id = id++;
                res.Bands.Add(band);
            }
            return res;
        }

        // Where the earlier band's two faces cross this band's centre line, in this band's along
        // coordinate; when that stretch lies in this band's reach past its faces (p0/p1) and within
        // the other band's extent, the reach ends at the near face.
        private static void TrimReach(CadBand band, CadBand other, double p0, double p1, double tolRad)
        {
            double dn = band.Dx * other.Nx + band.Dy * other.Ny;
            if (AngleDiff(Math.Atan2(band.Dy, band.Dx), Math.Atan2(other.Dy, other.Dx)) <= tolRad || Math.Abs(dn) < 1e-9) return;
            double c = band.Offset * (band.Nx * other.Nx + band.Ny * other.Ny);
            double a = (other.LowOffset - c) / dn, b = (other.HighOffset - c) / dn;
            double sA = Math.Min(a, b), sB = Math.Max(a, b);
            double x, y;
            band.Point((sA + sB) / 2.0, band.Offset, out x, out y);
            double t = x * other.Dx + y * other.Dy;
            if (t < other.S0 || t > other.S1) return;
            if (sB > band.S0 && sA < p0) band.S0 = Math.Min(p0, Math.Max(band.S0, sB));
            if (sA < band.S1 && sB > p1) band.S1 = Math.Max(p1, Math.Min(band.S1, sA));
        }

        // Scan's pair test, measured on the longer stroke a: the partner b's midpoint lies at a
        // face distance in [MinThickness, MaxThickness] from a's line, and the two share enough
        // extent along it.
        private static bool Facing(double[] p, double[] q, double tolRad, CadBandsOptions opt)
        {
            double[] a = p[1] >= q[1] ? p : q;
            double[] b = ReferenceEquals(a, p) ? q : p;
            if (AngleDiff(a[0], b[0]) > tolRad) return false;
            double ux = -Math.Sin(a[0]), uy = Math.Cos(a[0]);
            double vx = Math.Cos(a[0]), vy = Math.Sin(a[0]);
            double gap = Math.Abs(
                (b[4] * ux + b[5] * uy + b[6] * ux + b[7] * uy) / 2.0 - (a[4] * ux + a[5] * uy));
            if (gap < opt.MinThickness || gap > opt.MaxThickness) return false;
            double aLo = a[4] * vx + a[5] * vy, aHi = a[6] * vx + a[7] * vy;
            if (aLo > aHi) { double t = aLo; aLo = aHi; aHi = t; }
            double bLo = b[4] * vx + b[5] * vy, bHi = b[6] * vx + b[7] * vy;
            if (bLo > bHi) { double t = bLo; bLo = bHi; bHi = t; }
            double overlap = Math.Min(aHi, bHi) - Math.Max(aLo, bLo);
            // Without an explicit MinOverlap a pair needs MinOverlapAbsolute, or half the shorter
            // stroke when that is less: a 300 stroke then needs 150.
            double need = opt.MinOverlap >= 0 ? opt.MinOverlap : Math.Min(opt.MinOverlapAbsolute, 0.5 * b[1]);
            return overlap > 0 && overlap >= need;
        }

        private static bool IsArcChord(int k, List<CadSegment> segs, double[][] rows, SegmentGrid grid, double tol, sbyte[] memo)
        {
            if (memo[k] != 0) return memo[k] > 0;
            var s = segs[k];
            bool chord = Joint(k, s.X0, s.Y0, segs, rows, grid, tol) || Joint(k, s.X1, s.Y1, segs, rows, grid, tol);
            // A query the budget stopped may have missed a joint; the caller then refuses the
            // run, so the memo is never read wrong.
            memo[k] = (sbyte)(chord ? 1 : -1);
            return chord;
        }

        // True when another stroke ends at (x, y), within tol, at an arc-like turn from stroke k.
        private static bool Joint(int k, double x, double y, List<CadSegment> segs, double[][] rows, SegmentGrid grid, double tol)
        {
            foreach (int m in grid.Near(x, y, tol))
            {
                if (m == k || rows[m] == null) continue;
                var g = segs[m];
                if (CadGeometry2d.Dist(x, y, g.X0, g.Y0) > tol && CadGeometry2d.Dist(x, y, g.X1, g.Y1) > tol) continue;
                double turn = AngleDiff(rows[k][0], rows[m][0]);
                if (turn >= ArcJoinMinRad && turn <= ArcJoinMaxRad) return true;
            }
            return false;
        }

        private static PairFrame Frame(double[] p, double[] q)
        {
            double[] a = p[1] >= q[1] ? p : q;
            double[] b = ReferenceEquals(a, p) ? q : p;
            // The heading is folded into [0, π), so pairs of one line share their normal except
            // right at the fold; SameRun orders the faces, which covers that case.
            double ang = a[0];
            if (ang < 0) ang += Math.PI;
            if (ang >= Math.PI) ang -= Math.PI;
            var f = new PairFrame { Angle = ang, Dx = Math.Cos(ang), Dy = Math.Sin(ang) };
            double nx = -f.Dy, ny = f.Dx;
            double na = (a[4] + a[6]) / 2.0 * nx + (a[5] + a[7]) / 2.0 * ny;
            double nb = (b[4] + b[6]) / 2.0 * nx + (b[5] + b[7]) / 2.0 * ny;
            f.Low = Math.Min(na, nb);
            f.High = Math.Max(na, nb);
            double aLo = a[4] * f.Dx + a[5] * f.Dy, aHi = a[6] * f.Dx + a[7] * f.Dy;
            if (aLo > aHi) { double t = aLo; aLo = aHi; aHi = t; }
            double bLo = b[4] * f.Dx + b[5] * f.Dy, bHi = b[6] * f.Dx + b[7] * f.Dy;
            if (bLo > bHi) { double t = bLo; bLo = bHi; bHi = t; }
            f.S0 = Math.Max(aLo, bLo);
            f.S1 = Math.Min(aHi, bHi);
            double mid = (f.S0 + f.S1) / 2.0;
            f.LowX = mid * f.Dx + f.Low * nx; f.LowY = mid * f.Dy + f.Low * ny;
            f.HighX = mid * f.Dx + f.High * nx; f.HighY = mid * f.Dy + f.High * ny;
            return f;
        }

        // Same run: parallel, both faces on p's face lines (in p's frame), and no more than
        // maxGap between the two shared ranges along them.
        private static bool SameRun(PairFrame p, PairFrame q, double tolRad, double offTol, double maxGap)
        {
            if (AngleDiff(p.Angle, q.Angle) > tolRad) return false;
            double nx = -p.Dy, ny = p.Dx;
            double n0 = q.LowX * nx + q.LowY * ny, n1 = q.HighX * nx + q.HighY * ny;
            if (n0 > n1) { double t = n0; n0 = n1; n1 = t; }
            if (Math.Abs(n0 - p.Low) > offTol || Math.Abs(n1 - p.High) > offTol) return false;
            double qMid = ((q.LowX + q.HighX) * p.Dx + (q.LowY + q.HighY) * p.Dy) / 2.0;
            double half = (q.S1 - q.S0) / 2.0;
            // Negative when the ranges overlap.
            double gap = Math.Max(qMid - half - p.S1, p.S0 - (qMid + half));
            return gap <= maxGap;
        }

        private static CadBand MakeBand(List<int> pairs, List<int> pairA, List<int> pairB, double[][] rows, out double p0, out double p1)
        {
            p0 = p1 = 0;
            var seen = new HashSet<int>();
            var members = new List<int>();
            foreach (int p in pairs)
            {
                if (seen.Add(pairA[p])) members.Add(pairA[p]);
                if (seen.Add(pairB[p])) members.Add(pairB[p]);
            }
            members.Sort();

            // Direction: the length-weighted mean of the strokes' directions, each turned to
            // agree with the longest stroke, then folded so the heading lies in [0, π). The fold
            // ignores a y of rounding size, so a horizontal band points along +x.
            int longest = members[0];
            foreach (int m in members) if (rows[m][1] > rows[longest][1]) longest = m;
            // Directions come from the stroke vectors, not the angle's cos/sin, so an axis-parallel
            // band has an exact frame and its faces land exactly on the drawn lines.
            double rx = (rows[longest][6] - rows[longest][4]) / rows[longest][1], ry = (rows[longest][7] - rows[longest][5]) / rows[longest][1];
            double sx = 0, sy = 0;
            foreach (int m in members)
            {
                double dx = (rows[m][6] - rows[m][4]) / rows[m][1], dy = (rows[m][7] - rows[m][5]) / rows[m][1];
                if (dx * rx + dy * ry < 0) { dx = -dx; dy = -dy; }
                sx += rows[m][1] * dx;
                sy += rows[m][1] * dy;
            }
            double norm = Math.Sqrt(sx * sx + sy * sy);
            if (!(norm > 0)) return null;
            double ux = sx / norm, uy = sy / norm;
            if (uy < -1e-12 || (Math.Abs(uy) <= 1e-12 && ux < 0)) { ux = -ux; uy = -uy; }
            double nx = -uy, ny = ux;

            // The faces split at the mean centre of the pairs; each face line is the
            // length-weighted mean of its strokes' midpoints.
            double centre = 0;
            foreach (int p in pairs) centre += (Normal(rows[pairA[p]], nx, ny) + Normal(rows[pairB[p]], nx, ny)) / 2.0;
            centre /= pairs.Count;
            var band = new CadBand { Dx = ux, Dy = uy, Nx = nx, Ny = ny };
            double lowSum = 0, lowLen = 0, highSum = 0, highLen = 0;
            double m0 = double.MaxValue, m1 = double.MinValue;
            foreach (int m in members)
            {
                double n = Normal(rows[m], nx, ny);
                if (n < centre) { band.Low.Add(m); lowSum += rows[m][1] * n; lowLen += rows[m][1]; }
                else { band.High.Add(m); highSum += rows[m][1] * n; highLen += rows[m][1]; }
                double a = rows[m][4] * ux + rows[m][5] * uy, b = rows[m][6] * ux + rows[m][7] * uy;
                m0 = Math.Min(m0, Math.Min(a, b));
                m1 = Math.Max(m1, Math.Max(a, b));
            }
            if (band.Low.Count == 0 || band.High.Count == 0) return null;
            band.LowOffset = lowSum / lowLen;
            band.HighOffset = highSum / highLen;
            if (!(band.HighOffset > band.LowOffset)) return null;
            band.Thickness = band.HighOffset - band.LowOffset;
            band.Offset = (band.LowOffset + band.HighOffset) / 2.0;

            // Extent: where the faces face each other (the pairs' shared ranges), reaching on
            // along a face stroke by at most one thickness, so an outer face running on to a
            // corner closes it, yet one long stroke shared by several bands does not stretch
            // each of them over its whole length.
            p0 = double.MaxValue; p1 = double.MinValue;
            foreach (int p in pairs)
            {
                double[] a = rows[pairA[p]], b = rows[pairB[p]];
                double aLo = a[4] * ux + a[5] * uy, aHi = a[6] * ux + a[7] * uy;
                if (aLo > aHi) { double t = aLo; aLo = aHi; aHi = t; }
                double bLo = b[4] * ux + b[5] * uy, bHi = b[6] * ux + b[7] * uy;
                if (bLo > bHi) { double t = bLo; bLo = bHi; bHi = t; }
                p0 = Math.Min(p0, Math.Max(aLo, bLo));
                p1 = Math.Max(p1, Math.Min(aHi, bHi));
            }
            band.S0 = Math.Max(m0, p0 - band.Thickness);
            band.S1 = Math.Min(m1, p1 + band.Thickness);
            if (!(band.S1 > band.S0)) return null;
            return band;
        }

        private static double Normal(double[] row, double nx, double ny)
            => (row[4] + row[6]) / 2.0 * nx + (row[5] + row[7]) / 2.0 * ny;

        private static int Find(int[] parent, int p)
        {
            while (parent[p] != p)
            {
                // Path halving keeps the chains short.
                parent[p] = parent[parent[p]];
                p = parent[p];
            }
            return p;
        }

        // A refused run hands back no bands and no pair counts, only how far it got.
        private static CadBandsResult Stop(CadBandsResult res, string reason, SegmentGrid grid, SegmentGrid runs)
        {
            res.BudgetExceeded = true;
            res.BudgetReason = string.IsNullOrEmpty(reason) ? "budget" : reason;
            res.IndexCells = (grid != null ? grid.Cells : 0) + (runs != null ? runs.Cells : 0);
            res.IndexWork = (grid != null ? grid.Work : 0) + (runs != null ? runs.Work : 0);
            res.Bands.Clear();
            res.PairsFound = res.SegmentsPaired = res.ArcPairsSkipped = 0;
            return res;
        }
    }
}
