/*
 * Executes a CAD build plan: Run walks plan.Ops in order, Execute dispatches each op by name to a
 * Do handler, and each handler reads input artifacts by name from one shared CadBuildWorkspace,
 * stores its outputs under op.Out names and fills its stage metrics. A handler fails only by
 * setting a code and message, which Run turns into a failed result with every pending write
 * discarded. Workspace coordinates are relative to an origin that the plan or the first hygiene op
 * fixes, and figures reported in source coordinates add it back. write ops fill res.Writes and
 * check ops fill res.Checks.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Cad {
    /// <summary>Runs a CadPlan step by step, keeping every intermediate in the workspace, then extracts the final solids for
    /// the writer half. No Rhino mutation happens here.</summary>
    public static class CadPlanInterpreter {
        /// <summary>Runs a plan that does not read text records, so existing callers and tests keep their signature.</summary>
        public static CadInterpreterResult Run(CadPlan plan, IList<CadPolyline> curves, Func<CadPlanOp, HashSet<string>> resolveLayers, CadInterpreterOptions opt) {
            // Passing null for texts means a label_regions op in such a plan sees no text records
            // and labels from an empty list.
            return Run(plan, curves, null, resolveLayers, opt);
        }
        /// <summary>Runs a plan. Ops execute in order so stage N+1 never needs to know how stage N did its work. A stage
        /// that reports a failure stops the run with that code.
        ///
        /// texts carries the drawing's text records when the plan reads them (label_regions) and is null otherwise.
        /// Layer filtering happens here rather than in the reader so one cache serves every plan.</summary>
        public static CadInterpreterResult Run(CadPlan plan, IList<CadPolyline> curves, IList<CadTextRecord> texts, Func<CadPlanOp, HashSet<string>> resolveLayers, CadInterpreterOptions opt) {
            // A null options object is replaced by a fresh default, so the handlers never test opt
            // itself for null.
            opt = opt ?? new CadInterpreterOptions();
            // The result is built up across stages: handlers add stage reports, pending writes and
            // checks to it, and every failure path clears its writes.
            var res = new CadInterpreterResult();
            // One workspace per run holds every named artifact; later ops find earlier outputs in
            // it, so artifact names are the wiring between ops.
            var ws = new CadBuildWorkspace();
            // With an explicit origin the frame is fixed before any op runs, so hygiene cleans
            // straight into it and collect_evidence may run even before hygiene; with OriginAuto
            // the first hygiene op chooses it.
            if (!plan.OriginAuto) ws.LockOrigin(plan.OriginX, plan.OriginY);
            // total keeps running across all stages and feeds both the total budget and ElapsedMs
            // on every exit path.
            var total = Stopwatch.StartNew();
            int n = plan.Ops.Count;
            // Ops run strictly in plan order; an op that names an artifact no earlier op produced
            // fails inside Input.
            for (int i = 0; i < n; i++) {
                var op = plan.Ops[i];
                // The stage report is added to res.Stages before the op runs, so a failing or
                // throwing stage still appears in the list with its timing and code.
                var st = new CadStageReport { Id = op.Id, Op = op.Op };
                res.Stages.Add(st);
                // Progress sees a start and a done event per stage, each carrying the op index i
                // out of n; the start event has no time or metrics yet.
                Report(opt, op, i, n, "start", 0, null);
                var watch = Stopwatch.StartNew();
                string code = null, err = null;
                // Execute leaves code null on success; any non-null code from a handler means the
                // stage failed.
                try { Execute(plan, op, ws, res, curves, texts, resolveLayers, opt, st, out code, out err); }
                catch (Exception ex) { code = "cad_build_failed"; err = "op \"" + op.Id + "\" (" + op.Op + ") failed unexpectedly"; st.Metrics["exception"] = ex.GetType().Name; }
                // st.Ok depends only on code being null, so a message alone does not fail a stage;
                // timing is taken whether the stage passed, failed or threw.
                watch.Stop(); st.Ms = watch.ElapsedMilliseconds; st.Ok = code == null; st.Code = code; st.Error = err;
                // The done event goes out before the failure and budget checks, so a listener sees
                // the stage finish even when the run stops right after it.
                Report(opt, op, i, n, "done", st.Ms, st.Metrics);
                // On failure the run stops at this op, records which stage failed and empties
                // Writes, so a plan that fails at any stage, even after a write op, hands the
                // caller nothing to write.
                if (code != null) {
                    res.Ok = false; res.Code = code; res.Error = err; res.FailedStageId = op.Id; res.ElapsedMs = total.ElapsedMilliseconds;
                    res.Writes.Clear(); res.PlannedObjects = 0; return res;
                }
                // Both budgets are checked after a stage, never during one: a finished stage is the smallest unit of work
                // we can stop at without leaving an artifact half built, and the workspace is still consistent.
                if (opt.PerOpBudgetMs > 0 && st.Ms > opt.PerOpBudgetMs)
                    return Budget(res, total, op.Id, "op \"" + op.Id + "\" took " + st.Ms + "ms, over the " + opt.PerOpBudgetMs + "ms per-step budget");
                // The total budget is measured from the start of the run, so it includes earlier
                // stages and the progress calls; with a 60000ms budget, a third stage ending at
                // 61000ms stops the run even if each stage alone stayed under its per-op limit.
                if (opt.TotalBudgetMs > 0 && total.ElapsedMilliseconds > opt.TotalBudgetMs)
                    return Budget(res, total, op.Id, "the plan took " + total.ElapsedMilliseconds + "ms, over the " + opt.TotalBudgetMs + "ms budget for one build");
                // A cancelled build is seen at the next stage boundary and stops there, so it never writes its final solids.
                if (opt.Abort != null && opt.Abort()) return Budget(res, total, op.Id, "the build was cancelled");
            }
            // On success the reported origin is whatever the workspace ended with, the plan's
            // origin or the one hygiene picked; callers need it to map workspace coordinates back
            // to the source.
            res.Ok = true; res.OriginX = ws.OriginX; res.OriginY = ws.OriginY; res.ElapsedMs = total.ElapsedMilliseconds;
            // Planned totals are summed only here, over every pending write of every write op; a
            // plan with no write op succeeds with PlannedObjects zero.
            foreach (var w in res.Writes) foreach (var s in w.Solids) { res.PlannedObjects++; res.PlannedFootprintArea += s.FootprintArea; res.PlannedPerimeter += s.Perimeter; }
            return res;
        }
        /// <summary>Stamps a budget failure and throws away what the run produced, so a rejected plan writes nothing.</summary>
        static CadInterpreterResult Budget(CadInterpreterResult res, Stopwatch total, string stageId, string why) {
            // The failed stage id is the stage that was running when the limit was seen, even
            // though that stage's own report already says Ok; cancellation also comes through
            // here, so it is reported as cad_budget with the cancellation message.
            res.Ok = false; res.Code = "cad_budget"; res.Error = why; res.FailedStageId = stageId; res.ElapsedMs = total.ElapsedMilliseconds;
            res.Writes.Clear(); res.PlannedObjects = 0; return res;
        }
        /// <summary>
        /// Sends one progress event, doing nothing when no sink is attached.
        /// </summary>
        static void Report(CadInterpreterOptions opt, CadPlanOp op, int i, int n, string state, long ms, JObject metrics) {
            if (opt.Progress == null) return;
            // A progress sink is UI glue and must never take the build down with it, so a throwing sink is swallowed here
            // and the run continues with nobody listening.
            try { opt.Progress.Stage(op.Id, op.Op, i, n, state, ms, metrics); } catch { }
        }

        /// <summary>
        /// Dispatches on the op's name string; matching is exact and case-sensitive, so "Hygiene"
        /// falls to the default branch and fails as an unknown op.
        /// </summary>
        static void Execute(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, CadInterpreterResult res, IList<CadPolyline> curves, IList<CadTextRecord> texts, Func<CadPlanOp, HashSet<string>> resolveLayers, CadInterpreterOptions opt, CadStageReport stage, out string code, out string error) {
            // Handlers get code and error by ref and set them only on failure, so these nulls are
            // what success looks like to Run.
            code = null; error = null;
            switch (op.Op) {
                case "hygiene": DoHygiene(plan, op, ws, curves, resolveLayers, opt, stage, ref code, ref error); return;
                case "regions": DoRegions(plan, op, ws, opt, stage, ref code, ref error); return;
                // extrude and extrude_with_holes share one handler, which checks op.Op again to
                // pick the builder.
                case "extrude":
                case "extrude_with_holes": DoExtrude(plan, op, ws, opt, stage, ref code, ref error); return;
                case "slab_from_boundary": DoSlab(plan, op, ws, opt, stage, ref code, ref error); return;
                case "bands": DoBands(plan, op, ws, opt, stage, ref code, ref error); return;
                case "gap_bridge": DoGapBridge(plan, op, ws, opt, stage, ref code, ref error); return;
                case "classify_openings": DoClassify(plan, op, ws, opt, stage, ref code, ref error); return;
                case "wall_from_bands": DoWallFromBands(plan, op, ws, opt, stage, ref code, ref error); return;
                case "cut_openings": DoCutOpenings(plan, op, ws, opt, stage, ref code, ref error); return;
                // label_regions is the only handler given texts; it, hygiene, blocks_to_solids and
                // collect_evidence are the only ones given resolveLayers.
                case "label_regions": DoLabelRegions(plan, op, ws, texts, resolveLayers, opt, stage, ref code, ref error); return;
                case "blocks_to_solids": DoBlocksToSolids(plan, op, ws, resolveLayers, opt, stage, ref code, ref error); return;
                // collect_evidence reads the raw curves, the same list hygiene cleans, not any
                // workspace artifact, and takes no plan.
                case "collect_evidence": DoCollectEvidence(op, ws, curves, resolveLayers, opt, stage, ref code, ref error); return;
                // write and check are the only handlers given res, since they alone add to the
                // result beyond their stage report.
                case "write": DoWrite(plan, op, ws, res, opt, stage, ref code, ref error); return;
                case "check": DoCheck(op, ws, res, stage, opt, ref code, ref error); return;
                // The message names both the op id and the unrecognised op string.
                default: code = "cad_build_failed"; error = "op \"" + op.Id + "\": unknown op \"" + op.Op + "\""; return;
            }
        }

        /// <summary>
        /// Cleans the curves of the op's layers into one segment set and locks the workspace origin
        /// from that pass; the regions, bands and gap_bridge ops all start from a segment set like
        /// this one.
        /// </summary>
        static void DoHygiene(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, IList<CadPolyline> curves, Func<CadPlanOp, HashSet<string>> resolveLayers, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            // Without a resolver, or with layers that resolve to nothing, the op fails with
            // cad_no_curves before any cleaning runs.
            var layers = resolveLayers != null ? resolveLayers(op) : null;
            if (layers == null || layers.Count == 0) { code = "cad_no_curves"; error = "op \"" + op.Id + "\": layers resolved to nothing; check layer ids and layer_roles against the drawing summary"; return; }
            // Each option falls back to a fixed default when the op omits it, e.g. simplify_factor
            // 0.5 and sheet-border ratios 0.4 and 0.6; the tolerance bounds always come from the
            // interpreter options, never from the plan.
            var ho = new CadHygieneOptions {
                Layers = layers,
                FlattenZ = op.Bool("flatten_z", true),
                IncludeHatchBoundaries = op.Bool("include_hatch_boundaries", false),
                // The plan's tolerance, when set, is an explicit choice and is used as-is. When it is absent the hygiene pass
                // picks its own from the evidence.
                Tolerance = op.NumOrNull("tolerance") ?? NullableDefault(plan, "tolerance"),
                MinTolerance = opt.MinTolerance, MaxTolerance = opt.MaxTolerance,
                Dedupe = op.Bool("dedupe", true),
                MinSegmentLength = op.Num("min_segment_length", 0),
                SimplifyFactor = op.Num("simplify_factor", 0.5),
                DropSheetBorder = op.Bool("drop_sheet_border", true),
                SheetBorderAreaRatio = op.Num("sheet_border_area_ratio", 0.4),
                SheetBorderSpanRatio = op.Num("sheet_border_span_ratio", 0.6),
                Abort = opt.Abort
            };
            // A locked origin is passed in so the cleaned set is already in that frame; otherwise the pass picks one.
            var res = CadHygiene.Run(curves, ho, ws.OriginLocked ? (double?)ws.OriginX : null, ws.OriginLocked ? (double?)ws.OriginY : null);
            // A layer family too large to clean in one call fails fast instead of stalling the host: the model should see a
            // stable code and can retry with clip_bbox or fewer layers, and nothing downstream may run on a half-cleaned set.
            if (res.BudgetExceeded) { code = "cad_too_large"; error = "op \"" + op.Id + "\": that layer family is too large to clean in one call (limit: " + res.BudgetReason + "); use clip_bbox or fewer layers"; return; }
            // The origin the cleaning used is locked into the workspace; the clip, text, block and
            // evidence translations of later ops all subtract it.
            ws.LockOrigin(res.Origin[0], res.Origin[1]);
            // Zero segments after cleaning is a second cad_no_curves case, distinct from the empty
            // layer set above: the layers existed but held nothing usable.
            if (res.Set.Segments.Count == 0) { code = "cad_no_curves"; error = "op \"" + op.Id + "\": those layers contain no usable line work after cleaning"; return; }
            // The cleaned set is stored under the op's first output name only.
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Segments, ProducedBy = op.Id, Segments = res.Set });
            stage.Metrics["curves_in"] = res.CurvesIn;
            stage.Metrics["segments_out"] = res.SegmentsOut;
            stage.Metrics["duplicates_dropped"] = res.DuplicatesDropped;
            stage.Metrics["zero_length_dropped"] = res.ZeroLengthDropped;
            stage.Metrics["tiny_dropped"] = res.TinyDropped;
            stage.Metrics["sheet_border_excluded"] = res.SheetBorderExcluded;
            stage.Metrics["hatch_boundaries"] = res.HatchBoundariesUsed;
            stage.Metrics["z_flattened_max"] = res.ZFlattenedMax;
            // Rounding to 4 decimals applies only to the reported figure, not to anything stored
            // in the workspace.
            stage.Metrics["tol_chosen"] = Math.Round(res.ToleranceChosen, 4);
            stage.Metrics["tol_adaptive"] = res.ToleranceWasAdaptive;
            stage.Metrics["nearest_p05"] = res.NearestP05;
            stage.Metrics["nearest_p25"] = res.NearestP25;
            // nearest_stop is added only when the pass gave a reason, so its absence from the
            // metrics is meaningful.
            if (!string.IsNullOrEmpty(res.NearestStopReason)) stage.Metrics["nearest_stop"] = res.NearestStopReason;
            // The origin is reported in source coordinates rounded to one decimal.
            stage.Metrics["origin"] = new JArray(Math.Round(res.Origin[0], 1), Math.Round(res.Origin[1], 1));
            stage.Metrics["total_length"] = Math.Round(res.Set.TotalLength, 1);
        }

        /// <summary>
        /// Turns a segments artifact into closed regions, filters them, and stores a regions
        /// artifact holding the kept regions, the full solve, the filter result and the source
        /// segments; extrude, slab, label_regions and check all read that artifact.
        /// </summary>
        static void DoRegions(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            // Input fails the op with cad_build_failed when In[0] is absent or is not a segments
            // artifact.
            CadArtifact src; if (!Input(ws, op, 0, CadArtifactKind.Segments, out src, ref code, ref error)) return;
            var segs = src.Segments;
            // Tolerance resolves to the op value, then the plan default, then the tolerance
            // carried by the segment set; with neither op nor plan stating one, a set whose
            // Tolerance is 0.8 is solved at 0.8.
            double tol = op.NumOrNull("tolerance") ?? NullableDefault(plan, "tolerance") ?? segs.Tolerance;
            // The plan gives the clip rectangle in source coordinates; the op translates it into the workspace frame.
            var clip = op.Bbox("clip_bbox") ?? plan.ClipBBox;
            double[] clipLocal = null;
            // The clip box is [minX, minY, maxX, maxY] shifted by the origin: source clip [1000,
            // 2000, 5000, 6000] with origin (1000, 2000) becomes [0, 0, 4000, 4000]. An op
            // clip_bbox replaces the plan's rather than intersecting it.
            if (clip != null) clipLocal = new[] { clip[0] - ws.OriginX, clip[1] - ws.OriginY, clip[2] - ws.OriginX, clip[3] - ws.OriginY };
            // MaxOpenEndpoints is fixed at 50 here; the solve's deadline and the abort callback
            // come from the interpreter options.
            var cr = CadRegionBuilder.Build(CadHygiene.ToPolylines(segs), new CadRegionOptions {
                Tolerance = tol, ClipBBox = clipLocal, MaxOpenEndpoints = 50,
                DeadlineMs = opt.RegionDeadlineMs,
                Abort = opt.Abort });
            // A segment count or time past the solve's limits fails the whole op the same way an oversized input fails the
            // cleaning above.
            if (cr.SegmentLimitHit || cr.BudgetExceeded) { code = "cad_too_large"; error = "op \"" + op.Id + "\": that line work is too large to solve in one call (limit: " + (cr.LimitReason ?? "segments") + "); use clip_bbox or fewer layers"; return; }
            // The filter starts from the plan's wall_max_thickness and takes only numeric keys
            // from the op's filter object; see ReadFilter.
            var rf = ReadFilter(op, plan, opt);
            var filt = CadRegionFilter.Apply(cr.Regions, rf);
            // An empty kept list fails with cad_no_regions and a message carrying the solve's
            // counts, so the caller can tell a too-strict filter from a clip box that excluded
            // everything or line work that never closed.
            if (filt.Kept.Count == 0) { code = "cad_no_regions"; error = "op \"" + op.Id + "\": no closed region survived the filter (" + cr.Regions.Count + " closed region(s), " + cr.ClippedOut + " outside clip_bbox, " + cr.OpenEndpointTotal + " open endpoint(s)); relax filter, widen clip_bbox, or add layers"; return; }
            // The unfiltered solve and the source segments are kept alongside the regions because
            // check later reads open endpoints and closed-region counts from Solved and line
            // length and bounds from Source.
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Regions, ProducedBy = op.Id, Regions = new CadRegionArtifact {
                Regions = filt.Kept, ComponentOutlines = cr.ComponentOutlines, Solved = cr, Filtered = filt, Source = segs } });
            stage.Metrics["regions_closed"] = cr.Regions.Count;
            stage.Metrics["regions_kept"] = filt.Kept.Count;
            stage.Metrics["component_outlines"] = cr.ComponentOutlines.Count;
            stage.Metrics["clipped_out"] = cr.ClippedOut;
            stage.Metrics["open_endpoints"] = cr.OpenEndpointTotal;
            // Slivers are counted over every closed region, before the filter.
            stage.Metrics["slivers_dropped"] = CadChecks.CountSlivers(cr.Regions, rf.MinArea, tol);
            // Rejections are broken out by the filter's four reasons and reported as one nested
            // object.
            stage.Metrics["rejected"] = new JObject { ["too_small"] = filt.RejectedTooSmall, ["too_large"] = filt.RejectedTooLarge, ["shape"] = filt.RejectedShape, ["overflow"] = filt.RejectedOverflow };
            stage.Metrics["solve_ms"] = cr.ElapsedMs;
            stage.Metrics["kept_area"] = Math.Round(filt.KeptArea, 1);
        }

        /// <summary>
        /// Extrudes the kept regions of a regions artifact between z0 and z0 plus height and stores
        /// the solids; extrude_with_holes calls ExtrudeWithHoles, so the holes metric reflects what
        /// that builder produced.
        /// </summary>
        static void DoExtrude(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            CadArtifact src; if (!Input(ws, op, 0, CadArtifactKind.Regions, out src, ref code, ref error)) return;
            // Height falls back to the plan's storey_height and then to 0; z0 likewise falls back
            // to base_z and then 0.
            double h = op.Num("height", plan.Default("storey_height", 0));
            double z0 = op.Num("z0", plan.Default("base_z", 0));
            bool cap = op.Bool("cap", true);
            // s receives the builder's skipped count and is reported as skipped.
            int s;
            CadSolidArtifact sol = op.Op == "extrude_with_holes"
                ? CadSolidSpecBuilder.ExtrudeWithHoles(src.Regions.Regions, z0, h, cap, out s)
                : CadSolidSpecBuilder.Extrude(src.Regions.Regions, z0, h, cap, out s);
            // No region turning into a solid is something the repair loop may fix by relaxing the filter, so it fails
            // recoverably as no_regions.
            if (sol.Solids.Count == 0) { code = "cad_no_regions"; error = "op \"" + op.Id + "\": none of the " + src.Regions.Regions.Count + " region(s) could be turned into a solid"; return; }
            // Affordable counts the solids already in the workspace plus these, so the cap covers
            // the whole plan rather than this op alone.
            if (!Affordable(ws, sol.Solids.Count, opt, op, ref code, ref error)) return;
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Solids, ProducedBy = op.Id, Solids = sol });
            stage.Metrics["solids"] = sol.Solids.Count; stage.Metrics["skipped"] = s;
            stage.Metrics["holes"] = CountHoles(sol);
            stage.Metrics["height"] = h; stage.Metrics["z0"] = z0;
        }

        /// <summary>
        /// Builds slabs from the component outlines of a regions artifact rather than its filtered
        /// regions, so the region filter does not decide which slabs exist.
        /// </summary>
        static void DoSlab(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            CadArtifact src; if (!Input(ws, op, 0, CadArtifactKind.Regions, out src, ref code, ref error)) return;
            double thick = op.Num("thickness", plan.Default("slab_thickness", 0));
            double z0 = op.Num("base_z", plan.Default("base_z", 0));
            // max_slabs defaults to 32 and is truncated to an int, so 32.9 becomes 32.
            int cap = (int)op.Num("max_slabs", 32);
            int skipped;
            var sol = CadSolidSpecBuilder.SlabFromBoundary(src.Regions.ComponentOutlines, z0, thick, cap, out skipped);
            // Building no slab fails as cad_no_regions, the same recoverable code extrude uses.
            if (sol.Solids.Count == 0) { code = "cad_no_regions"; error = "op \"" + op.Id + "\": the region set has no component outline to build a slab from"; return; }
            if (!Affordable(ws, sol.Solids.Count, opt, op, ref code, ref error)) return;
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Solids, ProducedBy = op.Id, Solids = sol });
            stage.Metrics["slabs"] = sol.Solids.Count; stage.Metrics["skipped"] = skipped;
            stage.Metrics["thickness"] = thick; stage.Metrics["top_z"] = z0;
        }

        /// <summary>
        /// Runs CadBands.Build over a segments artifact and stores the result as a bands artifact,
        /// the kind gap_bridge and wall_from_bands take as input.
        /// </summary>
        static void DoBands(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            CadArtifact src; if (!Input(ws, op, 0, CadArtifactKind.Segments, out src, ref code, ref error)) return;
            // MaxRunGap defaults to 1.5 times the plan's max_opening_width, e.g. 1.5 × 900 = 1350;
            // an absent min_overlap is passed on as -1.
            var bo = new CadBandsOptions {
                AngleToleranceDeg = op.Num("angle_tolerance_deg", 3),
                MinThickness = op.Num("min_thickness", opt.Mm(CadPlanValidator.MmDefaults.BandMinThickness)),
                // Defaulting max_thickness to the larger of the library default and the plan's wall_max_thickness keeps the
                // band stage consistent with the plan; an explicit max_thickness from the plan still wins.
                MaxThickness = op.Num("max_thickness", Math.Max(opt.Mm(CadPlanValidator.MmDefaults.BandMaxThickness), plan.Default("wall_max_thickness", 0))),
                MinOverlap = op.NumOrNull("min_overlap") ?? -1,
                MinOverlapAbsolute = opt.Mm(CadPlanValidator.MmDefaults.BandMinOverlapAbsolute),
                MaxRunGap = op.Num("max_run_gap", 1.5 * plan.Default("max_opening_width", opt.Mm(CadPlanValidator.MmDefaults.MaxOpeningWidth))),
                Abort = opt.Abort
            };
            // A budget hit fails with cad_too_large before anything is stored.
            var res = CadBands.Build(src.Segments, bo);
            if (res.BudgetExceeded) { code = "cad_too_large"; error = "op \"" + op.Id + "\": that line work is too dense to pair up in one call (limit: " + res.BudgetReason + "); use clip_bbox to work on one view at a time, or select fewer layers"; return; }
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Bands, ProducedBy = op.Id, Bands = res });
            stage.Metrics["bands"] = res.Bands.Count;
            stage.Metrics["pairs"] = res.PairsFound;
            stage.Metrics["segments_paired"] = res.SegmentsPaired;
            stage.Metrics["segments_in"] = res.SegmentsIn;
            stage.Metrics["arc_pairs_skipped"] = res.ArcPairsSkipped;
            stage.Metrics["pair_checks"] = res.PairChecks;
            stage.Metrics["merge_checks"] = res.MergeChecks;
            stage.Metrics["index_cells"] = res.IndexCells;
            stage.Metrics["index_work"] = res.IndexWork;
            // Mean thickness divides by the band count, and an empty band set reports 0 instead of
            // dividing by zero; bands 200 and 300 thick give 250.
            double thSum = 0, lenSum = 0;
            foreach (var b in res.Bands) { thSum += b.Thickness; lenSum += b.Length; }
            stage.Metrics["thickness_mean"] = res.Bands.Count > 0 ? Math.Round(thSum / res.Bands.Count, 1) : 0;
            stage.Metrics["centerline_length"] = Math.Round(lenSum, 1);
        }

        /// <summary>
        /// Takes segments at In[0], bands at In[1] and optional evidence at In[2], and stores two
        /// outputs: the bridged segment set at Out[0] and the openings at Out[1], so Out needs two
        /// names.
        /// </summary>
        static void DoGapBridge(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            CadArtifact src; if (!Input(ws, op, 0, CadArtifactKind.Segments, out src, ref code, ref error)) return;
            CadArtifact bnd; if (!Input(ws, op, 1, CadArtifactKind.Bands, out bnd, ref code, ref error)) return;
            // Evidence is an OPTIONAL third input: a plan that never collected evidence still executes.
            CadArtifact evi = null;
            // When a third name is present it must resolve to an evidence artifact; otherwise the
            // op fails like any other bad input.
            if (op.In.Count > 2 && !Input(ws, op, 2, CadArtifactKind.Evidence, out evi, ref code, ref error)) return;
            // Fixed values here, such as MinEndOffset opt.Mm(200) and MaxDiagnostics 50, cannot be
            // changed from the plan; an absent max_end_offset or cover_merge_hole becomes -1.
            var go = new CadGapBridgeOptions {
                // Plan-stated max_opening_width wins over the inherited default so gap_bridge and later wall_from_bands use
                // the same ceiling when the plan specifies it.
                MaxOpeningWidth = op.Num("max_opening_width", plan.Default("max_opening_width", opt.Mm(CadPlanValidator.MmDefaults.MaxOpeningWidth))),
                MinIntervalOverlap = op.Num("min_interval_overlap", 0.7),
                MaxEndOffset = op.NumOrNull("max_end_offset") ?? -1,
                MinEndOffset = opt.Mm(200),
                JunctionAngleDeg = op.Num("junction_angle_deg", 20),
                JunctionRadiusFactor = op.Num("junction_radius_factor", 3),
                JunctionMinRun = op.Num("junction_min_run", 1),
                MaxDiagnostics = 50,
                Evidence = evi != null ? evi.Evidence : null,
                EvidenceNormalMargin = op.Num("evidence_normal_margin", opt.Mm(600)),
                EvidenceCut = op.Bool("evidence_cut", false),
                EvidenceCutMargin = op.Num("evidence_cut_margin", opt.Mm(120)),
                MinEvidenceOpeningWidth = op.Num("min_evidence_opening_width", opt.Mm(300)),
                CoverMergeHole = op.NumOrNull("cover_merge_hole") ?? -1,
                Abort = opt.Abort
            };
            // Both inputs stay in the workspace under their own names, so later ops can still use
            // the unbridged segments.
            var res = CadGapBridge.Run(src.Segments, bnd.Bands, go);
            // A pair scan over a dense layer family fails fast instead of stalling the host: the model sees a stable code and
            // can retry with clip_bbox, and nothing downstream packages a half-scanned gap list.
            if (res.BudgetExceeded) { code = "cad_too_large"; error = "op \"" + op.Id + "\": too many openings to bridge in one call (limit: " + res.BudgetReason + "); use clip_bbox to work on one view at a time"; return; }
            // Out[0] is a segments artifact again, so ops such as regions can run on the bridged
            // set.
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Segments, ProducedBy = op.Id, Segments = res.Set });
            // The openings are stored separately, as the kind that classify_openings,
            // wall_from_bands and cut_openings take as input.
            ws.Put(new CadArtifact { Name = op.Out[1], Kind = CadArtifactKind.Openings, ProducedBy = op.Id, Openings = res.Openings });
            stage.Metrics["bridges_added"] = res.BridgesAdded;
            stage.Metrics["openings"] = res.Openings.Openings.Count;
            stage.Metrics["junction_breaks_skipped"] = res.JunctionBreaksSkipped;
            stage.Metrics["too_wide_skipped"] = res.TooWideSkipped;
            stage.Metrics["crossed_skipped"] = res.CrossedSkipped;
            stage.Metrics["misaligned_skipped"] = res.MisalignedSkipped;
            stage.Metrics["gap_checks"] = res.GapChecks;
            stage.Metrics["index_cells"] = res.IndexCells;
            stage.Metrics["index_work"] = res.IndexWork;
            stage.Metrics["unpaired_gaps"] = res.UnpairedGaps;
            stage.Metrics["unbridged_ends"] = res.UnbridgedEnds;
            stage.Metrics["segments_out"] = res.Set.Segments.Count;
            // Evidence diagnostics: how many gaps the evidence confirmed, how many evidence spans sat over no gap at all,
            // and how many were refused.
            stage.Metrics["evidence_bridged"] = res.EvidenceBridged;
            stage.Metrics["evidence_spans"] = res.EvidenceSpans;
            stage.Metrics["evidence_unexplained"] = res.EvidenceUnexplained;
            stage.Metrics["evidence_refused"] = res.EvidenceRefused;
            // The evidence-cut pass: how many openings the cut itself created, and rejections broken out by cause.
            stage.Metrics["evidence_cut_openings"] = res.EvidenceCutOpenings;
            stage.Metrics["cut_reject_normal"] = res.CutRejectNormal;
            stage.Metrics["cut_reject_width"] = res.CutRejectWidth;
            stage.Metrics["cut_reject_duplicate"] = res.CutRejectDuplicate;
            stage.Metrics["cut_reject_cover"] = res.CutRejectCover;
            stage.Metrics["evidence_no_host"] = res.EvidenceNoHost;
            stage.Metrics["cover_merges"] = res.CoverMerges;
            stage.Metrics["evidence_rescued"] = res.EvidenceRescued;
            stage.Metrics["evidence_one_sided_skipped"] = res.EvidenceOneSidedSkipped;
            stage.Metrics["host_index_work"] = res.HostIndexWork;
            // Quantiles go through Round1, so any negative result from Quantile is reported as
            // exactly -1 and anything else to one decimal.
            stage.Metrics["cover_gap_ratio_p50"] = Round1(CadGapBridgeResult.Quantile(res.CoverGapRatioSamples, 0.5));
            stage.Metrics["cover_gap_ratio_p90"] = Round1(CadGapBridgeResult.Quantile(res.CoverGapRatioSamples, 0.9));
            stage.Metrics["cover_gap_hist"] = new JArray(res.CoverGapRatioHist);
            stage.Metrics["cover_break_both_sides"] = res.CoverBreakBothSides;
            stage.Metrics["cover_break_is_evidence_span"] = res.CoverBreakIsEvidenceSpan;
            stage.Metrics["cover_break_no_cover_reach"] = res.CoverBreakNoCoverReach;
            stage.Metrics["evidence_hits_junction_pair"] = res.EvidenceHitsJunctionPair;
            stage.Metrics["evidence_hits_crossed_pair"] = res.EvidenceHitsCrossedPair;
            stage.Metrics["evidence_hits_wide_pair"] = res.EvidenceHitsWidePair;
            stage.Metrics["cut_gap_both_sides"] = res.CutGapBothSides;
            stage.Metrics["cut_gap_one_side"] = res.CutGapOneSide;
            stage.Metrics["cut_gap_neither"] = res.CutGapNeither;
            stage.Metrics["junction_short_transverse"] = res.JunctionShortTransverse;
            stage.Metrics["end_offset_p50"] = Round1(CadGapBridgeResult.Quantile(res.EndOffsetSamples, 0.5));
            stage.Metrics["end_offset_p90"] = Round1(CadGapBridgeResult.Quantile(res.EndOffsetSamples, 0.9));
            stage.Metrics["unpaired_width_p50"] = Round1(CadGapBridgeResult.Quantile(res.UnpairedWidthSamples, 0.5));
            stage.Metrics["unpaired_width_p90"] = Round1(CadGapBridgeResult.Quantile(res.UnpairedWidthSamples, 0.9));
            // Mean opening width is 0 when there are no openings; widths 800 and 1000 give 900.
            double wSum = 0; foreach (var o in res.Openings.Openings) wSum += o.Width;
            stage.Metrics["opening_width_mean"] = res.Openings.Openings.Count > 0 ? Math.Round(wSum / res.Openings.Openings.Count, 1) : 0;
        }

        /// <summary>
        /// Maps every negative value to -1, e.g. -0.37 gives -1, while 12.345 gives 12.3; so every
        /// negative quantile shows the same value.
        /// </summary>
        static double Round1(double v) { return v < 0 ? -1 : Math.Round(v, 1); }

        /// <summary>
        /// Classifies an openings artifact against the op's class list, optionally using a segments
        /// artifact at In[1] as line evidence and an evidence artifact at In[2], and stores the
        /// classified openings under Out[0].
        /// </summary>
        static void DoClassify(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            CadArtifact src; if (!Input(ws, op, 0, CadArtifactKind.Openings, out src, ref code, ref error)) return;
            CadArtifact lineEvidence = null;
            // The second input must be a segments artifact.
            if (op.In.Count > 1 && !Input(ws, op, 1, CadArtifactKind.Segments, out lineEvidence, ref code, ref error)) return;
            // Evidence is the optional third input, as in DoGapBridge.
            CadArtifact evi = null;
            if (op.In.Count > 2 && !Input(ws, op, 2, CadArtifactKind.Evidence, out evi, ref code, ref error)) return;
            // parallel_tolerance_deg defaults to 15 and evidence_margin to 0; the arc margin
            // defaults to opt.Mm(600).
            var co = new CadClassifyOptions {
                DefaultClass = op.Str("default_class"),
                ParallelToleranceDeg = op.Num("parallel_tolerance_deg", 15),
                EvidenceMargin = op.Num("evidence_margin", 0),
                Evidence = evi != null ? evi.Evidence : null,
                ArcNormalMargin = op.Num("arc_normal_margin", opt.Mm(600)),
                Abort = opt.Abort };
            // A missing or non-array classes argument adds no classes, and non-object entries in
            // the array are skipped.
            var classesArr = op.Args["classes"] as JArray;
            if (classesArr != null) foreach (var el in classesArr) {
                if (!(el is JObject o)) continue;
                // Missing widths stay NaN while missing evidence-line and arc bounds become -1, so
                // the classifier sees two different markers for an absent bound; a non-string name
                // becomes null.
                var c = new CadOpeningClass {
                    Name = o["name"] != null && o["name"].Type == JTokenType.String ? (string)o["name"] : null,
                    MinWidth = NumOf(o, "min_width"), MaxWidth = NumOf(o, "max_width"),
                    MinEvidenceLines = (int)Or(NumOf(o, "min_evidence_lines"), -1), MaxEvidenceLines = (int)Or(NumOf(o, "max_evidence_lines"), -1),
                    MinArcs = (int)Or(NumOf(o, "min_arcs"), -1), MaxArcs = (int)Or(NumOf(o, "max_arcs"), -1)
                };
                // Sill and head are set only as a pair; a class giving only one of them keeps
                // CadOpeningClass's own values for both.
                double s = NumOf(o, "sill"), hd = NumOf(o, "head");
                if (!double.IsNaN(s) && !double.IsNaN(hd)) { c.Sill = s; c.Head = hd; }
                // "@layer_role_id" expands to the plan's layers of that role, so a batch can say "glazing is whichever layers
                // were classified as glazing" instead of repeating layer ids it cannot always know at plan time.
                var evArr = o["evidence_layers"] as JArray;
                if (evArr != null) foreach (var ev in evArr) {
                    if (ev == null || ev.Type != JTokenType.String) continue;
                    var name = (string)ev;
                    // A name of exactly "@" is taken as a literal layer name because the role form
                    // needs at least one character after the prefix; "@glazing" with no glazing
                    // role adds nothing.
                    if (name.Length > 1 && name[0] == '@') {
                        if (plan.LayerRoles.TryGetValue(name.Substring(1), out var fam)) foreach (var f in fam) c.EvidenceLayers.Add(f);
                    } else c.EvidenceLayers.Add(name);
                }
                co.Classes.Add(c);
            }
            // Line evidence is passed as null when the op has only one input.
            var cls = CadOpeningClassifier.Run(src.Openings, lineEvidence != null ? lineEvidence.Segments : null, co);
            if (cls.BudgetExceeded) { code = "cad_too_large"; error = "op \"" + op.Id + "\": classifying the openings ran out of budget (limit: " + cls.BudgetReason + "); use clip_bbox to work on one view at a time"; return; }
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Openings, ProducedBy = op.Id, Openings = cls.Openings });
            stage.Metrics["openings"] = cls.Openings.Openings.Count;
            stage.Metrics["matched"] = cls.Matched;
            stage.Metrics["unmatched"] = cls.Unmatched;
            stage.Metrics["index_cells"] = cls.IndexCells;
            stage.Metrics["index_work"] = cls.IndexWork;
            stage.Metrics["arc_matched"] = cls.ArcMatched;
            stage.Metrics["arc_work"] = cls.ArcWork;
            var byKind = new JObject();
            // by_kind copies the classifier's per-kind counts into a JSON object.
            foreach (var kv in cls.ByKind) byKind[kv.Key] = kv.Value;
            stage.Metrics["by_kind"] = byKind;
        }

        /// <summary>
        /// Builds wall solids from a bands artifact, optionally taking an openings artifact at
        /// In[1], and stores the solids under Out[0].
        /// </summary>
        static void DoWallFromBands(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            CadArtifact bndSrc; if (!Input(ws, op, 0, CadArtifactKind.Bands, out bndSrc, ref code, ref error)) return;
            CadArtifact opSrc = null;
            if (op.In.Count > 1 && !Input(ws, op, 1, CadArtifactKind.Openings, out opSrc, ref code, ref error)) return;
            // Height, base_z, sill and head inherit the plan's defaults, so a plan that stated them once does not have to
            // repeat them on every stage. A plan without any of these falls back to the library defaults.
            double baseZ = op.Num("base_z", plan.Default("base_z", 0));
            // Without plan defaults the wall height is opt.Mm(3000), the sill opt.Mm(0) and the
            // head opt.Mm(2100); an op value beats a plan default, which beats these.
            var bo = new CadWallOptions {
                Height = op.Num("height", plan.Default("storey_height", opt.Mm(3000))),
                BaseZ = baseZ,
                DefaultSill = op.Num("sill", plan.Default("door_sill", opt.Mm(0))),
                DefaultHead = op.Num("head", plan.Default("door_head", opt.Mm(2100))),
                MinSegmentLength = op.Num("min_segment_length", opt.MinTolerance),
                // Wall blocks are bounded by opt.MaxSolids; zero falls back to a fixed default rather than letting a plan grow
                // the workspace without limit.
                MaxSolids = opt.MaxSolids > 0 ? opt.MaxSolids : 5000,
                KindHeights = ClassHeights(op),
                Abort = opt.Abort
            };
            // Openings are passed as null when the op has no second input.
            var res = CadWallFromBands.Run(bndSrc.Bands, opSrc != null ? opSrc.Openings : null, bo);
            // A band set too large or dense to assemble walls from in one call fails fast with a stable code, consistent with
            // every other pair-producing op.
            if (res.BudgetExceeded) { code = "cad_too_large"; error = "op \"" + op.Id + "\": the walls would need more blocks than the limit allows (limit: " + res.BudgetReason + "); use clip_bbox to build one view at a time"; return; }
            // Wall solids go through the same workspace-wide solid cap as extrude and slab.
            if (!Affordable(ws, res.Solids.Solids.Count, opt, op, ref code, ref error)) return;
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Solids, ProducedBy = op.Id, Solids = res.Solids });
            stage.Metrics["solids"] = res.Solids.Solids.Count;
            stage.Metrics["bands_in"] = res.BandsIn;
            stage.Metrics["wall_runs"] = res.Runs;
            stage.Metrics["sill_blocks"] = res.Sills;
            stage.Metrics["lintel_blocks"] = res.Lintels;
            stage.Metrics["middle_blocks"] = res.Middles;
            stage.Metrics["openings_applied"] = res.OpeningsApplied;
            stage.Metrics["openings_orphaned"] = res.OpeningsOrphaned;
            stage.Metrics["openings_clipped"] = res.OpeningsClipped;
            stage.Metrics["openings_outside_wall"] = res.OpeningsOutsideWall;
            stage.Metrics["openings_full_height"] = res.OpeningsFullHeight;
            // Planned storey-level heights are recorded in the stage metadata so post-build reports can reconcile them.
            stage.Metrics["height"] = bo.Height;
            stage.Metrics["base_z"] = bo.BaseZ;
            var hs = new JObject();
            // height_sources copies the builder's HeightSources map unchanged.
            foreach (var kv in res.HeightSources) hs[kv.Key] = kv.Value;
            stage.Metrics["height_sources"] = hs;
        }

        /// <summary>
        /// Takes solids at In[0] and openings at In[1], plans cuts on copies of the solids, and
        /// stores those copies under Out[0]; the input solids artifact is left as it was.
        /// </summary>
        static void DoCutOpenings(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            CadArtifact sol; if (!Input(ws, op, 0, CadArtifactKind.Solids, out sol, ref code, ref error)) return;
            CadArtifact oinSrc; if (!Input(ws, op, 1, CadArtifactKind.Openings, out oinSrc, ref code, ref error)) return;
            // res here is the plan's tolerance, or opt.MinTolerance when the plan has none.
            double res = plan.Default("tolerance", opt.MinTolerance);
            // Epsilon is max(2 × tolerance, opt.Mm(2)) and host tolerance is max(tolerance,
            // opt.Mm(1)); with tolerance 1.5 and opt.Mm(2) returning 2, epsilon is max(3, 2) = 3.
            var cp = new CadCutOptions {
                // Offset and host tolerances follow the plan's tolerance unless an explicit value says otherwise.
                Epsilon = op.Num("epsilon", Math.Max(2.0 * res, opt.Mm(2))),
                HostTolerance = op.Num("host_tolerance", Math.Max(res, opt.Mm(1))),
                DefaultSill = op.Num("sill", plan.Default("door_sill", opt.Mm(0))),
                DefaultHead = op.Num("head", plan.Default("door_head", opt.Mm(2100))),
                KindHeights = ClassHeights(op),
                Abort = opt.Abort
            };
            var cpInput = new CadSolidArtifact();
            // Each spec is cloned so the planner can add holes and set scalars without changing
            // the solids artifact an earlier op stored, which a write or check may still read.
            foreach (var src in sol.Solids.Solids) cpInput.Solids.Add(CloneSpec(src));
            var cr = CadCutPlanner.Run(cpInput, oinSrc.Openings, cp);
            if (cr.BudgetExceeded) { code = "cad_too_large"; error = "op \"" + op.Id + "\": planning the openings ran out of budget (limit: " + cr.BudgetReason + "); build one view at a time with clip_bbox"; return; }
            double volTol = op.Num("volume_tolerance", CadCutVerify.DefaultVolumeTolerance);
            // Every cloned spec gets the same volume tolerance: the op's value or CadCutVerify's
            // default.
            foreach (var spec in cpInput.Solids) spec.CutVolumeTolerance = volTol;
            // The output holds the clones, so a write that names the input artifact instead of
            // this output writes the uncut solids.
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Solids, ProducedBy = op.Id, Solids = cpInput });
            stage.Metrics["solids"] = cpInput.Solids.Count;
            stage.Metrics["cuts_planned"] = cr.Planned;
            stage.Metrics["openings_unassociated"] = cr.Unassociated;
            stage.Metrics["openings_clipped"] = cr.Clipped;
            stage.Metrics["openings_outside_wall"] = cr.OutsideWall;
            stage.Metrics["epsilon"] = Math.Round(cp.Epsilon, 4);
            stage.Metrics["volume_tolerance"] = volTol;
            double expSum = 0;
            // expected_cut_volume sums each spec's ExpectedCutVolume after planning and is rounded
            // to three decimals.
            foreach (var spec in cpInput.Solids) expSum += spec.ExpectedCutVolume;
            stage.Metrics["expected_cut_volume"] = Math.Round(expSum, 3);
            // Unassociated opening locations are reported only when there are some, shifted back
            // to source coordinates and rounded to two decimals; (120, 40) with origin (1000,
            // 2000) is reported as (1120, 2040).
            if (cr.UnassociatedAt.Count > 0) {
                var locs = new JArray();
                foreach (var a in cr.UnassociatedAt) locs.Add(new JArray(Math.Round(a[0] + ws.OriginX, 2), Math.Round(a[1] + ws.OriginY, 2)));
                stage.Metrics["unassociated_at"] = locs;
            }
        }

        /// <summary>
        /// Copies text records into the workspace frame and hands them, with the regions of In[0],
        /// to the labeller, storing the labels under Out[0] for check to summarise.
        /// </summary>
        static void DoLabelRegions(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, IList<CadTextRecord> texts, Func<CadPlanOp, HashSet<string>> resolveLayers, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            CadArtifact src; if (!Input(ws, op, 0, CadArtifactKind.Regions, out src, ref code, ref error)) return;
            HashSet<string> txt = null;
            // Without a layers argument every text layer passes; with one that resolves to nothing
            // the set is empty, so no text passes.
            if (op.Args["layers"] != null) {
                txt = resolveLayers != null ? resolveLayers(op) : null;
                if (txt == null) txt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            var regionTxts = new List<CadRegionText>();
            // A drawing with a huge number of text objects on the selected layers would copy them all here, so the copy
            // stops at a bound the op reports instead.
            int tSeen = 0;
            if (texts != null) foreach (var t in texts) {
                // Abort is polled every 4096 records, when the counter's low twelve bits are zero
                // (records 4096, 8192, ...); skipped records count too, since the counter moves
                // before the filters.
                if (((++tSeen) & 4095) == 0 && opt.Abort != null && opt.Abort()) { code = "cad_too_large"; error = "op \"" + op.Id + "\": cancelled while reading text objects"; return; }
                if (t == null || string.IsNullOrEmpty(t.Text)) continue;
                // When filtering by layer, a record with no layer is dropped.
                if (txt != null && (t.Layer == null || !txt.Contains(t.Layer))) continue;
                // The cap is checked before adding, so exactly MaxTexts records can be copied and
                // the next qualifying one fails the op.
                if (regionTxts.Count >= CadRegionLabeller.MaxTexts) { code = "cad_too_large"; error = "op \"" + op.Id + "\": those layers hold more than 200000 text objects; use clip_bbox to work on one view at a time, or select fewer layers"; return; }
                // Positions move into the workspace frame: a text at (1500, 2500) with origin
                // (1000, 2000) sits at (500, 500).
                regionTxts.Add(new CadRegionText { Text = t.Text, Height = t.Height, Layer = t.Layer, X = t.X - ws.OriginX, Y = t.Y - ws.OriginY });
            }
            // max_text_chars defaults to 60 and is truncated to an int; measure_scale defaults to
            // 1.
            var lo = new CadLabelOptions { NamePattern = op.Str("name_pattern"), MeasurePattern = op.Str("measure_pattern"),
                MeasureScale = op.Num("measure_scale", 1), MaxTextChars = (int)op.Num("max_text_chars", 60), Abort = opt.Abort };
            var lr = CadRegionLabeller.Run(src.Regions.Regions, regionTxts, lo);
            // A labeller budget hit fails with cad_too_large before any labels artifact is stored.
            if (lr.BudgetExceeded) { code = "cad_too_large"; error = "op \"" + op.Id + "\": labelling the regions ran out of budget (limit: " + lr.BudgetReason + "); use clip_bbox to work on one view at a time"; return; }
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Labels, ProducedBy = op.Id, Labels = lr });
            stage.Metrics["regions_in"] = src.Regions.Regions.Count;
            stage.Metrics["texts_in"] = lr.TextsIn;
            stage.Metrics["texts_placed"] = lr.TextsPlaced;
            stage.Metrics["texts_outside"] = lr.TextsOutside;
            stage.Metrics["labels"] = lr.Labels.Count;
            stage.Metrics["named"] = lr.Named;
            stage.Metrics["measured"] = lr.Measured;
            stage.Metrics["named_and_measured"] = lr.Both;
            // The unit hint is recorded even on the name-only path.
            stage.Metrics["measure_scale"] = lo.MeasureScale;
            // Strings a measure pattern claimed but that did not read as a length.
            if (lr.MeasureUnparsed > 0) stage.Metrics["measure_unparsed"] = lr.MeasureUnparsed;
            // The cost of the regex work and how many calls hit the per-call timeout.
            stage.Metrics["regex_calls"] = lr.RegexCalls;
            stage.Metrics["regex_ms"] = lr.RegexMs;
            // regex_timeouts appears only when at least one call timed out.
            if (lr.RegexTimeouts > 0) stage.Metrics["regex_timeouts"] = lr.RegexTimeouts;
        }

        /// <summary>
        /// Turns block instances from opt.Blocks into solids according to the op's classes, using
        /// opt.BlockDefinitions, and stores the solids under Out[0]; it reads no input artifact.
        /// </summary>
        static void DoBlocksToSolids(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, Func<CadPlanOp, HashSet<string>> resolveLayers, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            var classes = new List<CadBlockClass>();
            var classesArr = op.Args["classes"] as JArray;
            // Op-level mode, height and base_z are defaults for every class: mode "box", height 0,
            // and base_z the plan's base_z, then 0.
            string defMode = op.Str("mode") ?? "box";
            double defH = op.Num("height", 0);
            double defBase = op.Num("base_z", plan.Default("base_z", 0));
            if (classesArr != null) foreach (var el in classesArr) {
                if (!(el is JObject o)) continue;
                // A class without a name gets "" rather than null, a string layer goes through
                // SanitizeComponent, and absent size bounds become -1.
                var c = new CadBlockClass {
                    Name = o["name"] != null ? (string)o["name"] : "",
                    Height = Or(NumOf(o, "height"), defH), BaseZ = Or(NumOf(o, "base_z"), defBase),
                    Layer = o["layer"] != null && o["layer"].Type == JTokenType.String ? CadLayerPath.SanitizeComponent((string)o["layer"]) : null,
                    Mode = o["mode"] != null ? (string)o["mode"] : defMode,
                    MinW = Or(NumOf(o, "min_width"), -1), MaxW = Or(NumOf(o, "max_width"), -1),
                    MinH = Or(NumOf(o, "min_height"), -1), MaxH = Or(NumOf(o, "max_height"), -1)
                };
                var pats = o["patterns"] as JArray;
                // Patterns compile with NonBacktracking and a 50ms match timeout; a pattern the
                // engine cannot compile throws here, and Run reports that as cad_build_failed.
                if (pats != null) { c.Patterns = new List<Regex>(); foreach (var p in pats) if (p != null && p.Type == JTokenType.String) c.Patterns.Add(new Regex((string)p, RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(50))); }
                var lays = o["layers"] as JArray;
                if (lays != null) {
                    var names = new List<string>();
                    foreach (var nm in lays) if (nm != null && nm.Type == JTokenType.String) names.Add((string)nm);
                    // Each class resolves its own layer list through a copy of the op carrying
                    // only that list, so the resolver sees the class's names instead of the op's
                    // arguments.
                    c.Layers = resolveLayers != null ? resolveLayers(WithLayers(op, names)) : null;
                    if (c.Layers == null) c.Layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // A selector naming layers the drawing does not have must match nothing rather than everything, so an
                    // unmatchable name stands in for the empty set.
                    if (c.Layers.Count == 0) c.Layers.Add("\0none");
                }
                classes.Add(c);
            }
            // max_instances defaults to 20000 and is also passed to the builder as MaxInstances.
            int maxInst = (int)op.Num("max_instances", 20000);
            var instances = new List<CadBlockInstanceRecord>();
            // Anonymous dimension blocks are skipped: a dimension-heavy drawing often has a great many of these, and no plan
            // matches them.
            int blkSeen = 0;
            // Abort is polled every 4096 records, counted before any record is skipped.
            if (opt.Blocks != null) foreach (var rec in opt.Blocks) {
                if (((++blkSeen) & 4095) == 0 && opt.Abort != null && opt.Abort()) { code = "cad_too_large"; error = "op \"" + op.Id + "\": cancelled while reading block instances"; return; }
                if (rec == null || string.IsNullOrEmpty(rec.Name) || CadDigestBuilder.IsAnonymousDimensionBlock(rec.Name)) continue;
                // The cap counts only instances that passed the skips and is checked before
                // adding, so with the default the 20001st qualifying instance fails the op.
                if (instances.Count >= maxInst) { code = "cad_too_large"; error = "op \"" + op.Id + "\": the drawing holds more than " + maxInst + " block instances; narrow the classes or use clip_bbox"; return; }
                // Position and minimum corner move into the workspace frame; sizes, rotation,
                // scale and matrix terms are copied unchanged since they do not depend on the
                // origin.
                instances.Add(new CadBlockInstanceRecord {
                    Name = rec.Name, Layer = rec.Layer,
                    X = rec.X - ws.OriginX, Y = rec.Y - ws.OriginY,
                    MinX = rec.MinX - ws.OriginX, MinY = rec.MinY - ws.OriginY,
                    SizeX = rec.SizeX, SizeY = rec.SizeY, Rotation = rec.Rotation, Mirrored = rec.Mirrored,
                    ScaleX = rec.ScaleX, ScaleY = rec.ScaleY, M00 = rec.M00, M01 = rec.M01, M10 = rec.M10, M11 = rec.M11
                });
            }
            // MaxSolids is handed to the block builder itself rather than checked through
            // Affordable.
            var bo = new CadBlockSolidOptions {
                Classes = classes, MaxInstances = maxInst, MaxSolids = opt.MaxSolids,
                DefinitionCapHit = opt.BlockDefinitionCapHit,
                Abort = opt.Abort
            };
            var bres = CadBlockSolids.Run(instances, opt.BlockDefinitions, bo);
            if (bres.BudgetExceeded) { code = "cad_too_large"; error = "op \"" + op.Id + "\": turning block instances into solids ran out of budget (limit: " + bres.BudgetReason + "); narrow the classes or use clip_bbox"; return; }
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Solids, ProducedBy = op.Id, Solids = bres.Solids });
            stage.Metrics["instances_in"] = bres.InstancesIn;
            stage.Metrics["matched"] = bres.Matched;
            stage.Metrics["unmatched"] = bres.Unmatched;
            stage.Metrics["solids"] = bres.Solids.Solids.Count;
            stage.Metrics["box_solids"] = bres.BoxSolids;
            stage.Metrics["outline_solids"] = bres.OutlineSolids;
            stage.Metrics["outline_fallback"] = bres.OutlineFallback;
            stage.Metrics["degenerate"] = bres.Degenerate;
            stage.Metrics["definitions_prepared"] = bres.DefinitionsPrepared;
            // Some counts are added only when non-zero, so their absence means zero.
            if (bres.BoxFromWorldAabb > 0) stage.Metrics["box_from_world_aabb"] = bres.BoxFromWorldAabb;
            if (bres.RingsAsHoles > 0) stage.Metrics["rings_as_holes"] = bres.RingsAsHoles;
            if (bres.RingsIgnored > 0) stage.Metrics["rings_ignored"] = bres.RingsIgnored;
            stage.Metrics["counts_consistent"] = bres.CountsConsistent;
            // Per-class matched counts and a fallback reason breakdown, emitted only when there is something to show.
            if (bres.ByClass.Count > 0) stage.Metrics["by_class"] = JObject.FromObject(bres.ByClass);
            // JObject.FromObject turns each dictionary into an object keyed by class or by reason.
            if (bres.FallbackReasons.Count > 0) stage.Metrics["fallback_reasons"] = JObject.FromObject(bres.FallbackReasons);
        }

        /// <summary>
        /// Collects evidence from the raw curves, with opt.Blocks and the include_blocks flag, into
        /// the workspace frame, and stores it under Out[0] as the optional evidence input of
        /// gap_bridge and classify_openings.
        /// </summary>
        static void DoCollectEvidence(CadPlanOp op, CadBuildWorkspace ws, IList<CadPolyline> curves, Func<CadPlanOp, HashSet<string>> resolveLayers, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            // Evidence is gathered from the original layers, never the cleaned segment set, and placed in the workspace
            // frame, which therefore has to be fixed already.
            if (!ws.OriginLocked) { code = "cad_bad_plan"; error = "op \"" + op.Id + "\": must run after an op that fixes the coordinate origin (any hygiene op), or the plan must set an explicit origin"; return; }
            // Unlike hygiene, a null or empty layer set is not an error here and is passed on as
            // is; the layers metric reports 0 for null.
            var layers = resolveLayers != null ? resolveLayers(op) : null;
            var eo = new CadEvidenceOptions {
                Layers = layers, MinRadius = op.Num("min_radius", opt.Mm(CadLayerShape.SwingMinRadius)), MaxRadius = op.Num("max_radius", opt.Mm(CadLayerShape.SwingMaxRadius)),
                IncludeBlocks = op.Bool("include_blocks", false), OriginX = ws.OriginX, OriginY = ws.OriginY,
                Abort = opt.Abort };
            var ev = CadEvidence.Collect(curves, opt.Blocks, eo);
            // A dense layer family fails fast instead of stalling the host, and nothing downstream trusts a collection that
            // was cut short.
            if (ev.BudgetExceeded) { code = "cad_too_large"; error = "op \"" + op.Id + "\": too much to scan for evidence in one call (limit: " + ev.BudgetReason + "); narrow the layers or use clip_bbox"; return; }
            ws.Put(new CadArtifact { Name = op.Out[0], Kind = CadArtifactKind.Evidence, ProducedBy = op.Id, Evidence = ev });
            stage.Metrics["arcs"] = ev.Arcs.Count;
            stage.Metrics["boxes"] = ev.Boxes.Count;
            stage.Metrics["curves_seen"] = ev.CurvesSeen;
            stage.Metrics["blocks_seen"] = ev.BlocksSeen;
            stage.Metrics["layers"] = layers != null ? layers.Count : 0;
        }

        /// <summary>Copies op with "layers" replaced by the given names, so a block class can resolve its own layer selector
        /// without sharing mutable state with the op.</summary>
        static CadPlanOp WithLayers(CadPlanOp op, List<string> names) {
            // In and Out are the op's own references, shared with the copy, but Args is a fresh
            // object holding only layers, so nothing set on it reaches the op.
            var o = new CadPlanOp { Id = op.Id, Op = op.Op, In = op.In, Out = op.Out, Args = new JObject() };
            var arr = new JArray(); foreach (var n in names) arr.Add(n);
            o.Args["layers"] = arr;
            return o;
        }

        /// <summary>
        /// Reads class_heights as name to [a, b] pairs and skips entries whose value is not a
        /// two-element array, e.g. {"door": [0, 2100], "bad": 5} gives only door. Keys compare
        /// ordinally, so case matters; an element that cannot be read as a number throws, which Run
        /// reports as cad_build_failed.
        /// </summary>
        static Dictionary<string, double[]> ClassHeights(CadPlanOp op) {
            var d = new Dictionary<string, double[]>(StringComparer.Ordinal);
            var j = op.Args["class_heights"] as JObject;
            // No class_heights argument gives an empty map, never null.
            if (j == null) return d;
            foreach (var kv in j) if (kv.Value is JArray a && a.Count == 2) d[kv.Key] = new[] { (double)a[0], (double)a[1] };
            return d;
        }

        /// <summary>
        /// Reads a number from a JSON object, returning NaN for a null object, a missing key, a
        /// JSON null or a value the cast rejects; NaN is the absent marker that Or and the class
        /// parsers test for.
        /// </summary>
        static double NumOf(JObject o, string key) {
            var t = o == null ? null : o[key];
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return double.NaN;
            try { return (double)t; } catch { return double.NaN; }
        }

        /// <summary>
        /// Replaces NaN with the fallback: Or(NaN, -1) is -1 and Or(0, -1) stays 0, so an explicit
        /// zero is kept.
        /// </summary>
        static double Or(double v, double fallback) { return double.IsNaN(v) ? fallback : v; }

        /// <summary>A copy of a solid spec whose hole list and scalars can change without touching the artifact it came from.</summary>
        static CadSolidSpec CloneSpec(CadSolidSpec s) {
            // Holes is a new list holding the same hole arrays, and OuterX and OuterY are the same
            // arrays, so adding or removing holes on the copy leaves the original's list intact
            // while the outer ring and each hole's arrays are still shared.
            return new CadSolidSpec {
                OuterX = s.OuterX, OuterY = s.OuterY, Holes = new List<double[][]>(s.Holes), Z0 = s.Z0, Height = s.Height,
                Cap = s.Cap, Tag = s.Tag, LayerLeaf = s.LayerLeaf, FootprintArea = s.FootprintArea, Perimeter = s.Perimeter,
                MinX = s.MinX, MinY = s.MinY, MaxX = s.MaxX, MaxY = s.MaxY };
        }

        /// <summary>
        /// Turns the named solid artifacts in op.In into pending writes on res.Writes, one per
        /// artifact and destination layer, under plan.TargetRoot; the writes are only planned, and
        /// Run drops them if any later stage fails.
        /// </summary>
        static void DoWrite(CadPlan plan, CadPlanOp op, CadBuildWorkspace ws, CadInterpreterResult res, CadInterpreterOptions opt, CadStageReport stage, ref string code, ref string error) {
            // layers maps each input artifact name to a layer leaf.
            var layers = op.Args["layers"] as JObject;
            int total = 0;
            var byLayer = new JObject();
            for (int i = 0; i < op.In.Count; i++) {
                // Every input must be a solids artifact; the first one that is not stops the op,
                // and Run clears the writes earlier inputs already added.
                CadArtifact art; if (!Input(ws, op, i, CadArtifactKind.Solids, out art, ref code, ref error)) return;
                // Every artifact in the list must have a destination in the map; a missing one fails the op.
                string key = layers[op.In[i]].Value<string>();
                // A solid carrying its own leaf layer writes to that layer instead of the mapped one.
                var perLayer = new Dictionary<string, List<CadSolidSpec>>(StringComparer.Ordinal);
                // Solids are grouped by destination: 10 solids with no leaf and 2 with leaf
                // "Glass" give one bucket for the mapped key and one for Glass.
                foreach (var s in art.Solids.Solids) {
                    string k = string.IsNullOrEmpty(s.LayerLeaf) ? key : s.LayerLeaf;
                    if (!perLayer.TryGetValue(k, out var bucket)) { bucket = new List<CadSolidSpec>(); perLayer[k] = bucket; }
                    bucket.Add(s);
                }
                // Ordinal order keeps the pending writes stable: dictionary iteration order is not something a model or a
                // test should be able to observe.
                var ks = new List<string>(perLayer.Keys); ks.Sort(StringComparer.Ordinal);
                foreach (var k in ks) {
                    // The layer path joins the plan's target root and the leaf through
                    // CombineLayer.
                    var w = new CadPendingWrite { ArtifactName = art.Name, LayerPath = CombineLayer(plan.TargetRoot, k), Solids = perLayer[k] };
                    res.Writes.Add(w);
                    total += w.Solids.Count;
                    // objects_by_layer is keyed by leaf, not full path, and adds up across inputs:
                    // two inputs mapped to Walls with 10 and 5 solids give Walls: 15.
                    var cur = byLayer[k] == null ? 0 : (int)byLayer[k];
                    byLayer[k] = cur + w.Solids.Count;
                }
            }
            // fin counts every pending write so far, including those of earlier write ops, while
            // total counts only this op's; the cap applies to fin.
            int fin = 0; foreach (var w in res.Writes) fin += w.Solids.Count;
            // Going over MaxSolids, e.g. 5200 pending against 5000, fails the op, and Run then
            // clears all writes.
            if (opt.MaxSolids > 0 && fin > opt.MaxSolids) { code = "cad_too_large"; error = "op \"" + op.Id + "\": the plan would write " + fin + " objects, over the limit of " + opt.MaxSolids + "; tighten the region filter or split the build"; return; }
            stage.Metrics["objects"] = total; stage.Metrics["objects_by_layer"] = byLayer;
        }

        /// <summary>
        /// Summarises the artifacts named in op.In into a CadCheckResult on res.Checks and copies
        /// its figures into the stage metrics; names missing from the workspace are skipped rather
        /// than failing the op.
        /// </summary>
        static void DoCheck(CadPlanOp op, CadBuildWorkspace ws, CadInterpreterResult res, CadStageReport stage, CadInterpreterOptions opt, ref string code, ref string error) {
            var cr = new CadCheckResult();
            var solids = new List<CadSolidSpec>();
            var sources = new List<CadSegmentSet>();
            // A segment set reached through several handles (its own, or as a region artifact's source) is counted once.
            var sourcesSeen = new HashSet<CadSegmentSet>();
            var regions = new List<CadRegion>();
            // Each artifact kind feeds different figures; a kind with no case below, such as
            // evidence, contributes nothing.
            foreach (var k in op.In) {
                if (!ws.TryGet(k, out var art)) continue;
                switch (art.Kind) {
                    case CadArtifactKind.Segments:
                        if (art.Segments != null && sourcesSeen.Add(art.Segments)) sources.Add(art.Segments);
                        break;
                    case CadArtifactKind.Regions:
                        // RegionsClosed counts the solve before filtering and RegionsKept the
                        // regions that survived the filter.
                        cr.RegionsClosed += art.Regions.Solved != null ? art.Regions.Solved.Regions.Count : 0;
                        cr.RegionsKept += art.Regions.Regions.Count;
                        regions.AddRange(art.Regions.Regions);
                        if (art.Regions.Solved != null) {
                            cr.OpenEndsTotal += art.Regions.Solved.OpenEndpointTotal;
                            foreach (var ep in art.Regions.Solved.OpenEndpoints) {
                                // Open-end samples stop at CadChecks.MaxOpenEndSamples across all
                                // region artifacts together and are shifted back to source
                                // coordinates to one decimal.
                                if (cr.OpenEndSamples.Count >= CadChecks.MaxOpenEndSamples) break;
                                cr.OpenEndSamples.Add(new[] { Math.Round(ep[0] + ws.OriginX, 1), Math.Round(ep[1] + ws.OriginY, 1) });
                            }
                        }
                        // A region artifact's source set joins the sources unless the same set was
                        // already added, directly or through another region artifact.
                        if (art.Regions.Source != null && sourcesSeen.Add(art.Regions.Source)) sources.Add(art.Regions.Source);
                        break;
                    case CadArtifactKind.Solids: solids.AddRange(art.Solids.Solids); break;
                    case CadArtifactKind.Bands:
                        if (art.Bands != null) foreach (var b in art.Bands.Bands) cr.BandLength += b.Length;
                        break;
                    case CadArtifactKind.Openings:
                        if (art.Openings != null) cr.OpeningsFound += art.Openings.Openings.Count;
                        break;
                    case CadArtifactKind.Labels:
                        if (art.Labels != null) {
                            cr.LabelsTotal += art.Labels.Labels.Count;
                            cr.LabelsNamed += art.Labels.Named;
                            cr.LabelsMeasured += art.Labels.Measured;
                            foreach (var l in art.Labels.Labels) if (!double.IsNaN(l.DeltaRatio)) cr.LabelDeltas.Add(l.DeltaRatio);
                        }
                        break;
                }
            }
            // OpenEnds is set from the running total only after every input has been seen.
            cr.OpenEnds = cr.OpenEndsTotal;
            cr.SolidCount = solids.Count;
            foreach (var s in solids) cr.FootprintArea += s.FootprintArea;
            // The overlap count runs under work caps and the abort callback; an abort fails the op
            // rather than reporting a partial count, while a cap keeps the count and marks it
            // capped.
            var overlaps = CadChecks.CountOverlapsDetailed(solids, CadChecks.DefaultOverlapWork, opt.Abort, CadChecks.DefaultCoarseWork, CadChecks.MaxOverlapPairs);
            if (overlaps.Aborted) { code = "cad_too_large"; error = "op \"" + op.Id + "\": the overlap check was cancelled before it could finish; no overlap count is reported"; return; }
            cr.SolidOverlaps = overlaps.Count; cr.OverlapsExact = overlaps.Exact; cr.OverlapsCapped = overlaps.Capped;
            cr.BBoxCoverage = CadChecks.BBoxCoverage(solids, sources);
            // Horizontal extents of the built solids and of the source line work, so the two can be compared.
            double[] builtBBox = null, sourceBBox = null;
            // The built box is the union of all solid boxes, skipping null specs; with no solids
            // it stays null and built_bbox is not reported.
            foreach (var sw in solids) {
                if (sw == null) continue;
                builtBBox = builtBBox == null
                    ? new[] { sw.MinX, sw.MinY, sw.MaxX, sw.MaxY }
                    : new[] { Math.Min(builtBBox[0], sw.MinX), Math.Min(builtBBox[1], sw.MinY), Math.Max(builtBBox[2], sw.MaxX), Math.Max(builtBBox[3], sw.MaxY) };
            }
            foreach (var src in sources) {
                // Sources without bounds are left out of the source box.
                if (src == null || !src.HasBounds) continue;
                sourceBBox = sourceBBox == null
                    ? new[] { src.MinX, src.MinY, src.MaxX, src.MaxY }
                    : new[] { Math.Min(sourceBBox[0], src.MinX), Math.Min(sourceBBox[1], src.MinY), Math.Max(sourceBBox[2], src.MaxX), Math.Max(sourceBBox[3], src.MaxY) };
            }
            cr.BuiltBBox = builtBBox; cr.SourceBBox = sourceBBox;
            // Length accounting: how much of the cleaned input length ended up on a built solid.
            double lengthSum = 0.0;
            foreach (var src in sources) lengthSum += src.TotalLength;
            // length_consumed is set only when the sources have some length, which avoids a ratio
            // against zero.
            if (lengthSum > 0.0) cr.LengthConsumed = Math.Round(CadChecks.LengthConsumedRatio(solids, lengthSum), 3);
            stage.Metrics["sources"] = sources.Count;
            stage.Metrics["source_length"] = Math.Round(lengthSum, 1);
            // The drawing is flagged unsuitable only when under 30% of the length was consumed and
            // at most two regions were kept: 0.25 with one region is flagged, 0.25 with five
            // regions is not.
            if (cr.LengthConsumed.HasValue && cr.LengthConsumed.Value < 0.3 && cr.RegionsKept <= 2) cr.UnsuitableReason = "less than 30% of the selected line work ended up on a built solid; this drawing's line work is probably not closed enough for automatic solids";
            // res.Checks is replaced by this result, so with several check ops the last one wins.
            res.Checks = cr;
            stage.Metrics["regions_closed"] = cr.RegionsClosed;
            stage.Metrics["regions_kept"] = cr.RegionsKept;
            stage.Metrics["open_ends"] = cr.OpenEnds;
            stage.Metrics["solids"] = cr.SolidCount;
            stage.Metrics["solid_overlaps"] = cr.SolidOverlaps;
            stage.Metrics["solid_overlaps_exact"] = cr.OverlapsExact;
            if (cr.OverlapsCapped) {
                stage.Metrics["solid_overlaps_capped"] = true;
                if (overlaps.CapReason != null) stage.Metrics["solid_overlaps_cap_reason"] = overlaps.CapReason;
            }
            stage.Metrics["bbox_coverage"] = cr.BBoxCoverage;
            if (cr.LengthConsumed.HasValue) stage.Metrics["length_consumed"] = cr.LengthConsumed.Value;
            if (cr.UnsuitableReason != null) stage.Metrics["unsuitable_reason"] = cr.UnsuitableReason;
            // Measure runs here, before the figures below that read DegenerateSolids, WallLenBuilt
            // and the region area statistics.
            CadChecks.Measure(cr, solids, regions);
            stage.Metrics["degenerate_solids"] = cr.DegenerateSolids;
            // The wall length ratio is reported only when there is some band length; 45 built over
            // 50 of band gives 0.9.
            if (cr.BandLength > 0) {
                stage.Metrics["band_len"] = Math.Round(cr.BandLength, 1);
                stage.Metrics["wall_len_built"] = Math.Round(cr.WallLenBuilt, 1);
                stage.Metrics["wall_len_ratio"] = Math.Round(cr.WallLenBuilt / cr.BandLength, 3);
            }
            if (cr.OpeningsFound > 0) stage.Metrics["openings_found"] = cr.OpeningsFound;
            if (cr.RegionAreaMax > 0) {
                stage.Metrics["region_area_median"] = Math.Round(cr.RegionAreaMedian, 1);
                stage.Metrics["region_area_p90"] = Math.Round(cr.RegionAreaP90, 1);
                stage.Metrics["region_area_max"] = Math.Round(cr.RegionAreaMax, 1);
            }
            if (cr.LabelsTotal > 0) {
                stage.Metrics["labels"] = cr.LabelsTotal;
                stage.Metrics["labels_named"] = cr.LabelsNamed;
                stage.Metrics["labels_measured"] = cr.LabelsMeasured;
                double p90 = CadChecks.Quantile(cr.LabelDeltas, 0.9);
                // A negative p90 is not reported.
                if (p90 >= 0) stage.Metrics["label_area_delta_p90"] = Math.Round(p90, 4);
            }
            // Boxes are kept in the workspace frame and shifted back to source coordinates only
            // when reported.
            if (builtBBox != null) stage.Metrics["built_bbox"] = Bbox(builtBBox, ws);
            if (sourceBBox != null) stage.Metrics["source_bbox"] = Bbox(sourceBBox, ws);
        }

        /// <summary>
        /// Adds the origin to both corners and rounds to one decimal: [0, 0, 4000, 3000] with
        /// origin (1000, 2000) becomes [1000, 2000, 5000, 5000].
        /// </summary>
        static JArray Bbox(double[] b, CadBuildWorkspace ws) {
            return new JArray(Math.Round(b[0] + ws.OriginX, 1), Math.Round(b[1] + ws.OriginY, 1), Math.Round(b[2] + ws.OriginX, 1), Math.Round(b[3] + ws.OriginY, 1));
        }

        /// <summary>
        /// Checks that adding solids keeps the workspace total within opt.MaxSolids, where zero or
        /// below means no cap; every stored solids artifact counts, so 4800 existing plus 300 new
        /// against 5000 gives 5100 and fails with cad_too_large.
        /// </summary>
        static bool Affordable(CadBuildWorkspace ws, int adding, CadInterpreterOptions opt, CadPlanOp op, ref string code, ref string error) {
            if (opt.MaxSolids <= 0) return true;
            int existing = 0;
            foreach (var art in ws.All) if (art.Kind == CadArtifactKind.Solids && art.Solids != null) existing += art.Solids.Solids.Count;
            int total = existing + adding;
            if (total <= opt.MaxSolids) return true;
            code = "cad_too_large";
            error = "op \"" + op.Id + "\": the plan would build " + total + " solids, over the limit of " + opt.MaxSolids + "; tighten the region filter or split the build";
            return false;
        }

        static int CountHoles(CadSolidArtifact art) {
            int h = 0; foreach (var s in art.Solids) h += s.Holes.Count; return h;
        }

        /// <summary>
        /// Resolves op.In[index] to an artifact of the given kind; a short In list, an unknown name
        /// and a wrong kind all fail with cad_build_failed. art can be non-null on false when the
        /// name existed with the wrong kind, so callers use it only after true.
        /// </summary>
        static bool Input(CadBuildWorkspace ws, CadPlanOp op, int index, CadArtifactKind kind, out CadArtifact art, ref string code, ref string error) {
            art = null;
            if (index >= op.In.Count) { code = "cad_build_failed"; error = "op \"" + op.Id + "\": missing input artifact"; return false; }
            string name = op.In[index];
            if (!ws.TryGet(name, out art) || art.Kind != kind) { code = "cad_build_failed"; error = "op \"" + op.Id + "\": input artifact \"" + name + "\" is missing or of the wrong kind"; return false; }
            return true;
        }

        /// <summary>
        /// Builds the region filter: WallMaxThickness starts from the plan default or the library
        /// value, and only numeric tokens in the filter object override a field, so "min_area":
        /// "10" is ignored. Shape is lower-cased and max_regions truncated to an int.
        /// </summary>
        static CadRegionFilterOptions ReadFilter(CadPlanOp op, CadPlan plan, CadInterpreterOptions opt) {
            var f = new CadRegionFilterOptions { WallMaxThickness = plan.Default("wall_max_thickness", opt.Mm(CadPlanValidator.MmDefaults.WallMaxThickness)) };
            var fo = op.Args["filter"] as JObject;
            if (fo == null) return f;
            if (fo["shape"] != null && fo["shape"].Type == JTokenType.String) f.Shape = ((string)fo["shape"]).ToLowerInvariant();
            if (Num(fo, "min_area").HasValue) f.MinArea = Num(fo, "min_area").Value;
            if (Num(fo, "max_area").HasValue) f.MaxArea = Num(fo, "max_area").Value;
            if (Num(fo, "min_elongation").HasValue) f.MinElongation = Num(fo, "min_elongation").Value;
            if (Num(fo, "wall_max_thickness").HasValue) f.WallMaxThickness = Num(fo, "wall_max_thickness").Value;
            if (Num(fo, "max_regions").HasValue) f.MaxRegions = (int)Num(fo, "max_regions").Value;
            return f;
        }

        /// <summary>
        /// Accepts only JSON integer or float tokens, so a string such as "5" yields null, whereas
        /// NumOf attempts a cast.
        /// </summary>
        static double? Num(JObject o, string key) {
            var t = o[key];
            if (t == null || (t.Type != JTokenType.Float && t.Type != JTokenType.Integer)) return null;
            return (double)t;
        }

        /// <summary>
        /// Returns null when the plan has no such default, so callers can chain ?? to the next
        /// source; a stated default of 0 is returned as 0, not treated as absent.
        /// </summary>
        static double? NullableDefault(CadPlan plan, string key) {
            double v;
            return plan.Defaults.TryGetValue(key, out v) ? (double?)v : null;
        }

        /// <summary>
        /// Joins root and leaf with "::", the separator of a nested layer path: ("Build", "Walls")
        /// gives "Build::Walls", and an empty or null root gives the leaf alone.
        /// </summary>
        public static string CombineLayer(string root, string leaf) {
            return string.IsNullOrEmpty(root) ? leaf : root + "::" + leaf;
        }
    }
}
