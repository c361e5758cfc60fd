using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    // Robust planar region building.
    //
    // Dangling edges (dead-end open segments hanging off the plan) are PRUNED;
    // the surviving planar graph is polygonized; clockwise faces become
    // component outlines (hole candidates); every counter-clockwise face is a
    // region. A limit hit yields a refusal with BudgetExceeded set and the
    // counters filled -- never a partial set of polygons.
    public static class CadRegionBuilder
    {
        /// <summary>
        /// Build regions from pooled 2D polylines. Budget, deadline and abort
        /// failures return a result with BudgetExceeded and LimitReason set.
        /// </summary>
        public static CadRegionResult Build(IEnumerable<CadPolyline> curves, CadRegionOptions opt)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var res = new CadRegionResult();
            opt = opt ?? new CadRegionOptions();
            // A tolerance of zero or less falls back to 1.0. The snap grid and the edge clipping
            // use the same fallback.
            double tol = opt.Tolerance > 0 ? opt.Tolerance : 1.0;

            // ---- Stage 1: normalise input to a bbox-clipped segment list.
            // One 500-vertex ring is 499 independent segments.
            var sx0 = new List<double>();
            var sy0 = new List<double>();
            var sx1 = new List<double>();
            var sy1 = new List<double>();
            if (curves != null)
            {
                foreach (var pl in curves)
                {
                    if (pl == null || pl.X == null || pl.Y == null) continue;
                    if (pl.X.Length < 2 || pl.Y.Length != pl.X.Length) continue;
                    // Collinear/duplicate removal unifies seams that straddle extraction chunks.
                    CadGeometry2d.SimplifyPolyline(pl.X, pl.Y, tol * 0.5, out double[] ux, out double[] uy);
                    for (int i = 1; i < ux.Length; i++)
                    {
                        double ax = ux[i - 1], ay = uy[i - 1], bx = ux[i], by = uy[i];
                        if (CadGeometry2d.Dist(ax, ay, bx, by) <= 1e-12)
                        {
                            res.DroppedZeroLength++; continue;
                        }
                        if (!InClip(ax, ay, bx, by, opt.ClipBBox)) continue;
                        // When MaxSegments is reached, collection stops. The result carries
                        // SegmentLimitHit and no regions.
                        if (sx0.Count >= opt.MaxSegments) { res.SegmentLimitHit = true; break; }
                        sx0.Add(ax); sy0.Add(ay); sx1.Add(bx); sy1.Add(by);
                    }
                    if (res.SegmentLimitHit) break;
                }
            }
            res.SegmentCount = sx0.Count;
            // With no usable segments, an empty result is returned and it is not marked as a
            // refusal.
            if (res.SegmentLimitHit || res.SegmentCount == 0)
            {
                res.ElapsedMs = sw.ElapsedMilliseconds;
                return res;
            }

            // ---- Stage 2: snap endpoints through a grid and drop segments whose
            // two ends collapse onto one node: sub-tolerance wobble must not
            // mint spurious regions.
            var nodeSet = new NodeSet(tol);
            int total = sx0.Count;
            var na = new int[total];
            var nb = new int[total];
            var keep = new bool[total];
            int kept = 0;
            for (int i = 0; i < total; i++)
            {
                na[i] = nodeSet.Add(sx0[i], sy0[i]);
                nb[i] = nodeSet.Add(sx1[i], sy1[i]);
                // A segment whose two ends snap to the same node would become a self-loop edge, so
                // it is dropped and counted as zero-length.
                keep[i] = na[i] != nb[i];
                if (keep[i]) kept++; else res.DroppedZeroLength++;
            }
            if (kept < total)
            {
                var fx0 = new List<double>(kept); var fy0 = new List<double>(kept);
                var fx1 = new List<double>(kept); var fy1 = new List<double>(kept);
                var fa = new int[kept]; var fb = new int[kept];
                int k = 0;
                for (int i = 0; i < total; i++)
                {
                    if (!keep[i]) continue;
                    fx0.Add(sx0[i]); fy0.Add(sy0[i]); fx1.Add(sx1[i]); fy1.Add(sy1[i]);
                    fa[k] = na[i]; fb[k] = nb[i]; k++;
                }
                sx0 = fx0; sy0 = fy0; sx1 = fx1; sy1 = fy1; na = fa; nb = fb;
                total = kept;
                res.SegmentCount = total;
            }
            if (total == 0)
            {
                res.ElapsedMs = sw.ElapsedMilliseconds;
                return res;
            }
            // Node count is checked against MaxNodes before the quadratic-ish split stage starts.
            if (Over(res, sw, opt, nodeSet.Count > opt.MaxNodes, "nodes")) return res;

            // ---- Stage 3: intersect + split every segment against those it touches.
            var splits = new List<double>[total];
            var grid = new SegmentGrid(sx0, sy0, sx1, sy1, tol);
            long pairChecks = 0;
            long splitCount = 0;
            for (int i = 0; i < total; i++)
            {
                if (Over(res, sw, opt, pairChecks > opt.MaxPairChecks, "pair_checks")) { res.PairChecks = pairChecks; return res; }
                if (Over(res, sw, opt, splitCount > opt.MaxSplits, "splits")) { res.PairChecks = pairChecks; return res; }
                // This call passes no specific limit. It checks only the deadline and the abort
                // callback for each segment.
                if (Over(res, sw, opt, false, null)) { res.PairChecks = pairChecks; return res; }
                foreach (int j in grid.Candidates(i))
                {
                    pairChecks++;
                    // Every 4096 pairs, the pair budget and the deadline are rechecked inside the
                    // candidate loop, because a single segment can have many candidates.
                    if ((pairChecks & 0xfff) == 0 && Over(res, sw, opt, pairChecks > opt.MaxPairChecks, "pair_checks")) { res.PairChecks = pairChecks; return res; }
                    // Pairs with j <= i were already tested from the other side. They are still
                    // counted in pairChecks, since the grid produced them.
                    if (j <= i) continue; // each pair is intersected once
                    if (!Intersect(sx0[i], sy0[i], sx1[i], sy1[i], sx0[j], sy0[j], sx1[j], sy1[j], out double ti, out double uj)) continue;
                    if (AddSplit(ref splits[i], ti)) splitCount++;
                    if (AddSplit(ref splits[j], uj)) splitCount++;
                }
            }
            res.PairChecks = pairChecks;
            if (Over(res, sw, opt, splitCount > opt.MaxSplits, "splits")) return res;

            // Every snapped node is also a split point, so an endpoint meeting another
            // line MID-EDGE (a T-join) still splits that line. Without this the
            // pendant edge ends on a line that carries no node at that point and the
            // junction is lost.
            for (int n = 0; n < nodeSet.Count; n++)
            {
                if (Over(res, sw, opt, pairChecks > opt.MaxPairChecks, "pair_checks")) { res.PairChecks = pairChecks; return res; }
                if (Over(res, sw, opt, splitCount > opt.MaxSplits, "splits")) { res.PairChecks = pairChecks; return res; }
                double px = nodeSet.X[n], py = nodeSet.Y[n];
                foreach (int i in grid.CandidatesAt(px, py))
                {
                    pairChecks++;
                    if ((pairChecks & 0xfff) == 0 && Over(res, sw, opt, pairChecks > opt.MaxPairChecks, "pair_checks")) { res.PairChecks = pairChecks; return res; }
                    double t = ProjectParam(sx0[i], sy0[i], sx1[i], sy1[i], px, py);
                    // Only projections strictly inside the segment count. A node at a segment's
                    // own endpoint must not split that segment.
                    if (t <= 0d || t >= 1.0) continue;
                    double qx = sx0[i] + (sx1[i] - sx0[i]) * t, qy = sy0[i] + (sy1[i] - sy0[i]) * t;
                    // The node must lie within tol of the line, not merely project onto it, for
                    // the line to be split at that node.
                    if (CadGeometry2d.Dist(px, py, qx, qy) > tol) continue;
                    if (AddSplit(ref splits[i], t)) splitCount++;
                }
            }
            res.PairChecks = pairChecks;

            // ---- Stage 4: rewrite split segments as edges of a NODE GRAPH
            // (junctions + shared edges, not a polygon soup).
            var edgeKeys = new HashSet<(int, int)>();
            var edgeA = new List<int>();
            var edgeB = new List<int>();
            for (int i = 0; i < total; i++)
            {
                if (Over(res, sw, opt, nodeSet.Count > opt.MaxNodes, "nodes")) return res;
                if (Over(res, sw, opt, edgeA.Count > opt.MaxEdges, "edges")) return res;
                var list = splits[i];
                if (list == null || list.Count == 0)
                {
                    AddEdge(edgeKeys, edgeA, edgeB, na[i], nb[i]);
                    continue;
                }
                list.Sort();
                int prev = na[i];
                double prevT = 0;
                for (int s = 0; s < list.Count; s++)
                {
                    double t = list[s];
                    // After sorting, a parameter within 1e-12 of the previous one is skipped, so
                    // two lines crossing at the same point cut the segment once.
                    if (t - prevT < 1e-12) continue;
                    double x = sx0[i] + (sx1[i] - sx0[i]) * t;
                    double y = sy0[i] + (sy1[i] - sy0[i]) * t;
                    // A cut point may snap onto an existing node within tol, which joins crossing
                    // lines at one shared node.
                    int cut = nodeSet.Add(x, y);
                    // AddEdge ignores a zero-length edge when a cut snaps back onto prev. It also
                    // ignores an undirected duplicate of an existing edge.
                    AddEdge(edgeKeys, edgeA, edgeB, prev, cut);
                    prev = cut; prevT = t;
                }
                AddEdge(edgeKeys, edgeA, edgeB, prev, nb[i]);
            }
            res.NodeCount = nodeSet.Count;
            res.EdgeCount = edgeA.Count;
            if (Over(res, sw, opt, nodeSet.Count > opt.MaxNodes, "nodes")) return res;
            if (Over(res, sw, opt, edgeA.Count > opt.MaxEdges, "edges")) return res;
            if (edgeA.Count == 0)
            {
                res.ElapsedMs = sw.ElapsedMilliseconds;
                return res;
            }

            // ---- Stage 5: prune dangling edges. Edges ending at a degree-1 node are
            // removed repeatedly, NOT polygonized. Open endpoints are recorded first.
            var adj = BuildAdjacency(nodeSet.Count, edgeA, edgeB);
            var alive = new bool[edgeA.Count];
            for (int e = 0; e < alive.Length; e++) alive[e] = true;
            int[] deg = new int[nodeSet.Count];
            for (int e = 0; e < edgeA.Count; e++) { deg[edgeA[e]]++; deg[edgeB[e]]++; }
            int openTotal = 0;
            for (int n = 0; n < nodeSet.Count; n++)
            {
                if (deg[n] != 1) continue;
                openTotal++;
                // OpenEndpoints is capped at MaxOpenEndpoints, but OpenEndpointTotal still counts
                // every degree-1 node.
                if (res.OpenEndpoints.Count < opt.MaxOpenEndpoints)
                    res.OpenEndpoints.Add(new[] { nodeSet.X[n], nodeSet.Y[n] });
            }
            res.OpenEndpointTotal = openTotal;
            var pruneQueue = new Queue<int>();
            for (int n = 0; n < nodeSet.Count; n++) if (deg[n] == 1) pruneQueue.Enqueue(n);
            while (pruneQueue.Count > 0)
            {
                int n = pruneQueue.Dequeue();
                // A node can be queued more than once, or its degree can change after it was
                // queued. Only nodes still at degree 1 are processed.
                if (deg[n] != 1) continue;
                foreach (int e in adj[n])
                {
                    if (!alive[e]) continue;
                    alive[e] = false;
                    int other = edgeA[e] == n ? edgeB[e] : edgeA[e];
                    deg[n]--; deg[other]--;
                    // Removing a dead end can expose a new one, so whole chains of open segments
                    // are pruned back to a junction.
                    if (deg[other] == 1) pruneQueue.Enqueue(other);
                    break; // a degree-1 node has exactly one live edge
                }
            }

            // Every region reports the connected component its boundary belongs to,
            // so rings of one contiguous line network can be grouped.
            var faces = ExtractFaces(nodeSet, edgeA, edgeB, alive, adj, sw, opt, out bool aborted);
            if (Over(res, sw, opt, aborted, "deadline")) return res;

            // Components use only the edges that survive pruning, so a pruned spur does not merge
            // two regions' components.
            var comp = Components(nodeSet.Count, edgeA, edgeB, alive);
            var regions = new List<CadRegion>();
            int nextId = 1;

            // Per component, keep its single largest hole outline so it can later be
            // assigned as a hole of the region that contains it.
            var outlines = new Dictionary<int, ComponentOutline>();
            foreach (var f in faces)
            {
                double raw = CadGeometry2d.SignedArea(f.Item1, f.Item2); // + = CCW = interior room
                int c = comp[f.Item3];
                // Any face whose signed area is at or below MinRegionArea is not a room. That
                // covers every clockwise face, which has a negative area, as well as tiny
                // counter-clockwise slivers. It is then considered as a possible hole outline of
                // its component.
                if (raw <= opt.MinRegionArea)
                {
                    double holeArea = -raw; // clockwise faces are hole outlines
                    // A clockwise face is kept only if its absolute area also exceeds
                    // MinRegionArea. For example, with MinRegionArea 0.5, a face of -0.3 is
                    // dropped and a face of -40 becomes an outline with area 40.
                    if (holeArea <= opt.MinRegionArea) continue; // degenerate / sliver
                    // Only the largest clockwise face per component survives. Smaller clockwise
                    // faces of the same component are discarded here.
                    if (!outlines.TryGetValue(c, out var best) || holeArea > best.Area)
                        outlines[c] = ComponentOutline.From(c, f.Item1, f.Item2, holeArea);
                    continue;
                }
                if (regions.Count >= opt.MaxRegions)
                {
                    // Do not return partial/misleading coverage: budget
                    // failures refuse with useful counters.
                    res.Regions = regions;
                    // Refuse clears Regions, so the list assigned just above never reaches the
                    // caller as a partial result.
                    return Refuse(res, sw, "regions");
                }
                if (Over(res, sw, opt, false, null)) return res;
                var reg = new CadRegion { Id = nextId++, X = f.Item1, Y = f.Item2, RawArea = raw, Area = raw, Component = c };
                Measure(reg);
                regions.Add(reg);
            }
            res.Regions = regions;

            // Component outlines ordered by decreasing area, ties by canonical ring key,
            // so the order is deterministic.
            {
                var ordered = new List<ComponentOutline>(outlines.Values);
                // Ring keys are built once per outline before sorting, so the comparer does no
                // geometry work. Ties in area then give a stable order.
                var okeys = new Dictionary<ComponentOutline, CadRingKey>(ordered.Count);
                foreach (var o in ordered) okeys[o] = CadGeometry2d.RingKeyOf(o.X, o.Y);
                ordered.Sort((a, b2) =>
                {
                    int c = b2.Area.CompareTo(a.Area);
                    if (c == 0) return okeys[a].CompareTo(okeys[b2]);
                    return c;
                });
                foreach (var o in ordered)
                    res.ComponentOutlines.Add(new[] { o.X, o.Y });
            }

            // ---- Stage 5b: interior loops (courtyards, ducts) are NOT regions.
            // A component outline lying inside a region of another component, with
            // its bbox contained, becomes a hole of the smallest such region; the
            // host's Area drops by the hole area and the hole's perimeter is added
            // to the host's. The containment decider is a majority vote of
            // PointInPolygon over up to 5 evenly spaced ring samples; bbox
            // containment is only the cheap pre-filter.
            if (!AssignHoles(regions, outlines, res, sw, opt)) return res;

            ClipRegions(res, opt);
            res.ElapsedMs = sw.ElapsedMilliseconds;
            return res;
        }

        /// <summary>Refuses the result and returns true when the given limit is
        /// exceeded, the deadline has passed or the caller aborted.</summary>
        private static bool Over(CadRegionResult res, System.Diagnostics.Stopwatch sw,
            CadRegionOptions opt, bool exceeded, string reason)
        {
            string hit = null;
            if (exceeded) hit = reason;
            else if (opt.DeadlineMs > 0 && sw.ElapsedMilliseconds > opt.DeadlineMs) hit = "deadline";
            else if (opt.Abort != null && opt.Abort()) hit = "aborted";
            if (hit == null) return false;
            Refuse(res, sw, hit);
            return true;
        }

        private static bool Stop(System.Diagnostics.Stopwatch sw, CadRegionOptions opt)
            => (opt.DeadlineMs > 0 && sw.ElapsedMilliseconds > opt.DeadlineMs) || (opt.Abort != null && opt.Abort());

        private static CadRegionResult Refuse(CadRegionResult res, System.Diagnostics.Stopwatch sw, string reason)
        {
            res.BudgetExceeded = true; res.LimitReason = reason;
            // A refusal clears every geometry list, so a result with BudgetExceeded set never
            // carries polygons.
            res.Regions.Clear(); res.ComponentOutlines.Clear(); res.OpenEndpoints.Clear();
            res.ElapsedMs = sw.ElapsedMilliseconds;
            return res;
        }

        private static void Measure(CadRegion r)
        {
            CadGeometry2d.Centroid(r.X, r.Y, out double cx, out double cy);
            r.Cx = cx; r.Cy = cy;
            r.Perimeter = CadGeometry2d.Perimeter(r.X, r.Y);
            CadGeometry2d.MinAreaRect(r.X, r.Y, out double rectShort, out double rectLong);
            r.RectShort = rectShort; r.RectLong = rectLong;
            // The bbox is seeded from vertex 0. This relies on every face having at least three
            // vertices.
            r.MinX = r.MaxX = r.X[0]; r.MinY = r.MaxY = r.Y[0];
            for (int i = 1; i < r.X.Length; i++)
            {
                if (r.X[i] < r.MinX) r.MinX = r.X[i];
                if (r.X[i] > r.MaxX) r.MaxX = r.X[i];
                if (r.Y[i] < r.MinY) r.MinY = r.Y[i];
                if (r.Y[i] > r.MaxY) r.MaxY = r.Y[i];
            }
        }

        // Cached canonical ring keys: memoizing per pass caps it at one key build
        // per region.
        private static CadRingKey RingKeyCached(List<CadRegion> regions,
            Dictionary<int, CadRingKey> cache, int i)
        {
            if (cache.TryGetValue(i, out var k)) return k;
            k = CadGeometry2d.RingKeyOf(regions[i].X, regions[i].Y);
            cache[i] = k;
            return k;
        }

        private static bool AssignHoles(List<CadRegion> regions,
            Dictionary<int, ComponentOutline> outlines, CadRegionResult res,
            System.Diagnostics.Stopwatch sw, CadRegionOptions opt)
        {
            if (regions.Count < 1 || outlines == null || outlines.Count == 0)
                return true;
            var rgrid = new RegionGrid(regions);
            long containChecks = 0;
            var cand = new List<int>(); // reused per outline
            var keyCache = new Dictionary<int, CadRingKey>();
            foreach (var kv in outlines)
            {
                if (Over(res, sw, opt, containChecks > opt.MaxContainmentChecks, "containment")) return false;
                var ol = kv.Value;
                int bestHost = -1; // index into regions; pick smallest RawArea container
                cand.Clear();
                // Candidates are found only from the cell of vertex 0 of the outline, plus all
                // oversized regions. Any containing host's bbox covers that vertex, so the host is
                // registered in that cell.
                containChecks += rgrid.Query(ol.X[0], ol.Y[0], cand);
                if (Over(res, sw, opt, containChecks > opt.MaxContainmentChecks, "containment")) return false;
                foreach (int i in cand)
                {
                    containChecks++;
                    // The budget is checked every 256 candidates, when the low eight bits of the
                    // counter are zero.
                    if ((containChecks & 0xFF) == 0 && Over(res, sw, opt, containChecks > opt.MaxContainmentChecks, "containment")) return false;
                    CadRegion o = regions[i];
                    // An outline never becomes a hole of a region in its own component. The host's
                    // raw area must also be strictly larger than the hole's area.
                    if (o.Component == ol.Component || o.RawArea <= ol.Area) continue;
                    // The outline's bbox must lie inside the host's bbox. This is the cheap
                    // rejection done before any point-in-polygon work.
                    if (ol.MinX < o.MinX || ol.MaxX > o.MaxX || ol.MinY < o.MinY || ol.MaxY > o.MaxY)
                        continue;
                    if (bestHost >= 0)
                    {
                        CadRegion cur = regions[bestHost];
                        // A candidate larger than the current best host is skipped, so the
                        // smallest containing region wins.
                        if (cur.RawArea < o.RawArea) continue;
                        // Equal raw areas tie-break on the canonical ring key:
                        // cur stays when key(cur) <= key(o).
                        if (cur.RawArea == o.RawArea &&
                            RingKeyCached(regions, keyCache, bestHost).CompareTo(RingKeyCached(regions, keyCache, i)) <= 0) continue;
                    }
                    // Containment work is charged by the host's vertex count, because each
                    // point-in-polygon test walks the whole host ring.
                    containChecks += o.X.Length;
                    if (Over(res, sw, opt, containChecks > opt.MaxContainmentChecks, "containment")) return false;
                    if (!ContainsRing(o, ol.X, ol.Y)) continue;
                    bestHost = i;
                }

                if (bestHost >= 0)
                {
                    CadRegion host = regions[bestHost];
                    host.Holes.Add(new[] { ol.X, ol.Y });
                    // The hole's absolute area is subtracted from the host's Area. RawArea keeps
                    // the unholed value, and later tie-breaks and size comparisons use RawArea.
                    host.Area -= ol.Area;
                    host.Perimeter += ol.Perimeter;
                }
            }
            return true;
        }

        public static bool ContainsRing(CadRegion outer, CadRegion inner)
            => ContainsRing(outer, inner.X, inner.Y);

        /// <summary>True when the inner ring (raw coords) lies inside
        /// <paramref name="outer"/>: a strict majority of up to 5 evenly spaced
        /// ring samples must pass PointInPolygon, so a door-gapped ring whose
        /// vertex 0 sits ON the outer boundary is not decided by that vertex alone.</summary>
        public static bool ContainsRing(CadRegion outer, double[] innerX, double[] innerY)
        {
            if (innerX == null || innerX.Length == 0) return false;
            int n = innerX.Length;
            int samples = Math.Min(CadRegionBuilder.MaxContainmentSamples, n);
            int inside = 0, tested = 0;
            for (int s = 0; s < samples; s++)
            {
                // Sample indices are spread evenly over the ring. For example, with n = 12 and 5
                // samples, the indices are 0, 2, 4, 7 and 9.
                int idx = (int)((long)s * n / samples);
                if (idx >= n) idx = n - 1;
                tested++;
                if (CadGeometry2d.PointInPolygon(innerX[idx], innerY[idx],
                        outer.X, outer.Y)) inside++;
            }
            // This requires a strict majority. With 5 samples, 3 must be inside. With 2 samples,
            // both must be inside.
            return tested > 0 && inside * 2 > tested;
        }

        private const int MaxContainmentSamples = 5;

        // ---------- face extraction ----------

        // Walks every directed side of every live edge once; at each node the walk
        // turns to the previous edge in angular order. Returns (xs, ys, startNode).
        private static List<Tuple<double[], double[], int>> ExtractFaces(NodeSet nodes,
            List<int> edgeA, List<int> edgeB, bool[] alive, List<int>[] adj,
            System.Diagnostics.Stopwatch sw, CadRegionOptions opt, out bool aborted)
        {
            aborted = false;
            int nodeCount = nodes.Count;
            var around = new List<int>[nodeCount];
            var slot = new Dictionary<(int, int), int>();
            for (int k = 0; k < nodeCount; k++)
            {
                // Checking the deadline or abort only when k is a multiple of 4096 keeps the clock
                // and callback cost low on large graphs.
                if ((k & 0xfff) == 0 && Stop(sw, opt))
                {
                    aborted = true;
                    return new List<Tuple<double[], double[], int>>();
                }
                var live = new List<int>();
                foreach (int e in adj[k])
                    if (alive[e]) live.Add(e);
                int from = k;
                // Edges are sorted by the angle of their far end as seen from this node, with
                // Atan2 giving values in (-pi, pi]. The face walk depends on this order being
                // consistent at every node.
                live.Sort((p, q) => AngleOf(nodes, edgeA, edgeB, from, p).CompareTo(AngleOf(nodes, edgeA, edgeB, from, q)));
                around[k] = live;
                // Records each edge's position in this node's angular ring, so the walk can look
                // up its neighbour in constant time.
                for (int a = 0; a < live.Count; a++) slot[Key(k, live[a])] = a;
            }

            var faces = new List<Tuple<double[], double[], int>>();
            var used = new HashSet<(int, int)>();
            for (int m = 0; m < edgeA.Count; m++)
            {
                if (!alive[m]) continue;
                if ((m & 0xfff) == 0 && Stop(sw, opt))
                {
                    aborted = true;
                    return faces;
                }
                for (int side = 0; side < 2; side++)
                {
                    int start = side == 0 ? edgeA[m] : edgeB[m];
                    // A directed side is keyed by (node it leaves from, edge), so each edge gives
                    // at most two walks, one per direction.
                    if (!used.Add(Key(start, m))) continue;
                    var fx = new List<double>();
                    var fy = new List<double>();
                    int edge = m;
                    int node = start;
                    int steps = 0;
                    while (true)
                    {
                        fx.Add(nodes.X[node]);
                        fy.Add(nodes.Y[node]);
                        int next = edgeA[edge] == node ? edgeB[edge] : edgeA[edge];
                        var ring = around[next];
                        // Taking the slot one before the arriving edge, modulo the ring size,
                        // picks the previous edge clockwise around the node. Every face is then
                        // walked with the same turning rule, so bounded rooms come out
                        // counter-clockwise and the outer boundary of each component comes out
                        // clockwise. At a node with a single live edge the walk turns straight
                        // back along that edge.
                        int idx = (slot[Key(next, edge)] - 1 + ring.Count) % ring.Count;
                        edge = ring[idx];
                        node = next;
                        // The walk stops when it returns to the starting directed side, or when
                        // the next directed side was already used by an earlier walk. The second
                        // check keeps a malformed ring from looping forever and stops a directed
                        // side from being emitted twice.
                        if ((edge == m && node == start) || !used.Add(Key(node, edge))) break;
                        // This is a hard cap of one million steps per walk, on top of the used-set
                        // check.
                        if (++steps > 1000000) break;
                    }
                    // Walks with fewer than three vertices cannot enclose area, so they are not
                    // reported as faces.
                    if (fx.Count >= 3)
                        faces.Add(Tuple.Create(fx.ToArray(), fy.ToArray(), start));
                }
            }
            return faces;
        }

        private static double AngleOf(NodeSet nodes, List<int> edgeA, List<int> edgeB, int from, int edge)
        {
            int other = edgeA[edge] == from ? edgeB[edge] : edgeA[edge];
            return Math.Atan2(nodes.Y[other] - nodes.Y[from], nodes.X[other] - nodes.X[from]);
        }

        private static (int, int) Key(int node, int edge) => (node, edge);

        private static List<int>[] BuildAdjacency(int nodeCount, List<int> edgeA, List<int> edgeB)
        {
            var adj = new List<int>[nodeCount];
            for (int n = 0; n < nodeCount; n++) adj[n] = new List<int>();
            for (int e = 0; e < edgeA.Count; e++)
            {
                adj[edgeA[e]].Add(e);
                adj[edgeB[e]].Add(e);
            }
            return adj;
        }

        // Union-find over live edges; returns the component root of every node.
        private static int[] Components(int nodeCount, List<int> edgeA, List<int> edgeB, bool[] alive)
        {
            int[] parent = new int[nodeCount];
            for (int n = 0; n < nodeCount; n++) parent[n] = n;

            int Find(int x)
            {
                while (parent[x] != x)
                {
                    // Path halving points each visited node at its grandparent, which keeps later
                    // finds short.
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            }

            for (int e = 0; e < edgeA.Count; e++)
            {
                if (!alive[e]) continue;
                int ra = Find(edgeA[e]);
                int rb = Find(edgeB[e]);
                if (ra != rb) parent[ra] = rb;
            }
            var comp = new int[nodeCount];
            for (int n = 0; n < nodeCount; n++) comp[n] = Find(n);
            return comp;
        }

        private sealed class ComponentOutline
        {
            public int Component;
            public double[] X, Y;       // outline oriented CCW (largest hole absolute area)
            public double Area;
            public double Perimeter;
            public double MinX, MinY, MaxX, MaxY;

            public static ComponentOutline From(int component, double[] x, double[] y, double absArea)
            {
                // Holes traverse CW in this graph; store the reversed (CCW)
                // orientation so every ring in the result shares one convention.
                int n = x.Length;
                var cx = new double[n]; var cy = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Reversing the vertex order turns the clockwise face into a counter-clockwise
                    // ring while keeping the same vertices.
                    cx[i] = x[n - 1 - i]; cy[i] = y[n - 1 - i];
                }
                var o = new ComponentOutline
                {
                    Component = component,
                    X = cx, Y = cy,
                    Area = absArea,
                    Perimeter = CadGeometry2d.Perimeter(cx, cy),
                    MinX = cx[0], MaxX = cx[0],
                    MinY = cy[0], MaxY = cy[0]
                };
                for (int i = 1; i < n; i++)
                {
                    if (cx[i] < o.MinX) o.MinX = cx[i];
                    if (cx[i] > o.MaxX) o.MaxX = cx[i];
                    if (cy[i] < o.MinY) o.MinY = cy[i];
                    if (cy[i] > o.MaxY) o.MaxY = cy[i];
                }
                return o;
            }
        }

        // Uniform grid over region bboxes: each region registers in every cell
        // its bbox overlaps. A query at a point returns the regions registered in
        // that point's cell plus all oversized regions; the grid only narrows
        // CANDIDATES, containment is decided by ContainsRing.
        private sealed class RegionGrid
        {
            private const int MaxCellsPerRegion = 256;
            private readonly double _cell;
            private readonly Dictionary<(long, long), List<int>> _cells = new Dictionary<(long, long), List<int>>();
            private readonly List<int> _oversized = new List<int>();

            public RegionGrid(List<CadRegion> regions)
            {
                double totalExtent = 0;
                int n = regions.Count;
                for (int i = 0; i < n; i++)
                    totalExtent += Math.Max(regions[i].MaxX - regions[i].MinX,
                                            regions[i].MaxY - regions[i].MinY);
                // The cell size is the mean of each region's larger bbox side. For example,
                // regions with extents 10, 20 and 30 give a 20-unit cell. The 1e-9 floor keeps the
                // division finite.
                _cell = n > 0 && totalExtent > 0 ? Math.Max(totalExtent / n, 1e-9) : 1.0;
                // Registration is proportional to the cells the bbox overlaps;
                // regions whose bbox overlaps > MaxCellsPerRegion cells go into
                // _oversized and are returned by every query.
                for (int i = 0; i < n; i++)
                {
                    CadRegion reg = regions[i];
                    long i0 = (long)Math.Floor(reg.MinX / _cell), i1 = (long)Math.Floor(reg.MaxX / _cell);
                    long j0 = (long)Math.Floor(reg.MinY / _cell), j1 = (long)Math.Floor(reg.MaxY / _cell);
                    // A bbox spanning 17 by 16 cells covers 272 cells, which is more than 256.
                    // Such a region is stored once in _oversized rather than in every cell it
                    // overlaps.
                    if ((i1 - i0 + 1) * (j1 - j0 + 1) > MaxCellsPerRegion)
                    {
                        _oversized.Add(i);
                        continue;
                    }
                    for (long ci = i0; ci <= i1; ci++)
                        for (long cj = j0; cj <= j1; cj++)
                        {
                            var key = CellKey(ci, cj);
                            if (!_cells.TryGetValue(key, out var l)) { l = new List<int>(); _cells[key] = l; }
                            l.Add(i);
                        }
                }
            }
            // ACCUMULATE into the caller's list and return the number of
            // candidates examined.
            public int Query(double x, double y, List<int> into)
            {
                int c = 0;
                if (_cells.TryGetValue(CellKey((long)Math.Floor(x / _cell), (long)Math.Floor(y / _cell)),
                        out var l)) { into.AddRange(l); c += l.Count; }
                // Oversized regions are returned by EVERY query.
                into.AddRange(_oversized);
                // The returned count includes oversized regions, because the caller charges them
                // against the containment budget too.
                return c + _oversized.Count;
            }
            private static (long, long) CellKey(long i, long j) => (i, j);
        }

        // ---------- edge helpers ----------

        private static void AddEdge(HashSet<(int, int)> set, List<int> a, List<int> b, int u, int v)
        {
            if (u == v) return;
            // Edges are stored undirected. The key is ordered so that u-v and v-u are treated as
            // the same edge.
            var key = u < v ? (u, v) : (v, u);
            if (!set.Add(key)) return;
            a.Add(u);
            b.Add(v);
        }

        private static bool AddSplit(ref List<double> list, double t)
        {
            // Parameters within 1e-12 of either end are rejected, because those points are already
            // the segment's own nodes.
            if (t <= 1e-12 || t >= 0.999999999999) return false;
            if (list == null) list = new List<double>();
            list.Add(t);
            return true;
        }

        // Parameter of the projection of (px, py) onto segment a-b; -1 for a zero-length segment.
        private static double ProjectParam(double ax, double ay, double bx, double by, double px, double py)
        {
            double dx = bx - ax, dy = by - ay;
            double len2 = dx * dx + dy * dy;
            if (len2 <= 0d) return -1.0;
            return ((px - ax) * dx + (py - ay) * dy) / len2;
        }

        // Proper interior crossing of segments a-b and c-d; t and u are the
        // parameters along each segment.
        private static bool Intersect(double ax, double ay, double bx, double by,
            double cx, double cy, double dx, double dy, out double t, out double u)
        {
            t = u = 0d;
            double rx = bx - ax, ry = by - ay;
            double qx = dx - cx, qy = dy - cy;
            double denom = rx * qy - ry * qx;
            // Parallel or collinear segments, with a near-zero cross product, report no crossing.
            // Overlap along a shared line is not split here.
            if (Math.Abs(denom) < 1e-12) return false;
            t = ((cx - ax) * qy - (cy - ay) * qx) / denom;
            u = ((cx - ax) * ry - (cy - ay) * rx) / denom;
            // Only a proper interior crossing counts. Touching at an endpoint is handled by the
            // node-on-line pass.
            return t > 1e-12 && t < 0.999999999999 && u > 1e-12 && u < 0.999999999999;
        }

        // True when segment a-b touches the clip box {minX, minY, maxX, maxY}
        // (Liang-Barsky); a missing box accepts everything.
        private static bool InClip(double ax, double ay, double bx, double by, double[] clip)
        {
            if (clip == null || clip.Length < 4) return true;
            double minX = Math.Min(ax, bx), maxX = Math.Max(ax, bx);
            double minY = Math.Min(ay, by), maxY = Math.Max(ay, by);
            // This bbox overlap test rejects segments that are clearly outside before the
            // Liang-Barsky parameter clipping runs.
            if (maxX < clip[0] || minX > clip[2] || maxY < clip[1] || minY > clip[3]) return false;
            double dx = bx - ax, dy = by - ay;
            double t0 = 0d, t1 = 1.0;
            for (int side = 0; side < 4; side++)
            {
                double p, q;
                switch (side)
                {
                    case 0: p = -dx; q = ax - clip[0]; break;
                    case 1: p = dx; q = clip[2] - ax; break;
                    case 2: p = -dy; q = ay - clip[1]; break;
                    default: p = dy; q = clip[3] - ay; break;
                }
                // When p is zero, the segment is parallel to this clip side. It is rejected only
                // if it lies fully outside that side.
                if (p == 0d)
                {
                    if (q < 0d) return false;
                    continue;
                }
                double r = q / p;
                if (p < 0d)
                {
                    if (r > t1) return false;
                    if (r > t0) t0 = r;
                }
                else
                {
                    if (r < t0) return false;
                    if (r < t1) t1 = r;
                }
            }
            return true;
        }

        // Drops regions whose bbox reaches outside the clip box (grown by the tolerance).
        private static void ClipRegions(CadRegionResult res, CadRegionOptions opt)
        {
            double[] clip = opt.ClipBBox;
            if (clip == null || clip.Length < 4 || res.Regions.Count == 0) return;
            double tol = opt.Tolerance > 0 ? opt.Tolerance : 1.0;
            double minX = clip[0] - tol, minY = clip[1] - tol;
            double maxX = clip[2] + tol, maxY = clip[3] + tol;
            var keptRegions = new List<CadRegion>(res.Regions.Count);
            foreach (var r in res.Regions)
            {
                // A region is dropped, and counted in ClippedOut, when its bbox extends more than
                // tol beyond the clip box.
                if (r.MinX < minX || r.MaxX > maxX || r.MinY < minY || r.MaxY > maxY)
                    res.ClippedOut++;
                else
                    keptRegions.Add(r);
            }
            res.Regions = keptRegions;
        }

        // ---------- spatial helpers ----------

        // Snap grid with cells of size tol: a point reuses the first existing node
        // within tol found in its 3x3 cell neighbourhood, else becomes a new node.
        private sealed class NodeSet
        {
            private readonly double _tol;
            public readonly List<double> X = new List<double>();
            public readonly List<double> Y = new List<double>();
            public int Count { get { return X.Count; } }
            private readonly Dictionary<(long, long), List<int>> _cells = new Dictionary<(long, long), List<int>>();

            public NodeSet(double tol) { _tol = tol > 0 ? tol : 1.0; }

            public int Add(double x, double y)
            {
                // Cells are tol wide, so any node within distance tol lies in this cell or one of
                // its eight neighbours. The first match found is returned, which need not be the
                // nearest node.
                long ci = (long)Math.Floor(x / _tol), cj = (long)Math.Floor(y / _tol);
                for (long di = -1; di <= 1; di++)
                    for (long dj = -1; dj <= 1; dj++)
                    {
                        if (!_cells.TryGetValue(CellKey(ci + di, cj + dj), out var l)) continue;
                        foreach (int n in l)
                            if (CadGeometry2d.Dist(X[n], Y[n], x, y) <= _tol) return n;
                    }
                int id = X.Count;
                X.Add(x); Y.Add(y);
                var own = CellKey(ci, cj);
                if (!_cells.TryGetValue(own, out var lst)) { lst = new List<int>(); _cells[own] = lst; }
                lst.Add(id);
                return id;
            }
            private static (long, long) CellKey(long i, long j) => (i, j);
        }

        private sealed class SegmentGrid
        {
            private const int MaxCellsPerSegment = 256;
            private readonly double _cell;
            private readonly List<double> _x0, _y0, _x1, _y1;
            private readonly Dictionary<(long, long), List<int>> _cells = new Dictionary<(long, long), List<int>>();
            private readonly List<int> _oversized = new List<int>();

            public SegmentGrid(List<double> x0, List<double> y0, List<double> x1, List<double> y1, double tol)
            {
                _x0 = x0; _y0 = y0; _x1 = x1; _y1 = y1;
                double sum = 0;
                int n = x0.Count;
                for (int i = 0; i < n; i++) sum += CadGeometry2d.Dist(x0[i], y0[i], x1[i], y1[i]);
                double mean = n > 0 ? sum / n : tol;
                // The cell is at least 4 * tol wide, so very short segments do not explode the
                // number of cells.
                _cell = Math.Max(tol * 4, mean);
                // Cells are only created when occupied. Segments whose bbox
                // exceeds MaxCellsPerSegment cells go into _oversized so
                // Candidates returns them for every query.
                for (int i = 0; i < n; i++)
                    Insert(i);
            }

            private void Insert(int i)
            {
                long i0 = (long)Math.Floor(Math.Min(_x0[i], _x1[i]) / _cell);
                long i1 = (long)Math.Floor(Math.Max(_x0[i], _x1[i]) / _cell);
                long j0 = (long)Math.Floor(Math.Min(_y0[i], _y1[i]) / _cell);
                long j1 = (long)Math.Floor(Math.Max(_y0[i], _y1[i]) / _cell);
                // For example, a segment spanning 300 by 1 cells is oversized. It is returned to
                // every query and does not fill 300 cells.
                if ((i1 - i0 + 1) * (j1 - j0 + 1) > MaxCellsPerSegment)
                {
                    _oversized.Add(i);
                    return;
                }
                for (long ci = i0; ci <= i1; ci++)
                    for (long cj = j0; cj <= j1; cj++)
                    {
                        var key = CellKey(ci, cj);
                        if (!_cells.TryGetValue(key, out var l)) { l = new List<int>(); _cells[key] = l; }
                        l.Add(i);
                    }
            }

            // Every candidate is a real intersection test at the exact parameters (a
            // permissive bbox pass only widens which ones get tested), so an unsorted
            // grid cannot miss a genuine crossing.
            public System.Collections.Generic.IEnumerable<int> Candidates(int i)
            {
                var seen = new HashSet<int>();
                long i0 = (long)Math.Floor(Math.Min(_x0[i], _x1[i]) / _cell),
                     i1 = (long)Math.Floor(Math.Max(_x0[i], _x1[i]) / _cell);
                long j0 = (long)Math.Floor(Math.Min(_y0[i], _y1[i]) / _cell),
                     j1 = (long)Math.Floor(Math.Max(_y0[i], _y1[i]) / _cell);
                // A query segment that is itself oversized is tested against every segment, which
                // costs O(n) for that one segment.
                if ((i1 - i0 + 1) * (j1 - j0 + 1) <= MaxCellsPerSegment)
                {
                    for (long ci = i0; ci <= i1; ci++)
                        for (long cj = j0; cj <= j1; cj++)
                        {
                            if (!_cells.TryGetValue(CellKey(ci, cj), out var l)) continue;
                            foreach (int j in l)
                                if (j != i && seen.Add(j)) yield return j;
                        }
                }
                else
                {
                    // Pathologically long segment: fall back to all others (still exact,
                    // through the same permissive bbox + parameter tests).
                    for (int j = 0; j < _x0.Count; j++)
                        if (j != i && seen.Add(j)) yield return j;
                }
                foreach (int j in _oversized)
                    if (j != i && seen.Add(j)) yield return j;
            }

            // Candidates for a point query (used by the endpoint-on-line split pass).
            public System.Collections.Generic.IEnumerable<int> CandidatesAt(double x, double y)
            {
                var seen = new HashSet<int>();
                long i0 = (long)Math.Floor(x / _cell), j0 = (long)Math.Floor(y / _cell);
                // Searching the 3x3 block of cells finds segments near the point even when the
                // point lies near a cell border.
                for (long ci = i0 - 1; ci <= i0 + 1; ci++)
                    for (long cj = j0 - 1; cj <= j0 + 1; cj++)
                    {
                        if (!_cells.TryGetValue(CellKey(ci, cj), out var l)) continue;
                        foreach (int j in l)
                            if (seen.Add(j)) yield return j;
                    }
                foreach (int j in _oversized)
                    if (seen.Add(j)) yield return j;
            }
            private static (long, long) CellKey(long i, long j) => (i, j);
        }
    }
}
