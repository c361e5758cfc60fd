using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    // The walls op's math, kept free of every Rhino type. Two jobs:
    //   Cuts   — classify openings onto their OWNING band by band_id.
    //   Slice  — cut the band's length range at every cut boundary into slices and give
    //            each slice an interval-union cover, so every relZ in [0, height] over a
    //            slice is claimed EXACTLY once.
    public sealed class CadWallOptions
    {
        public double Height = 3000d;
        public double BaseZ;                                       // model z of relZ 0
        public Dictionary<string, double[]> KindHeights = new Dictionary<string, double[]>(StringComparer.Ordinal);
        public double DefaultSill;
        public double DefaultHead = 2100d;
        public Func<bool> Abort;                                    // budget check; null = never
        public double MinSegmentLength = 1d;                        // slices shorter than this emit nothing
        public int MaxSolids = 5000;                                // emitted solids must stay within this; refuse past it
    }

    public sealed class CadWallResult
    {
        public CadSolidArtifact Solids = new CadSolidArtifact();
        public int BandsIn;
        public int Runs;                            // full-height pieces (grounded and reaching the top)
        public int Sills;
        public int Lintels;
        public int Middles;
        public int OpeningsApplied;                 // openings turned into cuts
        public Dictionary<string, int> HeightSources = new Dictionary<string, int>(StringComparer.Ordinal);
        public int OpeningsOrphaned;
        public int OpeningsClipped;                 // sill/head clipped into [0, height]
        public int OpeningsOutsideWall;             // Z not overlapping [0, height] at all
        public int OpeningsFullHeight;              // slices whose cover spans [0, height]
        public bool BudgetExceeded;
        public string BudgetReason;                 // null => not exceeded
    }

    public static class CadWallFromBands
    {
        public static CadWallResult Run(CadBandsResult bands, CadOpeningSet openings, CadWallOptions opt)
        {
            opt = opt ?? new CadWallOptions();
            var res = new CadWallResult();
            if (bands == null || bands.Bands.Count == 0) return res;
            res.BandsIn = bands.Bands.Count;
            // A non-positive or NaN height gives an empty result that still reports BandsIn.
            if (!(opt.Height > 0d)) return res;

            // Bucket openings by owning band; any id not in the payload is orphaned.
            var byBand = new Dictionary<int, List<CadOpening>>();
            var ids = new HashSet<int>();
            foreach (CadBand b in bands.Bands) ids.Add(b.Id);
            if (openings != null)
                foreach (CadOpening o in openings.Openings)
                {
                    // Openings referring to a band id absent from the payload are counted and
                    // never sliced.
                    if (!ids.Contains(o.BandId)) { res.OpeningsOrphaned++; continue; }
                    List<CadOpening> l;
                    if (!byBand.TryGetValue(o.BandId, out l)) byBand[o.BandId] = l = new List<CadOpening>();
                    l.Add(o);
                }

            foreach (CadBand band in bands.Bands)
            {
                // The abort check runs once per band before any work, so a band is never
                // half-emitted from this loop.
                if (opt.Abort != null && opt.Abort()) return Refuse(res, "aborted");
                List<CadOpening> mine;
                byBand.TryGetValue(band.Id, out mine);
                List<CadWallCut> cuts = Cuts(band, mine, opt, res);
                List<CadWallSlice> slices = Slice(band, cuts, opt.Height, opt.Abort);
                if (slices == null)
                    // Aborted during slicing. Refuse — never return a partial band's
                    // segments as success.
                    return Refuse(res, "aborted");
                foreach (CadWallSlice sl in slices)
                {
                    // Solid blocks fill the gaps between cover intervals; zCur only moves upward,
                    // so the gap below each interval starts at the highest head seen so far.
                    double zCur = 0d;
                    foreach (double[] iv in sl.Cover)
                    {
                        // A false return means the solid budget was hit, and Refuse has already
                        // reset the result.
                        if (!Emit(res, band, sl.S0, sl.S1, zCur, iv[0], opt)) return res;
                        zCur = Math.Max(zCur, iv[1]);
                    }
                    // The top block spans from the last head up to the wall height, or the whole
                    // height when there is no cover.
                    if (!Emit(res, band, sl.S0, sl.S1, zCur, opt.Height, opt)) return res;
                    // Counts slices fully covered by openings, which emit no solid at all.
                    if (sl.Cover.Count == 1 && sl.Cover[0][0] <= 1e-9 && sl.Cover[0][1] >= opt.Height - 1e-9)
                        res.OpeningsFullHeight++;
                }
            }
            return res;
        }

        private static List<CadWallCut> Cuts(CadBand band, List<CadOpening> mine, CadWallOptions opt, CadWallResult res)
        {
            var cuts = new List<CadWallCut>();
            if (mine == null) return cuts;
            foreach (CadOpening o in mine)
            {
                // Opening ends may come in either order; they are normalized, then clamped to the
                // band's length range.
                double s0 = Math.Max(band.S0, Math.Min(o.S0, o.S1));
                double s1 = Math.Min(band.S1, Math.Max(o.S0, o.S1));
                // An opening lying outside its own band's length range also counts as orphaned.
                if (!(s1 > s0)) { res.OpeningsOrphaned++; continue; }       // extent lies outside this band

                CadOpeningHeight h = HeightOf(o, opt);
                double sill = h.Sill, head = h.Head;
                // A 1e-9 tolerance keeps float noise at the bounds from counting as a clip.
                bool clipped = sill < -1e-9 || head > opt.Height + 1e-9;
                if (clipped)
                {
                    sill = Math.Max(0d, sill);
                    head = Math.Min(opt.Height, head);
                }
                // An opening whose interval falls entirely above or below the wall collapses here
                // after clipping.
                if (!(head > sill)) { res.OpeningsOutsideWall++; continue; } // Z does not overlap [0, height] at all

                if (clipped) res.OpeningsClipped++;
                Note(res.HeightSources, h.Source);
                res.OpeningsApplied++;
                cuts.Add(new CadWallCut { Id = o.Id, S0 = s0, S1 = s1, Sill = sill, Head = head });
            }
            return cuts;
        }

        // Split the band's length range at every cut edge point, inside the band. Cuts
        // overlapping on the length axis contribute the UNION of their relZ intervals,
        // so the same volume is claimed exactly once rather than twice.
        public static List<CadWallSlice> Slice(CadBand band, List<CadWallCut> cuts, double height,
                                               Func<bool> abort = null)
        {
            var pts = new List<double> { band.S0, band.S1 };
            foreach (CadWallCut c in cuts) { pts.Add(c.S0); pts.Add(c.S1); }
            // Duplicate points are kept; their zero-length gaps are skipped by the b > a test
            // below.
            pts.Sort();
            var slices = new List<CadWallSlice>();
            for (int i = 1; i < pts.Count; i++)
            {
                // Abort is polled only every 256 points to keep the callback off the hot path.
                if (abort != null && (i & 0xff) == 0 && abort()) return null;   // caller treats null as aborted
                double a = pts[i - 1], b = pts[i];
                if (!(b > a) || a < band.S0 - 1e-9 || b > band.S1 + 1e-9) continue;

                var hs = new List<double[]>();
                foreach (CadWallCut c in cuts)
                    if (c.S0 <= a + 1e-9 && c.S1 >= b - 1e-9) hs.Add(new double[] { c.Sill, c.Head });

                var sl = new CadWallSlice { S0 = a, S1 = b, Cover = Union(hs) };
                if (slices.Count > 0)
                {
                    CadWallSlice prev = slices[slices.Count - 1];
                    // Adjacent slices with the same cover merge, so spans between unrelated cut
                    // edges do not produce extra solids.
                    if (Math.Abs(prev.S1 - sl.S0) < 1e-9 && SameCover(prev.Cover, sl.Cover))
                    {
                        prev.S1 = sl.S1;
                        // CadWallSlice is a struct, so the widened copy has to be written back
                        // into the list.
                        slices[slices.Count - 1] = prev;
                        continue;
                    }
                }
                slices.Add(sl);
            }
            return slices;
        }

        public struct CadWallCut { public int Id; public double S0, S1, Sill, Head; }
        public struct CadWallSlice { public double S0, S1; public List<double[]> Cover; }  // Cover: merged [sill,head] intervals

        // Interval union with a small merge tolerance — touching and overlapping
        // ranges collapse so every relZ is covered at most once.
        public static List<double[]> Union(List<double[]> intervals)
        {
            var outv = new List<double[]>();
            if (intervals == null || intervals.Count == 0) return outv;
            // This sorts the caller's list in place.
            intervals.Sort(delegate (double[] p, double[] q) { return p[0].CompareTo(q[0]); });
            foreach (double[] iv in intervals)
            {
                // Empty or inverted intervals are dropped, so a head at or below the sill claims
                // nothing.
                if (!(iv[1] > iv[0])) continue;
                if (outv.Count > 0 && iv[0] <= outv[outv.Count - 1][1] + 1e-9)
                {
                    if (iv[1] > outv[outv.Count - 1][1]) outv[outv.Count - 1][1] = iv[1];
                }
                else outv.Add(new double[] { iv[0], iv[1] });
            }
            return outv;
        }

        private static bool SameCover(List<double[]> a, List<double[]> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (Math.Abs(a[i][0] - b[i][0]) > 1e-9 || Math.Abs(a[i][1] - b[i][1]) > 1e-9) return false;
            return true;
        }

        public static CadOpeningHeight HeightOf(CadOpening o, CadWallOptions opt)
        {
            // The opening's own sill and head win only when both are set; a single one is ignored.
            if (o.Sill != null && o.Head != null)
                return new CadOpeningHeight { Sill = o.Sill.Value, Head = o.Head.Value, Source = "opening" };
            double[] kh;
            if (!string.IsNullOrEmpty(o.Kind) && opt.KindHeights != null && opt.KindHeights.TryGetValue(o.Kind, out kh)
                && kh != null && kh.Length >= 2)
                return new CadOpeningHeight { Sill = kh[0], Head = kh[1], Source = "class" };
            return new CadOpeningHeight { Sill = opt.DefaultSill, Head = opt.DefaultHead, Source = "default" };
        }

        // Emit one block over [s0, s1] x [relZ0, relZ1] and count it by kind; returns
        // false once the solid budget is exceeded (the result is then refused).
        private static bool Emit(CadWallResult res, CadBand band, double s0, double s1, double relZ0, double relZ1, CadWallOptions opt)
        {
            // Slices shorter than MinSegmentLength are skipped silently and still count as
            // success.
            if (!(s1 > s0) || s1 - s0 < opt.MinSegmentLength) return true;
            if (!(relZ1 > relZ0)) return true;
            bool grounded = relZ0 <= 1e-9, lintel = relZ1 >= opt.Height - 1e-9;
            // Kind comes from whether the block touches the floor, the top, both or neither; the
            // tag also takes the band id and the start rounded to 0.1.
            string kind = grounded && lintel ? "run" : grounded ? "sill" : lintel ? "lintel" : "mid";
            CadSolidSpec sp = Block(band, s0, s1, opt.BaseZ + relZ0, opt.BaseZ + relZ1,
                kind + band.Id.ToString() + "_" + Math.Round(s0, 1).ToString());
            if (sp == null) return true;
            // The budget check comes before the add, so at most MaxSolids solids are ever stored.
            if (res.Solids.Solids.Count >= opt.MaxSolids) { Refuse(res, "solids"); return false; }
            res.Solids.Solids.Add(sp);
            if (grounded && lintel) res.Runs++;
            else if (grounded) res.Sills++;
            else if (lintel) res.Lintels++;
            else res.Middles++;
            return true;
        }

        // A refused run leaks nothing: partials are dropped and every count restarts.
        private static CadWallResult Refuse(CadWallResult res, string reason)
        {
            res.Solids.Solids.Clear();
            res.Runs = res.Sills = res.Lintels = res.Middles = 0;
            // Orphaned counts are cleared too, even though they were tallied before any slicing.
            res.OpeningsApplied = res.OpeningsOrphaned = 0;
            res.OpeningsClipped = res.OpeningsOutsideWall = res.OpeningsFullHeight = 0;
            res.HeightSources.Clear();
            res.BudgetExceeded = true;
            res.BudgetReason = reason;
            return res;
        }

        private static CadSolidSpec Block(CadBand band, double s0, double s1, double z0, double z1, string tag)
        {
            if (!(z1 > z0) || !(s1 > s0)) return null;
            double lo = band.LowOffset, hi = band.HighOffset;
            if (!(hi > lo)) return null;
            var ox = new double[4];
            var oy = new double[4];
            band.Point(s0, lo, out ox[0], out oy[0]);
            band.Point(s1, lo, out ox[1], out oy[1]);
            band.Point(s1, hi, out ox[2], out oy[2]);
            band.Point(s0, hi, out ox[3], out oy[3]);
            // The outline is reversed when its signed area is negative, so every footprint has the
            // same winding direction.
            if (CadGeometry2d.SignedArea(ox, oy) < 0d)
            {
                Array.Reverse(ox);
                Array.Reverse(oy);
            }
            double minX = ox[0], maxX = ox[0], minY = oy[0], maxY = oy[0];
            for (int i = 1; i < 4; i++)
            {
                if (ox[i] < minX) minX = ox[i]; if (ox[i] > maxX) maxX = ox[i];
                if (oy[i] < minY) minY = oy[i]; if (oy[i] > maxY) maxY = oy[i];
            }
            double len = s1 - s0, thick = hi - lo;
            return new CadSolidSpec
            {
                OuterX = ox, OuterY = oy, Z0 = z0, Height = z1 - z0, Cap = true, Tag = tag,
                FootprintArea = len * thick, Perimeter = 2d * (len + thick),
                MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY
            };
        }

        private static void Note(Dictionary<string, int> map, string key)
        {
            int n;
            // A null key is stored under the empty string, so missing sources share one entry.
            map.TryGetValue(key ?? "", out n);
            map[key ?? ""] = n + 1;
        }
    }
}
