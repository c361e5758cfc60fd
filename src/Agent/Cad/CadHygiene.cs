using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// CAD → abstract segments — the single shared pipeline.
    /// Steps: never flatten Z, frame-shifted coordinates, adaptive tolerance,
    /// simplify curves, self-bounding border, dedupe, optional DXF hatch boundaries.
    /// </summary>
    public static class CadHygiene
    {
        /// <summary>Default O(N²) NN work budget (inner steps).</summary>
        public const long DefaultNearestWork = 40_000_000L;

        /// <summary>Default nearest-neighbour sample-point cap (2 per segment).
        /// Past this the quantile is skipped entirely instead of looping the whole set.</summary>
        public const long DefaultNearestPoints = 800_000L;

        public static CadHygieneResult Run(IList<CadPolyline> curves, CadHygieneOptions opt,
            double? forcedOriginX = null, double? forcedOriginY = null)
        {
            opt = opt ?? new CadHygieneOptions();
            var result = new CadHygieneResult();
            if (curves == null || curves.Count == 0)
            {
                // With no input, the tolerance is the caller's literal value or, failing that,
                // MinTolerance, so the result set still carries a usable tolerance.
                result.ToleranceChosen = opt.Tolerance ?? opt.MinTolerance;
                result.Set.Tolerance = result.ToleranceChosen;
                return result;
            }

            // 1) Filter by layer and source, then commit to the counted set.
            var counted = new List<CadPolyline>();
            int seen = 0;
            foreach (var cv in curves)            // abort check for large DXFs
            {
                // Abort is polled only once every 4096 curves, because invoking the callback per
                // curve would cost too much on large DXFs.
                if (((++seen) & 0xFFF) == 0 && opt.Abort != null && opt.Abort.Invoke())
                {
                    result.BudgetExceeded = true; result.BudgetReason = "aborted"; return result;
                }
                if (cv == null || cv.X == null || cv.Y == null || cv.X.Length < 2) { result.CurvesDropped++; continue; }
                // Hard curve count guard (below) runs before the O(N) bbox and the
                // tolerance phase; the segment cap only fires later.
                if (opt.Layers != null && opt.Layers.Count > 0
                    && !opt.Layers.Contains(cv.Layer ?? "")) { result.CurvesDropped++; continue; }

                if (cv.FromHatch)
                {
                    if (!opt.IncludeHatchBoundaries) { result.HatchBoundariesSkipped++; result.CurvesDropped++; continue; }
                    result.HatchBoundariesUsed++;
                }
                // Only curves that survived the layer and hatch filters count towards MaxCurves.
                // Hitting the cap returns at once, with no bbox, segments or tolerance set.
                if (counted.Count >= opt.MaxCurves)
                {
                    result.BudgetExceeded = true; result.BudgetReason = "curves"; return result;
                }
                counted.Add(cv);
            }
            result.CurvesIn = counted.Count;
            result.ZFlattenedMax = 0.0;   // NEVER flatten Z.
            result.ZNonZeroCurves = 0;

            // 2) World bbox.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            long n = 0;
            foreach (var cv in counted)
            {
                n += cv.X.Length;
                // True only when the running point total n has just crossed a multiple of 65536.
                // This polls abort about once per 65536 points rather than once per curve.
                if ((n & 0xFFFF) < cv.X.Length && opt.Abort != null && opt.Abort.Invoke())
                { result.BudgetExceeded = true; result.BudgetReason = "aborted"; return result; }
                for (int i = 0; i < cv.X.Length; i++)
                {
                    if (cv.X[i] < minX) minX = cv.X[i];
                    if (cv.X[i] > maxX) maxX = cv.X[i];
                    if (cv.Y[i] < minY) minY = cv.Y[i];
                    if (cv.Y[i] > maxY) maxY = cv.Y[i];
                }
            }
            // The bbox stays inverted (min = MaxValue) only when no curve survived the filters.
            // Every later bbox-based step is gated on this flag.
            bool any = minX <= maxX;

            // 2b) Drop the drawing-frame / title-block border YOURSELF by BBOX ONLY
            // (layer-independent): reduce the curves to the dominant geometry box,
            // find the large closed curves spanning this box (sheet border), and
            // exclude them.
            if (opt.DropSheetBorder && any) {
                // The raw bbox includes the border itself. SheetBox shrinks it to the cluster of
                // ordinary-sized curves, so the border is measured against the drawing it
                // encloses.
                SheetBox(counted, minX, minY, maxX, maxY, out double gMinX, out double gMinY, out double gMaxX, out double gMaxY);
                double geomArea = (gMaxX - gMinX) * (gMaxY - gMinY);
                double bboxSpanX = (gMaxX - gMinX) * opt.SheetBorderSpanRatio;
                double bboxSpanY = (gMaxY - gMinY) * opt.SheetBorderSpanRatio;
                var kept = new List<CadPolyline>(counted.Count);
                foreach (var cv in counted)
                {
                    if (IsSheetBorder(cv, geomArea, bboxSpanX, bboxSpanY, opt.SheetBorderAreaRatio)) result.SheetBorderExcluded++;
                    else kept.Add(cv);
                }
                counted = kept;
            }

            // 3) Frame shift.
            double originX = 0.0, originY = 0.0;
            // The forced origin applies only when both coordinates are given. Passing the same
            // origin lets several runs share one frame.
            if (forcedOriginX != null && forcedOriginY != null)
            {
                originX = forcedOriginX.Value; originY = forcedOriginY.Value;
            }
            else if (any)
            {
                // Bbox minimum rounded down to whole thousands.
                originX = Math.Floor(minX / 1000.0) * 1000.0;
                originY = Math.Floor(minY / 1000.0) * 1000.0;
            }
            result.Origin[0] = originX;
            result.Origin[1] = originY;

            // 4b) simplify curves before chords (cheap point reduction).
            double simplifyTol = (opt.Tolerance ?? opt.MinTolerance) * opt.SimplifyFactor;

            // 5) Expand into frame-shifted segments.
            var segs = new List<CadSegment>();
            foreach (var cv in counted)
            {
                double[] xs = cv.X, ys = cv.Y;
                if (opt.SimplifyFactor > 0.0 && simplifyTol > 0.0 && cv.X.Length > 2)
                {
                    CadGeometry2d.SimplifyPolyline(cv.X, cv.Y, simplifyTol, out double[] sx, out double[] sy);
                    // The simplified points are used only when at least two remain; otherwise the
                    // original points are kept.
                    if (sx != null && sx.Length >= 2) { xs = sx; ys = sy; }
                }
                int last = xs.Length - 1;
                // A closing edge is added only when the last point differs from the first. An
                // explicitly repeated start point would otherwise produce a zero-length edge.
                bool closeSeg = cv.Closed && xs.Length >= 3
                    && CadGeometry2d.Dist(xs[0], ys[0], xs[last], ys[last]) > 0.0;
                int edgeCount = (xs.Length - 1) + (closeSeg ? 1 : 0);
                for (int i = 0; i < edgeCount; i++)
                {
                    int i0 = i;
                    // Only the closing edge wraps back to index 0. For every other edge, i + 1 is
                    // always within range.
                    int i1 = (i + 1) <= last ? (i + 1) : 0;
                    // SegmentsIn is incremented before the cap check, so it includes the edge that
                    // tripped the cap.
                    result.SegmentsIn++;
                    if (segs.Count >= opt.MaxSegments)
                    {
                        result.BudgetExceeded = true; result.BudgetReason = "segments"; return result;
                    }
                    if (((result.SegmentsIn) & 0xFFF) == 0 && opt.Abort != null && opt.Abort.Invoke())
                    { result.BudgetExceeded = true; result.BudgetReason = "aborted"; return result; }
                    var s = new CadSegment
                    {
                        X0 = xs[i0] - originX, Y0 = ys[i0] - originY, X1 = xs[i1] - originX, Y1 = ys[i1] - originY, Layer = cv.Layer
                    };
                    // Zero-length edges are removed here, before the tolerance phase, so they
                    // never reach the nearest-neighbour sampling or the dedupe.
                    if (s.Length() <= 0.0) result.ZeroLengthDropped++;   // counted separately
                    else segs.Add(s);
                }
            }

            // 7) Tolerance: adaptive (unless caller demands a literal tol).
            double chosenTol;
            if (opt.Tolerance != null)
            {
                chosenTol = opt.Tolerance.Value;
                result.ToleranceWasAdaptive = false;
            }
            else if (NearestNeighbourQuantiles(segs, opt.MinTolerance, out double p05, out double p25,
                         out string nnStop, DefaultNearestWork, DefaultNearestPoints, opt.Abort))
            {
                result.NearestP05 = Math.Round(p05, 4);
                result.NearestP25 = Math.Round(p25, 4);
                // Adaptive tolerance is twice P05, kept within [MinTolerance, MaxTolerance].
                // Example: P05 = 0.3 gives 0.6, and P05 = 0 gives MinTolerance.
                chosenTol = Clamp(Math.Max(p05 * 2.0, opt.MinTolerance), opt.MinTolerance, opt.MaxTolerance);
                result.ToleranceWasAdaptive = true;
            }
            else
            {
                // A value of -1 marks quantiles that were not measured, as opposed to a measured
                // zero.
                result.NearestP05 = result.NearestP25 = -1.0;
                result.NearestStopReason = nnStop ?? "nearest_work";
                chosenTol = opt.MinTolerance;
                result.ToleranceWasAdaptive = false;
            }
            result.ToleranceChosen = chosenTol;
            result.Set.Tolerance = chosenTol;

            // 8) Drop ultra-short.
            // 9) Dedupe (quantize endpoints by tolerance) — optional.
            var seenKeys = opt.Dedupe ? new HashSet<string>(StringComparer.Ordinal) : null;
            foreach (var s in segs)
            {
                // The length test runs before dedupe, so a tiny segment counts only as TinyDropped
                // and never as a duplicate.
                if (opt.MinSegmentLength > 0.0 && s.Length() < opt.MinSegmentLength)
                { result.TinyDropped++; continue; }
                // Keys use the final chosen tolerance, so whether two segments count as the same
                // depends on the adaptive result.
                if (seenKeys != null && !seenKeys.Add(DedupeKey(s, chosenTol)))
                { result.DuplicatesDropped++; continue; }
                result.Set.Segments.Add(s);
                result.Set.Note(s);
            }

            result.SegmentsOut = result.Set.Segments.Count;
            return result;
        }

        /// <summary>
        /// Canonical (direction-independent) deduplication key: endpoints
        /// quantized at the tolerance grid, lexicographically ordered.
        /// </summary>
        public static string DedupeKey(CadSegment s, double tol)
        {
            // Any tolerance of zero or below falls back to a 1e-9 grid, which effectively matches
            // only identical endpoints.
            double h = tol > 0.0 ? tol : 1e-9;
            // Floor, not truncation, keeps negative coordinates on the same grid: -0.5 with h = 1
            // falls into cell -1, not 0. Matching is by cell, so endpoints closer than h on either
            // side of a grid line still get different keys.
            long ax = (long)Math.Floor(s.X0 / h), ay = (long)Math.Floor(s.Y0 / h);
            long bx = (long)Math.Floor(s.X1 / h), by = (long)Math.Floor(s.Y1 / h);
            // Putting the smaller endpoint first gives A→B and B→A the same key.
            bool swap = bx < ax || (bx == ax && by < ay);
            return swap
                ? bx + "," + by + "|" + ax + "," + ay
                : ax + "," + ay + "|" + bx + "," + by;
        }

        /// <summary>
        /// Finds the dominant geometry box LAYER-INDEPENDENTLY: takes the median
        /// curve span and unions the bboxes of all curves whose span is at most
        /// four times that median. Falls back to the raw bbox when no such box
        /// can be formed.
        /// </summary>
        public static void SheetBox(List<CadPolyline> curves, double rawMinX, double rawMinY,
            double rawMaxX, double rawMaxY, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = rawMinX; minY = rawMinY; maxX = rawMaxX; maxY = rawMaxY;
            if (curves == null || curves.Count == 0) return;

            var spans = new List<double>(curves.Count);
            var boxes = new List<double[]>(curves.Count);
            foreach (var c in curves)
            {
                double x0 = c.X[0], x1 = c.X[0], y0 = c.Y[0], y1 = c.Y[0];
                for (int i = 1; i < c.X.Length; i++)
                {
                    if (c.X[i] < x0) x0 = c.X[i]; if (c.X[i] > x1) x1 = c.X[i];
                    if (c.Y[i] < y0) y0 = c.Y[i]; if (c.Y[i] > y1) y1 = c.Y[i];
                }
                boxes.Add(new[] { x0, y0, x1, y1 });
                spans.Add(Math.Max(x1 - x0, y1 - y0));
            }
            var sorted = new List<double>(spans);
            sorted.Sort();
            // For an even count this takes the upper of the two middle spans.
            double median = sorted[sorted.Count / 2];
            // When every curve is a point or zero-size, the raw bbox is kept.
            if (!(median > 0.0)) return;

            // Similar-size cluster: curves a few × larger than the median are
            // NOT part of the box and must not stretch it.
            double maxSpan = median * 4.0;
            bool any = false;
            double bMinX = 0, bMinY = 0, bMaxX = 0, bMaxY = 0;
            for (int i = 0; i < boxes.Count; i++)
            {
                // A sheet border spans far more than a typical curve, so it is skipped here and
                // cannot stretch the box.
                if (spans[i] > maxSpan) continue;
                var bx = boxes[i];
                if (!any) { any = true; bMinX = bx[0]; bMinY = bx[1]; bMaxX = bx[2]; bMaxY = bx[3]; }
                else
                {
                    if (bx[0] < bMinX) bMinX = bx[0]; if (bx[1] < bMinY) bMinY = bx[1];
                    if (bx[2] > bMaxX) bMaxX = bx[2]; if (bx[3] > bMaxY) bMaxY = bx[3];
                }
            }
            // A degenerate cluster box (zero width or height) falls back to the raw bbox.
            if (!any || !(bMaxX > bMinX) || !(bMaxY > bMinY)) return;
            minX = bMinX; minY = bMinY; maxX = bMaxX; maxY = bMaxY;
        }

        /// <summary>
        /// Does the closed curve look like a sheet / external frame? The area
        /// criterion is modest, but the DECISIVE element is the bbox condition:
        /// the curve must span the given extent in both x and y — a highly
        /// elongated SECTION line reaches it only in x and thus fails the y condition.
        /// </summary>
        public static bool IsSheetBorder(CadPolyline c, double sheetArea, double spanX, double spanY, double areaRatio)
        {
            // Fewer than four points cannot form a closed rectangle-like frame.
            if (c == null || !c.Closed || c.X == null || c.X.Length < 4) return false;
            if (!(sheetArea > 0.0)) return false;
            // The absolute value is taken so that clockwise and counter-clockwise borders are
            // treated alike.
            if (Math.Abs(CadGeometry2d.SignedArea(c.X, c.Y)) < sheetArea * areaRatio) return false;
            double minX = c.X[0], maxX = c.X[0], minY = c.Y[0], maxY = c.Y[0];
            for (int i = 1; i < c.X.Length; i++)
            {
                if (c.X[i] < minX) minX = c.X[i]; if (c.X[i] > maxX) maxX = c.X[i];
                if (c.Y[i] < minY) minY = c.Y[i]; if (c.Y[i] > maxY) maxY = c.Y[i];
            }
            // Both extents must reach the span; a long, thin section line fails on y.
            return (maxX - minX) >= spanX && (maxY - minY) >= spanY;
        }

        /// <summary>P05/P25 of nearest neighbour among segment endpoints (hash grid).</summary>
        public static bool NearestNeighbourQuantiles(IList<CadSegment> segs, double cell,
            out double d05, out double d25, long maxWork = DefaultNearestWork)
            => NearestNeighbourQuantiles(segs, cell, out d05, out d25, out _, maxWork);

        /// <summary>
        /// P05/P25 of nearest neighbour among segment endpoints (hash grid).
        /// Adaptive tolerance = 2×P05 (clamped later).
        /// <para>
        /// Besides the work budget (`maxWork` = inner loop capacity, not the
        /// point count), the endpoint count is capped at `maxPoints`; when a
        /// limit is hit the quantiles are -1 and `stop` names the reason.
        /// At most 40,000 evenly strided points are queried. `abort` is polled
        /// periodically.
        /// </para>
        /// </summary>
        public static bool NearestNeighbourQuantiles(IList<CadSegment> segs, double cell,
            out double d05, out double d25, out string stop,
            long maxWork = DefaultNearestWork, long maxPoints = DefaultNearestPoints,
            Func<bool> abort = null)
        {
            d25 = d05 = 0.0; stop = null;
            if (segs == null || segs.Count == 0) return true;
            // Too many endpoints for a useful quantile — skip the whole hash-grid
            // phase in O(1) instead of first looping the whole set.
            if (maxPoints > 0 && (long)segs.Count * 2 > maxPoints)
            { d25 = d05 = -1.0; stop = "nearest_points"; return false; }
            double h = cell > 0.0 ? cell : 1.0;

            // Grid cell is at least the mean length of the first 4000 segments.
            {
                // Growing the cell to at least the mean segment length keeps the bucket count down
                // on fine drawings. Only the first 4000 segments are sampled, to bound this cost.
                double ws = 0.0; int m = Math.Min(segs.Count, 4000);
                for (int i = 0; i < m; i++) ws += segs[i].Length();
                if (m > 0 && ws > 0.0) h = Math.Max(h, ws / m);
            }

            long work = 0, cap = maxWork > 0 ? maxWork : long.MaxValue;
            var buckets = new Dictionary<(long, long), List<double[]>>();
            // Phase 1: collect endpoints (2 work units per segment).
            var pts = new List<double[]>((int)Math.Min((long)segs.Count * 2, 1000000));
            foreach (var s in segs)
            {
                if (abort != null && ((work & 0xFFF) == 0) && abort.Invoke())
                { d25 = d05 = -1.0; stop = "aborted"; return false; }
                // Work is charged before the endpoints are stored, so the cap also bounds the
                // memory used by pts.
                if ((work += 2) > cap) { d25 = d05 = -1.0; stop = "nearest_work"; return false; }
                pts.Add(new[] { s.X0, s.Y0 }); pts.Add(new[] { s.X1, s.Y1 });
            }
            foreach (var p in pts)
            {
                if ((++work) > cap) { d25 = d05 = -1.0; stop = "nearest_work"; return false; }
                if (abort != null && ((work & 0xFFF) == 0) && abort.Invoke())
                { d25 = d05 = -1.0; stop = "aborted"; return false; }
                var key = Key(p[0], p[1], h);
                if (!buckets.TryGetValue(key, out var l)) { l = new List<double[]>(); buckets[key] = l; }
                l.Add(p);
            }

            var nn = new List<double>(Math.Min(pts.Count, 40000));
            // Integer division; for example, 100,000 points give stride 2.
            int stride = Math.Max(1, pts.Count / 40000);
            for (int pi = 0; pi < pts.Count; pi += stride)
            {
                var p = pts[pi];
                double best = double.MaxValue;
                long cx = (long)Math.Floor(p[0] / h), cy = (long)Math.Floor(p[1] / h);
                for (long dx = -1; dx <= 1; dx++)
                {
                    for (long dy = -1; dy <= 1; dy++)
                    {
                        if (buckets.TryGetValue((cx + dx, cy + dy), out var l))
                            foreach (var q in l)
                            {
                                if ((++work) > cap) { d25 = d05 = -1.0; stop = "nearest_work"; return false; }
                                if (abort != null && ((work & 0xFFF) == 0) && abort.Invoke())
                                { d25 = d05 = -1.0; stop = "aborted"; return false; }
                                double dist = CadGeometry2d.Dist(p[0], p[1], q[0], q[1]);
                                // Distances up to 1e-12 are ignored. This excludes the point
                                // itself and endpoints shared by connected segments, so the
                                // measured distance is to the nearest distinct point.
                                if (dist > 1e-12 && dist < best) best = dist;
                            }
                    }
                }
                // A point with no other point in its 3×3 cell neighbourhood contributes nothing to
                // the quantiles.
                if (best < double.MaxValue) nn.Add(best);
            }
            // Returns true with both quantiles at 0, so Run falls back to MinTolerance through the
            // clamp.
            if (nn.Count == 0) return true;
            nn.Sort();
            // Index example: with 1000 distances, d05 = nn[50] and d25 = nn[250]. The Min guard on
            // d25 is needed only for very small counts.
            d05 = nn[(int)(nn.Count * 0.05)];
            d25 = nn[Math.Min(nn.Count - 1, (int)(nn.Count * 0.25))];
            return true;
        }

        private static (long, long) Key(double x, double y, double h)
        {
            return ((long)Math.Floor(x / h), (long)Math.Floor(y / h));
        }

        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>Materialise segments as compact frame-shifted polylines for solids.</summary>
        public static List<CadPolyline> ToPolylines(CadSegmentSet set)
        {
            // A null set yields an empty list rather than an exception.
            var output = new List<CadPolyline>(set == null ? 0 : set.Segments.Count);
            if (set == null) return output;
            foreach (var s in set.Segments)
            {
                output.Add(new CadPolyline
                {
                    X = new[] { s.X0, s.X1 },
                    Y = new[] { s.Y0, s.Y1 },
                    Closed = false,
                    Layer = s.Layer,
                    Length = s.Length()
                });
            }
            return output;
        }
    }
}
