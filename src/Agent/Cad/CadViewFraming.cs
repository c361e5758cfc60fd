using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    // Framing-against-true-geometry math, kept free of every Rhino type so there is
    // one definition and the formulas are exercisable without a Rhino runtime.
    //
    // Every box here is an axis-parallel [minX, minY, minZ, maxX, maxY, maxZ], so a
    // 2-D layer's flat z-slab (minZ == maxZ) is just an ordinary box the math handles.
    internal static class CadViewFraming
    {
        // Quantile handed to the robust center fit; a stray object far from the model
        // must not be able to pull the frame off the building.
        internal const double OutlierQuantile = 0.01;

        // Padding as a fraction of the framed xy diagonal.
        internal const double PadFraction = 0.05;

        // Floor for the padded z extent, as a fraction of the xy diagonal, so a flat
        // model never gets a zero top/bottom extent.
        internal const double MinZFraction = 0.05;

        // Window size used when every box collapses onto a single point.
        internal const double DegenerateExtent = 1d;

        // A framed diagonal beyond this is treated as garbage.
        internal const double MaxDiagonal = 1e+12;

        // Default number of layer boxes the discover op returns in its witness sample.
        internal const int DefaultProbeCap = 32;

        // True when every corner is finite and the box is not inverted.
        internal static bool IsSane(CadFrameBox b)
        {
            if (!Finite(b.MinX) || !Finite(b.MinY) || !Finite(b.MinZ) ||
                !Finite(b.MaxX) || !Finite(b.MaxY) || !Finite(b.MaxZ)) return false;
            return b.MinX <= b.MaxX && b.MinY <= b.MaxY && b.MinZ <= b.MaxZ;
        }

        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        // Outlier clip: fit a robust bounding box to the box centers and union ONLY the
        // boxes whose center lies inside it (inclusive); the rest are counted as
        // Outliers. Falls back to the plain union when the fit fails or keeps nothing.
        // Invalid when no box is sane.
        internal static CadFrameBox RobustBox(IList<double[]> boxes)
        {
            List<double[]> clean = Sanitize(boxes);
            if (clean.Count == 0) return CadFrameBox.Invalid;
            CadFrameBox full = UnionOf(clean, null);
            var centers = new List<double[]>(clean.Count);
            foreach (double[] b in clean)
                centers.Add(new double[] { (b[0] + b[3]) / 2d, (b[1] + b[4]) / 2d });
            double minX, minY, maxX, maxY;
            int dropped;
            if (!CadGeometry2d.RobustBBox(centers, OutlierQuantile,
                    out minX, out minY, out maxX, out maxY, out dropped)) return full;
            if (dropped == 0) return full;
            var kept = new List<double[]>(clean.Count);
            for (int i = 0; i < clean.Count; i++)
            {
                double cx = centers[i][0], cy = centers[i][1];
                // The test is inclusive on every edge, so a center lying exactly on the fitted
                // bound is kept.
                if (cx < minX || cx > maxX || cy < minY || cy > maxY) continue;
                kept.Add(clean[i]);
            }
            if (kept.Count == 0) return full;
            CadFrameBox box = UnionOf(kept, null);
            if (!box.Valid) return full;
            // Outliers is set only on this path; every fallback to the plain union reports zero
            // outliers.
            box.Outliers = clean.Count - kept.Count;
            return box;
        }

        // Drop wrong-length rows, non-finite corners, and inverted corners.
        internal static List<double[]> Sanitize(IList<double[]> boxes)
        {
            // A null input is treated as empty, so RobustBox returns Invalid for it rather than
            // throwing.
            var clean = new List<double[]>(boxes == null ? 0 : boxes.Count);
            if (boxes == null) return clean;
            foreach (double[] b in boxes)
            {
                if (b == null || b.Length != 6) continue;
                bool finite = true;
                for (int i = 0; i < 6; i++)
                {
                    if (!Finite(b[i])) { finite = false; break; }
                }
                if (!finite) continue;
                // Degenerate boxes with min equal to max pass, so a flat 2-D slab survives
                // sanitizing.
                if (b[0] > b[3] || b[1] > b[4] || b[2] > b[5]) continue;
                clean.Add(b);
            }
            return clean;
        }

        // Pick up to `cap` witness boxes for the discover reply: the first half of the
        // cap in input order, the rest filled with the largest diagonals, so a large
        // drawing is described in a bounded reply. Order is deterministic for equal
        // input (index tiebreak).
        internal static List<double[]> SelectProbeBoxes(IList<double[]> boxes)
        {
            return SelectProbeBoxes(boxes, DefaultProbeCap);
        }

        internal static List<double[]> SelectProbeBoxes(IList<double[]> boxes, int cap)
        {
            List<double[]> clean = Sanitize(boxes);
            // Checked after Sanitize, so a zero or negative cap yields an empty list even for
            // valid input.
            if (cap <= 0) return new List<double[]>();
            if (clean.Count <= cap) return clean;
            // With cap 32 the first 16 sane boxes are kept as given, and the remaining 16 slots go
            // to the largest of the rest.
            int head = cap / 2;
            var chosen = new List<double[]>(cap);
            for (int i = 0; i < head; i++)
                chosen.Add(clean[i]);
            // The rest of the cap: largest diagonal first, ties broken by input order.
            var order = new List<int>(clean.Count - head);
            for (int i = head; i < clean.Count; i++)
                order.Add(i);
            order.Sort((a, b) =>
            {
                // Arguments are swapped so the sort runs descending by squared diagonal; comparing
                // squares avoids a square root and keeps the same order.
                int c = DiagSq(clean[b]).CompareTo(DiagSq(clean[a]));
                return c != 0 ? c : a.CompareTo(b);
            });
            foreach (int idx in order)
            {
                if (chosen.Count >= cap) break;
                chosen.Add(clean[idx]);
            }
            return chosen;
        }

        // Squared diagonal of a sane box.
        private static double DiagSq(double[] b)
        {
            double dx = b[3] - b[0], dy = b[4] - b[1], dz = b[5] - b[2];
            return dx * dx + dy * dy + dz * dz;
        }

        private static CadFrameBox UnionOf(IList<double[]> boxes, CadFrameBox? seed)
        {
            // A null or invalid seed starts the accumulator empty, so the first box is copied in
            // whole.
            CadFrameBox acc = seed != null && seed.Value.Valid ? seed.Value : CadFrameBox.Invalid;
            foreach (double[] b in boxes)
            {
                if (!acc.Valid)
                {
                    acc = new CadFrameBox
                    {
                        Valid = true,
                        MinX = b[0], MinY = b[1], MinZ = b[2],
                        MaxX = b[3], MaxY = b[4], MaxZ = b[5],
                    };
                    continue;
                }
                if (b[0] < acc.MinX) acc.MinX = b[0];
                if (b[1] < acc.MinY) acc.MinY = b[1];
                if (b[2] < acc.MinZ) acc.MinZ = b[2];
                if (b[3] > acc.MaxX) acc.MaxX = b[3];
                if (b[4] > acc.MaxY) acc.MaxY = b[4];
                if (b[5] > acc.MaxZ) acc.MaxZ = b[5];
            }
            // The final sanity check rejects a union whose extent overflowed or otherwise came out
            // non-finite.
            if (!acc.Valid || !IsSane(acc)) return CadFrameBox.Invalid;
            return acc;
        }

        // Union of two boxes (an invalid one yields the other).
        internal static CadFrameBox Union(CadFrameBox a, CadFrameBox b)
        {
            // Two invalid inputs give Invalid; the outlier count of an invalid side is dropped.
            if (!a.Valid) return b.Valid ? b : CadFrameBox.Invalid;
            if (!b.Valid) return a;
            var u = new CadFrameBox
            {
                Valid = true,
                MinX = Math.Min(a.MinX, b.MinX), MinY = Math.Min(a.MinY, b.MinY), MinZ = Math.Min(a.MinZ, b.MinZ),
                MaxX = Math.Max(a.MaxX, b.MaxX), MaxY = Math.Max(a.MaxY, b.MaxY), MaxZ = Math.Max(a.MaxZ, b.MaxZ),
                Outliers = a.Outliers + b.Outliers,
            };
            return IsSane(u) ? u : CadFrameBox.Invalid;
        }

        // Turn a raw box into a sane final frame:
        //  (1) a zero xy extent falls back to a DegenerateExtent square about the center;
        //  (2) pad = PadFraction of the xy diagonal on every side; z is then floored at
        //      MinZFraction of that diagonal so a flat model never gets a collapsed height;
        //  (3) non-finite corners, an empty axis or diag > MaxDiagonal => Invalid.
        internal static CadFrameBox Frame(CadFrameBox raw)
        {
            if (!raw.Valid || !IsSane(raw)) return CadFrameBox.Invalid;
            double minX = raw.MinX, minY = raw.MinY, minZ = raw.MinZ;
            double maxX = raw.MaxX, maxY = raw.MaxY, maxZ = raw.MaxZ;

            double dx0 = maxX - minX, dy0 = maxY - minY;
            double rawDiag = Math.Sqrt(dx0 * dx0 + dy0 * dy0);
            // Written as a negated comparison so a NaN diagonal also takes the degenerate path.
            if (!(rawDiag > 0d))
            {
                // Every layer coincident (or a single point): anchor a small window on
                // the point so the frame is never empty or degenerate.
                double half = DegenerateExtent / 2d;
                double cx = (minX + maxX) / 2d, cy = (minY + maxY) / 2d;
                minX = cx - half; maxX = cx + half;
                minY = cy - half; maxY = cy + half;
                // A point becomes a 1 x 1 square, so rawDiag is about 1.414 and the pad is about
                // 0.07.
                dx0 = dy0 = DegenerateExtent;
                rawDiag = DegenerateExtent * Math.Sqrt(2d);
            }

            // (2) pad from the diagonal of the *full* (unpadded) xy extent.
            double pad = PadFraction * rawDiag;
            minX -= pad; maxX += pad;
            minY -= pad; maxY += pad;

            // Z is padded by the xy-derived pad, not by its own extent, so a tall narrow model
            // gets little extra height.
            minZ -= pad; maxZ += pad;
            double zFloor = MinZFraction * rawDiag;
            // Example: a 100 x 100 flat plan has rawDiag about 141.4, pad about 7.07 and zFloor
            // about 7.07; the padded z of 14.14 already clears the floor.
            if (maxZ - minZ < zFloor)
            {
                double zc = (minZ + maxZ) / 2d, half = zFloor / 2d;
                minZ = zc - half; maxZ = zc + half;
            }

            var box = new CadFrameBox
            {
                Valid = true,
                MinX = minX, MinY = minY, MinZ = minZ,
                MaxX = maxX, MaxY = maxY, MaxZ = maxZ,
                Outliers = raw.Outliers,
            };
            if (!IsSane(box)) return CadFrameBox.Invalid;
            // Catches axes that collapse to zero width after padding, since IsSane alone allows
            // min equal to max.
            if (!(box.MaxX > box.MinX) || !(box.MaxY > box.MinY) || !(box.MaxZ > box.MinZ))
                return CadFrameBox.Invalid;
            double ddx = box.MaxX - box.MinX, ddy = box.MaxY - box.MinY, ddz = box.MaxZ - box.MinZ;
            double diag = Math.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz);
            if (!Finite(diag) || diag > MaxDiagonal) return CadFrameBox.Invalid;
            return box;
        }

        // Convenience for callers with raw boxes in hand: RobustBox then Frame.
        internal static CadFrameBox FrameOf(IList<double[]> boxes)
        {
            return Frame(RobustBox(boxes));
        }
    }
}
