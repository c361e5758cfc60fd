using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    // Door/window cut planning. PURE DATA: no Rhino,
    // no BooleanDifference here — cuts are ≤4-point quad footprints + optional sill/
    // head, and the boolean runs in the execute phase. SECURITY/PERF:
    // host association is bounded by plan + work caps;
    // refusal is explicit BudgetExceeded, never a silent empty.
    public sealed class CadCutOptions
    {
        // Per-cut extra half-depth beyond half the opening thickness.
        public double Epsilon = 2.0;
        // Default head relative to the host's base; a head above the solid height is
        // clipped to the solid's top. 2100 = a standard door head.
        public double DefaultHead = 2100.0;
        // Default sill relative to the host's base; a positive value gives window
        // semantics. A band below the solid's base is clipped to the base.
        public double DefaultSill = 0.0;
        // Host footprint probes are expanded by this tolerance in both axes.
        public double HostTolerance = 1.0;
        /// <summary>
        /// Keys are matched case-sensitively against opening Kind. Each value is [sill, head],
        /// relative to the host base.
        /// </summary>
        public Dictionary<string, double[]> KindHeights = new Dictionary<string, double[]>(StringComparer.Ordinal);
        public int MaxCutsPerSolid = 120;          // refuse rather than grow or O(n²)-probe
        public long MaxWork = 20000000L;           // host-probe/containment budget
        public Func<bool> Abort;                   // cancellation registry
    }

    public sealed class CadCutResult
    {
        public int Planned;          // cuts attached to a solid (Clipped is a subset)
        public int Clipped;
        public int OutsideWall;      // associated but vertical range fell entirely outside
        public int Unassociated;     // no wall footprint contains the opening centroid
        public long Work;
        public bool BudgetExceeded;
        public string BudgetReason;  // cut_work | cuts_per_solid | aborted
        public CadSolidArtifact Solids = new CadSolidArtifact();      // the verified artifact, cuts attached
        // Truthful unassociated diagnostics (point xy); capped at MaxDiagnostics below.
        public List<double[]> UnassociatedAt = new List<double[]>();
        public int MaxDiagnostics = 50;
    }

    public static class CadCutPlanner
    {
        public static CadCutResult Run(CadSolidArtifact solids, CadOpeningSet openings,
            CadCutOptions opt)
        {
            if (opt == null) opt = new CadCutOptions();
            var res = new CadCutResult();
            if (solids == null) return res;
            res.Solids = solids;
            // With no openings, the artifact's existing cuts and ExpectedCutVolume are left as
            // they were.
            if (openings == null || openings.Openings.Count == 0) return res;
            var list = solids.Solids;
            foreach (var op in openings.Openings)
            {
                if (opt.Abort != null && opt.Abort()) return Refuse(res, "aborted");
                // This checks work already spent on earlier openings. Host also checks during the
                // probe itself.
                if (res.Work > opt.MaxWork) return Refuse(res, "cut_work");
                double relSill, relHead;
                Heights(op, opt, out relSill, out relHead);
                var host = Host(list, op, relSill, relHead, opt, res);
                if (res.BudgetExceeded) return Refuse(res, res.BudgetReason);
                // An opening with no host is skipped, not refused. Only the first MaxDiagnostics
                // locations are kept, but the count keeps growing.
                if (host == null) { res.Unassociated++; if (res.UnassociatedAt.Count < res.MaxDiagnostics) res.UnassociatedAt.Add(new[] { op.Cx, op.Cy }); continue; }
                // When one solid reaches MaxCutsPerSolid, the whole plan is refused, not just that
                // opening.
                if (host.Cuts.Count >= opt.MaxCutsPerSolid) return Refuse(res, "cuts_per_solid");
                double z0 = host.Z0 + relSill, z1 = host.Z0 + relHead;
                // The 1e-9 slack keeps bands that sit exactly on the base or top from being
                // flagged as clipped.
                bool clipped = z0 < host.Z0 - 1e-9 || z1 > host.Z0 + host.Height + 1e-9;
                z0 = Math.Max(z0, host.Z0); z1 = Math.Min(z1, host.Z0 + host.Height);
                // A band that falls entirely above or below the host is counted and dropped. This
                // also covers head ≤ sill, for example sill 2200 with head 2100.
                if (!(z1 > z0)) { res.OutsideWall++; continue; }
                if (clipped) res.Clipped++;
                host.Cuts.Add(new CadCutBox
                {
                    OpeningId = op.Id, Kind = op.Kind, Cx = op.Cx, Cy = op.Cy,
                    Dx = op.Dx, Dy = op.Dy, HalfLength = op.Width / 2.0,
                    HalfDepth = op.Thickness / 2.0 + Math.Max(opt.Epsilon, 0.0),
                    Thickness = op.Thickness, Z0 = z0, Z1 = z1
                });
                res.Planned++;
            }
            // Expected removed volume per solid (verify contract) from the same
            // host-clipped boxes frozen for execution.
            foreach (var s in list)
                if (s != null && s.Cuts.Count > 0)
                    s.ExpectedCutVolume = CadCutVerify.ExpectedRemoved(s.Cuts);
            return res;
        }

        // Refusal discards ALL planned cuts: a partial verified artifact with
        // BudgetExceeded would let executable plan() emit incomplete cuts while
        // CSG skip logic sees "no cuts" and still decorates the wall — a silent
        // under-cut footprint. BudgetExceeded on the result is the only contract that matters.
        private static CadCutResult Refuse(CadCutResult res, string reason)
        {
            if (res.Solids != null)
                foreach (var s in res.Solids.Solids)
                    if (s != null) { s.Cuts.Clear(); s.ExpectedCutVolume = 0; }
            res.Planned = res.Clipped = res.OutsideWall = res.Unassociated = 0;
            res.UnassociatedAt.Clear();
            res.BudgetExceeded = true;
            res.BudgetReason = reason;
            return res;
        }

        // Footprint first; the opening band overlapping the host slab by the LARGEST
        // interval wins (an opening at the top of a podium stays with the podium);
        // ties → nearest centroid; then the geometry comparator. Probes are x/y
        // pruned; PointInPolygon is only run on survivors. The centroid probe is expanded
        // by HostTolerance so an opening on the footprint edge still finds its host.
        private static CadSolidSpec Host(IList<CadSolidSpec> list, CadOpening o,
            double relSill, double relHead, CadCutOptions opt, CadCutResult res)
        {
            CadSolidSpec best = null;
            double bestOverlap = double.MinValue, bestD = double.MaxValue;
            foreach (var s in list)
            {
                // Every solid visited costs at least one unit, so a huge solid list cannot dodge
                // the budget through the bbox prefilter.
                res.Work++;
                // Budget and abort are polled only every 4096 units here, to keep the per-solid
                // cost low. The explicit checks after ring work catch larger jumps.
                if ((res.Work & 4095L) == 0)
                {
                    if (res.Work > opt.MaxWork) { res.BudgetExceeded = true; res.BudgetReason = "cut_work"; return null; }
                    if (opt.Abort != null && opt.Abort()) { res.BudgetExceeded = true; res.BudgetReason = "aborted"; return null; }
                }
                if (s == null || s.OuterX == null || s.OuterX.Length < 3 || s.Height <= 0) continue;
                double tol = Math.Max(opt.HostTolerance, 0.0);
                if (o.Cx < s.MinX - tol || o.Cx > s.MaxX + tol ||
                    o.Cy < s.MinY - tol || o.Cy > s.MaxY + tol) continue;
                res.Work += s.OuterX.Length;
                if (res.Work > opt.MaxWork) { res.BudgetExceeded = true; res.BudgetReason = "cut_work"; return null; }
                bool inside = CadGeometry2d.PointInPolygon(o.Cx, o.Cy, s.OuterX, s.OuterY);
                if (!inside && tol > 0)
                    inside = CadGeometry2d.PointRingDistance(o.Cx, o.Cy, s.OuterX, s.OuterY) <= tol;
                if (!inside) continue;
                bool inHole = false;
                // Assumes Holes is non-null.
                foreach (var h in s.Holes)
                {
                    if (h == null || h.Length < 2 || h[0] == null) continue;
                    res.Work += h[0].Length;
                    if (res.Work > opt.MaxWork) { res.BudgetExceeded = true; res.BudgetReason = "cut_work"; return null; }
                    // An opening centroid inside one of the solid's holes is not hosted by it.
                    if (CadGeometry2d.PointInPolygon(o.Cx, o.Cy, h[0], h[1])) { inHole = true; break; }
                }
                if (res.BudgetExceeded) return null;
                if (inHole) continue;
                // This is the vertical overlap of the opening band with the solid, relative to its
                // base, and it may be negative. For example, a sill of 900 with a head of 2100 on
                // a 1500-high solid gives 600.
                double overlap = Math.Min(relHead, s.Height) - Math.Max(relSill, 0.0);
                // Distance is measured to the bbox centre, not the polygon centroid. Squared
                // distance is enough because it is only compared.
                double cx = (s.MinX + s.MaxX) / 2.0, cy = (s.MinY + s.MaxY) / 2.0;
                double d = (o.Cx - cx) * (o.Cx - cx) + (o.Cy - cy) * (o.Cy - cy);
                if (best == null || Better(overlap, d, s, bestOverlap, bestD, best))
                { bestOverlap = overlap; bestD = d; best = s; }
            }
            return best;
        }

        // Centroid bbox compare: a plan-local translation moves the centroid
        // but every pairwise delta stays bit-identical, so the tie chain must not hinge on
        // absolute coordinates. Rounded comparisons keep float-association jitter inert.
        private static bool Better(double overlap, double d, CadSolidSpec s,
            double bestOverlap, double bestD, CadSolidSpec best)
        {
            // Rounding to 6 decimals makes near-equal overlaps tie, so the decision passes on to
            // distance and then geometry, instead of hanging on float noise.
            int c = Math.Round(overlap, 6).CompareTo(Math.Round(bestOverlap, 6));
            if (c != 0) return c > 0;
            c = Math.Round(d, 6).CompareTo(Math.Round(bestD, 6));
            if (c != 0) return c < 0;
            return s.CompareGeometry(best) < 0;
        }

        private static void Heights(CadOpening o, CadCutOptions opt,
            out double sill, out double head)
        {
            // Both sill and head must be set on the opening. A lone sill or head is ignored and
            // the kind or default values are used instead.
            if (o.Sill.HasValue && o.Head.HasValue) { sill = o.Sill.Value; head = o.Head.Value; return; }
            double[] k;
            if (!string.IsNullOrEmpty(o.Kind) && opt.KindHeights != null &&
                opt.KindHeights.TryGetValue(o.Kind, out k) && k != null && k.Length >= 2)
            { sill = k[0]; head = k[1]; return; }
            sill = opt.DefaultSill; head = opt.DefaultHead;
        }
    }
}
