using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad;

/// <summary>
/// LIMITED gap bridging. A hard bar wall is detected only where parallel
/// strokes are BROKEN by openings. This pairs a broken stroke's end with an
/// adjacent parallel stroke's end across the missing span and asserts an
/// opening there.
///
/// The asserted opening is SYNTHETIC: end points are fabricated where the
/// source segments stopped. There is deliberately no evidence of an actual
/// doorway. The architectural invariant is applied here, because this is the
/// one place in the layer that invents geometry: a gap is bridged only when it
/// is NARROW, BOUNDED BY REAL MEMBERS, ALIGNED, NON-CROSSING, and NOT a
/// T/L/X junction. Everything else stays a visible break.
///
/// Pairs that fail report their reason (too wide / crossing / misaligned /
/// junction) rather than being silently discarded.
/// </summary>
public static class CadGapBridge
{
    // A local provenance record: a gap pair the main loop rejected, retained
    // so an evidence span may later rescue it or explain its hits by reason.
    // Internal, never serialized.
    private sealed class RejectedPair
    {
        public CadGapSpan A = null!;
        public CadGapSpan B = null!;
        public double Lo, Hi;
        public int LowIdx, HighIdx;
        public bool Used;
        // 1 junction, 2 crossed, 3 too wide
        public int Reason;
    }

    private sealed class BandState
    {
        public List<CadGapSpan> LowGaps = null!, HighGaps = null!;
        public bool[] LowPaired = null!, HighPaired = null!;
        public List<CadCoverSpan> LowCover = null!, HighCover = null!;

        public List<RejectedPair> Rejected = new();
    }

    /// <summary>
    /// Maximum number of ranked hosts retained per evidence item, so a fan of
    /// unbridgeable drawing strokes nearby cannot grow the ranked set without
    /// bound before scoring.
    /// </summary>
    private const int MaxHostCandidates = 8;

