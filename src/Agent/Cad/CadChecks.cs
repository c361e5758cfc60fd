using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    // Post-resolve geometric metrics — research- and
    // GH-authoring-facing figures, NOT scored, NOT gates. Pure (no Rhino, no shipped
    // artifact read-back): operate on the CadSolidSpec intent list + CadRegion list.
    // SECURITY/PERF: every N² scan is bounded (sample caps / work budgets) so a
    // pathological plan degrades to "not computed" (-1), never a hang.
    public static class CadChecks
    {
        // The O(N²) connectivity sample cap ("first 50 open ends").
        public const int MaxOpenEndSamples = 50;

        // Exact path handles ≤ this many solids (the unit-tested 3-wall goldens stay exact);
        // larger inputs go coarse (bbox sweep, pair-capped) so number/pair checks always run.
        public const int ExactOverlapCeiling = 400;

        // Exact-path containment-test budget, shared by all ring tests of one overlap scan;
        // when it runs out the count falls back to the coarse path.
        public const long DefaultOverlapWork = 20000000L;

        // Coarse sweep ceiling: the sweep prunes by x, then tests the bbox of each surviving
        // pair; the budget stops bbox-clustered layouts from running away.
        public const long DefaultCoarseWork = 20000000L;

        // Reported overlap ceiling in coarse mode; finite so the loops stay bounded even
        // in dense clusters.
        public const int MaxOverlapPairs = 20000;

        // Share of totalLength taken up by the solids' outlines (outer perimeters plus
        // hole perimeters). 0 when there are no solids or no positive total length.
        public static double LengthConsumedRatio(IList<CadSolidSpec> solids, double totalLength)
        {
            if (solids == null || !(totalLength > 0)) return 0;
            double len = 0;
            foreach (var s in solids)
            {
                if (s == null) continue;
                len += s.Perimeter;
                foreach (var h in s.Holes)
                {
                    if (h == null || h.Length < 2 || h[0] == null) continue;
                    len += CadGeometry2d.Perimeter(h[0], h[1]);
                }
            }
            return len / totalLength;
        }

        // Overlap count result. Exact is true for a completed exact-path scan; coarse results
        // set Exact=false, cancellation sets Aborted=true, and a hit cap sets Capped=true
        // with CapReason.
        public sealed class CadOverlapCount
        {
            public int Count;
            public bool Exact;
            public bool Capped;
            public string CapReason;
            public bool Aborted;
        }

        // SECURITY/PERF: every N² metric path shares one meter so a single
        // cap() call cannot be reset by calling a sibling loop. Reuse one instance across
        // the overlap scan, RingsOverlap family, and boundary-delta open-end sampling.
        internal sealed class WorkMeter
        {
            public long Work;
            public long Budget = long.MaxValue;
            public Func<bool> Abort;
            public bool Exhausted;
            public bool Cancelled;

            public bool Stop()
            {
                if (Exhausted) return true;
                if (Work > Budget)
                {
                    Exhausted = true;
                    return true;
                }
                if (Abort != null && Abort()) { Exhausted = true; Cancelled = true; return true; }
                return false;
            }
        }

        // Count unordered distinct plan pairs (P,Q). Two routes:
        //   - EXACT (≤ ExactOverlapCeiling solids): bbox cull then ring containment
        //     on BOTH solids' faces until budget; cancellation returns Exact=false/Aborted=true,
        //     an exhausted budget falls back to COARSE.
        //   - COARSE (> ceiling): sweep-prune bbox pairs, bbox-only test — O(n log n + k),
        //     sets Exact=false and Capped=true (reason coarse_work/pairs) if a cap is hit so
        //     the number is never silently under-reported, and Aborted for signal
        //     cancellation (distinct from a genuine 0 count).
        public static CadOverlapCount CountOverlapsDetailed(IList<CadSolidSpec> solids,
            long workBudget = DefaultOverlapWork, Func<bool> abort = null,
            long coarseBudget = DefaultCoarseWork, int maxPairs = MaxOverlapPairs)
        {
            var r = new CadOverlapCount { Exact = true };
            if (solids == null || solids.Count < 2) return r;
            // Cancellation before any scan returns Aborted with Count 0, so callers can tell it
            // apart from a genuine zero overlap count.
            if (abort != null && abort()) { r.Aborted = true; r.Exact = false; return r; }
            if (solids.Count > ExactOverlapCeiling)
                return Coarse(solids, coarseBudget, abort, maxPairs);
            // A non-positive budget means unlimited. This one meter is shared by every ring test
            // below, so the budget covers the whole scan, not each pair.
            var meter = new WorkMeter { Budget = workBudget > 0 ? workBudget : long.MaxValue, Abort = abort };
            int n = 0;
            for (int p = 0; p < solids.Count; p++)
            {
                var a = solids[p]; if (a == null) continue;
                // Abort is polled once per outer solid here; inside the pair loop it is polled by
                // the meter's Stop calls.
                if (abort != null && abort()) { r.Aborted = true; r.Exact = false; return r; }
                for (int q = p + 1; q < solids.Count; q++)
                {
                    var b = solids[q]; if (b == null) continue;
                    if (!BBoxHit(a, b)) continue;
                    // Checked before RingsOverlap as well as after. Once the meter is exhausted,
                    // every later RingsOverlap would return false at once and make the count look
                    // lower than it is.
                    if (meter.Exhausted)
                    {
                        if (meter.Cancelled) { r.Aborted = true; r.Exact = false; return r; }
                        // An exhausted budget discards the partial exact count and restarts from
                        // scratch on the coarse path, which has its own budget. The result is then
                        // Exact=false.
                        return Coarse(solids, coarseBudget, abort, maxPairs);
                    }
                    bool hit = RingsOverlap(a, b, meter);
                    if (meter.Exhausted)
                    {
                        if (meter.Cancelled) { r.Aborted = true; r.Exact = false; return r; }
                        return Coarse(solids, coarseBudget, abort, maxPairs);
                    }
                    // Only pairs that passed both the bbox cull and the ring test count. Null
                    // entries are skipped on both sides, so they never form a pair.
                    if (hit) n++;
                }
            }
            r.Count = n;
            return r;
        }

        // Backward-compaptible thin wrapper.
        public static int CountOverlaps(IList<CadSolidSpec> solids, out bool exact,
            long workBudget = DefaultOverlapWork, Func<bool> abort = null)
        {
            // Coarse fallback, cap and abort flags are dropped here. A capped or aborted run shows
            // up only as exact=false with a possibly low count.
            var r = CountOverlapsDetailed(solids, workBudget, abort);
            exact = r.Exact;
            return r.Count;
        }

        private static bool BBoxHit(CadSolidSpec a, CadSolidSpec b)
        {
            // The tests are strict: boxes that only touch along a face, in z or in plan, do not
            // count as a hit. For example, a wall with Z0=0 and Height=3000 and one with Z0=3000
            // do not overlap.
            if (a.Z0 + a.Height <= b.Z0 || b.Z0 + b.Height <= a.Z0) return false;
            return !(a.MaxX <= b.MinX) && !(b.MaxX <= a.MinX) && !(a.MaxY <= b.MinY) && !(b.MaxY <= a.MinY);
        }

        // ---- coarse broad path (box-only Intent JSON mode) --------------------------
        // Sweep-prune on x (solids sorted by MinX; the active list drops solids whose
        // MaxX lies left of the current MinX), then a full 3-D bbox test per surviving
        // pair. Bounded by the separate work budget and the pair cap.
        private static CadOverlapCount Coarse(IList<CadSolidSpec> solids,
            long budget, Func<bool> abort, int maxPairs)
        {
            var r = new CadOverlapCount { Exact = false };
            var sorted = new List<CadSolidSpec>(solids.Count);
            // Nulls are filtered out before sorting, because CanonicalCompare dereferences both
            // arguments.
            foreach (var s in solids) if (s != null) sorted.Add(s);
            if (sorted.Count < 2) return r;
            if (abort != null && abort()) { r.Aborted = true; return r; }
            // The full-key sort makes the visit order, and so the point where a cap cuts in,
            // depend only on geometry and not on the input order.
            sorted.Sort(CanonicalCompare);
            var meter = new WorkMeter { Budget = budget > 0 ? budget : long.MaxValue, Abort = abort };
            var active = new List<CadSolidSpec>();
            int n = 0;
            for (int i = 0; i < sorted.Count; i++)
            {
                var a = sorted[i];
                // Abort is polled every 1024 solids, on i = 0, 1024, 2048 and so on, to keep the
                // delegate cost off the inner loop.
                if ((i & 1023) == 0 && abort != null && abort()) { r.Aborted = true; return r; }
                int w = 0;
                for (int k = 0; k < active.Count; k++)
                {
                    var b = active[k];
                    // Solids whose MaxX is at or left of the current MinX are dropped from the
                    // active list for good. Later solids have a MinX at least as large, so those
                    // entries can never overlap them again.
                    if (b.MaxX <= a.MinX) continue;
                    // The active list is compacted in place: survivors shift down to index w, and
                    // the tail is trimmed after the loop.
                    active[w++] = b;
                    meter.Work++;
                    if (meter.Stop())
                    {
                        // Trimmed even though the method returns next, so the list never holds
                        // stale duplicate entries.
                        active.RemoveRange(w, active.Count - w);
                        if (meter.Cancelled) { r.Aborted = true; return r; }
                        r.Count = n;
                        r.Capped = true;
                        r.CapReason = "coarse_work";
                        return r;
                    }
                    if (BBoxHit(b, a))
                    {
                        // Reaching maxPairs stops the scan with Count equal to maxPairs. The true
                        // number may be higher, which is why Capped is set.
                        if (++n >= maxPairs)
                        {
                            r.Count = n;
                            r.Capped = true;
                            r.CapReason = "pairs";
                            return r;
                        }
                    }
                }
                active.RemoveRange(w, active.Count - w);
                active.Add(a);
            }
            r.Count = n;
            return r;
        }

        private static int CanonicalCompare(CadSolidSpec a, CadSolidSpec b)
        {
            int c = a.MinX.CompareTo(b.MinX); if (c != 0) return c;
            c = a.MinY.CompareTo(b.MinY); if (c != 0) return c;
            c = a.MaxX.CompareTo(b.MaxX); if (c != 0) return c;
            c = a.MaxY.CompareTo(b.MaxY); if (c != 0) return c;
            c = a.Z0.CompareTo(b.Z0); if (c != 0) return c;
            return a.Height.CompareTo(b.Height);
        }

        // ---- exact ring logic -------------------------------------------------------
        public static bool RingsOverlap(CadSolidSpec a, CadSolidSpec b)
        {
            return RingsOverlap(a, b, new WorkMeter());
        }

        internal static bool RingsOverlap(CadSolidSpec a, CadSolidSpec b, WorkMeter m)
        {
            // A missing outer ring counts as no overlap rather than throwing.
            if (a == null || b == null || a.OuterX == null || b.OuterX == null) return false;
            // Each side's edge midpoints are tested inside the other side first, which is cheap.
            // Edge crossing is the more costly fallback and catches cases where neither side's
            // sampled midpoints land inside the other.
            if (AnyVertexInside(a, b, m)) return true;
            // A false result from an exhausted meter is not a real "no overlap". Callers must
            // check m.Exhausted before trusting it.
            if (m.Exhausted) return false;
            if (AnyVertexInside(b, a, m)) return true;
            if (m.Exhausted) return false;
            return EdgesCross(a, b, m);
        }

        public static bool EdgesCross(CadSolidSpec a, CadSolidSpec b)
        {
            return EdgesCross(a, b, new WorkMeter());
        }

        internal static bool EdgesCross(CadSolidSpec a, CadSolidSpec b, WorkMeter m)
        {
            foreach (var ra in Rings(a))
                foreach (var rb in Rings(b))
                {
                    // When the budget is hit this returns false, which looks like "no crossing".
                    // The caller's Exhausted check is what tells the two apart.
                    if (m.Stop()) return false;
                    if (RingEdgesCross(ra[0], ra[1], rb[0], rb[1], m)) return true;
                }
            return false;
        }

        private static bool RingEdgesCross(double[] ax, double[] ay, double[] bx, double[] by, WorkMeter m)
        {
            int na = ax.Length, nb = bx.Length;
            // Rings with fewer than 3 vertices have no area and never cross.
            if (na < 3 || nb < 3) return false;
            for (int i = 0; i < na; i++)
            {
                if (m.Stop()) return false;
                // The modulo closes the ring: the last vertex connects back to vertex 0.
                int i2 = (i + 1) % na;
                for (int j = 0; j < nb; j++)
                {
                    m.Work++;
                    int j2 = (j + 1) % nb;
                    if (CadGapBridge.SegmentsIntersect(ax[i], ay[i], ax[i2], ay[i2],
                        bx[j], by[j], bx[j2], by[j2]))
                        return true;
                }
            }
            return false;
        }

        private static IEnumerable<double[][]> Rings(CadSolidSpec s)
        {
            // The outer ring is yielded only when both coordinate arrays exist with equal lengths.
            // Otherwise only the holes are compared.
            if (s.OuterX != null && s.OuterY != null && s.OuterX.Length == s.OuterY.Length)
                yield return new[] { s.OuterX, s.OuterY };
            if (s.Holes == null) yield break;
            foreach (var h in s.Holes)
            {
                // Defensive vs deserialized/hand-built specs: a malformed or length-
                // mismatched hole must degrade (not count), never throw mid-dump.
                if (h == null || h.Length < 2 || h[0] == null || h[1] == null
                    || h[0].Length != h[1].Length) continue;
                yield return h;
            }
        }

        private static bool AnyVertexInside(CadSolidSpec probe, CadSolidSpec host, WorkMeter m)
        {
            int np = probe.OuterX.Length;
            // At most about 16 edge midpoints are sampled. For example, 100 vertices gives step 6,
            // so 17 midpoints are tested. This is a sampled test, not a complete one.
            int step = Math.Max(1, np / 16);
            for (int i = 0; i < np; i += step)
            {
                if (m.Stop()) return false;
                int j = (i + 1) % np;
                // Edge midpoints are used rather than the vertices themselves, so that walls which
                // merely share corner points do not count as overlapping.
                double mx = (probe.OuterX[i] + probe.OuterX[j]) / 2.0;
                double my = (probe.OuterY[i] + probe.OuterY[j]) / 2.0;
                // The cost charged is proportional to the host ring size, since PointInPolygon
                // walks every host vertex.
                m.Work += host.OuterX.Length;
                if (!CadGeometry2d.PointInPolygon(mx, my, host.OuterX, host.OuterY)) continue;
                bool inHole = false;
                // Assumes Holes is non-null. Unlike Rings, there is no null check on the
                // collection itself here.
                foreach (var h in host.Holes)
                {
                    if (h == null || h.Length < 2 || h[0] == null) continue;
                    m.Work += h[0].Length;
                    if (m.Stop()) return false;
                    // A midpoint inside one of the host's holes does not count as overlap.
                    if (CadGeometry2d.PointInPolygon(mx, my, h[0], h[1])) { inHole = true; break; }
                }
                if (!inHole) return true;
            }
            return false;
        }

        // Rough coverage: area of the solids' combined bbox over the area of the sources'
        // combined bbox (multi-source Groups are unioned), clamped to [0, 1].
        // -1 when there is no source with bounds / no solid.
        public static double BBoxCoverage(IList<CadSolidSpec> solids, CadSegmentSet source)
        {
            var wrap = source != null ? new List<CadSegmentSet> { source } : null;
            return BBoxCoverage(solids, wrap);
        }

        public static double BBoxCoverage(IList<CadSolidSpec> solids, IList<CadSegmentSet> sources)
        {
            if (solids == null || solids.Count == 0 || sources == null || sources.Count == 0) return -1;
            // Seeded at the extremes so the first bounded source sets every edge.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            bool any = false;
            foreach (var src in sources)
            {
                if (src == null || !src.HasBounds) continue;
                any = true;
                if (src.MinX < minX) minX = src.MinX;
                if (src.MinY < minY) minY = src.MinY;
                if (src.MaxX > maxX) maxX = src.MaxX;
                if (src.MaxY > maxY) maxY = src.MaxY;
            }
            if (!any) return -1;
            double rw = maxX - minX, rh = maxY - minY;
            // A zero-area source box would divide by zero. For example, a plan that is a single
            // horizontal line has rh = 0, so the result is -1.
            if (!(rw > 0) || !(rh > 0)) return -1;
            double sMinX = double.MaxValue, sMinY = double.MaxValue, sMaxX = double.MinValue, sMaxY = double.MinValue;
            foreach (var s in solids)
            {
                if (s == null) continue;
                if (s.MinX < sMinX) sMinX = s.MinX;
                if (s.MinY < sMinY) sMinY = s.MinY;
                if (s.MaxX > sMaxX) sMaxX = s.MaxX;
                if (s.MaxY > sMaxY) sMaxY = s.MaxY;
            }
            // This is true only when every solid was null, because the seed values were never
            // replaced.
            if (sMinX > sMaxX) return -1;
            // This is the ratio of the two boxes' areas, not a true intersection. Solids that
            // reach beyond the source box push it above 1, which the clamp below then hides.
            double coverage = ((sMaxX - sMinX) * (sMaxY - sMinY)) / (rw * rh);
            if (coverage < 0) coverage = 0;
            if (coverage > 1) coverage = 1;
            return Math.Round(coverage, 3);
        }

        // Fold measured facts into the result: degenerate solid count, built wall length
        // (longest edge per solid) and region area statistics.
        public static void Measure(CadCheckResult r, IList<CadSolidSpec> solids, IList<CadRegion> regions)
        {
            if (solids != null)
                foreach (var s in solids)
                {
                    // A degenerate solid is counted and left out of the built wall length. The
                    // negated comparisons also treat NaN height or area as degenerate.
                    if (s == null || s.OuterX == null || s.OuterX.Length < 3 || !(s.Height > 0) || !(s.FootprintArea > 0))
                    { r.DegenerateSolids++; continue; }
                    // Only the longest outline edge is added, as the solid's run length. For a
                    // 200×5000 rectangle this adds 5000, not the perimeter.
                    r.WallLenBuilt += LongestEdge(s);
                }
            if (regions != null && regions.Count > 0)
            {
                var areas = new List<double>(regions.Count);
                foreach (var reg in regions) if (reg != null && reg.Area > 0) areas.Add(reg.Area);
                if (areas.Count > 0)
                {
                    areas.Sort();
                    // This is the upper median for even counts. For example, the areas [1, 2, 3,
                    // 4] give 3.
                    r.RegionAreaMedian = areas[areas.Count / 2];
                    // The P90 index is floor(0.9n), clamped to the last element. For n = 10 that
                    // is index 9, the maximum.
                    r.RegionAreaP90 = areas[Math.Min(areas.Count - 1, (int)(areas.Count * 0.9))];
                    r.RegionAreaMax = areas[areas.Count - 1];
                }
            }
        }

        private static double LongestEdge(CadSolidSpec s)
        {
            double best = 0;
            int n = s.OuterX.Length;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double d = CadGeometry2d.Dist(s.OuterX[i], s.OuterY[i], s.OuterX[j], s.OuterY[j]);
                if (d > best) best = d;
            }
            return best;
        }

        public static double Quantile(IList<double> values, double p)
        {
            if (values == null || values.Count == 0) return -1;
            var sorted = new List<double>(values);
            sorted.Sort();
            // This is nearest-rank with rounding. For example, p = 0.5 over 4 values gives
            // round(1.5) = 2 with banker's rounding, which is the third value. Values of p outside
            // [0, 1] are clamped to the ends.
            int i = (int)Math.Round(p * (sorted.Count - 1));
            if (i < 0) i = 0;
            if (i >= sorted.Count) i = sorted.Count - 1;
            return sorted[i];
        }

        // Post-resolve partition quality: polygons that survive build but are smaller than
        // minArea and thinner than the tolerance band (a sliver a GH user immediately sees).
        // Count, not gate. Min-width threshold is the 4×tool-tolerance band
        // in rect.short terms.
        public static int CountSlivers(IList<CadRegion> allRegions, double minArea, double tolerance)
        {
            if (allRegions == null) return 0;
            // A non-positive tolerance falls back to 1.0, so the band is 4. A tolerance of 0.5
            // gives a band of 2.
            double bandShort = 4.0 * (tolerance > 0 ? tolerance : 1.0);
            int n = 0;
            foreach (var r in allRegions)
            {
                if (r == null) continue;
                // Both conditions must hold: the region must be small and also narrow. A small
                // square region is not a sliver.
                if (r.Area < minArea && r.RectShort <= bandShort) n++;
            }
            return n;
        }
    }
}
