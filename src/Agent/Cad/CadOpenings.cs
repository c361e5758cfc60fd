using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// One policy class for opening classification. Criteria left at their
    /// defaults (NaN widths, negative counts, no layers) are wildcards.
    /// </summary>
    public sealed class CadOpeningClass
    {
        public string Name;
        public double? Sill;
        public double? Head;
        /// <summary>
        /// NaN disables the width bound; any real value, including 0, is enforced.
        /// </summary>
        public double MinWidth = double.NaN;
        public double MaxWidth = double.NaN;
        public List<string> EvidenceLayers = new List<string>();
        /// <summary>
        /// Negative disables the bound; 0 is a real bound (MaxArcs = 0 demands no arcs).
        /// </summary>
        public int MinEvidenceLines = -1;
        public int MaxEvidenceLines = -1;
        public int MinArcs = -1;
        public int MaxArcs = -1;
    }

    /// <summary>
    /// Opening classification.
    ///
    /// A band says WHAT material is missing between two faces; it says
    /// nothing about WHETHER that gap is a door or a window. The mechanism
    /// reads evidence opening by opening: <br/>
    /// (1) the opening gives width, centre and the facing direction; <br/>
    /// (2) parallel lines inside the gap give an evidence line count and
    ///     the layers they sit on; <br/>
    /// (3) arcs near the opening give an arc count.<br/>
    /// Policy then names the opening from that evidence. An opening with no
    /// matching class keeps its kind unless a DefaultClass is set.
    /// </summary>
    public sealed class CadClassifyOptions
    {
        /// <summary>First matching class wins; the policy is data, not
        /// code. Criteria absent from a class are wildcards.</summary>
        public List<CadOpeningClass> Classes = new List<CadOpeningClass>();

        /// <summary>Applied when nothing matches. null leaves the opening
        /// kind untouched.</summary>
        public string DefaultClass;

        /// <summary>Parallel-line match tolerance, degrees.</summary>
        public double ParallelToleranceDeg = 15.0;

        /// <summary>
        /// How far outside the gap a line or arc may lie along the opening
        /// and still count as evidence. 0 demands it lie within the gap.
        /// </summary>
        public double EvidenceMargin = 0;

        /// <summary>Extra normal distance beyond half the wall thickness
        /// within which an arc centre still counts.</summary>
        public double ArcNormalMargin = 600.0;

        /// <summary>
        /// Work ceilings: a budget stop refuses the whole run and reports
        /// the budget as the reason.
        /// </summary>
        public long MaxIndexWork = 40000000;

        public long MaxIndexCells = 4000000;
        public long MaxArcWork = 20000000;

        /// <summary>
        /// Arc evidence, counted per opening. Skipped entirely when no class
        /// uses arc criteria or there is no arc evidence.
        /// </summary>
        public CadEvidenceSet Evidence;

        /// <summary>
        /// Polled once per opening and inside the grid queries; a true result refuses the whole
        /// run.
        /// </summary>
        public Func<bool> Abort;
    }

    public sealed class CadClassifyResult
    {
        public CadOpeningSet Openings = new CadOpeningSet();
        public int Matched;
        public int Unmatched;
        public long IndexCells;
        public long IndexWork;
        public long ArcWork;
        public int ArcMatched;

        /// <summary>Kind name -> opening count (includes unknown).</summary>
        public Dictionary<string, int> ByKind =
            new Dictionary<string, int>(StringComparer.Ordinal);

        public bool BudgetExceeded;
        public string BudgetReason;
    }

    public static class CadOpeningClassifier
    {
        /// <summary>
        /// Read each opening's evidence and classify it through policy.
        /// Input openings are never modified - classified copies are
        /// returned.
        /// </summary>
        public static CadClassifyResult Run(CadOpeningSet openings,
            CadSegmentSet evidence, CadClassifyOptions opt)
        {
            // A null options object runs with defaults, where the class list is empty and nothing
            // matches.
            opt = opt ?? new CadClassifyOptions();
            var res = new CadClassifyResult();
            if (openings == null || openings.Openings.Count == 0) return res;

            // Which policy parts can this run evaluate? A class using arc
            // criteria only sees arc counts when arc evidence is actually
            // present; line evidence is only gathered when a class uses it.
            bool wantsLines = false, wantsArcs = false;
            foreach (var cls in opt.Classes)
            {
                if (cls == null) continue;
                // Any line-based criterion, including a layer list, makes the segment index worth
                // building.
                if (cls.EvidenceLayers.Count > 0
                    || cls.MinEvidenceLines >= 0 || cls.MaxEvidenceLines >= 0)
                    wantsLines = true;
                if (cls.MinArcs >= 0 || cls.MaxArcs >= 0) wantsArcs = true;
            }
            List<CadArcEvidence> arcs = null;
            // An arc criterion with no arc evidence leaves every count at 0, so MaxArcs classes
            // can still match.
            if (wantsArcs && opt.Evidence != null
                && opt.Evidence.Arcs.Count > 0)
                arcs = opt.Evidence.Arcs;

            long arcWork = 0;
            SegmentGrid grid = null;
            List<CadSegment> segs = null;
            if (wantsLines && evidence != null && evidence.Segments.Count > 0)
            {
                segs = evidence.Segments;
                double maxW = 0;
                foreach (var o in openings.Openings)
                    if (o.Width > maxW) maxW = o.Width;
                // Cell size is a quarter of the widest opening, so one gap query covers a small
                // number of cells.
                grid = new SegmentGrid(segs,
                    Math.Max(maxW / 4.0, 1e-6), opt.MaxIndexCells)
                { Budget = opt.MaxIndexWork, Abort = opt.Abort };
                // An overflowed index cannot answer queries reliably, so the run is refused before
                // any opening is classified.
                if (grid.Overflowed)
                    return Refuse(res, "index_cells", grid);
            }

            double angTol = opt.ParallelToleranceDeg * Math.PI / 180.0;
            foreach (var o in openings.Openings)
            {
                if (opt.Abort != null && opt.Abort()) return Refuse(res, "aborted", grid);

                var ev = grid == null
                    ? new OpeningEvidence()
                    : Evidence(o, segs, grid, angTol, opt);
                // Checked after every opening, because a query stopped by the budget looks the
                // same as an empty result.
                if (grid != null && grid.QueryStopped)
                {
                    // A truncated query looks exactly like "no line
                    // evidence" - refuse rather than classify on it.
                    return Refuse(res, grid.StopReason, grid);
                }

                if (arcs != null)
                {
                    // Arc work is charged before counting, so the run stops without exceeding
                    // MaxArcWork.
                    if (arcWork + arcs.Count > opt.MaxArcWork)
                    {
                        res.ArcWork = arcWork;
                        return Refuse(res, "arc_work", grid);
                    }
                    ev.Arcs = CountArcs(o, arcs, opt);
                    arcWork += arcs.Count;
                    if (ev.Arcs > 0) res.ArcMatched++;
                }

                var cls = Match(o, ev, opt, angTol);
                // The input opening is never written; only the copy gets the new kind and heights.
                var copy = Copy(o);
                if (cls != null)
                {
                    res.Matched++;
                    copy.Kind = cls.Name;
                    // Policy may bring height evidence the geometry lacks.
                    if (cls.Sill != null) copy.Sill = cls.Sill;
                    if (cls.Head != null) copy.Head = cls.Head;
                }
                else
                {
                    res.Unmatched++;
                    if (!String.IsNullOrEmpty(opt.DefaultClass))
                        copy.Kind = opt.DefaultClass;
                }
                copy.EvidenceLines = ev.ParallelLines;
                res.Openings.Openings.Add(copy);

                int n;
                // A null kind is tallied under the empty string.
                res.ByKind.TryGetValue(copy.Kind ?? "", out n);
                res.ByKind[copy.Kind ?? ""] = n + 1;
            }

            if (grid != null) { res.IndexCells = grid.Cells; res.IndexWork = grid.Work; }
            res.ArcWork = arcWork;
            return res;
        }

        private static CadClassifyResult Refuse(CadClassifyResult res,
            string reason, SegmentGrid grid)
        {
            // Everything is cleared, so a refused run never carries some openings classified and
            // others not.
            res.Openings.Openings.Clear();
            res.Matched = res.Unmatched = res.ArcMatched = 0;
            res.ByKind.Clear();
            if (grid != null)
            {
                res.IndexCells = grid.Cells;
                res.IndexWork = grid.Work;
            }
            res.BudgetExceeded = true;
            res.BudgetReason = reason;
            return res;
        }

        // ---- arcs ----

        // Count arcs whose centre lies within thickness/2 + ArcNormalMargin of
        // the opening line and whose endpoint extent along the opening overlaps
        // the gap (width/2 + EvidenceMargin either side of the centre).
        private static int CountArcs(CadOpening o, List<CadArcEvidence> arcs,
            CadClassifyOptions opt)
        {
            // Openings are assumed to have a unit direction (Dx, Dy); (-Dy, Dx) is then its
            // normal, and the projections are distances.
            double half = o.Width / 2.0 + opt.EvidenceMargin;
            double nx = -o.Dy, ny = o.Dx;
            double offN = o.Cx * nx + o.Cy * ny;
            // With thickness 200 and the default margin, arc centres up to 700 from the wall line
            // count.
            double nTol = Math.Max(o.Thickness / 2.0, 1e-9)
                + Math.Max(opt.ArcNormalMargin, 0);
            double cAlong = o.Cx * o.Dx + o.Cy * o.Dy;
            double lo = cAlong - half, hi = cAlong + half;
            int n = 0;
            foreach (var a in arcs)
            {
                if (a == null) continue;
                // The arc centre must lie near the wall line. Its endpoints only need to overlap
                // the gap along the opening, not fit inside it.
                if (Math.Abs(a.Cx * nx + a.Cy * ny - offN) > nTol) continue;
                double pLo = a.X0 * o.Dx + a.Y0 * o.Dy;
                double pHi = a.X1 * o.Dx + a.Y1 * o.Dy;
                if (pLo > pHi) { var t = pLo; pLo = pHi; pHi = t; }
                if (pHi < lo || pLo > hi) continue;
                n++;
            }
            return n;
        }
        // ---- evidence: lines inside the gap ----

        // A segment counts when its midpoint lies within thickness/2 of the
        // opening line and within the gap extent along it. Its layer is
        // recorded; it adds to ParallelLines when it is parallel to the
        // opening direction within the tolerance.
        struct OpeningEvidence
        {
            public int ParallelLines;
            public int Arcs;
            public HashSet<string> Layers;
        }

        private static OpeningEvidence Evidence(CadOpening o,
            List<CadSegment> segs, SegmentGrid grid, double angTol,
            CadClassifyOptions opt)
        {
            // Layer names are compared case-insensitively, so EvidenceLayers need not match case.
            var ev = new OpeningEvidence { Layers = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase) };
            double half = o.Width / 2.0 + opt.EvidenceMargin;
            double cxm = o.Cx - o.Dx * half, cym = o.Cy - o.Dy * half;
            double cxp = o.Cx + o.Dx * half, cyp = o.Cy + o.Dy * half;
            double midT = Math.Max(o.Thickness / 2.0, 1e-9);
            double nx = -o.Dy, ny = o.Dx;
            double offN = o.Cx * nx + o.Cy * ny;
            double alongLo = (o.Cx - o.Dx * half) * o.Dx
                + (o.Cy - o.Dy * half) * o.Dy;
            double alongHi = (o.Cx + o.Dx * half) * o.Dx
                + (o.Cy + o.Dy * half) * o.Dy;
            if (alongLo > alongHi) { var t = alongLo; alongLo = alongHi; alongHi = t; }

            // The grid query is a coarse prefilter by the segment's midpoint; the exact normal and
            // along-axis tests follow.
            foreach (int k in grid.NearSegment(cxm, cym, cxp, cyp, midT))
            {
                var s = segs[k];
                double mx = (s.X0 + s.X1) / 2.0, my = (s.Y0 + s.Y1) / 2.0;
                if (Math.Abs(mx * nx + my * ny - offN) > midT) continue;
                double along = mx * o.Dx + my * o.Dy;
                if (along < alongLo || along > alongHi) continue;
                if (!String.IsNullOrEmpty(s.Layer)) ev.Layers.Add(s.Layer);
                double a = Math.Atan2(s.Y1 - s.Y0, s.X1 - s.X0);
                // Both angles are folded into [0, PI), so a line drawn in either direction counts
                // as parallel.
                if (a < 0) a += Math.PI;
                if (a >= Math.PI) a -= Math.PI;
                double oa = Math.Atan2(o.Dy, o.Dx);
                if (oa < 0) oa += Math.PI;
                if (oa >= Math.PI) oa -= Math.PI;
                if (CadBands.AngleDiff(a, oa) > angTol) continue;
                ev.ParallelLines++;
            }
            return ev;
        }

        private static CadOpeningClass Match(CadOpening o, OpeningEvidence ev,
            CadClassifyOptions opt, double angTol)
        {
            foreach (var cls in opt.Classes)
            {
                // Unnamed classes are skipped, since a match would give the opening an empty kind.
                if (cls == null || String.IsNullOrEmpty(cls.Name)) continue;
                if (!Double.IsNaN(cls.MinWidth) && o.Width < cls.MinWidth) continue;
                if (!Double.IsNaN(cls.MaxWidth) && o.Width > cls.MaxWidth) continue;
                if (cls.MinEvidenceLines >= 0 && ev.ParallelLines < cls.MinEvidenceLines) continue;
                if (cls.MaxEvidenceLines >= 0 && ev.ParallelLines > cls.MaxEvidenceLines) continue;
                if (cls.MinArcs >= 0 && ev.Arcs < cls.MinArcs) continue;
                if (cls.MaxArcs >= 0 && ev.Arcs > cls.MaxArcs) continue;
                // Any one listed layer present among the evidence is enough.
                if (cls.EvidenceLayers.Count > 0)
                {
                    bool any = false;
                    if (ev.Layers != null)
                        foreach (var l in cls.EvidenceLayers)
                            if (ev.Layers.Contains(l)) { any = true; break; }
                    if (!any) continue;
                }
                return cls;
            }
            return null;
        }

        private static CadOpening Copy(CadOpening o)
            => new CadOpening
            {
                Id = o.Id, BandId = o.BandId, S0 = o.S0, S1 = o.S1,
                Width = o.Width, Cx = o.Cx, Cy = o.Cy, Dx = o.Dx, Dy = o.Dy,
                Thickness = o.Thickness, Kind = o.Kind, Source = o.Source,
                Sill = o.Sill, Head = o.Head
            };
    }
}