    /// <summary>
    /// Pairs the low and high stroke gaps of every band and bridges the pairs
    /// that pass the width, junction and crossing gates. When evidence is
    /// supplied, arc and box evidence may afterwards bridge remaining gaps,
    /// rescue rejected pairs or cut openings. Returns the segment set with the
    /// added caps, the openings and the diagnostic counters.
    /// </summary>
    public static CadGapBridgeResult Run(
        CadSegmentSet set, CadBandsResult bands, CadGapBridgeOptions opt)
    {
        opt ??= new CadGapBridgeOptions();
        var res = new CadGapBridgeResult();
        if (set == null) return res;
        res.Set.Tolerance = set.Tolerance;

        // Source segments are copied first. Caps are only ever appended, so indices into
        // set.Segments remain valid in the result.
        foreach (var s in set.Segments)
        {
            res.Set.Segments.Add(s);
            res.Set.Note(s);
        }

        // With no bands, the result is just the copied segments and nothing else.
        if (bands == null || bands.Bands.Count == 0) return res;

        // Zero or negative tolerance falls back to 1, so every derived radius stays positive.
        var tol = set.Tolerance > 0 ? set.Tolerance : 1.0;
        var mergeTol = opt.IntervalMergeTolerance >= 0 ? opt.IntervalMergeTolerance : tol * 2.0;
        // The default reach is four tolerances but never less than MinEndOffset. For tol 0.5 and
        // MinEndOffset 5, maxEnd is 5.
        var maxEnd = opt.MaxEndOffset >= 0 ? opt.MaxEndOffset : Math.Max(tol * 4.0, opt.MinEndOffset);
        // Cell size is at least 8 tolerances, or a quarter of the widest opening when that is
        // larger. For tol 1 and MaxOpeningWidth 100, cells are 25 units.
        var grid = new SegmentGrid(set.Segments, Math.Max(tol * 8.0, opt.MaxOpeningWidth / 4.0), opt.MaxIndexCells)
        { Budget = opt.MaxIndexWork, Abort = opt.Abort };
        if (grid.Overflowed)
        {
            res.BudgetExceeded = true;
            res.BudgetReason = "index_cells";
            return res;
        }
        var openingId = 1;

        // Evidence gate state: one cut flag per evidence item.
        var arcCount = opt.Evidence == null ? 0 : opt.Evidence.Arcs.Count;
        var boxCount = opt.Evidence == null ? 0 : opt.Evidence.Boxes.Count;
        // Arcs take indices 0 to arcCount-1 and boxes follow. This is the same item index carried
        // in win[3].
        var cutUsed = new bool[arcCount + boxCount];
        // Hit-held gaps and reasons are retained across bands only while the
        // evidence gate may still run; evidence off retains nothing.
        var evOn = opt.Evidence != null && !opt.Evidence.IsEmpty;
        var states = evOn ? new BandState[bands.Bands.Count] : null;

        // bandMember flags any segment that belongs to some band. TransverseAt counts these as
        // real intent at a gap end. Out-of-range member indices are skipped.
        var bandMember = new bool[set.Segments.Count];
        foreach (var bd in bands.Bands)
        {
            foreach (var m in bd.Low)
                if (m >= 0 && m < bandMember.Length) bandMember[m] = true;
            foreach (var m in bd.High)
                if (m >= 0 && m < bandMember.Length) bandMember[m] = true;
        }

        for (int bi = 0; bi < bands.Bands.Count; bi++)
        {
            var band = bands.Bands[bi];
            // Mid-band preemption: the grid polls during construction and each query, but the cover merge and pairing stages between are unbounded.
            if (OverBudget(res, grid, opt)) return res;
            // Each side's members are projected onto the band direction and merged. The holes
            // between merged spans become that side's stroke gaps.
            var lowCover = Cover(set.Segments, band.Low, band, mergeTol);
            var highCover = Cover(set.Segments, band.High, band, mergeTol);

            var lowGaps = Gaps(lowCover);
            var highGaps = Gaps(highCover);
            int li = 0, hi = 0;
            var lowPaired = new bool[lowGaps.Count];
            var highPaired = new bool[highGaps.Count];
            // Rejected-pair provenance (evidence on only).
            List<RejectedPair>? rejected = evOn ? new() : null;

            while (li < lowGaps.Count && hi < highGaps.Count)
            {
                res.GapChecks++;
                if (res.GapChecks > opt.MaxGapChecks)
                {
                    res.BudgetExceeded = true;
                    res.BudgetReason = "gap_checks";
                    return res;
                }
                var a = lowGaps[li]; var b = highGaps[hi];
                var inter0 = Math.Max(a.S0, b.S0);
                var inter1 = Math.Min(a.S1, b.S1);
                var overlap = inter1 - inter0;
                if (overlap > 0)
                {
                    var w = Math.Max(a.Width, b.Width);
                    // The overlap is measured against the wider of the two gaps. For low [10,20]
                    // and high [12,20], w is 10 and overlap is 8, so the ratio 0.8 pairs them when
                    // MinIntervalOverlap is 0.8 or less. A zero-width gap never pairs.
                    var overlapsEnough = w > 0 && overlap / w >= opt.MinIntervalOverlap;
                    // This is the larger end mismatch. For [10,20] against [12,21], maxOff =
                    // max(2,1) = 2, and it must not exceed maxEnd.
                    var maxOff = Math.Max(Math.Abs(a.S0 - b.S0), Math.Abs(a.S1 - b.S1));
                    // The sample lists are capped at 2000 entries so their memory stays bounded
                    // however many gaps are seen.
                    if (res.EndOffsetSamples.Count < CadGapBridgeResult.MaxSamples) res.EndOffsetSamples.Add(maxOff);
                    var withinEnds = maxOff <= maxEnd;

                    if (overlapsEnough && withinEnds)
                    {
                        // Both gaps are marked paired before the gates run, so a refused pair is
                        // not counted again as unpaired.
                        lowPaired[li] = highPaired[hi] = true;
                        var beforeOpenings = res.Openings.Openings.Count;
                        var beforeJunction = res.JunctionBreaksSkipped;
                        var beforeCrossed = res.CrossedSkipped;
                        var beforeWide = res.TooWideSkipped;
                        Accept(res, band, a, b, inter0, inter1, set, grid, tol, bandMember, opt, ref openingId);
                        if (res.BudgetExceeded) return res;
                        // Provenance for the evidence gate: only pairs this main loop
                        // REJECTED (no opening emitted) are retained, so an
                        // evidence span can later win one as a rescue.
                        if (rejected != null && res.Openings.Openings.Count == beforeOpenings)
                        {
                            rejected.Add(new RejectedPair
                            {
                                A = a,
                                B = b,
                                Lo = inter0,
                                Hi = inter1,
                                LowIdx = li,
                                HighIdx = hi,
                                Reason = res.JunctionBreaksSkipped > beforeJunction ? 1
                                       : res.CrossedSkipped > beforeCrossed ? 2
                                       : res.TooWideSkipped > beforeWide ? 3
                                       : 1,
                            });
                        }
                    }
                    else if (overlapsEnough)
                    {
                        lowPaired[li] = highPaired[hi] = true;
                        res.MisalignedSkipped++;
                        NoteEnd(res, band, (inter0 + inter1) / 2, opt);
                        // Reason stays 0 here, which marks a misaligned pair. Only this kind can
                        // be rescued later through FirstOverlappingRejected.
                        rejected?.Add(new RejectedPair { A = a, B = b, Lo = inter0, Hi = inter1, LowIdx = li, HighIdx = hi });
                    }
                }

                // Gaps are sorted by start, so the two lists advance like a merge: the gap ending
                // first can overlap nothing further on the other side. For example, low [10,20]
                // and high [15,30] step the low index next, because 20 <= 30.
                if (a.S1 <= b.S1) li++; else hi++;
            }

            // With evidence on, the unpaired-gap tally waits, because the sweep may still pair
            // some of these gaps.
            if (evOn)
            {
                // The evidence gate decides evidence spans across bands, so hold this
                // band's arrangement state and defer.
                states![bi] = new BandState
                {
                    LowGaps = lowGaps,
                    HighGaps = highGaps,
                    LowPaired = lowPaired,
                    HighPaired = highPaired,
                    LowCover = lowCover,
                    HighCover = highCover,
                    Rejected = rejected!,
                };
                // On query budget stop the host pairs are incomplete; abort
                // before the endpoint syntheses below can trust them.
                if (grid.QueryStopped)
                {
                    res.IndexCells = grid.Cells;
                    res.IndexWork = grid.Work;
                    res.BudgetExceeded = true;
                    res.BudgetReason = grid.StopReason;
                    return res;
                }
            }
            else
            {
                for (int k = 0; k < lowPaired.Length; k++)
                    if (!lowPaired[k])
                    {
                        res.UnpairedGaps++;
                        if (res.UnpairedWidthSamples.Count < CadGapBridgeResult.MaxSamples) res.UnpairedWidthSamples.Add(lowGaps[k].Width);
                        NoteEnd(res, band, (lowGaps[k].S0 + lowGaps[k].S1) / 2, opt);
                    }
                for (int k = 0; k < highPaired.Length; k++)
                    if (!highPaired[k])
                    {
                        res.UnpairedGaps++;
                        if (res.UnpairedWidthSamples.Count < CadGapBridgeResult.MaxSamples) res.UnpairedWidthSamples.Add(highGaps[k].Width);
                        NoteEnd(res, band, (highGaps[k].S0 + highGaps[k].S1) / 2, opt);
                    }
                if (grid.QueryStopped)
                {
                    res.IndexCells = grid.Cells;
                    res.IndexWork = grid.Work;
                    res.BudgetExceeded = true;
                    res.BudgetReason = grid.StopReason;
                    return res;
                }
            }
        }

        if (evOn)
        {
            // This runs after every band's main loop, so evidence only ever sees gaps the main
            // loop left unpaired.
            EvidenceSweep(res, bands.Bands, states!, cutUsed, set, grid, tol, bandMember, opt, ref openingId);
            if (res.BudgetExceeded) return res;
            // The evidence sweep may have paired gaps the end-diagnostic pass
            // must now treat as bridged, so that pass is deferred until after
            // the sweep.
            for (int bi = 0; bi < bands.Bands.Count; bi++)
            {
                var band = bands.Bands[bi];
                var st = states![bi];
                for (int k = 0; k < st.LowPaired.Length; k++)
                    if (!st.LowPaired[k])
                    {
                        res.UnpairedGaps++;
                        if (res.UnpairedWidthSamples.Count < CadGapBridgeResult.MaxSamples) res.UnpairedWidthSamples.Add(st.LowGaps[k].Width);
                        NoteEnd(res, band, (st.LowGaps[k].S0 + st.LowGaps[k].S1) / 2, opt);
                    }
                for (int k = 0; k < st.HighPaired.Length; k++)
                    if (!st.HighPaired[k])
                    {
                        res.UnpairedGaps++;
                        if (res.UnpairedWidthSamples.Count < CadGapBridgeResult.MaxSamples) res.UnpairedWidthSamples.Add(st.HighGaps[k].Width);
                        NoteEnd(res, band, (st.HighGaps[k].S0 + st.HighGaps[k].S1) / 2, opt);
                    }
            }
        }

        // The totals include the host grid, because both grids draw on the same budgets.
        res.IndexCells = grid.Cells + res.HostIndexCells;
        res.IndexWork = grid.Work + res.HostIndexWork;
        // Every gap that ends without an opening is counted once in one of these four counters.
        res.UnbridgedEnds = res.UnpairedGaps + res.TooWideSkipped + res.CrossedSkipped + res.MisalignedSkipped;
        return res;
    }

