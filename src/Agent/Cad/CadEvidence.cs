using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    public static class CadEvidence
    {
        /// <summary>
        /// Collect the caller's CAD layers' swing-arc and block-box geometry,
        /// origin-shifted. Arcs come from the input curve list; boxes come from
        /// <paramref name="blocks"/> (per-instance envelopes) and are only
        /// gathered when <c>IncludeBlocks</c> is set. An empty layer set yields
        /// empty evidence.
        /// </summary>
        public static CadEvidenceSet Collect(
            IList<CadPolyline> curves,
            IList<CadBlockInstanceRecord> blocks,
            CadEvidenceOptions opt)
        {
            opt = opt ?? new CadEvidenceOptions();
            var res = new CadEvidenceSet();
            if (opt.Layers == null || opt.Layers.Count == 0) return res; // nothing to look for here

            int scanned = 0;
            if (curves != null)
            {
                foreach (var c in curves)
                {
                    // The abort callback is polled only once every 4096 items, when the low twelve
                    // bits of the running count are zero, so its cost stays small on large layer
                    // sets.
                    if ((++scanned & 0xFFF) == 0 && opt.Abort != null && opt.Abort()) return Refuse(res, "aborted");
                    // The scan counter is shared with the block loop below, so MaxScan caps curves
                    // and blocks together rather than each one separately.
                    if (scanned > opt.MaxScan) return Refuse(res, "scan");
                    res.CurvesSeen++;
                    // Locals are declared before the layer filter, but every item that passes the
                    // budget checks is counted in CurvesSeen, including items on other layers.
                    double cx, cy, r, sweepDeg;
                    if (c == null || c.Layer == null || !opt.Layers.Contains(c.Layer)) continue;

                    if (CadLayerShape.IsSwingArc(c, opt.MinRadius, opt.MaxRadius)
                        && CadLayerShape.TryFitArc(c.X, c.Y, out cx, out cy, out r, out sweepDeg))
                    {
                        if (res.Arcs.Count >= opt.MaxArcs) return Refuse(res, "arcs");
                        // The arc's start and end points are taken from the first and last
                        // polyline vertices, and Project later uses them as the chord of the
                        // opening.
                        int last = c.X.Length - 1;
                        res.Arcs.Add(new CadArcEvidence
                        {
                            Cx = cx - opt.OriginX, Cy = cy - opt.OriginY, R = r,
                            SweepRad = sweepDeg * Math.PI / 180.0,
                            X0 = c.X[0] - opt.OriginX, Y0 = c.Y[0] - opt.OriginY,
                            X1 = c.X[last] - opt.OriginX, Y1 = c.Y[last] - opt.OriginY,
                            Layer = c.Layer,
                        });
                    }
                }
            }

            // Blocks are skipped entirely unless IncludeBlocks is set, and then BlocksSeen stays
            // zero.
            if (blocks != null && opt.IncludeBlocks) foreach (var b in blocks)
            {
                if ((++scanned & 0xFFF) == 0 && opt.Abort != null && opt.Abort()) return Refuse(res, "aborted");
                if (scanned > opt.MaxScan) return Refuse(res, "scan");
                res.BlocksSeen++;
                if (b == null || b.Layer == null || !opt.Layers.Contains(b.Layer)) continue;
                // The negated comparisons also reject NaN sizes, so a box must have a real,
                // positive width and height to be kept.
                if (!(b.SizeX > 0) || !(b.SizeY > 0) || double.IsNaN(b.MinX) || double.IsNaN(b.MinY)) continue;
                if (res.Boxes.Count >= opt.MaxBoxes) return Refuse(res, "boxes");
                res.Boxes.Add(new CadBoxEvidence
                {
                    Name = b.Name, Layer = b.Layer, MinX = b.MinX - opt.OriginX, MinY = b.MinY - opt.OriginY,
                    MaxX = b.MinX - opt.OriginX + b.SizeX, MaxY = b.MinY - opt.OriginY + b.SizeY,
                });
            }
            return res;
        }

        // A budget-refused set never hands back PARTIAL evidence: it is
        // flagged with its reason and emptied.
        private static CadEvidenceSet Refuse(CadEvidenceSet res, string reason)
        {
            res.BudgetExceeded = true;
            res.BudgetReason = reason;
            res.Arcs.Clear();
            res.Boxes.Clear();
            // The seen counters are reset along with the lists, so a refused set reports no work
            // as well as no evidence.
            res.CurvesSeen = res.BlocksSeen = 0;
            return res;
        }

        public struct Span
        {
            public bool Hit;
            public double S0, S1;
            public double NormalDistance;
        }

        /// <summary>
        /// Project an arc onto a band's frame. <c>NormalDistance</c> is how
        /// far off the line the ARC'S CENTER sits. Span extent comes from the
        /// two ENDPOINTS, so the opening is the chord.
        /// </summary>
        public static Span Project(CadArcEvidence a, CadBand band, double maxNormal)
        {
            Span r = default(Span);
            if (a == null || band == null) return r;
            // This is the perpendicular distance from the arc centre to the band line, assuming
            // (Nx, Ny) is a unit normal. For example, with normal (0, 1), offset 100 and centre y
            // 130, the distance is 30.
            double dn = Math.Abs(a.Cx * band.Nx + a.Cy * band.Ny - band.Offset);
            r.NormalDistance = dn;
            // The negated test makes a NaN distance a miss as well. On a miss only NormalDistance
            // is filled in, and Hit stays false.
            if (!(dn <= maxNormal)) return r;
            double s0 = a.X0 * band.Dx + a.Y0 * band.Dy;
            double s1 = a.X1 * band.Dx + a.Y1 * band.Dy;
            // The endpoints are ordered, so S0 <= S1 whichever way the arc sweeps.
            r.S0 = Math.Min(s0, s1);
            r.S1 = Math.Max(s0, s1);
            // An arc whose two endpoints project to the same position has zero width and does not
            // count as a hit.
            r.Hit = r.S1 > r.S0;
            return r;
        }

        /// <summary>
        /// Project a block-instance box onto a band's frame: all four
        /// corners, keeping min/max.
        /// </summary>
        public static Span Project(CadBoxEvidence b, CadBand band, double maxNormal)
        {
            Span r = default(Span);
            if (b == null || band == null) return r;
            // Distance is measured from the box's Cx and Cy members, which are assumed to be its
            // centre.
            double dn = Math.Abs(b.Cx * band.Nx + b.Cy * band.Ny - band.Offset);
            r.NormalDistance = dn;
            if (!(dn <= maxNormal)) return r;
            // The accumulators start at the extremes, so the first corner sets both of them.
            double s0 = double.MaxValue, s1 = double.MinValue;
            double[] px = { b.MinX, b.MaxX, b.MaxX, b.MinX };
            double[] py = { b.MinY, b.MinY, b.MaxY, b.MaxY };
            for (int i = 0; i < 4; i++)
            {
                double s = px[i] * band.Dx + py[i] * band.Dy;
                if (s < s0) s0 = s;
                if (s > s1) s1 = s;
            }
            r.S0 = s0;
            r.S1 = s1;
            r.Hit = s1 > s0;
            return r;
        }
    }
}
