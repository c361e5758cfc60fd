/*
 * Turns parsed CAD entities into a byte-bounded JSON digest: source counts, a robust extent, unit
 * candidates, a frame guess, per-layer statistics, block summaries, text height clusters, view
 * titles, block reference positions and digit-bearing text tags. Build runs these stages in a
 * fixed order. It checks a deadline/abort predicate between stages and every 4096 items inside the
 * long loops, and returns the partial digest flagged Aborted when the check fires. Layer
 * accumulators gather counts and segments; their ToDigest calls share one pair-scan budget. Shrink
 * then serializes again and again, dropping detail in a fixed order and recording each cut in
 * Truncated.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RhinoAIRender.Agent.Cad
{
    // Reduces parsed CAD entities to the JSON digest the agent reads; nothing here ever reaches a geometry tool.
    public static class CadDigestBuilder
    {
        /// <summary>
        /// 12 * 1024 = 12288 bytes, compared with the UTF-8 length of the compact JSON that Bytes
        /// measures.
        /// </summary>
        public const int DefaultBudgetBytes = 12 * 1024;
        /// <summary>
        /// Caps on emitted list lengths. A list cut by one of them is recorded in Truncated under
        /// its section name.
        /// </summary>
        private const int MaxLayers = 40, MaxBlocks = 25, MaxTextClusters = 8, MaxTextSamplesPerCluster = 6, MaxViewCandidates = 24, MaxViewTitleTiers = 8, MaxViewCandidatesPerTier = 6;
        private const int MaxBlockRefs = 60, MaxBlockRefGroups = 30, MaxBlockRefNameChars = 24;
        /// <summary>
        /// Tag limits. A text longer than MaxRawTagChars is never cleaned. A cleaned tag over
        /// MaxTagChars is rejected. A drawing with more than MaxTagScan texts gets no tags at all
        /// and is only marked text_tags.
        /// </summary>
        private const int MaxTextTags = 80, MaxTagGroups = 40, MaxTagsPerText = 4, MaxTagChars = 16, MaxRawTagChars = 256, MaxTagScan = 200000;
        /// <summary>
        /// A drawing with more block instances than this gets no block_refs section and is only
        /// marked.
        /// </summary>
        private const int MaxBlockScan = 200000;
        /// <summary>
        /// Collection stops at this many radius samples and marks unit_samples, so unit inference
        /// sees at most 400 values.
        /// </summary>
        private const int MaxArcRadiusSamples = 400;
        /// <summary>
        /// Caps for the samples, names and attribute values held per layer and per block, and the
        /// lengths at which samples, names and attribute keys are clipped.
        /// </summary>
        private const int MaxLayerTextSamples = 3, MaxLayerBlockNames = 3, MaxAttrValues = 4, MaxSampleChars = 40, MaxNameChars = 48, MaxAttrKeyChars = 24, MaxAttrKeysPerBlock = 8;

        /// <summary>
        /// Placed in d.Note. EnforceBudget removes it last of all, only when everything else has
        /// already gone.
        /// </summary>
        public const string UsageNote = "Pass layers[] to rhino_cad_extrude_regions using each layer's short id (layers[].i, e.g. L0) - the display name may be truncated. Geometry stays deterministic: you never send coordinates. Read layer names + counts + total length + ppr (parallel-pair ratio, high = double-line walls) + closed-curve count to GROUP layers into families (wall family, opening family, axis, text, dimension, furniture). Ask the user to confirm the family and the unit candidate before extruding. Levels and grid labels are in block attributes, not text. A single wall layer alone yields wall-fragment rings, not rooms: merge the whole wall family in one call.";

        // Pair-scan budget shared by every layer of one build.
        public const long DefaultPairChecks = 8000000L;
        /// <summary>
        /// Default index-work allowance. It is spent across layers alongside DefaultPairChecks.
        /// </summary>
        public const long DefaultPairIndexWork = 8000000L;
        /// <summary>
        /// Holds the remaining pair-scan allowance for one Build. Each layer's scan receives the
        /// current remainder through Options and is debited through Spend. Layers earlier in the
        /// sorted order (the most populated) therefore draw first, and later layers get whatever is
        /// left.
        /// </summary>
        private sealed class PairBudget
        {
            /// <summary>
            /// Both counters count down as scans report their work. Spend keeps them at zero or
            /// above.
            /// </summary>
            public long Checks = DefaultPairChecks, IndexWork = DefaultPairIndexWork;
            /// <summary>
            /// The same deadline/abort predicate Build uses, handed through to every scan.
            /// </summary>
            public Func<bool> Abort;
            /// <summary>
            /// Clamps a counter that has gone non-positive to zero before handing it to the scan.
            /// </summary>
            public CadPairOptions Options() => new CadPairOptions
            {
                MaxChecks = Checks > 0 ? Checks : 0,
                MaxIndexWork = IndexWork > 0 ? IndexWork : 0,
                Abort = Abort,
            };
            /// <summary>
            /// Debits the checks and index work that a finished scan reports. A null scan leaves
            /// the budget unchanged.
            /// </summary>
            public void Spend(CadPairScan scan)
            {
                if (scan == null) return;
                Checks -= scan.Checks;
                IndexWork -= scan.IndexWork;
                if (Checks < 0) Checks = 0;
                if (IndexWork < 0) IndexWork = 0;
            }
        }

        // Ceiling on arc-to-wall distance checks for the arc wall gap.
        private const long MaxArcGapWork = 4000000L;

        /// <summary>
        /// Convenience overload. It only wraps the byte budget in default options.
        /// </summary>
        public static CadDigest Build(CadEntities e, string importId, int budgetBytes = DefaultBudgetBytes)
        {
            return Build(e, importId, new CadDigestOptions { BudgetBytes = budgetBytes });
        }

        /// <summary>
        /// Fills the digest section by section; the order matters. Layer ToDigest must run before
        /// FillArcWallGap, which reads each layer's PairRatio. LayerIds must be complete before the
        /// reverse map for block refs and text tags is built. Shrink runs last, on the finished
        /// digest. A null options value means defaults.
        /// </summary>
        public static CadDigest Build(CadEntities e, string importId, CadDigestOptions options)
        {
            if (e == null) throw new ArgumentNullException("e");
            CadDigestOptions opt = options ?? new CadDigestOptions();
            int budgetBytes = opt.BudgetBytes;
            // The stopwatch starts here, so DeadlineMs covers the whole build, including unit
            // inference and frame ranking.
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            // True once a positive DeadlineMs has elapsed, or as soon as the Abort callback
            // returns true. A DeadlineMs of zero or less turns off the time limit.
            Func<bool> over = () =>
                (opt.DeadlineMs > 0 && clock.ElapsedMilliseconds > opt.DeadlineMs)
                || (opt.Abort != null && opt.Abort.Invoke());

            // The source section copies raw counts straight from the entities, so it describes the
            // whole drawing even when later sections are cut or the build aborts.
            CadDigest d = new CadDigest
            {
                ImportId = importId,
                Note = UsageNote,
                Source = new CadDigestSource
                {
                    Name = e.FileLabel,
                    Ext = e.Ext,
                    DocUnits = e.DocUnits,
                    Objects = e.TotalObjects,
                    Curves = e.Curves.Count,
                    Texts = e.Texts.Count,
                    Blocks = e.Blocks.Count,
                    Dims = e.Dimensions.Count,
                    Hatches = e.HatchCount,
                    Layers = e.Layers.Count,
                    ReadMs = e.ReadMs,
                    // Absent when there are no xrefs.
                    Xrefs = e.XrefDefinitions > 0 ? (int?)e.XrefDefinitions : null,
                },
            };

            // Extent: robust box over entity centers, not min/max — one stray label must not balloon the box.
            List<double[]> centers = new List<double[]>();
            // The raw box starts from inverted sentinels. With no curves, rawMinx stays above
            // rawMaxx and RawMin/RawMax fall back to zeros. Only curve vertices feed it, not texts
            // or blocks.
            double rawMinx = double.MaxValue, rawMiny = double.MaxValue, rawMaxx = double.MinValue, rawMaxy = double.MinValue;
            for (int ci = 0; ci < e.Curves.Count; ci++)
            {
                CadPolyline c = e.Curves[ci];
                double x1, y1, x2, y2;
                // A null curve or one without X yields an all-zero box, so it adds a center at
                // (0,0).
                Bounds(c, out x1, out y1, out x2, out y2);
                centers.Add(new double[] { (x1 + x2) / 2.0, (y1 + y2) / 2.0 });
                if (x1 < rawMinx) rawMinx = x1;
                if (y1 < rawMiny) rawMiny = y1;
                if (x2 > rawMaxx) rawMaxx = x2;
                if (y2 > rawMaxy) rawMaxy = y2;
            }
            for (int ti = 0; ti < e.Texts.Count; ti++) centers.Add(new double[] { e.Texts[ti].X, e.Texts[ti].Y });
            for (int bi = 0; bi < e.Blocks.Count; bi++) centers.Add(new double[] { e.Blocks[bi].X, e.Blocks[bi].Y });

            double lox, loy, hix, hiy;
            int outliers;
            // Texts and blocks add their insertion points as centers, so the robust box also
            // covers drawings made only of annotation. outliers is the number of centers the box left
            // out.
            bool ok = CadGeometry2d.RobustBBox(centers, 0.01, out lox, out loy, out hix, out hiy, out outliers);
            // When RobustBBox fails, Min and Max are zeros. Outliers is still copied from the
            // call.
            d.BBox = new CadDigestBBox
            {
                Min = ok ? new[] { R(lox), R(loy) } : new[] { 0.0, 0.0 },
                Max = ok ? new[] { R(hix), R(hiy) } : new[] { 0.0, 0.0 },
                Outliers = outliers,
                RawMin = (rawMinx <= rawMaxx) ? new[] { R(rawMinx), R(rawMiny) } : new[] { 0.0, 0.0 },
                RawMax = (rawMinx <= rawMaxx) ? new[] { R(rawMaxx), R(rawMaxy) } : new[] { 0.0, 0.0 },
            };

            // Radius samples from open quarter arcs, straight out-and-backs excluded, feed the unit inference.
            List<double> rsamples = new List<double>();
            // Keeps only curves whose length-to-chord ratio matches a quarter circle. For radius r
            // the arc is πr/2 and the chord r√2, a ratio of about 1.1107. For r = 900: length
            // 1413.7, chord 1272.8, ratio 1.1107, so the sample added is 1413.7 / (π/2) = 900.
            for (int ai = 0; ai < e.Curves.Count; ai++)
            {
                CadPolyline cu = e.Curves[ai];
                // Closed curves and curves with fewer than three vertices cannot be open arcs.
                if (cu.Closed || cu.X == null || cu.X.Length < 3) continue;
                double chord = CadGeometry2d.Dist(cu.X[0], cu.Y[0], cu.X[cu.X.Length - 1], cu.Y[cu.X.Length - 1]);
                // A zero chord would divide by zero. A length within 2% of the chord is
                // effectively straight.
                if (chord <= 0 || cu.Length <= chord * 1.02) continue;
                double ratio = cu.Length / chord;
                if (ratio < 1.08 || ratio > 1.16) continue; // ~90° arcs only
                rsamples.Add(cu.Length / (Math.PI / 2.0));
                // Stops at the cap rather than sampling further, so the samples come from the
                // first curves in entity order.
                if (rsamples.Count >= MaxArcRadiusSamples) { Mark(d, "unit_samples"); break; }
            }

            // Inference receives the robust extent's width and height together with the
            // dimensions, the radius samples and the document units. Resolved is left for a later
            // step.
            d.Units = new CadDigestUnits
            {
                Candidates = CadUnitInference.Infer(e.Dimensions, hix - lox, hiy - loy, rsamples, e.DocUnits),
                Resolved = null
            };

            // First abort point. The digest returned here already carries source, bbox and unit
            // candidates.
            if (over())
            {
                d.Aborted = true;
                return d;
            }

            // Rank candidate frame rectangles.
            d.Frame = (ok
                ? CadLayerShape.FrameCandidates(e.Curves, lox, loy, hix, hiy, 0.4, 0.8, CadLayerShape.DefaultFrameWork, over)
                : null);
            // StripPrefix runs before ClipName so the distinguishing tail is what gets cut.
            if (d.Frame != null)
                d.Frame.Layer = ClipName(StripPrefix(d.Frame.Layer, opt.LayerPrefix));
            // The unit counts as unknown when there is no candidate or the top one is flagged
            // unusable. Every unit-scaled step below then falls back to one millimetre per drawing
            // unit.
            bool unknown = d.Units.Candidates.Count == 0 || d.Units.Candidates[0].Unusable;
            if (unknown) Mark(d, "unit_unknown");
            double mm = (!unknown && d.Units.Candidates.Count > 0 && d.Units.Candidates[0].mm > 0)
                ? d.Units.Candidates[0].mm : 1.0;
            // Converts the swing-radius window from millimetres to drawing units. If the top
            // candidate reports 10 mm per unit, both bounds shrink tenfold. With mm = 1000 they
            // shrink a thousandfold.
            double swingMinR = CadLayerShape.SwingMinRadius / mm, swingMaxR = CadLayerShape.SwingMaxRadius / mm; // 400–1500 mm leaf width shape signature

            // Ordinal keys, so layer names that differ only in case stay separate layers.
            Dictionary<string, LayerAcc> map = new Dictionary<string, LayerAcc>(StringComparer.Ordinal);
            // One counter spans all four loops. (work & 4095) == 0 holds on every 4096th item,
            // which limits how often the deadline is read.
            int work = 0; // tick counter for periodic deadline checks
            for (int ci = 0; ci < e.Curves.Count; ci++)
            {
                if (((work = work + 1) & 4095) == 0 && over())
                {
                    d.Aborted = true;
                    return d;
                }
                CadPolyline c = e.Curves[ci];
                // Adds the curve to its layer's counts, segments and swing-arc facts, scaled by
                // the unit-adjusted radius window.
                Acc(map, c.Layer).AddCurve(c, swingMinR, swingMaxR);
            }

            // Hatches land on the same map: a hatched layer must not read as an empty one.
            for (int hi = 0; hi < e.Hatches.Count; hi++)
            {
                CadHatchRecord h = e.Hatches[hi];
                // A null hatch is skipped before it reaches the tick counter.
                if (h == null) continue;
                if (((work = work + 1) & 4095) == 0 && over())
                {
                    d.Aborted = true;
                    return d;
                }
                Acc(map, h.Layer).AddHatch(h);
            }
            for (int ti = 0; ti < e.Texts.Count; ti++)
            {
                if (((work = work + 1) & 4095) == 0 && over())
                {
                    d.Aborted = true;
                    return d;
                }
                // Each text adds its count, a sample and its insertion point to its layer's
                // accumulator.
                Acc(map, e.Texts[ti].Layer).AddText(e.Texts[ti]);
            }
            for (int bi = 0; bi < e.Blocks.Count; bi++)
            {
                if (((work = work + 1) & 4095) == 0 && over())
                {
                    d.Aborted = true;
                    return d;
                }
                // Each block instance adds its count, its name tally and its insertion point to
                // its layer's accumulator.
                Acc(map, e.Blocks[bi].Layer).AddBlock(e.Blocks[bi]);
            }

            // Layers the drawing declares, including empty and hidden ones.
            for (int li = 0; li < e.Layers.Count; li++)
            {
                // Declared layers get an accumulator even with no entities. Visibility comes only
                // from this table; layers known only from entities keep the default true.
                CadLayerRecord lr = e.Layers[li];
                LayerAcc a = Acc(map, lr.Name);
                a.Visible = lr.Visible;
                a.Declared = true;
            }

            // Abort point after all entities have been bucketed into layers.
            if (over())
            {
                d.Aborted = true;
                return d;
            }

            // Most objects first, ordinal name on ties, so short ids are stable for the same
            // input. Hatches are not counted in Objects, so a hatch-only layer sorts with the
            // zero-object layers.
            List<LayerAcc> all = new List<LayerAcc>(map.Values);
            all.Sort(delegate(LayerAcc a, LayerAcc b)
            {
                if (b.Objects != a.Objects) return b.Objects.CompareTo(a.Objects);
                return string.CompareOrdinal(a.Name, b.Name);
            });

            // Empty layers are dropped from the palette but counted (layers_omitted.empty), not reported as truncation.
            int dropped = 0;
            // Holds only layers with content. Short ids are positions in this list.
            List<LayerAcc> nonEmpty = new List<LayerAcc>();
            foreach (LayerAcc a in all)
            {
                if (!a.HasContent) { dropped++; continue; }
                nonEmpty.Add(a);
            }

            // One pair budget for every layer of this build, bounded by the same abort check.
            PairBudget pairBudget = new PairBudget
            {
                Abort = over,
                Checks = opt.PairChecks,
                IndexWork = opt.PairIndexWork,
            };

            // At most MaxLayers get full records. Their ids run L0 upward in sort order, so L0 is
            // the most populated layer.
            int shown = Math.Min(MaxLayers, nonEmpty.Count);
            d.LayerIds = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int li = 0; li < shown; li++)
            {
                if (over())
                {
                    d.Aborted = true;
                    return d;
                }
                // ToDigest also runs the parallel-pair scan and sets PairRatio. Layers past
                // `shown` never run it, so their PairRatio stays -1.
                CadDigestLayer dl = nonEmpty[li].ToDigest(pairBudget);
                // Short `L<n>` ids map back to the full layer names.
                dl.Id = "L" + li.ToString();
                // The id maps to the full name, without prefix stripping or clipping, so a tool
                // can find the exact layer.
                d.LayerIds[dl.Id] = nonEmpty[li].Name;
                dl.Name = ClipName(StripPrefix(nonEmpty[li].Name, opt.LayerPrefix));
                d.Layers.Add(dl);
            }

            // Median nearest-wall distance of each shown layer's swing arcs.
            FillArcWallGap(d, nonEmpty, shown, over);

            // Example: 55 layers with content and 3 empty give Empty = 3 and Tail = 15, with tail
            // ids L40 to L54. Tail names and ids are capped at 20 entries; Tail itself keeps the
            // full count.
            if (dropped > 0 || nonEmpty.Count > shown)
            {
                d.LayersOmitted = new CadDigestLayersOmitted { Empty = dropped, Tail = nonEmpty.Count - shown };
                if (nonEmpty.Count > shown)
                {
                    d.LayersOmitted.TailNames = new List<string>();
                    d.LayersOmitted.TailIds = new List<string>();
                    for (int li = shown; li < nonEmpty.Count && d.LayersOmitted.TailNames.Count < 20; li++)
                    {
                        // Tail layers are addressable too.
                        string tailId = "L" + li.ToString();
                        d.LayersOmitted.TailNames.Add(ClipName(StripPrefix(nonEmpty[li].Name, opt.LayerPrefix)));
                        d.LayersOmitted.TailIds.Add(tailId);
                        d.LayerIds[tailId] = nonEmpty[li].Name;
                    }
                }
            }

            // Blocks: instances of one block are grouped by EXACT name
            Dictionary<string, BlockAcc> bmap = new Dictionary<string, BlockAcc>(StringComparer.Ordinal);
            // Groups by the raw block name. Block refs below group by the cleaned name, so the two
            // sections can differ when cleaning merges names.
            for (int bi = 0; bi < e.Blocks.Count; bi++)
            {
                CadBlockInstanceRecord bl = e.Blocks[bi];
                if (((work = work + 1) & 4095) == 0 && over())
                {
                    d.Aborted = true;
                    return d;
                }
                // Null or nameless instances are skipped; they still counted toward their layer's
                // block total above.
                if (bl == null || string.IsNullOrEmpty(bl.Name)) continue;
                // Anonymous and dimension blocks are skipped.
                if (IsAnonymousDimensionBlock(bl.Name)) continue;
                BlockAcc ba;
                if (!bmap.TryGetValue(bl.Name, out ba))
                {
                    ba = new BlockAcc { Name = bl.Name };
                    bmap[bl.Name] = ba;
                }
                ba.Add(bl);
            }
            // Most instances first, then ordinal name. Only the first MaxBlocks groups are
            // emitted.
            List<BlockAcc> blist = new List<BlockAcc>(bmap.Values);
            blist.Sort(delegate(BlockAcc a, BlockAcc b)
            {
                if (b.Count != a.Count) return b.Count.CompareTo(a.Count);
                return string.CompareOrdinal(a.Name, b.Name);
            });
            for (int i = 0; i < blist.Count && i < MaxBlocks; i++) d.Blocks.Add(blist[i].ToDigest());
            // Added directly because Truncated holds no entry yet. Later Mark calls check for
            // duplicates, so "blocks" is never listed twice.
            if (blist.Count > MaxBlocks) d.Truncated.Add("blocks");

            // Texts: cluster by height and collect view title candidates.
            BuildTexts(e, d);
            if (over())
            {
                d.Aborted = true;
                return d;
            }

            // Reverse map from full layer name to id, shared by block refs and text tags.
            Dictionary<string, string> idByPath = new Dictionary<string, string>(StringComparer.Ordinal);
            // LayerIds has one key per layer and unique full names, so each name gets exactly one
            // id. Tail ids are included, so refs on tail layers still resolve.
            foreach (KeyValuePair<string, string> kv in d.LayerIds)
                if (!idByPath.ContainsKey(kv.Value)) idByPath[kv.Value] = kv.Key;
            // Both builders return early without writing their section if the predicate fires. The
            // check just below then marks the digest aborted.
            BuildBlockRefs(e, d, idByPath, over);
            BuildTextTags(e, d, idByPath, over);
            if (over())
            {
                d.Aborted = true;
                return d;
            }

            // FitsBudget is false only when even EnforceBudget's last cut left the JSON over
            // budget.
            d.FitsBudget = Shrink(d, budgetBytes);
            return d;
        }

        // Scalar text/symbol values (area, units, …) for the agent.
        public static string Clean(string raw, int maxChars)
        {
            // Null or empty input gives "". Otherwise the text is normalized first and then
            // sanitized with the character limit.
            if (string.IsNullOrEmpty(raw)) return "";
            return CadRegionLabeller.Sanitize(CadTextNormalizer.Normalize(raw), maxChars);
        }

        // Where each named block instance sits. Names are selected globally in ordinal order with a memory bound;
        // anything left out is recorded as a block_refs truncation.
        private static void BuildBlockRefs(CadEntities e, CadDigest d, Dictionary<string, string> idByPath, Func<bool> over)
        {
            // Pass 1 picks which names appear. Pass 2 builds records only for those names, so
            // memory stays bounded by names kept times MaxBlockRefs.
            if (e.Blocks == null || e.Blocks.Count == 0) return;
            if (e.Blocks.Count > MaxBlockScan) { Mark(d, "block_refs"); return; }

            int nb = e.Blocks.Count;
            List<string> keys = new List<string>();
            HashSet<string> keep = new HashSet<string>(StringComparer.Ordinal);
            bool capped = false;
            // Keeps the MaxBlockRefGroups ordinally smallest distinct names. `keys` stays sorted
            // and `keep` mirrors it for lookups. Once the list is full, a name at or after the
            // last key is refused. A smaller name evicts the last key. Either way `capped` records
            // that some name was left out.
            for (int k = 0; k < nb; k++)
            {
                // Returns with no section written. Build's next check marks the digest aborted.
                if ((k & 4095) == 0 && over != null && over.Invoke()) return;
                string refName = RefName(e.Blocks[k]);
                if (refName == null || keep.Contains(refName)) continue;
                if (keys.Count < MaxBlockRefGroups) { Insert(keys, refName); keep.Add(refName); continue; }
                if (string.CompareOrdinal(refName, keys[keys.Count - 1]) >= 0) { capped = true; continue; }
                keep.Remove(keys[keys.Count - 1]);
                keys.RemoveAt(keys.Count - 1);
                Insert(keys, refName);
                keep.Add(refName);
                capped = true;
            }
            if (keys.Count == 0) return;

            Dictionary<string, List<CadDigestBlockRef>> groups = new Dictionary<string, List<CadDigestBlockRef>>(StringComparer.Ordinal);
            foreach (string k in keys) groups[k] = new List<CadDigestBlockRef>();

            // A single unit of truncation stands for the names dropped in pass 1. The per-record
            // losses are added below.
            long summaryTrunc = capped ? 1 : 0;
            // Pass 2 walks the instances again and turns each instance of a kept name into a
            // record.
            for (int bi = 0; bi < nb; bi++)
            {
                if ((bi & 4095) == 0 && over != null && over.Invoke()) return;
                CadBlockInstanceRecord inst = e.Blocks[bi];
                string refName = RefName(inst);
                if (refName == null || !keep.Contains(refName)) continue;
                CadDigestBlockRef r = new CadDigestBlockRef
                {
                    Name = refName,
                    Pos = new[] { R(inst.X), R(inst.Y) },
                };
                // The box is emitted only when position and size are all finite.
                if (Finite(inst.MinX) && Finite(inst.MinY) && Finite(inst.SizeX) && Finite(inst.SizeY))
                {
                    // The box is written only when at least one axis has a positive size.
                    if (inst.SizeX > 0 || inst.SizeY > 0)
                        r.BBox = new[] { R(inst.MinX), R(inst.MinY), R(inst.MinX + inst.SizeX), R(inst.MinY + inst.SizeY) };
                }
                // Rotation is rounded to one decimal. A non-finite rotation leaves Rot unset,
                // which CompareBlockRef treats as -1.
                if (Finite(inst.Rotation)) r.Rot = Math.Round(inst.Rotation, 1);
                if (inst.Mirrored.HasValue && inst.Mirrored.Value) r.Mirrored = true; // `false` is left out
                // Scale is written only when finite and differing from ±1 on some axis, rounded to
                // four decimals.
                if (Finite(inst.ScaleX) && Finite(inst.ScaleY) && (NotOne(inst.ScaleX) || NotOne(inst.ScaleY)))
                    r.Scale = new[] { Math.Round(inst.ScaleX, 4), Math.Round(inst.ScaleY, 4) };
                string layerId;
                // The layer is written as its short id, and only when the full name is in
                // LayerIds.
                if (inst.Layer != null && idByPath.TryGetValue(inst.Layer, out layerId)) r.Layer = layerId;
                // Each name keeps at most MaxBlockRefs records, ordered by CompareBlockRef. Every
                // record left out or pushed out adds one to the truncation count.
                if (!KeepTopK(groups[refName], r, CompareBlockRef, MaxBlockRefs)) summaryTrunc++;
            }

            // Round-robin in name order keeps evidence of distinct names.
            long total = 0;
            // Example of the interleave: three names holding 60, 5 and 5 records. Levels 0–4 take
            // one from each name (15 records), then levels 5–49 take only from the first (45
            // more), stopping at 60. That leaves total 70 − 60 = 10 to add to the truncation
            // count.
            foreach (string k in keys) total += groups[k].Count;
            List<CadDigestBlockRef> flat = new List<CadDigestBlockRef>();
            for (int level = 0; flat.Count < MaxBlockRefs; level++)
            {
                bool any = false;
                foreach (string k in keys)
                {
                    List<CadDigestBlockRef> g = groups[k];
                    if (level >= g.Count) continue;
                    any = true;
                    // Stops partway through a level once the cap is reached; the outer loop's
                    // condition then ends it.
                    if (flat.Count >= MaxBlockRefs) break;
                    flat.Add(g[level]);
                }
                if (!any) break;
            }
            summaryTrunc += total - flat.Count;
            // The section stays null when no record survived, so the JSON never carries an empty
            // list here.
            if (flat.Count > 0) d.BlockRefs = flat;
            if (summaryTrunc > 0) Mark(d, "block_refs");
        }

        /// <summary>
        /// The grouping key for block refs. It is null for nameless, anonymous or dimension blocks,
        /// for non-finite insertion points, and for names that clean to nothing. The cleaned form
        /// is bounded by MaxBlockRefNameChars, so two raw names with the same cleaned form share
        /// one group.
        /// </summary>
        private static string RefName(CadBlockInstanceRecord b)
        {
            if (b == null || string.IsNullOrEmpty(b.Name)) return null;
            if (IsAnonymousDimensionBlock(b.Name)) return null;
            if (!Finite(b.X) || !Finite(b.Y)) return null;
            string name = Clean(b.Name, MaxBlockRefNameChars);
            return name.Length > 0 ? name : null;
        }

        // True when a scale factor differs from ±1.
        private static bool NotOne(double v)
        {
            // Uses the magnitude, so -1 counts as one: a plain mirror with unit size gets no Scale
            // entry. 1.0000005 also counts as one.
            return Math.Abs(Math.Abs(v) - 1.0) > 1e-6;
        }

        // Inserts into a list kept in order and capped at k; false when an item was left out.
        private static bool KeepTopK<T>(List<T> sorted, T item, Comparison<T> cmp, int k)
        {
            // Scans back from the end past every element greater than the item, so equal elements
            // keep their arrival order. Example with k = 4 and four items held: a new largest item
            // lands at index 4 and is refused. A new smallest one is inserted at 0 and pushes out
            // the last; that also returns false, because something was dropped.
            if (k <= 0) return false;
            int i = sorted.Count;
            while (i > 0 && cmp(sorted[i - 1], item) > 0) i--;
            if (i >= k) return false;
            sorted.Insert(i, item);
            if (sorted.Count > k) { sorted.RemoveAt(sorted.Count - 1); return false; }
            return true;
        }

        /// <summary>
        /// Ordinal insertion sort. It is used only with names not yet in the list, so duplicates
        /// never arise.
        /// </summary>
        private static void Insert(List<string> sorted, string key)
        {
            int i = sorted.Count;
            while (i > 0 && string.CompareOrdinal(sorted[i - 1], key) > 0) i--;
            sorted.Insert(i, key);
        }

        /// <summary>
        /// Decides which records of a name survive the cap: smallest x first, then smallest y, then
        /// records without a box, box coordinates, rotation (-1 when absent) and layer id.
        /// </summary>
        private static int CompareBlockRef(CadDigestBlockRef a, CadDigestBlockRef b)
        {
            // Locale-independent ordinal string compare; double compares need no culture.
            int d = a.Pos[0].CompareTo(b.Pos[0]); if (d != 0) return d;
            d = a.Pos[1].CompareTo(b.Pos[1]); if (d != 0) return d;
            d = (a.BBox != null ? 1 : 0).CompareTo(b.BBox != null ? 1 : 0); if (d != 0) return d;
            if (a.BBox != null && b.BBox != null) for (int i = 0; i < 4; i++) { d = a.BBox[i].CompareTo(b.BBox[i]); if (d != 0) return d; }
            d = (a.Rot ?? -1).CompareTo(b.Rot ?? -1); if (d != 0) return d;
            return string.CompareOrdinal(a.Layer ?? "", b.Layer ?? "");
        }

        // ---------------------------------------------------------------------
        // Label tags: short texts holding a digit (grid, door and room numbers) with their positions.
        // ---------------------------------------------------------------------

        private static void BuildTextTags(CadEntities e, CadDigest d, Dictionary<string, string> idByPath, Func<bool> over)
        {
            // Same two-pass shape as BuildBlockRefs. The group key is the cleaned tag text, and
            // keys are ordered by CompareTagKey instead of plain ordinal.
            if (e.Texts == null || e.Texts.Count == 0) return;
            if (e.Texts.Count > MaxTagScan) { Mark(d, "text_tags"); return; }

            int nt = e.Texts.Count;
            // Pass 1: only the group keys, never whole groups.
            List<string> keys = new List<string>();
            HashSet<string> keep = new HashSet<string>(StringComparer.Ordinal);
            bool capped = false;
            for (int k = 0; k < nt; k++)
            {
                if ((k & 4095) == 0 && over != null && over.Invoke()) return;
                string tag = TagText(e.Texts[k]);
                if (tag == null || keep.Contains(tag)) continue;
                // Keeps the MaxTagGroups smallest tags by CompareTagKey. When there are more
                // distinct tags than that, the ones holding letters win over purely numeric ones.
                if (keys.Count < MaxTagGroups) { InsertTag(keys, tag); keep.Add(tag); continue; }
                if (CompareTagKey(tag, keys[keys.Count - 1]) >= 0) { capped = true; continue; }
                keep.Remove(keys[keys.Count - 1]);
                keys.RemoveAt(keys.Count - 1);
                InsertTag(keys, tag);
                keep.Add(tag);
                capped = true;
            }
            if (keys.Count == 0) return;

            Dictionary<string, List<CadDigestTextTag>> groups = new Dictionary<string, List<CadDigestTextTag>>(StringComparer.Ordinal);
            // Totals count every instance of a kept tag, including those KeepTopK later drops, so
            // Count reports the real number of occurrences.
            Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string k in keys) { groups[k] = new List<CadDigestTextTag>(); totals[k] = 0; }

            long summaryTrunc = capped ? 1 : 0;
            for (int i = 0; i < nt; i++)
            {
                if ((i & 4095) == 0 && over != null && over.Invoke()) return;
                CadTextRecord r = e.Texts[i];
                string tag = TagText(r);
                if (tag == null || !keep.Contains(tag)) continue;
                totals[tag]++;
                CadDigestTextTag dt = new CadDigestTextTag { Text = tag, Pos = new[] { R(r.X), R(r.Y) } };
                // Height is written only when finite and positive, rounded to one decimal.
                if (Finite(r.Height) && r.Height > 0) dt.Height = R(r.Height);
                string layerId;
                if (r.Layer != null && idByPath.TryGetValue(r.Layer, out layerId)) dt.Layer = layerId;
                // At most MaxTagsPerText positions per tag survive, ordered by CompareTextTag.
                if (!KeepTopK(groups[tag], dt, CompareTextTag, MaxTagsPerText)) summaryTrunc++;
            }

            // Round-robin across tags in key order: one noisy tag cannot starve the group set.
            long total = 0;
            foreach (string k in keys) total += groups[k].Count;
            List<CadDigestTextTag> flat = new List<CadDigestTextTag>();
            for (int level = 0; flat.Count < MaxTextTags; level++)
            {
                bool any = false;
                foreach (string k in keys)
                {
                    List<CadDigestTextTag> g = groups[k];
                    if (level >= g.Count) continue;
                    any = true;
                    if (flat.Count >= MaxTextTags) break;
                    flat.Add(g[level]);
                }
                if (!any) break;
            }
            summaryTrunc += total - flat.Count;
            // `count` is the instance total of a tag seen more than once.
            foreach (string k in keys)
                foreach (CadDigestTextTag dt in groups[k])
                    if (totals[k] > 1) dt.Count = totals[k];
            // `flat` holds the same objects as `groups`, so the Count values set just above appear
            // in the emitted tags.
            if (flat.Count > 0) d.TextTags = flat;
            if (summaryTrunc > 0) Mark(d, "text_tags");
        }

        /// <summary>
        /// Filters texts down to short reference labels. A text fails if it is empty, sits at a
        /// non-finite point or is too long raw. It also fails if it has no ASCII digit or '%'
        /// before cleaning. After cleaning it must be 1–16 chars, contain a digit and hold no
        /// whitespace. "D12" and "50%" pass; "Room 12" (space) and "%" (no digit) fail.
        /// </summary>
        private static string TagText(CadTextRecord t)
        {
            if (t == null || string.IsNullOrEmpty(t.Text)) return null;
            if (!Finite(t.X) || !Finite(t.Y)) return null;
            string raw = t.Text;
            if (raw.Length > MaxRawTagChars) return null;
            bool gate = false;
            for (int i = 0; i < raw.Length; i++) { char c = raw[i]; if ((c >= '0' && c <= '9') || c == '%') { gate = true; break; } }
            if (!gate) return null;
            // Asks for one character beyond MaxTagChars; any result longer than MaxTagChars is
            // then rejected instead of kept cut.
            string n = Clean(raw, MaxTagChars + 1);
            if (n.Length == 0 || n.Length > MaxTagChars) return null;
            return IsTagShaped(n) ? n : null;
        }

        // Reference shape: connected, contains a digit, no whitespace.
        private static bool IsTagShaped(string s)
        {
            // The digit test is ASCII only. The whitespace test uses char.IsWhiteSpace, which
            // covers Unicode spaces.
            bool digit = false;
            foreach (char c in s)
            {
                if (char.IsWhiteSpace(c)) return false;
                if (c >= '0' && c <= '9') digit = true;
            }
            return digit;
        }

        // Tags holding a letter sort before purely numeric ones, then ordinal.
        private static int CompareTagKey(string a, string b)
        {
            // Example: the keys "12", "B2" and "A1" sort as A1, B2, 12.
            int ca = TagClass(a), cb = TagClass(b);
            return ca != cb ? ca.CompareTo(cb) : string.CompareOrdinal(a, b);
        }

        /// <summary>
        /// Class 0 when any char.IsLetter character is present, class 1 otherwise.
        /// </summary>
        private static int TagClass(string s)
        {
            foreach (char c in s) if (char.IsLetter(c)) return 0;
            return 1;
        }

        /// <summary>
        /// Same insertion sort as Insert, but ordered by CompareTagKey.
        /// </summary>
        private static void InsertTag(List<string> sorted, string key)
        {
            int i = sorted.Count;
            while (i > 0 && CompareTagKey(sorted[i - 1], key) > 0) i--;
            sorted.Insert(i, key);
        }

        /// <summary>
        /// Picks the surviving positions per tag: smallest x, then smallest y, then height (-1 when
        /// absent), then layer id.
        /// </summary>
        private static int CompareTextTag(CadDigestTextTag a, CadDigestTextTag b)
        {
            int d = a.Pos[0].CompareTo(b.Pos[0]); if (d != 0) return d;
            d = a.Pos[1].CompareTo(b.Pos[1]); if (d != 0) return d;
            d = (a.Height ?? -1).CompareTo(b.Height ?? -1); if (d != 0) return d;
            return string.CompareOrdinal(a.Layer ?? "", b.Layer ?? "");
        }

        /// <summary>
        /// Guards every coordinate, size and scale before it reaches the JSON.
        /// </summary>
        private static bool Finite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        // ---------------------------------------------------------------------
        // Texts: height histogram + top_text_clusters with representative samples
        // ---------------------------------------------------------------------

        // View title candidates come from texts in the tallest height tiers.
        private static void BuildTexts(CadEntities e, CadDigest d)
        {
            // Clusters are keyed by HeightKey in tenths of a unit. Heights 2.5 and 2.54 share key
            // 25, while 2.56 gets 26. `order` records first-seen keys before the height sort.
            Dictionary<long, CadDigestTextCluster> clusters = new Dictionary<long, CadDigestTextCluster>();
            List<long> order = new List<long>();
            // Normalised copies of the surviving texts, read by the title list below.
            List<CadTextRecord> bucketed = new List<CadTextRecord>(e.Texts.Count);

            for (int ti = 0; ti < e.Texts.Count; ti++)
            {
                CadTextRecord t = e.Texts[ti];
                // Null or empty texts are skipped outright. They add to no cluster and to no title
                // list.
                if (t == null || string.IsNullOrEmpty(t.Text)) continue;
                // Mirrored to the stored sample below: the cluster count and its samples must describe the same text set.
                string kept = CadTextNormalizer.Normalize(t.Text).Trim();
                if (kept.Length == 0) continue; // formatting-only — invisible, names nothing, holds no evidence
                // The copy carries the normalized text, so the title filter and the deduplication
                // below work on what the cluster samples show.
                bucketed.Add(new CadTextRecord { Text = kept, Height = t.Height, X = t.X, Y = t.Y, Layer = t.Layer });
                long key = HeightKey(t.Height);
                CadDigestTextCluster c;
                if (!clusters.TryGetValue(key, out c))
                {
                    // Height is the key back in units: key 25 gives 2.5.
                    c = new CadDigestTextCluster { Height = key / 10.0 };
                    clusters[key] = c;
                    order.Add(key);
                }
                // Count includes every text in the cluster. Samples holds only the first
                // MaxTextSamplesPerCluster, in entity order.
                c.Count++;
                if (c.Samples.Count < MaxTextSamplesPerCluster)
                    c.Samples.Add(Clip(kept));
            }

            List<CadDigestTextCluster> list = new List<CadDigestTextCluster>();
            foreach (long key in order) list.Add(clusters[key]);
            // Tallest first. Keys are distinct, so no two clusters tie and the order is fixed.
            list.Sort(delegate(CadDigestTextCluster a, CadDigestTextCluster b) { return b.Height.CompareTo(a.Height); });
            for (int i = 0; i < list.Count && i < MaxTextClusters; i++) d.Texts.Add(list[i]);
            if (list.Count > MaxTextClusters) d.Truncated.Add("texts");

            // Title tiers: the largest heights; a title is short and holds at least one letter.
            HashSet<long> tiers = new HashSet<long>();
            // The tiers are the same heights as the clusters emitted above. Converting Height back
            // through HeightKey gives back the original key.
            foreach (CadDigestTextCluster c in list)
            {
                if (tiers.Count >= MaxViewTitleTiers) break;
                tiers.Add(HeightKey(c.Height));
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<CadDigestViewCandidate> candidates = new List<CadDigestViewCandidate>();
            // A candidate must sit in a title tier and be 2–40 chars long. It must also hold a
            // letter and not repeat an earlier text.
            foreach (CadTextRecord t in bucketed)
            {
                if (!tiers.Contains(HeightKey(t.Height))) continue;
                if (t.Text.Length < 2 || t.Text.Length > MaxSampleChars) continue;
                if (!HasWordChar(t.Text)) continue; // numbers / "1:100" are not titles
                if (!seen.Add(t.Text)) continue;  // dedupe on the bucketed text: two markup forms of one title are one title
                candidates.Add(new CadDigestViewCandidate
                {
                    Title = Clip(t.Text),
                    Height = HeightKey(t.Height) / 10.0,
                    Pos = new[] { R(t.X), R(t.Y) },
                });
            }
            // Tallest titles first, then the highest on the sheet (larger y), then leftmost, then
            // by title.
            candidates.Sort(delegate(CadDigestViewCandidate a, CadDigestViewCandidate b)
            {
                int c = b.Height.CompareTo(a.Height); if (c != 0) return c;
                c = b.Pos[1].CompareTo(a.Pos[1]);      if (c != 0) return c;
                c = a.Pos[0].CompareTo(b.Pos[0]);      if (c != 0) return c;
                return string.CompareOrdinal(a.Title, b.Title);
            });

            // Per-tier cap, or one noisy title height fills MaxViewCandidates and starves every other tier.
            Dictionary<double, int> perTier = new Dictionary<double, int>();
            int dropped = 0;
            foreach (CadDigestViewCandidate c in candidates)
            {
                int have;
                perTier.TryGetValue(c.Height, out have);
                if (have >= MaxViewCandidatesPerTier || d.Views.Count >= MaxViewCandidates)
                {
                    dropped++;
                    continue;
                }
                perTier[c.Height] = have + 1;
                d.Views.Add(c);
            }
            if (dropped > 0) d.Truncated.Add("views");
        }

        // ---------------------------------------------------------------------
        // Byte budget: shrink in a fixed order until the serialized digest fits.
        // ---------------------------------------------------------------------

        public static bool Shrink(CadDigest d, int budgetBytes)
        {
            // Every check serializes the whole digest, so each step costs a full JSON pass. When
            // the digest already fits, nothing is touched and Truncated is unchanged.
            if (Bytes(d) <= budgetBytes) return true;

            // 0. block references and text tags
            if (d.BlockRefs != null) { d.BlockRefs = null; Mark(d, "block_refs"); }
            if (d.TextTags != null) { d.TextTags = null; Mark(d, "text_tags"); }
            if (Bytes(d) <= budgetBytes) return true;

            // 1. text sample strings
            foreach (CadDigestLayer l in d.Layers) l.TextSamples = null;
            Mark(d, "layer_texts");
            if (Bytes(d) <= budgetBytes) return true;

            // 2. per-layer shape signals: angle mix, gap modes, swing-arc count, hatch tally
            foreach (CadDigestLayer l in d.Layers)
            {
                l.AngleMix = null;
                l.GapModes = null;
                l.SwingArcs = null;
                l.Hatch = null;
            }
            // The frame goes with them.
            d.Frame = null;
            Mark(d, "layer_shape");
            if (Bytes(d) <= budgetBytes) return true;

            // 3. unit evidence strings (keep the candidates themselves)
            foreach (CadUnitCandidate c in d.Units.Candidates)
            {
                if (c.why.Count > 1) c.why.RemoveRange(1, c.why.Count - 1);
            }
            Mark(d, "unit_evidence");
            if (Bytes(d) <= budgetBytes) return true;

            // 4. block attribute values (keep the names + value counts).
            foreach (CadDigestBlock b in d.Blocks)
            {
                if (b.Attributes != null)
                    foreach (string key in new List<string>(b.Attributes.Keys))
                        while (b.Attributes[key].Count > 1) b.Attributes[key].RemoveAt(b.Attributes[key].Count - 1);
            }
            Mark(d, "block_attr_values");
            if (Bytes(d) <= budgetBytes) return true;

            // 5. views
            while (d.Views.Count > 6 && Bytes(d) > budgetBytes)
            {
                d.Views.RemoveRange(d.Views.Count - Math.Max(1, d.Views.Count / 4), Math.Max(1, d.Views.Count / 4));
                Mark(d, "views");
            }
            if (Bytes(d) <= budgetBytes) return true;

            // 6. sample counts
            foreach (CadDigestTextCluster c in d.Texts)
                while (c.Samples.Count > 2) c.Samples.RemoveAt(c.Samples.Count - 1);
            // Marked even when no cluster had more than two samples.
            Mark(d, "texts");
            if (Bytes(d) <= budgetBytes) return true;

            // 7. block count
            while (d.Blocks.Count > 6 && Bytes(d) > budgetBytes)
            {
                d.Blocks.RemoveAt(d.Blocks.Count - 1);
                Mark(d, "blocks");
            }
            if (Bytes(d) <= budgetBytes) return true;

            // 8. tail layers are counted in layers_omitted, never dropped silently
            while (d.Layers.Count > 8 && Bytes(d) > budgetBytes)
            {
                d.Layers.RemoveAt(d.Layers.Count - 1);
                if (d.LayersOmitted == null) d.LayersOmitted = new CadDigestLayersOmitted();
                d.LayersOmitted.Tail = d.LayersOmitted.Tail + 1;
                Mark(d, "layers");
            }
            if (Bytes(d) <= budgetBytes) return true;

            // 9. tail names, then one sample per cluster
            if (d.LayersOmitted != null) d.LayersOmitted.TailNames = null;
            foreach (CadDigestTextCluster c in d.Texts)
                while (c.Samples.Count > 1) c.Samples.RemoveAt(c.Samples.Count - 1);
            Mark(d, "texts");
            if (Bytes(d) <= budgetBytes) return true;

            // Hard floor: whole sections drop in order until the digest fits.
            return EnforceBudget(d, budgetBytes);
        }

        /// <summary>
        /// The last-resort order is views, text clusters, block attributes, blocks, layer detail,
        /// unit candidates (down to one), layers (down to one) and finally the note. It returns as
        /// soon as a cut brings the digest within budget.
        /// </summary>
        private static bool EnforceBudget(CadDigest d, int budgetBytes)
        {
            if (d.Views.Count > 0)
            {
                d.Views.Clear();
                Mark(d, "views");
                if (Bytes(d) <= budgetBytes) return true;
            }
            if (d.Texts.Count > 0)
            {
                d.Texts.Clear();
                Mark(d, "texts");
                if (Bytes(d) <= budgetBytes) return true;
            }
            foreach (CadDigestBlock b in d.Blocks)
            {
                b.Attributes = null;
                b.AttributeCounts = null;
            }
            Mark(d, "block_attr");
            if (Bytes(d) <= budgetBytes) return true;
            if (d.Blocks.Count > 0)
            {
                d.Blocks.Clear();
                Mark(d, "blocks");
                if (Bytes(d) <= budgetBytes) return true;
            }
            foreach (CadDigestLayer l in d.Layers)
            {
                l.TopBlocks = null;
                l.Kinds = null;
                l.SegLen = null;
                l.BBox = null;
            }
            Mark(d, "layer_detail");
            if (Bytes(d) <= budgetBytes) return true;
            while (d.Units.Candidates.Count > 1)
            {
                d.Units.Candidates.RemoveAt(d.Units.Candidates.Count - 1);
                Mark(d, "units");
                if (Bytes(d) <= budgetBytes) return true;
            }
            while (d.Layers.Count > 1)
            {
                d.Layers.RemoveAt(d.Layers.Count - 1);
                if (d.LayersOmitted == null) d.LayersOmitted = new CadDigestLayersOmitted();
                d.LayersOmitted.Tail = d.LayersOmitted.Tail + 1;
                Mark(d, "layers");
                if (Bytes(d) <= budgetBytes) return true;
            }
            d.Note = null;
            Mark(d, "note");
            return Bytes(d) <= budgetBytes;
        }

        /// <summary>
        /// Keeps each section name once, in the order it was first cut.
        /// </summary>
        private static void Mark(CadDigest d, string what)
        {
            if (!d.Truncated.Contains(what)) d.Truncated.Add(what);
        }

        /// <summary>
        /// The ellipsis ClipTo appends is one char but three UTF-8 bytes, so clipped strings cost
        /// more bytes than their length suggests.
        /// </summary>
        public static int Bytes(CadDigest d)
        {
            return System.Text.Encoding.UTF8.GetByteCount(Serialize(d));
        }

        /// <summary>
        /// Compact JSON with no indentation. This is the same form Bytes measures.
        /// </summary>
        public static string Serialize(CadDigest d)
        {
            return JsonConvert.SerializeObject(d, Formatting.None);
        }

        // Anonymous blocks (`*...`) and dimension blocks (`_D<digits>`).
        public static bool IsAnonymousDimensionBlock(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name[0] == '*') return true;
            if (name.Length >= 2 && name[0] == '_' && (name[1] == 'D' || name[1] == 'd'))
            {
                for (int i = 2; i < name.Length; i++)
                    if (name[i] < '0' || name[i] > '9') return false;
                return name.Length > 2;
            }
            return false;
        }

        /// <summary>
        /// A null layer name becomes the key "", so entities with no layer share one accumulator
        /// with a layer actually named "".
        /// </summary>
        private static LayerAcc Acc(Dictionary<string, LayerAcc> map, string name)
        {
            string key = name ?? "";
            LayerAcc a;
            if (!map.TryGetValue(key, out a))
            {
                a = new LayerAcc { Name = key };
                map[key] = a;
            }
            return a;
        }

        /// <summary>
        /// Reads c.Y with the indices of c.X.
        /// </summary>
        private static void Bounds(CadPolyline c, out double minx, out double miny, out double maxx, out double maxy)
        {
            minx = miny = double.MaxValue;
            maxx = maxy = double.MinValue;
            if (c == null || c.X == null)
            {
                minx = miny = maxx = maxy = 0;
                return;
            }
            for (int i = 0; i < c.X.Length; i++)
            {
                if (c.X[i] < minx) minx = c.X[i];
                if (c.X[i] > maxx) maxx = c.X[i];
                if (c.Y[i] < miny) miny = c.Y[i];
                if (c.Y[i] > maxy) maxy = c.Y[i];
            }
        }

        // True when the string holds at least one letter.
        public static bool HasWordChar(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (char.IsLetter(c)) return true; // Unicode letters — Cyrillic titles count, punctuation and digits never
            return false;
        }

        private static string Clip(string s)
        {
            return ClipTo(s, MaxSampleChars);
        }

        public static string ClipName(string s)
        {
            return ClipTo(s, MaxNameChars);
        }

        /// <summary>
        /// The prefix match ignores case. A name equal to the prefix comes back unchanged. With
        /// prefix "ref_", "REF_Walls" becomes "Walls", while "ref_" stays "ref_".
        /// </summary>
        public static string StripPrefix(string fullPath, string prefix)
        {
            if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(prefix)) return fullPath;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return fullPath;
            if (fullPath.Length <= prefix.Length) return fullPath; // the prefix itself, not a strict extension of it
            return fullPath.Substring(prefix.Length);
        }

        /// <summary>
        /// A clipped result is max + 1 chars. With the 48-char name limit, a 60-char name becomes
        /// 48 chars plus "…". Null stays null.
        /// </summary>
        private static string ClipTo(string s, int max)
        {
            if (s == null) return null;
            return s.Length > max ? s.Substring(0, max) + "…" : s; // "…" = U+2026, one char
        }

        /// <summary>
        /// Math.Round's default rounds halves to even: 0.25 gives key 2 and 0.75 gives 8.
        /// </summary>
        public static long HeightKey(double height)
        {
            return (long)Math.Round(height * 10.0);
        }

        /// <summary>
        /// Every coordinate and size in the digest is rounded to one decimal.
        /// </summary>
        private static double R(double v)
        {
            return Math.Round(v, 1);
        }

        // Median nearest-wall distance of every fitted swing arc; left out when the wall set or the work ceiling runs out.
        private static void FillArcWallGap(CadDigest d, List<LayerAcc> nonEmpty, int shown, Func<bool> over)
        {
            // Collects wall segments from layers with a parallel-pair ratio of at least 0.5. Only
            // shown layers have a ratio set, so only they can qualify. A sampled qualifying layer,
            // or a total over 20000 segments, abandons the gap for every layer.
            List<double[]> walls = new List<double[]>();
            for (int i = 0; i < nonEmpty.Count; i++)
            {
                if (nonEmpty[i].PairRatio < 0.5) continue; // double-line layers only
                if (nonEmpty[i].Sampled) return;          // the segments are a prefix: no exact nearest answer
                if (walls.Count + nonEmpty[i].Segs.Count > 20000) return;
                walls.AddRange(nonEmpty[i].Segs);
            }
            if (walls.Count == 0) return;
            // Cumulative distance checks across layers. A layer is skipped outright, not cut
            // partway, when its arcs × walls would pass MaxArcGapWork.
            long work = 0;
            for (int li = 0; li < shown; li++)
            {
                // d.Layers[li] and nonEmpty[li] are the same layer, because records were added in
                // nonEmpty order.
                CadDigestLayer dl = d.Layers[li];
                if (dl.Arc == null) continue;
                List<double[]> facts = nonEmpty[li].ArcFacts;
                if (facts.Count == 0) continue;
                if (over()) return;
                // Example: 100 arcs × 20000 walls is 2,000,000 checks, so two such layers fill the
                // ceiling and the third is not measured.
                if (work + (long)facts.Count * (long)walls.Count > MaxArcGapWork) return; // the gap simply stays absent
                List<double> gaps = new List<double>(facts.Count);
                foreach (double[] f in facts)
                {
                    double best = double.MaxValue;
                    foreach (double[] w in walls)
                    {
                        // Rotates the arc center into the wall's frame. proj is its position along
                        // the wall direction; perp is its distance from the wall's line, taken
                        // from the stored offset.
                        double cs = Math.Cos(w[0]), sn = Math.Sin(w[0]);
                        // a perpendicular drop counts only when its foot lies on the wall segment
                        double proj = f[2] * cs + f[3] * sn;
                        double perp = Math.Abs(-f[2] * sn + f[3] * cs - w[1]);
                        double dist = (proj >= w[2] && proj <= w[3])
                            ? perp
                            : Math.Min(CadGeometry2d.Dist(f[2], f[3], w[4], w[5]), CadGeometry2d.Dist(f[2], f[3], w[6], w[7]));
                        if (dist < best) best = dist;
                    }
                    gaps.Add(best);
                }
                work += (long)facts.Count * (long)walls.Count;
                gaps.Sort();
                // Lower median: with four gaps this takes index 1. It replaces the -1 placeholder
                // in the arc signature.
                dl.Arc[3] = Math.Round(gaps[(gaps.Count - 1) / 2], 1);
            }
        }

        // Share of segments that have a parallel partner within reach.
        public static double ParallelPairRatio(List<double[]> segs)
        {
            // Runs an unbudgeted scan and returns only its ratio.
            return CadParallelPairs.Scan(segs, null).Ratio;
        }

        // ---------------------------------------------------------------------
        // Accumulator types
        // ---------------------------------------------------------------------

        private sealed class LayerAcc
        {
            public string Name;
            /// <summary>
            /// Stays false for layers known only from entities.
            /// </summary>
            public bool Declared;          // from the drawing's layer table (may hold zero objects)
            /// <summary>
            /// Counts curves, texts and block instances. Hatches are not included.
            /// </summary>
            public int Objects;
            public int CurveCount;
            public int ClosedCount;
            public int StraightCount;
            public int CurvedCount;
            public int PolyCount;          // polylines and block geometry: neither is "straight" nor chord-only
            public int FromBlockCount;     // curves whose geometry came from a block
            public int TextCount;
            public int BlockCount;
            public int SwingArcCount;          // door leaf swing arcs
            public int HatchCount;
            public int SolidHatchCount;
            public double TotalLength;
            /// <summary>
            /// At most this many fitted arcs per layer. The arcs beyond it are still counted in
            /// SwingArcCount.
            /// </summary>
            public const int MaxArcFacts = 512;

            // Arc signature: count, median sweep, share of arcs whose second angle is within 15° of 90°, wall gap slot (-1 until filled).
            private static double[] ArcShape(List<double[]> facts, int total)
            {
                // The caller passes this only when facts is non-empty. total is the full swing-arc
                // count, which can exceed the facts held when fits fail or the cap is reached.
                List<double> swept = new List<double>(facts.Count);
                int quarters = 0;
                foreach (double[] f in facts)
                {
                    swept.Add(f[0]);
                    // f[1] is the chord angle from TryFitArc. Arcs within ±15° of 90 count toward
                    // the share.
                    if (Math.Abs(f[1] - 90.0) <= 15.0) quarters++;
                }
                swept.Sort();
                // Lower median of the sweeps, rounded to one decimal.
                double median = swept[(swept.Count - 1) / 2];
                return new[] { (double)total, Math.Round(median, 1), Math.Round((double)quarters / facts.Count, 2), -1.0 };
            }

            /// <summary>
            /// Overwritten only from the layer table.
            /// </summary>
            public bool Visible = true;
            /// <summary>
            /// Inverted sentinels. A layer with no positions keeps MinX &gt; MaxX and gets a BBox
            /// of four zeros.
            /// </summary>
            public double MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue;
            public readonly List<double> SegLengths = new List<double>();
            public readonly List<string> Texts = new List<string>();
            public readonly Dictionary<string, int> Blocks = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Capped at 6000 entries. The cap sets Sampled, and FillArcWallGap refuses sampled
            /// wall layers.
            /// </summary>
            public readonly List<double[]> Segs = new List<double[]>();   // (angle, offset, t0, t1, x1, y1, x2, y2) of qualifying segments
            /// <summary>
            /// Stays -1 until ToDigest runs. FillArcWallGap treats -1 as not a wall layer.
            /// </summary>
            public double PairRatio = -1.0;                        // parallel pair ratio, set by ToDigest
            public readonly List<double[]> ArcFacts = new List<double[]>(); // fitted swing arcs, at most MaxArcFacts
            /// <summary>
            /// Set when the fitted-arc, segment-length or segment cap is reached.
            /// </summary>
            public bool Sampled;                              // some arcs or segments were left out

            /// <summary>
            /// A null hatch never reaches here; Build skips those.
            /// </summary>
            public void AddHatch(CadHatchRecord h)
            {
                HatchCount++;
                if (h.Solid) SolidHatchCount++;
            }

            // A hatched layer has content even with no curve of its own.
            public bool HasContent { get { return Objects > 0 || HatchCount > 0; } }

            /// <summary>
            /// Assumes c.X and c.Y are non-null and the same length.
            /// </summary>
            public void AddCurve(CadPolyline c, double swingMinR, double swingMaxR)
            {
                Objects++;
                CurveCount++;
                if (c.FromBlock) FromBlockCount++;
                // Every swing arc is counted. A fit is attempted only while under the cap; a
                // failed fit sets nothing, and only the cap sets Sampled.
                if (CadLayerShape.IsSwingArc(c, swingMinR, swingMaxR))
                {
                    SwingArcCount++;
                    double cx, cy, sweep, chordDeg;
                    if (ArcFacts.Count < MaxArcFacts && CadLayerShape.TryFitArc(c.X, c.Y, out cx, out cy, out sweep, out chordDeg))
                        ArcFacts.Add(new[] { sweep, chordDeg, cx, cy });
                    else if (ArcFacts.Count >= MaxArcFacts) Sampled = true;
                }
                TotalLength += c.Length;
                if (c.Closed) ClosedCount++;
                int n = c.X.Length;
                // Two vertices count as straight. With more vertices, the curve counts as curved
                // when its stated length exceeds the vertex path by more than 0.1%, and as a
                // polyline otherwise. Example: a radius-1000 quarter arc stored as three vertices
                // has a vertex path of 1530.7 against a length of 1570.8, so it counts as curved.
                if (n == 2) StraightCount++;
                else if (c.Length > PolyLength(c) * 1.001) CurvedCount++;
                else PolyCount++;
                for (int i = 0; i < n; i++)
                {
                    if (c.X[i] < MinX) MinX = c.X[i];
                    if (c.X[i] > MaxX) MaxX = c.X[i];
                    if (c.Y[i] < MinY) MinY = c.Y[i];
                    if (c.Y[i] > MaxY) MaxY = c.Y[i];
                }
                // Each non-degenerate segment adds its length (up to 20000 lengths) and, while
                // under 6000 entries, its line description to Segs.
                for (int i = 1; i < n; i++)
                {
                    double x1 = c.X[i - 1], y1 = c.Y[i - 1], x2 = c.X[i], y2 = c.Y[i];
                    double len = CadGeometry2d.Dist(x1, y1, x2, y2);
                    // Zero-length steps, such as repeated vertices, are ignored.
                    if (len <= 1e-9) continue;
                    if (SegLengths.Count < 20000) SegLengths.Add(len); else Sampled = true;
                    if (Segs.Count >= 6000) Sampled = true;
                    if (Segs.Count >= 6000) continue;
                    // Folds the direction into [0, π), so one line drawn in either direction gets
                    // the same angle. (0,0)→(0,-5) gives -π/2, which becomes π/2.
                    double ang = Math.Atan2(y2 - y1, x2 - x1);
                    if (ang < 0) ang += Math.PI;
                    if (ang >= Math.PI) ang -= Math.PI;
                    // offset is the signed distance of the segment's line along the normal (-sin,
                    // cos). u1 and u2 are the endpoint positions along the direction. For a
                    // horizontal line y = 3 from x = 1 to x = 4 this gives angle 0, offset 3, t0 =
                    // 1 and t1 = 4.
                    double nx = -Math.Sin(ang), ny = Math.Cos(ang);
                    double offset = x1 * nx + y1 * ny;
                    double ex = Math.Cos(ang), ey = Math.Sin(ang);
                    double u1 = x1 * ex + y1 * ey, u2 = x2 * ex + y2 * ey;
                    Segs.Add(new[] { ang, offset, Math.Min(u1, u2), Math.Max(u1, u2), x1, y1, x2, y2 });
                }
            }

            /// <summary>
            /// The straight-line length through the vertices. AddCurve compares it with c.Length to
            /// detect true curves.
            /// </summary>
            private static double PolyLength(CadPolyline c)
            {
                double total = 0;
                for (int i = 1; i < c.X.Length; i++) total += CadGeometry2d.Dist(c.X[i - 1], c.Y[i - 1], c.X[i], c.Y[i]);
                return total;
            }

            /// <summary>
            /// Keeps the first MaxLayerTextSamples non-empty normalized texts. Only the insertion
            /// point extends the layer box.
            /// </summary>
            public void AddText(CadTextRecord t)
            {
                Objects++;
                TextCount++;
                if (Texts.Count < MaxLayerTextSamples)
                {
                    string clean = CadTextNormalizer.Normalize(t.Text ?? "").Trim();
                    if (clean.Length > 0) Texts.Add(Clip(clean));
                }
                Extend(t.X, t.Y);
            }

            /// <summary>
            /// Named, non-anonymous, non-dimension blocks are tallied per raw name to build the
            /// layer's top-block list.
            /// </summary>
            public void AddBlock(CadBlockInstanceRecord b)
            {
                Objects++;
                BlockCount++;
                if (!string.IsNullOrEmpty(b.Name) && !CadDigestBuilder.IsAnonymousDimensionBlock(b.Name))
                {
                    int n;
                    Blocks.TryGetValue(b.Name, out n);
                    Blocks[b.Name] = n + 1;
                }
                Extend(b.X, b.Y);
            }

            private void Extend(double x, double y)
            {
                if (x < MinX) MinX = x;
                if (x > MaxX) MaxX = x;
                if (y < MinY) MinY = y;
                if (y > MaxY) MaxY = y;
            }

            /// <summary>
            /// Kind keys: l straight, a curved, p polyline, t text, b block, h hatch. A kind with a
            /// zero count is left out.
            /// </summary>
            public CadDigestLayer ToDigest(PairBudget pb = null)
            {
                Dictionary<string, int> kinds = new Dictionary<string, int>();
                if (StraightCount > 0) kinds["l"] = StraightCount;
                if (CurvedCount > 0) kinds["a"] = CurvedCount;
                if (PolyCount > 0) kinds["p"] = PolyCount; // undifferentiated outline (includes block geometry)
                if (TextCount > 0) kinds["t"] = TextCount;
                if (BlockCount > 0) kinds["b"] = BlockCount;
                if (HatchCount > 0) kinds["h"] = HatchCount;

                // Sorts in place. p50 takes index Count/2 and p90 index ⌊0.9·Count⌋; with 10
                // lengths these are indices 5 and 9, and with one length both are index 0. No
                // lengths gives zeros.
                SegLengths.Sort();
                double p50 = SegLengths.Count > 0 ? SegLengths[SegLengths.Count / 2] : 0;
                double p90 = SegLengths.Count > 0 ? SegLengths[(int)(SegLengths.Count * 0.9)] : 0;

                List<string> topBlocks = new List<string>();
                List<KeyValuePair<string, int>> bl = new List<KeyValuePair<string, int>>(Blocks);
                // Most frequent block first, ordinal name on ties. Up to MaxLayerBlockNames names
                // are emitted, each clipped.
                bl.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
                {
                    int c = b.Value.CompareTo(a.Value);
                    return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
                });
                int cap = Math.Min(MaxLayerBlockNames, bl.Count);
                for (int i = 0; i < cap; i++) topBlocks.Add(ClipName(bl[i].Key));

                // The scan receives whatever budget earlier layers left, and its work is debited
                // right after. PairRatio must be set here before FillArcWallGap runs.
                CadPairScan scan = CadParallelPairs.Scan(Segs, pb == null ? null : pb.Options());
                if (pb != null) pb.Spend(scan);
                PairRatio = scan.Ratio;

                return new CadDigestLayer
                {
                    Name = Name,
                    Objects = Objects,
                    TotalLength = Math.Round(TotalLength, 1),
                    ClosedCurves = ClosedCount,
                    FromBlocks = FromBlockCount > 0 ? (int?)FromBlockCount : null,
                    Kinds = kinds,
                    SegLen = new[] { Math.Round(p50, 1), Math.Round(p90, 1) },
                    ParallelPairRatio = Math.Round(scan.Ratio, 2), AngleMix = CadLayerShape.AngleMix(Segs), GapModes = CadLayerShape.GapModes(scan), SwingArcs = SwingArcCount > 0 ? (int?)SwingArcCount : null,
                    Arc = ArcFacts.Count > 0 ? ArcShape(ArcFacts, SwingArcCount) : null,
                    Hatch = HatchCount > 0 ? new[] { HatchCount, SolidHatchCount } : null,
                    BBox = (MinX <= MaxX) ? new[] { R(MinX), R(MinY), R(MaxX), R(MaxY) } : new double[4],
                    TextSamples = Texts.Count > 0 ? Texts : null,
                    TopBlocks = topBlocks.Count > 0 ? topBlocks : null,
                    Sampled = Sampled ? (bool?)true : null,
                    Visible = Visible ? null : (bool?)false,
                };
            }
        }

        /// <summary>
        /// Collects one named block's instance count, sizes and attribute values, then reduces them
        /// to a digest entry with median size and capped attribute lists.
        /// </summary>
        private sealed class BlockAcc
        {
            public string Name;
            public int Count;
            /// <summary>
            /// Widths and heights are appended together for the first 4000 instances only.
            /// </summary>
            private readonly List<double> _w = new List<double>();
            private readonly List<double> _h = new List<double>();
            // One value set per attribute key, capped at 200 values.
            private readonly Dictionary<string, HashSet<string>> _attrs = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

            public void Add(CadBlockInstanceRecord b)
            {
                Count++;
                // Only the first 4000 instances feed the size medians. Count still tallies every
                // instance.
                if (_w.Count < 4000)
                {
                    _w.Add(b.SizeX);
                    _h.Add(b.SizeY);
                }
                // Instances without attributes still count and still contribute their size.
                if (b.Attributes == null) return;
                foreach (KeyValuePair<string, string> kv in b.Attributes)
                {
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    HashSet<string> set;
                    if (!_attrs.TryGetValue(kv.Key, out set))
                    {
                        set = new HashSet<string>(StringComparer.Ordinal);
                        _attrs[kv.Key] = set;
                    }
                    // At most 200 distinct cleaned values per key. Values that clean to nothing
                    // are skipped.
                    if (set.Count < 200)
                    {
                        string clean = CadTextNormalizer.Normalize(kv.Value ?? "").Trim();
                        if (clean.Length > 0) set.Add(Clip(clean));
                    }
                }
            }

            public CadDigestBlock ToDigest()
            {
                // The two lists are sorted separately, so the median width and the median height
                // can come from different instances. Index Count/2 is the upper median.
                _w.Sort();
                _h.Sort();
                CadDigestBlock b = new CadDigestBlock
                {
                    Name = CadDigestBuilder.ClipName(Name),
                    Instances = Count,
                    Size = _w.Count > 0 ? new[] { R(_w[_w.Count / 2]), R(_h[_h.Count / 2]) } : new double[2],
                };
                // No attribute maps are created when the block never had attributes, so both
                // fields stay null.
                if (_attrs.Count > 0)
                {
                    b.Attributes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                    b.AttributeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                    // Most populated attributes first, name order breaks ties.
                    List<KeyValuePair<string, HashSet<string>>> pairs = new List<KeyValuePair<string, HashSet<string>>>(_attrs);
                    pairs.Sort(delegate(KeyValuePair<string, HashSet<string>> a, KeyValuePair<string, HashSet<string>> c)
                    {
                        if (c.Value.Count != a.Value.Count) return c.Value.Count.CompareTo(a.Value.Count);
                        return string.CompareOrdinal(a.Key, c.Key);
                    });
                    // At most MaxAttrKeysPerBlock keys, most distinct values first. Each key is
                    // clipped to MaxAttrKeyChars.
                    for (int i = 0; i < pairs.Count && i < MaxAttrKeysPerBlock; i++)
                    {
                        string k = ClipTo(pairs[i].Key, MaxAttrKeyChars);
                        if (b.Attributes.ContainsKey(k)) continue;  // two long names can clip to one key; the later entry would overwrite the earlier
                        List<string> vals = new List<string>(pairs[i].Value);
                        // Sorted: a hash-set order must not decide which values survive.
                        vals.Sort(StringComparer.Ordinal);
                        // The count is taken before trimming, so it reports all distinct values
                        // collected, up to the 200 cap, while the list keeps the MaxAttrValues
                        // ordinally smallest.
                        b.AttributeCounts[k] = vals.Count;
                        if (vals.Count > MaxAttrValues) vals.RemoveRange(MaxAttrValues, vals.Count - MaxAttrValues);
                        b.Attributes[k] = vals;
                    }
                }
                return b;
            }
        }
    }
}