    /// <summary>
    /// The evidence gate over all bands at once, because an evidence item may reach a
    /// band other than the nearest one. For each item its ranked hosts are
    /// tried in order: an overlapping unpaired Low/High gap pair is bridged,
    /// else an unused rejected main-loop pair the span covers is re-tried,
    /// else (when enabled) the span is cut. The first host that succeeds
    /// explains the item; an item no host explains is counted as unexplained.
    /// </summary>
    private static void EvidenceSweep(
        CadGapBridgeResult res, List<CadBand> bands, BandState?[] states,
        bool[] cutUsed, CadSegmentSet set, SegmentGrid grid, double tol,
        bool[] bandMember, CadGapBridgeOptions opt, ref int openingId)
    {
        var ev = opt.Evidence!;
        var total = ev.Arcs.Count + ev.Boxes.Count;

        var ranked = RankHosts(bands, grid, opt, res);
        if (res.BudgetExceeded) return;
        // The boundary grid's budget is total: ranking spends what it returns.
        grid.Budget = Math.Max(0L, opt.MaxIndexWork - res.HostIndexWork);
        if (OverBudget(res, grid, opt)) return;

        var cutWorld = new List<double[]>();

        // Items are processed in index order, arcs before boxes. Earlier items therefore win
        // contested gaps and rejected pairs.
        for (int x = 0; x < total; x++)
        {
            var ranks = ranked[x];
            if (ranks == null || ranks.Length == 0) continue;

            bool accepted = false;
            foreach (var band0 in ranks)
            {
                if (accepted) break;
                res.GapChecks++;
                if (res.GapChecks > opt.MaxGapChecks)
                {
                    res.BudgetExceeded = true;
                    res.BudgetReason = "gap_checks";
                    return;
                }
                var band = bands[band0];
                var st = states[band0]!;
                // The projection accepts an item within half the wall thickness plus the evidence
                // margin of the band line.
                var margin = band.Thickness / 2 + opt.EvidenceNormalMargin;
                var sp = x < ev.Arcs.Count
                    ? CadEvidence.Project(ev.Arcs[x], band, margin)
                    : CadEvidence.Project(ev.Boxes[x - ev.Arcs.Count], band, margin);
                if (!sp.Hit) continue;
                res.EvidenceSpans++;
                // The window layout is [s0, s1, normal distance, item index]. TryCut reads the
                // item index back from slot 3.
                var win = new double[] { sp.S0, sp.S1, sp.NormalDistance, x };

                // Every host overlap is retained; Low alone, High alone, and
                // both with no winning pair are distinct causes.
                var loOverlap = FirstOverlapping(res, st.LowGaps, st.LowPaired, win, opt);
                if (res.BudgetExceeded) return;
                var hiOverlap = FirstOverlapping(res, st.HighGaps, st.HighPaired, win, opt);
                if (res.BudgetExceeded) return;
                if (loOverlap >= 0 && hiOverlap >= 0)
                {
                    var lo = st.LowGaps[loOverlap];
                    var hh = st.HighGaps[hiOverlap];
                    // The bridged interval is cut back to where the span and both gaps all
                    // overlap. If that is empty, no bridge is tried.
                    var lo2 = Math.Max(win[0], Math.Max(lo.S0, hh.S0));
                    var hi2 = Math.Min(win[1], Math.Min(lo.S1, hh.S1));
                    if (hi2 - lo2 > 0)
                    {
                        var beforeOpenings = res.Openings.Openings.Count;
                        Accept(res, band, lo, hh, lo2, hi2, set, grid, tol, bandMember, opt, ref openingId);
                        if (res.BudgetExceeded) return;
                        if (res.Openings.Openings.Count > beforeOpenings)
                        {
                            // The pair is marked only after an opening was actually written. A
                            // refused attempt leaves both gaps free for later items.
                            st.LowPaired[loOverlap] = st.HighPaired[hiOverlap] = true;
                            res.EvidenceBridged++;
                            // Touched bands may resolve other spans from their
                            // remaining underused Low/High facts.
                            res.Openings.Openings[^1].Source = "evidence";
                            accepted = true;
                            // This continue stops the current host early. The accepted flag then
                            // skips any remaining hosts for this item.
                            continue;
                        }
                        // bridged gaps may not be mutated by a refused evidence span
                        res.EvidenceRefused++;
                    }
                }
                else if (loOverlap >= 0 || hiOverlap >= 0)
                {
                    res.EvidenceOneSidedSkipped++;
                }

                // Rescue: an unused pair this band's own loop rejected that
                // this span covers is re-tried through the gates. Like a gap,
                // one rejected pair is usable by at most one span.
                var rp = FirstOverlappingRejected(res, st.Rejected, win, opt);
                if (res.BudgetExceeded) return;
                if (rp >= 0)
                {
                    var cand = st.Rejected[rp];
                    var beforeOpenings = res.Openings.Openings.Count;
                    Accept(res, band, cand.A, cand.B, cand.Lo, cand.Hi, set, grid, tol, bandMember, opt, ref openingId);
                    if (res.BudgetExceeded) return;
                    if (res.Openings.Openings.Count > beforeOpenings)
                    {
                        cand.Used = true;
                        st.LowPaired[cand.LowIdx] = st.HighPaired[cand.HighIdx] = true;
                        res.EvidenceRescued++;
                        res.Openings.Openings[^1].Source = "evidence_rescue";
                        accepted = true;
                        continue;
                    }
                    res.EvidenceRefused++;
                }

                // Diagnostics only: which sides have a gap under the span.
                var loCut = AnyOverlapping(st.LowGaps, win);
                var hiCut = AnyOverlapping(st.HighGaps, win);
                if (loCut && hiCut) res.CutGapBothSides++;
                else if (loCut || hiCut) res.CutGapOneSide++;
                else res.CutGapNeither++;

                // The cut runs only when the cut option is on. A false result that did not set
                // BudgetExceeded just moves on to the next host.
                if (opt.EvidenceCut &&
                    TryCut(res, band, win, st.LowCover, st.HighCover, cutWorld, cutUsed,
                           set, grid, tol, bandMember, opt, ref openingId))
                {
                    accepted = true;
                }
                else if (res.BudgetExceeded) return;
            }
            // An item counts as unexplained once, no matter how many of its hosts were tried.
            if (!accepted) res.EvidenceUnexplained++;
        }
    }

    /// <summary>
    /// Host ranking for all evidence items against the GLOBAL band list. A
    /// band hosts an item when the item's center lies within half thickness
    /// plus the normal margin of the band line and along its extent. Hosts are
    /// ordered by endpoint containment count desc (an endpoint is contained
    /// when its normal position lies within half thickness plus the cut margin),
    /// then normal distance asc, then angle difference asc, then band id asc.
    /// At most MaxHostCandidates per item. A query budget stop leaves the
    /// remaining items unranked (never wrong-bridged).
    /// </summary>
    private static int[][] RankHosts(
        List<CadBand> bands, SegmentGrid? mainGrid, CadGapBridgeOptions opt, CadGapBridgeResult res)
    {
        var ev = opt.Evidence!;
        var total = ev == null ? 0 : ev.Arcs.Count + ev.Boxes.Count;
        var ranked = new int[total][];
        // Every item keeps a null ranking when there are no bands or no evidence. EvidenceSweep
        // skips null entries.
        if (total == 0 || bands.Count == 0) return ranked;

        // Conservative prefilter radius: the largest half thickness plus the
        // normal margin; candidates are refiltered exactly.
        var maxHalf = 0.0;
        var lines = new List<CadSegment>(bands.Count);
        foreach (var band in bands)
        {
            band.Point(band.S0, band.Offset, out var lx0, out var ly0);
            band.Point(band.S1, band.Offset, out var lx1, out var ly1);
            lines.Add(new CadSegment { X0 = lx0, Y0 = ly0, X1 = lx1, Y1 = ly1 });
            var half = band.Thickness / 2;
            if (half > maxHalf) maxHalf = half;
        }
        // A negative margin is treated as 0, so the search radius is never below the thickest half
        // wall.
        var radius = maxHalf + Math.Max(opt.EvidenceNormalMargin, 0.0);

        // The host grid counts against the SAME work and cell budgets as the
        // main grid, and its abort poll is wired too.
        var mainWork = mainGrid?.Work ?? 0L;
        var mainCells = mainGrid?.Cells ?? 0L;
        var remainingWork = opt.MaxIndexWork - mainWork;
        var remainingCells = opt.MaxIndexCells - mainCells;
        // Whatever the main grid spent is taken from the shared caps. If none is left, no host
        // grid is built at all.
        if (remainingWork <= 0 || remainingCells <= 0)
        {
            // No construction is allowed, overflow or not: assign from the
            // GLOBAL remainders, which are already exhausted.
            res.IndexWork = mainWork;
            res.IndexCells = mainCells;
            res.BudgetExceeded = true;
            res.BudgetReason = remainingWork <= 0 ? "index_work" : "index_cells";
            return ranked;
        }
        // The radius is floored at 1e-6, so bands with zero thickness still give a valid cell
        // size.
        var hostGrid = new SegmentGrid(lines, Math.Max(radius, 1e-6), remainingCells)
        {
            Budget = remainingWork,
            Abort = opt.Abort,
        };
        res.HostIndexCells = hostGrid.Cells;
        if (hostGrid.Overflowed)
        {
            // Even the unqueried cell inventory exceeds what the total caps
            // allow; construction never overshoots, and no query is run.
            res.BudgetExceeded = true;
            res.BudgetReason = "index_cells";
            return ranked;
        }
        for (int x = 0; x < total; x++)
        {
            double cx, cy, x0, y0, x1, y1;
            if (x < ev.Arcs.Count)
            {
                var arc = ev.Arcs[x];
                // Null evidence entries are left unranked rather than failing.
                if (arc == null) continue;
                cx = arc.Cx; cy = arc.Cy;
                x0 = arc.X0; y0 = arc.Y0; x1 = arc.X1; y1 = arc.Y1;
            }
            else
            {
                var box = ev.Boxes[x - ev.Arcs.Count];
                if (box == null) continue;
                cx = box.Cx; cy = box.Cy;
                x0 = box.MinX; y0 = box.MinY; x1 = box.MaxX; y1 = box.MaxY;
            }
            // For a box this is the angle of its diagonal, not of a side.
            var segAngle = Math.Atan2(y1 - y0, x1 - x0);
            // The angle is folded into [0, π) so a stroke and its reverse compare as equal.
            if (segAngle < 0) segAngle += Math.PI;
            if (segAngle >= Math.PI) segAngle -= Math.PI;

            var ranks = new List<double[]>();
            // The item is queried as a point segment, so only the center decides which hosts are
            // candidates.
            foreach (var bi in hostGrid.NearSegment(cx, cy, cx, cy, radius))
            {
                res.GapChecks++;
                if (res.GapChecks > opt.MaxGapChecks)
                {
                    res.BudgetExceeded = true;
                    res.BudgetReason = "gap_checks";
                    return ranked;
                }
                var band = bands[bi];
                var half = band.Thickness / 2;
                var reach = half + Math.Max(opt.EvidenceNormalMargin, 0.0);
                var dn = Math.Abs(cx * band.Nx + cy * band.Ny - band.Offset);
                if (dn > reach) continue;
                var along = cx * band.Dx + cy * band.Dy;
                // The reach also extends along the band, so items just past a band end still count
                // as hosts.
                if (along < band.S0 - reach || along > band.S1 + reach) continue;

                var hostAngle = Math.Atan2(band.Dy, band.Dx);
                if (hostAngle < 0) hostAngle += Math.PI;
                if (hostAngle >= Math.PI) hostAngle -= Math.PI;
                var angleDiff = CadBands.AngleDiff(segAngle, hostAngle);
                var capReach = half + Math.Max(opt.EvidenceCutMargin, 0.0);
                var containment = 0;
                // For a box, its min and max corners are the two endpoints tested for containment.
                // Each one inside the cap reach adds 1, so the score is 0 to 2.
                var minN = x0 * band.Nx + y0 * band.Ny;
                if (Math.Abs(minN - band.Offset) <= capReach) containment++;
                var maxN = x1 * band.Nx + y1 * band.Ny;
                if (Math.Abs(maxN - band.Offset) <= capReach) containment++;

                // The row layout is [band index, containment, normal distance, angle difference,
                // band id], and CompareHost relies on this order.
                ranks.Add(new[] { (double)bi, containment, dn, angleDiff, band.Id });
            }
            if (hostGrid.QueryStopped)
            {
                res.HostIndexCells = hostGrid.Cells;
                res.HostIndexWork = hostGrid.Work;
                res.BudgetExceeded = true;
                res.BudgetReason = hostGrid.StopReason;
                return ranked;
            }
            if (ranks.Count == 0)
            {
                res.EvidenceNoHost++;
                continue;
            }
            // Containment desc, normal distance asc, angle asc, band id asc.
            ranks.Sort(CompareHost);
            var keep = Math.Min(ranks.Count, MaxHostCandidates);
            var ordered = new int[keep];
            // Only the first MaxHostCandidates band indices are kept, taken after sorting.
            for (int k = 0; k < keep; k++) ordered[k] = (int)ranks[k][0];
            ranked[x] = ordered;
        }
        res.HostIndexCells = hostGrid.Cells;
        res.HostIndexWork = hostGrid.Work;
        return ranked;
    }

    private static int CompareHost(double[] p, double[] q)
    {
        // Containment is compared in reverse, so a higher count ranks first.
        if (p[1] != q[1]) return q[1].CompareTo(p[1]);
        if (p[2] != q[2]) return p[2].CompareTo(q[2]);
        if (p[3] != q[3]) return p[3].CompareTo(q[3]);
        return p[4].CompareTo(q[4]);
    }

    /// <summary>
    /// Cuts one opening across an evidence span that the covers on both sides
    /// run through. Unlike a bridge no caps are added: wall geometry is never
    /// altered. Refusals are counted by cause; an item may be counted more
    /// than once across its hosts (outcomes are per-attempt, the unexplained
    /// flag is per item).
    /// </summary>
    private static bool TryCut(
        CadGapBridgeResult res, CadBand band, double[] sp,
        List<CadCoverSpan> lowCover, List<CadCoverSpan> highCover,
        List<double[]> cutWorld, bool[] cutUsed, CadSegmentSet set,
        SegmentGrid grid, double tol, bool[] bandMember, CadGapBridgeOptions opt, ref int openingId)
    {
        var xi = (int)sp[3];
        // One cut per evidence item: the first host that cuts owns the span.
        if (xi >= 0 && xi < cutUsed.Length && cutUsed[xi])
        {
            res.CutRejectDuplicate++;
            return false;
        }

        var normal = sp[2];
        // The span must lie within the band's half thickness plus the cut margin.
        if (!(normal <= band.Thickness / 2 + opt.EvidenceCutMargin))
        {
            res.CutRejectNormal++;
            return false;
        }

        var s0 = sp[0];
        var s1 = sp[1];
        var width = s1 - s0;
        // Hairline spans are refused.
        if (!(width >= opt.MinEvidenceOpeningWidth))
        {
            res.CutRejectWidth++;
            return false;
        }
        if (width > opt.MaxOpeningWidth)
        {
            // Nothing was written yet, so this counts but neither breaks nor
            // retries.
            res.TooWideSkipped++;
            return false;
        }

        // Each side must be covered across the whole span; cover spans
        // separated by at most mergeHole are merged for this test.
        var mergeHole = opt.CoverMergeHole >= 0 ? opt.CoverMergeHole : band.Thickness;
        var a = CoverContaining(res, lowCover, s0, s1, tol, mergeHole);
        var b = CoverContaining(res, highCover, s0, s1, tol, mergeHole);
        if (a == null || b == null)
        {
            res.CutRejectCover++;
            // Diagnostic only: a hole with material on BOTH sides is a
            // sealing wall the projection failed to detect or buffer. Kept
            // distinct from a host coverage hole (no line cover at all).
            if (a == null) NoteCoverBreak(res, band, lowCover, s0, s1, tol);
            if (b == null) NoteCoverBreak(res, band, highCover, s0, s1, tol);
            return false;
        }

        PointAt(a, s0, out var a0x, out var a0y);
        PointAt(a, s1, out var a1x, out var a1y);
        PointAt(b, s0, out var b0x, out var b0y);
        PointAt(b, s1, out var b1x, out var b1y);
        // The center is the mean of the four corner points on the two covers at s0 and s1.
        var ocx = (a0x + a1x + b0x + b1x) / 4.0;
        var ocy = (a0y + a1y + b0y + b1y) / 4.0;

        // Self-dedupe: the same physical opening reached from several hosts
        // (adjacent parallel sheets of one wall) must not be cut twice.
        foreach (var c in cutWorld)
        {
            if (IsSamePhysicalOpening(ocx, ocy, width, band, c))
            {
                res.CutRejectDuplicate++;
                return false;
            }
        }

        // If the budget runs out before the gates, the cut is refused without counting a cause.
        if (OverBudget(res, grid, opt)) return false;

        // The junction and crossing gates apply as for a bridge. Either hit
        // aborts the cut with no geometry write-back.
        var junction = IsJunction(band, s0, s1, grid, set.Segments, tol, opt, bandMember, out var shortRun);
        if (shortRun) res.JunctionShortTransverse++;
        var crossed = !junction && Crossed(band, s0, s1, grid, set.Segments);
        if (OverBudget(res, grid, opt)) return false;
        if (junction)
        {
            res.JunctionBreaksSkipped++;
            return false;
        }
        if (crossed)
        {
            // No geometry was written yet (cuts happen after the pairing
            // loop), so rejecting here leaves the structure exactly as it was.
            res.CrossedSkipped++;
            return false;
        }

        // Reaching the openings cap stops the whole run through BudgetExceeded, not just this cut.
        if (res.Openings.Openings.Count >= opt.MaxOpenings)
        {
            res.BudgetExceeded = true;
            res.BudgetReason = "openings";
            return false;
        }
        res.Openings.Openings.Add(new CadOpening
        {
            Id = openingId++,
            BandId = band.Id,
            S0 = s0,
            S1 = s1,
            Width = width,
            Cx = ocx,
            Cy = ocy,
            Dx = band.Dx,
            Dy = band.Dy,
            Thickness = band.Thickness,
            Source = "evidence_cut",
        });
        // Stored as [cx, cy, width, dx, dy, thickness], the layout IsSamePhysicalOpening reads.
        cutWorld.Add(new[] { ocx, ocy, width, band.Dx, band.Dy, band.Thickness });
        if (xi >= 0 && xi < cutUsed.Length) cutUsed[xi] = true;
        res.EvidenceCutOpenings++;
        return true;
    }

    /// <summary>
    /// A cover span containing [lo, hi] (both ends within tol), or, when
    /// consecutive spans separated by at most hole reach hi, a merged span
    /// from the first to the last included span. Null when neither exists.
    /// </summary>
    private static CadCoverSpan? CoverContaining(
        CadGapBridgeResult res, List<CadCoverSpan> cover, double lo, double hi, double tol, double hole)
    {
        for (int i = 0; i < cover.Count; i++)
        {
            var c = cover[i];
            // The covers are sorted, so once a span starts past lo there can be no container.
            if (c.S0 > lo + tol) break;
            if (c.S1 < lo - tol) continue;
            if (c.S1 >= hi - tol) return c;
            if (hole <= 0) continue;

            var end = c.S1;
            var lastIncluded = i;
            for (int j = i + 1; j < cover.Count; j++)
            {
                // Spans are chained while each hole to the next one is at most `hole`. The first
                // larger hole ends the chain.
                if (cover[j].S0 - end > hole) break;
                end = cover[j].S1;
                lastIncluded = j;
                if (end >= hi - tol) break;
            }
            if (end >= hi - tol)
            {
                res.CoverMerges++;
                // A new span is built so the stored cover spans themselves are never changed.
                return new CadCoverSpan
                {
                    S0 = c.S0, X0 = c.X0, Y0 = c.Y0,
                    S1 = cover[lastIncluded].S1,
                    X1 = cover[lastIncluded].X1,
                    Y1 = cover[lastIncluded].Y1,
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Coverage-hole accounting only (no effect on the cut result): finds the
    /// widest uncovered stretch of [lo, hi]. An interior hole between two
    /// cover spans is the "sealing wall hidden in a coverage hole" signature
    /// and is recorded with its width ratio; an uncovered end means the cover
    /// does not reach across the span.
    /// </summary>
    private static void NoteCoverBreak(
        CadGapBridgeResult res, CadBand band, List<CadCoverSpan>? cover, double lo, double hi, double tol)
    {
        if (cover == null || cover.Count == 0)
        {
            res.CoverBreakNoCoverReach++;
            return;
        }
        var widestPos = 0.0;
        var bestLo = 0.0;
        var bestHi = 0.0;
        var bestFound = false;
        var bestTouching = false;

        // Uncovered stretches before the first or after the last cover span:
        // the cover does not reach across the span on that side.
        var left = Math.Min(cover[0].S0, hi) - lo;
        if (left > widestPos)
        {
            widestPos = left;
            bestTouching = true;
        }
        var right = hi - Math.Max(cover[^1].S1, lo);
        if (right > widestPos)
        {
            widestPos = right;
            bestTouching = true;
        }
        for (int i = 1; i < cover.Count; i++)
        {
            var gLo = cover[i - 1].S1;
            var gHi = cover[i].S0;
            var clipped = Math.Min(gHi, hi) - Math.Max(gLo, lo);
            if (clipped > widestPos)
            {
                widestPos = clipped;
                bestLo = gLo;
                bestHi = gHi;
                bestFound = true;
                bestTouching = false;
            }
        }

        // An open end outweighs any interior hole. Interior holes are recorded only when they are
        // the widest stretch.
        if (bestTouching)
        {
            res.CoverBreakNoCoverReach++;
            return;
        }
        if (!bestFound || bestHi - bestLo <= tol) return;
        // The hole width is divided by thickness, with the divisor floored so a zero thickness
        // does not divide by zero.
        var ratio = (bestHi - bestLo) / Math.Max(band.Thickness, 1e-9);
        if (res.CoverGapRatioSamples.Count < CadGapBridgeResult.MaxSamples) res.CoverGapRatioSamples.Add(ratio);
        res.CoverGapRatioHist[RatioBucket(ratio)]++;
        res.CoverBreakBothSides++;
        // How much the gap and the evidence span coincide (>=0.7 means the
        // break is substantially under the span, the strongest
        // sealing-wall signature).
        var overlap = Math.Min(bestHi, hi) - Math.Max(bestLo, lo);
        // This is overlap over union. For gap [10,20] and span [12,20], the ratio is 8/10 = 0.8,
        // which counts as coinciding.
        var span = Math.Max(bestHi, hi) - Math.Min(bestLo, lo);
        if (span > 0 && overlap > 0 && overlap / span >= 0.7)
        {
            res.CoverBreakIsEvidenceSpan++;
        }
    }


    // ratio buckets: <0.5, [0.5,1), [1,2), [2,4), [4,8), >=8 x thickness
    private static int RatioBucket(double r)
    {
        if (r < 0.5) return 0;
        if (r < 1.0) return 1;
        if (r < 2.0) return 2;
        if (r < 4.0) return 3;
        if (r < 8.0) return 4;
        return 5;
    }

    private const double DuplicateAngleTol = Math.PI / 18.0; // 10 deg

    /// <summary>
    /// One physical opening = shared angle (±DuplicateAngleTol), same normal
    /// position (within half the summed thicknesses), and overlapping along
    /// intervals (at least half of the narrower). Centers alone cannot
    /// distinguish the two sides of a thin wall, which is exactly why the
    /// tighter gate exists.
    /// </summary>
    private static bool IsSamePhysicalOpening(
        double ocx, double ocy, double width, CadBand band, double[] c)
    {
        var cAngle = Math.Atan2(c[4], c[3]);
        if (cAngle < 0) cAngle += Math.PI;
        if (cAngle >= Math.PI) cAngle -= Math.PI;
        var bAngle = Math.Atan2(band.Dy, band.Dx);
        if (bAngle < 0) bAngle += Math.PI;
        if (bAngle >= Math.PI) bAngle -= Math.PI;
        if (CadBands.AngleDiff(cAngle, bAngle) > DuplicateAngleTol) return false;

        // Shared line: the same band normal position.
        var nxC = -c[4];
        var nyC = c[3];
        // Two openings on different faces of a thin wall are within half their combined thickness,
        // so both faces merge into one opening.
        if (Math.Abs((ocx - c[0]) * nxC + (ocy - c[1]) * nyC) > (c[5] + band.Thickness) / 2) return false;

        var sC0 = c[0] * c[3] + c[1] * c[4];
        var sO = ocx * c[3] + ocy * c[4];
        var lo = Math.Max(sC0 - c[2] / 2, sO - width / 2);
        var hi = Math.Min(sC0 + c[2] / 2, sO + width / 2);
        var ov = hi - lo;
        // The along-band overlap must be at least half the narrower width. For widths 10 and 6, at
        // least 3 is needed.
        return ov > 0 && ov >= 0.5 * Math.Min(width, c[2]);
    }

    private static void PointAt(CadCoverSpan c, double s, out double x, out double y)
    {
        var ext = c.S1 - c.S0;
        // A span with no length maps every s to its start point. Outside [S0, S1], s is clamped to
        // the nearest end.
        var u = ext > 0 ? (s - c.S0) / ext : 0.0;
        if (u < 0) u = 0; else if (u > 1) u = 1;
        x = c.X0 + (c.X1 - c.X0) * u;
        y = c.Y0 + (c.Y1 - c.Y0) * u;
    }

    public sealed class CadCoverSpan
    {
        public double S0, S1, X0, Y0, X1, Y1;
    }

    /// <summary>Index of the first unused rejected pair without a gate reason
    /// (a misaligned pair) overlapping [sp[0],sp[1]], or -1. Overlapping pairs
    /// rejected by a gate are only counted by their reason.</summary>
    private static int FirstOverlappingRejected(
        CadGapBridgeResult res, List<RejectedPair>? rejected, double[] sp, CadGapBridgeOptions opt)
    {
        if (rejected == null) return -1;
        for (int k = 0; k < rejected.Count; k++)
        {
            var cand = rejected[k];
            if (cand.Used) continue;
            res.GapChecks++;
            if (res.GapChecks > opt.MaxGapChecks)
            {
                res.BudgetExceeded = true;
                res.BudgetReason = "gap_checks";
                return -1;
            }
            if (Math.Min(sp[1], cand.Hi) - Math.Max(sp[0], cand.Lo) > 0)
            {
                switch (cand.Reason)
                {
                    case 1: res.EvidenceHitsJunctionPair++; break;
                    case 2: res.EvidenceHitsCrossedPair++; break;
                    case 3: res.EvidenceHitsWidePair++; break;
                    default: return k;
                }
            }
        }
        return -1;
    }

    /// <summary>True iff any of the gaps on this side overlaps the span's
    /// along-band interval.</summary>
    private static bool AnyOverlapping(
        List<CadGapSpan> gaps, double[] sp)
    {
        for (int g = 0; g < gaps.Count; g++)
        {
            var gg = gaps[g];
            if (Math.Min(sp[1], gg.S1) - Math.Max(sp[0], gg.S0) > 0)
                return true;
        }
        return false;
    }

    /// <summary>Lowest not-yet-paired gap index overlapping [sp[0],sp[1]], or
    /// -1. Every evaluated candidate consumes GapChecks. An empty window never
    /// matches.</summary>
    private static int FirstOverlapping(
        CadGapBridgeResult res, List<CadGapSpan> gaps, bool[] paired, double[] sp, CadGapBridgeOptions opt)
    {
        for (int g = 0; g < gaps.Count; g++)
        {
            if (paired[g]) continue;
            res.GapChecks++;
            if (res.GapChecks > opt.MaxGapChecks)
            {
                res.BudgetExceeded = true;
                res.BudgetReason = "gap_checks";
                return -1;
            }
            var gg = gaps[g];
            if (Math.Min(sp[1], gg.S1) - Math.Max(sp[0], gg.S0) > 0)
                return g;
        }
        return -1;
    }

    /// <summary>
    /// The gates on a proposed interior opening: a span wider than the build
    /// limit (it would bridge straight over sibling structure), transverse
    /// geometry reaching both ends, or a transverse segment crossing its
    /// interior is reported and left as a stroke gap. A synthesized opening is
    /// otherwise admitted only when it is blocked at NEITHER end and its
    /// interior is clear.
    /// </summary>
    private static void Accept(
        CadGapBridgeResult res, CadBand band, CadGapSpan lowGap, CadGapSpan highGap,
        double lo, double hi, CadSegmentSet set, SegmentGrid grid, double tol,
        bool[] bandMember, CadGapBridgeOptions opt, ref int openingId)
    {
        // Width is checked first, so a gap that is too wide never uses up grid query work.
        var width = hi - lo;
        if (width > opt.MaxOpeningWidth)
        {
            res.TooWideSkipped++;
            NoteEnd(res, band, lo, opt);
            return;
        }

        if (OverBudget(res, grid, opt)) return;

        // Odd joints (short perpendicular stub at one end because CAD
        // fragments stop short of the connection) split into short-transverse vs
        // long/multiple-transverse.
        var junction = IsJunction(band, lo, hi, grid, set.Segments, tol, opt, bandMember, out var shortTransverse);
        if (shortTransverse) res.JunctionShortTransverse++;
        // Crossing is only tested when the gap is not a junction. A junction is never also counted
        // as crossed.
        var crossed = !junction && Crossed(band, lo, hi, grid, set.Segments);
        if (OverBudget(res, grid, opt)) return;

        if (junction)
        {
            // Cutting across transverse intent would lose it; leave the original breaks.
            res.JunctionBreaksSkipped++;
            return;
        }

        if (crossed)
        {
            res.CrossedSkipped++;
            NoteEnd(res, band, lo, opt);
            return;
        }

        // The cap check comes before any cap is written, so a refusal leaves the geometry
        // unchanged.
        if (res.Openings.Openings.Count >= opt.MaxOpenings)
        {
            res.BudgetExceeded = true;
            res.BudgetReason = "openings";
            return;
        }

        // Validation passed: add both end caps and record the opening.
        AddCap(res, band, lowGap.X0, lowGap.Y0, highGap.X0, highGap.Y0, set.Segments);
        AddCap(res, band, lowGap.X1, lowGap.Y1, highGap.X1, highGap.Y1, set.Segments);
        res.BridgesAdded += 2;

        var cx = (lowGap.X0 + lowGap.X1 + highGap.X0 + highGap.X1) / 4.0;
        var cy = (lowGap.Y0 + lowGap.Y1 + highGap.Y0 + highGap.Y1) / 4.0;
        res.Openings.Openings.Add(new CadOpening
        {
            Id = openingId++,
            BandId = band.Id,
            S0 = lo,
            S1 = hi,
            Width = width,
            Cx = cx,
            Cy = cy,
            Dx = band.Dx,
            Dy = band.Dy,
            Thickness = band.Thickness,
        });
    }

    /// <summary>
    /// True once the shared work budget is exhausted, the grid stopped a
    /// query, or the caller aborted; records the counters and the reason.
    /// </summary>
    private static bool OverBudget(CadGapBridgeResult res, SegmentGrid grid, CadGapBridgeOptions opt)
    {
        // The main and host grids share MaxIndexWork. Abort is polled only when the budget is not
        // yet exceeded.
        var exceeded = grid.Work + res.HostIndexWork > opt.MaxIndexWork || grid.QueryStopped;
        if (!exceeded && (opt.Abort == null || !opt.Abort())) return false;
        res.IndexCells = grid.Cells + res.HostIndexCells;
        res.IndexWork = grid.Work + res.HostIndexWork;
        res.BudgetExceeded = true;
        res.BudgetReason = exceeded ? "index_work" : "aborted";
        return true;
    }

    /// <summary>Disjoint cover intervals along the band, each carrying the
    /// end points of the member segments that define its start and end (used
    /// for endpoint bridging). Members are sorted by projected start with
    /// coordinates as a deterministic tie-breaker before sweeping.</summary>
    public static List<CadCoverSpan> Cover(
        List<CadSegment> segs, List<int> members, CadBand band, double mergeTol)
    {
        var raw = new List<CadCoverSpan>();
        foreach (var m in members)
        {
            var g = segs[m];
            var a = g.X0 * band.Dx + g.Y0 * band.Dy;
            var b = g.X1 * band.Dx + g.Y1 * band.Dy;
            raw.Add(a <= b
                ? new CadCoverSpan { S0 = a, S1 = b, X0 = g.X0, Y0 = g.Y0, X1 = g.X1, Y1 = g.Y1 }
                : new CadCoverSpan { S0 = b, S1 = a, X0 = g.X1, Y0 = g.Y1, X1 = g.X0, Y1 = g.Y0 });
        }
        // Sorting by start, with coordinates breaking ties, makes merging repeatable whatever
        // order the members come in.
        raw.Sort(CompareSpan);

        var merged = new List<CadCoverSpan>();
        foreach (var s in raw)
        {
            var last = merged.Count > 0 ? merged[^1] : null;
            // Touching or nearly touching spans merge, which hides holes up to mergeTol. The kept
            // end point is taken from whichever span reaches further.
            if (last != null && s.S0 - last.S1 <= mergeTol)
            {
                if (s.S1 > last.S1)
                {
                    last.S1 = s.S1;
                    last.X1 = s.X1;
                    last.Y1 = s.Y1;
                }
            }
            else
            {
                merged.Add(s);
            }
        }
        return merged;
    }

    private static int CompareSpan(CadCoverSpan a, CadCoverSpan b)
    {
        var cmp = a.S0.CompareTo(b.S0);
        if (cmp != 0) return cmp;
        cmp = a.S1.CompareTo(b.S1);
        if (cmp != 0) return cmp;
        cmp = a.X0.CompareTo(b.X0);
        if (cmp != 0) return cmp;
        cmp = a.Y0.CompareTo(b.Y0);
        if (cmp != 0) return cmp;
        cmp = a.X1.CompareTo(b.X1);
        if (cmp != 0) return cmp;
        return a.Y1.CompareTo(b.Y1);
    }

    public sealed class CadGapSpan
    {
        public double S0, S1;
        public double X0, Y0, X1, Y1;
        public double Width => S1 - S0;
    }

    /// <summary>Holes of a sorted merged cover: stroke gaps along the band,
    /// strictly positive only. Every strict-positive sliver is a real visible
    /// break that must be evaluated.</summary>
    public static List<CadGapSpan> Gaps(List<CadCoverSpan> cover)
    {
        var gaps = new List<CadGapSpan>();
        if (cover == null || cover.Count == 0) return gaps;

        for (int i = 1; i < cover.Count; i++)
        {
            var left = cover[i - 1];
            var right = cover[i];
            // A zero or negative hole is an overlap, not a gap. Merged covers still have holes of
            // up to mergeTol removed.
            if (right.S0 <= left.S1) continue;
            gaps.Add(new CadGapSpan
            {
                S0 = left.S1, X0 = left.X1, Y0 = left.Y1,
                S1 = right.S0, X1 = right.X0, Y1 = right.Y0,
            });
        }

        return gaps;
    }

    public static List<CadGapSpan> Gaps(List<CadCoverSpan> cover, double s0, double s1)
        => Gaps(cover);

    /// <summary>
    /// Both ends are stubs of transverse intent (strict convergences of real
    /// segments, e.g. a diagonal crossing a horizontal stroke): the gap is a
    /// T/L/X connection, not a doorway. Segments the band owns are exempt.
    /// </summary>
    public static bool IsJunction(
        CadBand band, double s0, double s1, SegmentGrid grid, List<CadSegment> segs, double tol,
        CadGapBridgeOptions opt, bool[]? bandMember = null)
        => TransverseAt(band, s0, grid, segs, tol, opt, bandMember)
           && TransverseAt(band, s1, grid, segs, tol, opt, bandMember);

    /// <summary>Junction requiring a long transverse stub on BOTH ends, so a
    /// gap whose transverse hits include a short perpendicular spur (the
    /// partition-stops-short-of-a-long-window-jamb case) is reported as
    /// short-transverse and still bridged rather than left a visible break.</summary>
    public static bool IsJunction(
        CadBand band, double s0, double s1, SegmentGrid grid, List<CadSegment> segs, double tol,
        CadGapBridgeOptions opt, bool[] bandMember, out bool shortTransverse)
    {
        var t0 = TransverseAt(band, s0, grid, segs, tol, opt, bandMember, out var any0);
        var t1 = TransverseAt(band, s1, grid, segs, tol, opt, bandMember, out var any1);
        // Short transverse means both ends have some transverse segment but at most one has a long
        // run. Such a gap is still bridged.
        shortTransverse = any0 && any1 && !(t0 && t1);
        return t0 && t1;
    }

    private static bool TransverseAt(
        CadBand band, double s, SegmentGrid grid, List<CadSegment> segs, double tol,
        CadGapBridgeOptions opt, bool[]? bandMember)
        => TransverseAt(band, s, grid, segs, tol, opt, bandMember, out _);

    // Shared evaluation. out: whether ANY transverse segment reaches the end
    // (long or short), even when the min-run exemption kept the boolean false.
    private static bool TransverseAt(
        CadBand band, double s, SegmentGrid grid, List<CadSegment> segs, double tol,
        CadGapBridgeOptions opt, bool[]? bandMember, out bool anyTransverse)
    {
        anyTransverse = false;
        // The search radius is never less than one tolerance, even for small or negative factors.
        var radius = Math.Max(tol * opt.JunctionRadiusFactor, tol);
        var angleLimit = opt.JunctionAngleDeg * Math.PI / 180.0;
        var bandAngle = Math.Atan2(band.Dy, band.Dx);
        if (bandAngle < 0) bandAngle += Math.PI;
        if (bandAngle >= Math.PI) bandAngle -= Math.PI;

        var half = band.Thickness / 2;
        var yLo = band.Offset - half;
        var yHi = band.Offset + half;
        var minRun = Math.Max(band.Thickness * opt.JunctionMinRun, 0.0);

        band.Point(s, band.Offset, out var ex, out var ey);
        foreach (var idx in grid.Near(ex, ey, radius))
        {
            if (band.Owns(idx)) continue;
            var g = segs[idx];
            var ang = Math.Atan2(g.Y1 - g.Y0, g.X1 - g.X0);
            if (ang < 0) ang += Math.PI;
            if (ang >= Math.PI) ang -= Math.PI;
            // Segments within the angle limit of the band count as parallel strokes, not
            // transverse ones.
            if (CadBands.AngleDiff(ang, bandAngle) <= angleLimit) continue;
            if (CadGeometry2d.PointSegmentDistance(ex, ey, g.X0, g.Y0, g.X1, g.Y1) > radius) continue;
            anyTransverse = true;
            // With no minimum run, any transverse contact is a junction.
            if (minRun <= 0) return true;

            // A band member, or a transverse run reaching at least minRun
            // beyond the band's sidelines, is real intent at the end. The
            // test is closed-form against the band's normal coverage interval,
            // so no segment is subdivided.
            if (bandMember != null && idx < bandMember.Length && bandMember[idx]) return true;
            var p0 = g.X0 * band.Nx + g.Y0 * band.Ny;
            var p1 = g.X1 * band.Nx + g.Y1 * band.Ny;
            var minP = Math.Min(p0, p1);
            var maxP = Math.Max(p0, p1);
            // This is how far the segment reaches outside the band's normal interval on both sides
            // combined. For a band spanning [0,10] and a segment spanning [-3,12], it is 3 + 2 =
            // 5.
            var outside = Math.Max(yLo - minP, 0.0) + Math.Max(maxP - yHi, 0.0);
            if (outside >= minRun) return true;
        }
        return false;
    }

    /// <summary>
    /// True when the span between the two gap ends already carries a transverse
    /// segment. The polyline must enter it and leave it again, so cutting the
    /// parallel pair there would erase it. The gap itself still reads as a
    /// break in the layout, which is the honest picture: there is a wall there,
    /// it just intersects at that point rather than going to a corner.
    /// </summary>
    public static bool Crossed(CadBand band, double s0, double s1,
        SegmentGrid grid, List<CadSegment> segs)
    {
        band.Point(s0, band.Offset, out var ax, out var ay);
        band.Point(s1, band.Offset, out var bx, out var by);

        // Query radius 0 keeps the search to cells the centerline itself passes through.
        foreach (var idx in grid.NearSegment(ax, ay, bx, by, 0))
        {
            if (band.Owns(idx)) continue;
            var g = segs[idx];
            if (SegmentsIntersect(ax, ay, bx, by, g.X0, g.Y0, g.X1, g.Y1)) return true;
        }
        return false;
    }

    /// <summary>
    /// Proper intersection only: touching at an endpoint or collinear
    /// contact does not count.
    /// </summary>
    public static bool SegmentsIntersect(double ax, double ay, double bx, double by,
        double cx, double cy, double dx, double dy)
    {
        double D(double ux, double uy, double vx, double vy, double px, double py)
        {
            return (vx - ux) * (py - uy) - (vy - uy) * (px - ux);
        }

        var d1 = D(cx, cy, dx, dy, ax, ay);
        var d2 = D(cx, cy, dx, dy, bx, by);
        var d3 = D(ax, ay, bx, by, cx, cy);
        var d4 = D(ax, ay, bx, by, dx, dy);

        // Strict sign crossing only: a collinear touch is not a crossing.
        return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0)
            && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
    }

    private static void AddCap(CadGapBridgeResult res, CadBand band,
        double x0, double y0, double x1, double y1, List<CadSegment> segs)
    {
        // A cap takes the layer of the band's first low member, or null when the band has no low
        // members.
        string? layer = band.Low.Count > 0 ? segs[band.Low[0]].Layer : null;
        var cap = new CadSegment { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Layer = layer };
        res.Set.Segments.Add(cap);
        res.Set.Note(cap);
    }

    private static void NoteEnd(CadGapBridgeResult res, CadBand band, double s,
        CadGapBridgeOptions opt)
    {
        // Once the diagnostics cap is reached, further end points are dropped without notice.
        if (res.Diagnostics.Count >= opt.MaxDiagnostics) return;
        band.Point(s, band.Offset, out var x, out var y);
        res.Diagnostics.Add(new[] { x, y });
    }
}
