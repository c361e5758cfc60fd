/*
 * Turns a CAD build plan into extruded Rhino solids for one imported drawing. Execute resolves
 * every op's layer references into one union filter, snapshots the import on the main thread,
 * discretizes it and runs the plan interpreter, then builds Breps through the nested BrepFactory
 * under one 60-second clock. A dry run stops there and reports expected counts and footprint.
 * Otherwise WriteOnMainThread and WriteCore write the solids through DocWriter inside one undo
 * record, rolling back when the write does not complete or the record fails to close. Each solid
 * carries the import id and a fresh build id as user strings, which is how a later build of the
 * same import finds its predecessor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// <c>build_from_cad</c> engine. Wires the delimiter core (plan validate ->
    /// read the import from Rhino -> discretize -> run the plan -> build solids
    /// off the main thread -> apply on the main thread) and reports the result.
    ///
    /// Transactional like every other auto-building tool: the successful path opens
    /// its own single undo record and replaces the previous build of the same
    /// import inside it; ANY failure after the record opens - a write failure or
    /// an unexpected exception - closes the record and rolls the document back to
    /// its pre-tool state.
    ///
    /// Brep construction is injected (<see cref="ICadSolidFactory"/>), document
    /// writes go behind <see cref="ICadDocWriter"/>, and the entry point returns a
    /// <see cref="ToolResult"/>.
    /// </summary>
    public sealed class CadBuildExecutor
    {
        /// <summary>Document user-string key for a CAD-derived solid.</summary>
        public const string BuildKey = "dtb_build";
        /// <summary>Companion key holding the per-build id.</summary>
        public const string BuildIdKey = "dtb_build_id";

        /// <summary>
        /// Wall-clock ceiling of 60 seconds for solid construction. BuildSolids and BrepFactory's
        /// Expired check both read the same stopwatch, started just before the factory is made.
        /// </summary>
        private const int TransactionTimeoutMs = 60000;
        /// <summary>
        /// Time budget of 5 seconds passed to WriteAll for replacing the previous build. It is
        /// measured on WriteCore's own stopwatch, which starts after the undo record opens.
        /// </summary>
        private const int ReplaceBudgetMs = 5000;

        /// <summary>
        /// Import lookup. Execute refuses the call when the plan's import_id is not registered for
        /// the given document serial.
        /// </summary>
        private readonly CadImportRegistry _registry;

        /// <param name="registry">Resolves <c>import_id</c> on the calling thread.</param>
        public CadBuildExecutor(CadImportRegistry registry)
        {
            _registry = registry;
        }

        /// <summary>Validate, read, build, apply. <paramref name="docSerial"/>
        /// pins the build to the one document.</summary>
        public ToolResult Execute(JObject args, uint docSerial, ICadBuildProgress progress)
        {
            CadPlan plan;
            var errors = new List<string>();
            // On failure the validator's messages go through BadPlan, which removes duplicates and
            // answers cad_bad_plan. Nothing has been read from the document yet.
            if (!CadPlanValidator.TryParse(args, out plan, out errors))
                return BadPlan(errors);

            CadImportEntry entry;
            // The entry supplies the object ids to read, the file label for a default root, the
            // layer id map, and the import's frame box used later when framing the view.
            if (!_registry.TryGet(plan.ImportId, docSerial, out entry))
                return ToolResult.Fail(
                    "that import_id is not available in this document; import the drawing again",
                    "cad_unknown_import");
            // An empty target root falls back to a root derived from the file label. A given root
            // is sanitized, so the plan's value may change before use.
            plan.TargetRoot = string.IsNullOrEmpty(plan.TargetRoot)
                ? CadLayerPath.DefaultRoot(entry.FileLabel)
                : CadLayerPath.SanitizePath(plan.TargetRoot);

            // --- Layer selection, resolved by the role map.
            var perOpLayers = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Union of every resolved layer name across the layer-selecting ops, compared
            // case-insensitively, so "Walls" and "WALLS" collapse into one filter entry. The
            // per-op sets, keyed by op id with ordinal comparison, stay in perOpLayers for the
            // interpreter callback.
            var selection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Layer references that resolve to nothing. Any entry here refuses the whole plan
            // before the drawing is read.
            var unresolved = new List<string>();
            // Whether the plan wants text read at all.
            bool wantsText = false;
            // label_regions without layers[] needs no layer filter: the whole
            // import is read.
            bool anyUnfiltered = false;
            // Only label_regions, hygiene and collect_evidence select layers here. Other ops get
            // no perOpLayers entry and so run unfiltered later. The exception is blocks_to_solids,
            // which resolves its layers inside the interpreter callback.
            foreach (CadPlanOp op in plan.Ops)
            {
                if (op.Op == "label_regions")
                {
                    wantsText = true;
                    // An absent layers key, as opposed to an empty array, makes this op read the
                    // whole import. Its id is left out of perOpLayers, so the callback hands it
                    // null.
                    if (op.Args["layers"] == null)
                    {
                        anyUnfiltered = true;
                        continue;
                    }

                    // References are resolved against the role map and the import's id map.
                    // Failures are appended to unresolved instead of thrown, so all bad references
                    // are reported together.
                    HashSet<string> layers = ResolveLayers(op, plan, entry, unresolved);
                    perOpLayers[op.Id] = layers;
                    foreach (string l in layers) selection.Add(l);
                }
                else if (op.Op == "hygiene" || op.Op == "collect_evidence")
                {
                    HashSet<string> layers = ResolveLayers(op, plan, entry, unresolved);
                    perOpLayers[op.Id] = layers;
                    foreach (string l in layers) selection.Add(l);
                }
            }
            // One refusal line is produced per unresolved reference; ResolveLayers has already
            // removed duplicates from the list.
            if (unresolved.Count > 0)
            {
                var refusal = new List<string>();
                foreach (string r in unresolved)
                    refusal.Add("plan: layer reference \"" + r + "\" could not be resolved; "
                        + "declare it in layer_roles, or use a short id from the drawing summary (layers[].i)");
                return BadPlan(refusal);
            }

            // The extraction options are shared by all ops, so these flags combine across hygiene
            // ops. One op asking for hatch boundaries turns them on for every op. One op setting
            // skip_anon_dim_blocks to false turns skipping off for every op.
            bool includeHatchBoundaries = false;
            bool skipAnonymousDimensionBlocks = true;
            bool anyBlocks = false;
            bool anyHygiene = false;
            foreach (CadPlanOp op in plan.Ops)
            {
                if (op.Op == "blocks_to_solids")
                {
                    anyBlocks = true;
                }
                else if (op.Op == "hygiene")
                {
                    anyHygiene = true;
                    if (op.Bool("include_hatch_boundaries", false))
                        includeHatchBoundaries = true;
                    if (!op.Bool("skip_anon_dim_blocks", true))
                        skipAnonymousDimensionBlocks = false;
                }
            }
            // Block instances live on any layer, so a block op reads the whole import.
            if (anyBlocks)
                anyUnfiltered = true;

            // Refuses a plan that would read nothing. For example, a plan whose only op is a
            // hygiene op with an empty layers[] resolves to an empty selection and stops here.
            if (selection.Count == 0 && !anyUnfiltered && !anyBlocks)
                return BadPlan(new List<string> {
                    "plan: the plan selects no layers; give at least one hygiene op a non-empty layers[], "
                    + "or use an op that does not select by layer (blocks_to_solids)"
                });

            // mm is millimetres per drawing unit, so dividing converts millimetre tolerances into
            // drawing units. With mm = 1000, MinTolerance = 0.0005 and MaxTolerance = 0.02. A
            // missing or non-positive scale is treated as 1.
            double mm = plan.UnitScaleMm > 0.0 ? plan.UnitScaleMm : 1.0;
            // Block data is added to these options after extraction. Abort is not set here; when
            // it is non-null, it also ends solid construction later.
            var iopt = new CadInterpreterOptions
            {
                MinTolerance = 0.5 / mm,
                MaxTolerance = 20.0 / mm,
                UnitScaleMm = mm,
                Progress = progress
            };

            // One extraction pass whose filter is the UNION of every layer any op in
            // the plan selects; each op then runs over the same list with its own
            // predicate.
            var opt = new CadEntityExtractor.Options
            {
                Tolerance = Math.Min(iopt.MinTolerance, 0.5),
                LayerFilter = anyUnfiltered ? null : selection,
                ExpandBlocks = true,
                CurvesOnly = !wantsText,
                IncludeHatchBoundaries = includeHatchBoundaries,
                SkipAnonymousDimensionBlocks = skipAnonymousDimensionBlocks,
                CollectBlockDefinitions = anyBlocks
            };

            double readTol = 0.001;
            // Set inside the main-thread delegate when the document pin fails, so that refusal can
            // be returned from this thread.
            ToolResult docRefusal = null;
            CadEntities entities;
            try
            {
                // Only the raw snapshot is taken on the main thread. Discretization runs on the
                // calling thread after the delegate returns.
                CadRawSnapshot snapshot = RhinoMainThread.Invoke<CadRawSnapshot>(delegate
                {
                    RhinoDoc doc;
                    ToolResult refusal;
                    if (!DocPin.TryEnter(docSerial, out doc, out refusal))
                    {
                        docRefusal = refusal;
                        return null;
                    }
                    return CadEntityExtractor.Snapshot(doc, entry.ObjectIds, opt);
                });
                // A null snapshot with no recorded refusal is reported as busy.
                if (snapshot == null)
                    return docRefusal ?? ToolResult.Fail(
                        "the document is not accepting changes right now; try again", "busy");

                // The document's absolute tolerance is read before the snapshot is disposed. It
                // later becomes BrepFactory's tolerance for planar faces and boolean differences.
                readTol = snapshot.ModelAbsoluteTolerance;
                // The snapshot is disposed after discretization, whether or not Discretize throws.
                using (snapshot)
                {
                    entities = CadEntityExtractor.Discretize(snapshot, opt);
                }
            }
            catch (TimeoutException)
            {
                throw; // timed out there means the main thread is stuck; answer honestly
            }
            catch (Exception ex)
            {
                // Any other read failure is logged with its message and answered as
                // cad_build_failed. No undo record exists yet, so nothing needs rolling back.
                RhinoApp.WriteLine("[DesignToolbox] cad build read failed: " + ex.Message);
                return ToolResult.Fail("the drawing geometry could not be read", "cad_build_failed");
            }

            // Checked before the curve count, so an oversized read is reported as too large rather
            // than empty.
            if (entities.BudgetExceeded)
                return ToolResult.Fail(
                    "that layer family is too large to read in one call (limit: "
                    + entities.BudgetReason
                    + "); use clip_bbox to work on one view at a time, or select fewer layers",
                    "cad_too_large");
            // Only plans containing a hygiene op require curves; a blocks-only plan may continue
            // with an empty curve list.
            if (anyHygiene && entities.Curves.Count == 0)
                return ToolResult.Fail(
                    "those layers contain no curves in this import; check the layer ids against the digest",
                    "cad_no_curves");

            // Block data reaches the interpreter only when some op is blocks_to_solids, which
            // matches CollectBlockDefinitions in the extraction options.
            if (anyBlocks)
            {
                iopt.Blocks = entities.Blocks;
                iopt.BlockDefinitions = entities.BlockDefinitions;
                iopt.BlockDefinitionCapHit = entities.BlockDefinitionCapHit;
            }

            // Texts are passed only when a label_regions op asked for them; otherwise the
            // interpreter gets null. The callback supplies each op's layer filter.
            CadInterpreterResult run = CadPlanInterpreter.Run(plan, entities.Curves, wantsText ? entities.Texts : null,
                op =>
                {
                    // For blocks_to_solids, layers are resolved on every call with a fresh list
                    // for unresolved references. A bad reference there is therefore dropped
                    // instead of refusing the plan.
                    HashSet<string> l;
                    // Ops with no entry, meaning unfiltered label_regions and every non-layer op,
                    // receive null, which leaves them unfiltered; a blocks_to_solids class asks
                    // with its own layers, which resolve like an op's.
                    return perOpLayers.TryGetValue(op.Id, out l) ? l
                        : op.Op == "blocks_to_solids" ? ResolveLayers(op, plan, entry, new List<string>()) : null;
                }, iopt);
            // A failed run still attaches a report built from the plan and the run to data, and
            // the summary states that nothing was created.
            if (!run.Ok)
            {
                var failure = ToolResult.Fail(run.Error ?? "the build plan failed", run.Code ?? "cad_build_failed");
                failure.data = CadBuildReport.Build(new CadBuildReport.Inputs { Plan = plan, Run = run });
                failure.summary = "Nothing was created: " + (run.Error ?? "the plan failed") + ".";
                return failure;
            }
            // With no write ops, or no planned objects, there is nothing to construct, so the tool
            // stops before any solid is built.
            if (run.Writes.Count == 0 || run.PlannedObjects == 0)
                return ToolResult.Fail("the plan produced no objects to write; add a write op, or widen the region filter", "cad_nothing_built");

            // One stopwatch drives both budgets below: the factory's Expired predicate and the
            // elapsed-time delegate given to BuildSolids.
            var clock = Stopwatch.StartNew();
            // Expired is true after 60 seconds, or when a non-null Abort returns true. && binds
            // tighter than ||, so Abort is called only when it exists.
            var factory = new BrepFactory(readTol)
            {
                // One wall-clock ceiling for the whole solid construction.
                Expired = () => clock.ElapsedMilliseconds > TransactionTimeoutMs
                              || iopt.Abort != null && iopt.Abort()
            };
            // Solids are built before any undo record opens and outside the main-thread delegates,
            // so a failure at this stage leaves the document untouched. The factory adds OriginX
            // and OriginY to every coordinate.
            CadSolidBuildOutcome built = CadWriteOrchestrator.BuildSolids(
                run.Writes, factory, run.OriginX, run.OriginY,
                TransactionTimeoutMs, () => clock.ElapsedMilliseconds, iopt.Abort);
            // A non-null Code means the whole construction stage failed. The report then records
            // the build time and the cut outcomes.
            if (built.Code != null)
            {
                var failure = ToolResult.Fail(built.Error, built.Code);
                failure.data = CadBuildReport.Build(new CadBuildReport.Inputs
                {
                    Plan = plan, Run = run, SolidBuildMs = built.Ms, Cuts = built
                });
                failure.summary = "Nothing was created: " + built.Error + ".";
                return failure;
            }
            // Partial success continues; only zero constructed solids fails here. built.Failed is
            // carried into the summaries.
            if (built.Made == 0)
                return ToolResult.Fail("none of the " + run.PlannedObjects + " planned solid(s) could be constructed", "cad_build_failed");

            // A dry run computes the expected numbers and answers WITHOUT touching
            // the document.
            if (plan.DryRun)
            {
                double drawArea, drawPerim;
                // The expected area and perimeter come from the specs that were actually built.
                // Area is converted to square metres by (mm/1000)². For example, 2,000,000 with mm
                // = 1 gives 2.0 m2.
                CadWriteOrchestrator.Expected(CadWriteOrchestrator.BuiltSpecs(built), out drawArea, out drawPerim);
                var would = new ToolResult();
                would.ok = true;
                would.objectIds = new List<string>();   // explicit: nothing was created
                would.data = CadBuildReport.Build(new CadBuildReport.Inputs
                {
                    Plan = plan,
                    Run = run,
                    SolidBuildMs = built.Ms,
                    WouldBeObjects = built.Made,
                    BuildFailed = built.Failed,
                    Cuts = built,
                    WouldBeArea = drawArea,
                    WouldBePerimeter = drawPerim
                });
                would.summary = "DRY RUN - nothing was written (no layers created, no objects added, no undo record opened). "
                    + "The plan WOULD create " + built.Made + " object(s) across " + run.Writes.Count + " layer group(s), footprint "
                    + Math.Round(drawArea * (mm / 1000.0) * (mm / 1000.0), 1) + " m2"
                    + (built.Failed > 0 ? ", " + built.Failed + " planned solid(s) could NOT be constructed" : "")
                    + ". Review the numbers with the user, then re-send the same plan with dry_run false.";
                return would;
            }

            // Writing and view framing run inside one main-thread delegate. Extraction warnings
            // are passed through so the success summary can flag blocks that were not fully
            // expanded.
            return RhinoMainThread.Invoke<ToolResult>(delegate
            {
                return WriteOnMainThread(plan, entry, run, built, docSerial, mm, entities.Warnings);
            });
        }

        private static ToolResult BadPlan(List<string> errors)
        {
            // Null errors are treated as empty. Duplicates are removed before the messages are
            // joined with " | " into the error text, and they are listed again in data.errors.
            List<string> distinct = CadPlanValidator.Dedupe(errors ?? new List<string>());
            ToolResult failure = ToolResult.Fail(
                "the build plan was rejected; nothing was created. " + string.Join(" | ", distinct.ToArray()),
                "cad_bad_plan");
            failure.data = new JObject { { "errors", new JArray(distinct.ToArray()) } };
            return failure;
        }

        /// <summary>Map an op's layer references to REAL layer names: "@role"
        /// expands through the plan's role map, and every name id-expands when
        /// this import knows the id. A reference that does not resolve is
        /// recorded, not silently dropped.</summary>
        private static HashSet<string> ResolveLayers(CadPlanOp op, CadPlan plan, CadImportEntry entry, List<string> unresolved)
        {
            // Case-insensitive like the union selection, so two references that differ only in
            // case count once.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in op.StrList("layers"))
            {
                // A bare "@" has length 1 and is treated as a literal layer name, not a role.
                if (raw.Length > 1 && raw[0] == '@')
                {
                    List<string> mapped;
                    string role = raw.Substring(1);
                    // A role missing from layer_roles, or mapped to an empty list, is unresolved.
                    // Because the list is shared across ops and checked before adding, "@walls"
                    // with no entry is recorded once even if several ops use it.
                    if (!plan.LayerRoles.TryGetValue(role, out mapped) || mapped.Count == 0)
                    {
                        if (!unresolved.Contains(raw)) unresolved.Add(raw);
                        continue;
                    }
                    // Each mapped name is still passed through Expand, so a role may list short
                    // layer ids.
                    foreach (string name in mapped) set.Add(Expand(name, entry));
                }
                else
                {
                    // A plain reference is never unresolved: a name missing from the id map is
                    // kept as given, even if no such layer exists.
                    set.Add(Expand(raw, entry));
                }
            }
            return set;
        }

        /// <summary>Expand one layer reference to a real layer name through the
        /// import's id map. A reference that matches no id stays as given.</summary>
        private static string Expand(string nameOrId, CadImportEntry entry)
        {
            string name;
            // A null id map lets every reference pass through unchanged.
            if (entry.LayerIds != null && entry.LayerIds.TryGetValue(nameOrId, out name))
                return name;
            return nameOrId;
        }

        /// <summary>Write the built solids (ON MAIN THREAD), then frame the
        /// active view on what was built.</summary>
        private ToolResult WriteOnMainThread(CadPlan plan, CadImportEntry entry, CadInterpreterResult run,
            CadSolidBuildOutcome built, uint docSerial, double mm, List<string> warnings)
        {
            // These locals are filled by reference in WriteCore and survive its early returns.
            // That lets the rollback and record-close outcomes be folded into the result
            // afterwards.
            var rollback = default(UndoGuard.RollbackResult);
            // Starts true so that an early refusal, made before any record opens, is not reported
            // as a record-close failure.
            bool recordClosed = true;
            var solidBoxes = new List<double[]>();
            CadFrameBox builtBox = CadFrameBox.Invalid;
            ToolResult result = WriteCore(plan, entry, run, built, docSerial, mm, warnings,
                ref rollback, ref recordClosed, ref builtBox, solidBoxes);
            // The result from WriteCore passes through the rollback outcome first and through the
            // record-close flag second.
            result = UndoGuard.ApplyRecordCloseFailure(UndoGuard.ApplyRollbackFailure(result, rollback), recordClosed);

            // Failed results that carry a report get a note about the write failure. The flag
            // passed is false only for the rollback_failed code.
            if (result != null && !result.ok && result.data != null)
                CadBuildReport.NoteWriteFailure(result.data, run.PlannedObjects, result.code != "rollback_failed");

            RhinoDoc viewDoc;
            ToolResult viewRefusal;
            // The document is pinned again for framing. If the pin is refused, the document is
            // still looked up by serial so the view can be redrawn, but nothing is framed.
            bool reachable = DocPin.TryEnter(docSerial, out viewDoc, out viewRefusal);
            if (!reachable) viewDoc = RhinoDoc.FromRuntimeSerialNumber(docSerial);
            // Framing happens only for a committed build, meaning the pin succeeded and the result
            // is ok.
            bool committed = reachable && result != null && result.ok;
            // The frame covers the import's recorded box joined with the union of the new solids'
            // boxes.
            CadFrameBox frameWorldBox = committed
                ? CadViewFraming.Frame(CadViewFraming.Union(CadFrameBox.FromArray(entry.FrameBox), builtBox))
                : CadFrameBox.Invalid;
            // On failure, no solid boxes and an invalid frame box are passed.
            CadViewFramer.Report(result, CadViewFramer.FrameActiveViewIfNotVisibleAndRedraw(
                viewDoc, committed ? solidBoxes : null, frameWorldBox));
            return result;
        }

        private ToolResult WriteCore(CadPlan plan, CadImportEntry entry, CadInterpreterResult run,
            CadSolidBuildOutcome built, uint docSerial, double mm, List<string> warnings,
            ref UndoGuard.RollbackResult rollback, ref bool recordClosed, ref CadFrameBox builtBox,
            List<double[]> solidBoxes)
        {
            // Pin the operation to one live document identity. A closed, reused, or
            // changed document is refused before an undo scope is opened.
            RhinoDoc doc;
            ToolResult refusal;
            // Must succeed before the undo record opens. A refusal returns here without touching
            // rollback or recordClosed.
            if (!DocPin.TryEnter(docSerial, out doc, out refusal))
                return refusal;

            string recordFailure;
            // Every document change made by WriteAll through DocWriter happens inside this one
            // record, so a single undo reverts the whole build.
            uint undoRecordId = UndoGuard.BeginUndoRecordWithRecovery(doc, "AI: build 3D from CAD drawing", out recordFailure);
            // No write happens when no usable record was opened; the message from the recovery
            // attempt is logged.
            if (!UndoGuard.CanMutate(undoRecordId))
            {
                RhinoApp.WriteLine("[DesignToolbox] refused to build from CAD: Rhino did not open an undo record. " + recordFailure);
                return UndoGuard.UndoUnavailable();
            }
            // Set only after every solid box has been collected. While it is false, the finally
            // block rolls the document back.
            bool mutationCompleted = false;
            // Captured before any write and handed to RollbackIfChanged in the finally block.
            UndoGuard.DocState before = UndoGuard.Snapshot(doc);
            // Separate from Execute's clock: the replace budget counts only the time spent inside
            // the record.
            Stopwatch sw = Stopwatch.StartNew();
            // A fresh id for this build, which AddSolid stamps on each solid next to the import
            // id.
            string buildId = CadBuildIdentity.NewBuildId();
            try
            {
                // WriteAll gets a DocWriter on this document, the ReplacePrevious flag and this
                // record's stopwatch. Any deletion of the previous build and every new solid
                // therefore go through the same writer under the same budget.
                CadWriteOutcome written = CadWriteOrchestrator.WriteAll(
                    built, new DocWriter(doc), plan.ImportId, buildId, plan.ReplacePrevious,
                    ReplaceBudgetMs, () => sw.ElapsedMilliseconds);
                // A failed write returns with mutationCompleted still false, so the finally block
                // rolls back whatever was deleted or added.
                if (!written.Ok)
                {
                    var failure = ToolResult.Fail(written.Error, written.Code);
                    failure.data = CadBuildReport.Build(new CadBuildReport.Inputs
                    {
                        Plan = plan, Run = run, BuildId = buildId, SolidBuildMs = built.Ms,
                        BuildFailed = built.Failed, Cuts = built
                    });
                    return failure;
                }

                // Boxes are copied into the caller's list for per-solid framing and unioned into
                // builtBox for the report and the overall frame.
                foreach (double[] box in written.SolidBoxes)
                {
                    solidBoxes.Add(box);
                    builtBox = CadViewFraming.Union(builtBox, CadFrameBox.FromArray(box));
                }
                mutationCompleted = true;

                // Metres per drawing unit; the footprint is multiplied by its square. For example,
                // mm = 10 and an area of 50,000 give 50,000 × 0.01² = 5.0 m2.
                double scale = mm / 1000.0;
                JObject data = CadBuildReport.Build(new CadBuildReport.Inputs
                {
                    Plan = plan,
                    Run = run,
                    BuildId = buildId,
                    Write = written,
                    BuildFailed = built.Failed,
                    SolidBuildMs = built.Ms,
                    Cuts = built,
                    BBox = builtBox.ToArray(),
                    Warnings = warnings
                });
                var result = new ToolResult();
                result.ok = true;
                result.objectIds = written.Ids;
                result.data = data;
                // Failures from both stages are summed. For example, 2 solids that were not
                // constructed and 1 that was not written are reported as 3 failed.
                result.summary = "Built " + written.Made + " object(s) from the drawing across "
                    + written.ByLayer.Count + " layer group(s)"
                    + (written.ReplacedPrevious > 0
                        ? " (replaced " + written.ReplacedPrevious + " object(s) from the previous build of this import)"
                        : "")
                    + ", footprint " + Math.Round(written.FootprintArea * scale * scale, 1) + " m2"
                    + (written.Failed + built.Failed > 0
                        ? ", " + (written.Failed + built.Failed) + " planned solid(s) failed"
                        : "")
                    + (warnings != null && warnings.Count > 0
                        ? ". WARNING: " + warnings.Count + " block(s) could not be fully expanded - see data.warnings; tell the user"
                        : "")
                    + ". Read data.checks and compare against the drawing before reporting success.";
                return result;
            }
            catch (Exception ex)
            {
                // An exception during the write is logged and reported as cad_build_failed. If it
                // happened before mutationCompleted was set, the finally block rolls back.
                RhinoApp.WriteLine("[DesignToolbox] cad build write failed: " + ex.Message);
                return ToolResult.Fail("the drawing could not be built into solids", "cad_build_failed");
            }
            finally
            {
                // Runs on every exit from the try, success included, so the record is always
                // ended. The closed flag goes out for the result adjustments in WriteOnMainThread.
                bool closed = UndoGuard.EndUndoRecordChecked(doc, undoRecordId);
                recordClosed = closed;
                // Rollback is attempted when the write did not complete, or when the record failed
                // to close even after a completed write.
                if (!mutationCompleted || !closed)
                    rollback = UndoGuard.RollbackIfChanged(doc, before, undoRecordId, closed);
            }
        }

        /// <summary>Find or create the nested layer path, one component at a time
        /// under its parent. Returns the leaf layer index, -1 on failure, -2 when
        /// the budget expired.</summary>
        public static int EnsureLayerPath(RhinoDoc doc, string path, Func<bool> expired)
        {
            // A null budget never expires.
            if (expired == null)
                expired = () => false;
            try
            {
                // -1 covers an empty path, a path with no components, a failed layer add and any
                // exception; -2 means only that the budget expired.
                if (string.IsNullOrEmpty(path))
                    return -1;
                List<string> parts = CadLayerPath.Split(path);
                if (parts.Count == 0)
                    return -1;

                // Guid.Empty as the parent matches top-level layers. The first component is
                // searched at the root, and each later one under the layer just found or created.
                Guid parentId = Guid.Empty;
                int leaf = -1;
                foreach (string part in parts)
                {
                    if (expired())
                        return -2;
                    string name = CadLayerPath.SanitizeComponent(part);
                    int index = -1;
                    int scanned = 0;
                    foreach (Layer layer in doc.Layers)
                    {
                        // The budget is checked on the first layer and every 16th after it. With
                        // 40 layers, for example, it is checked at positions 0, 16 and 32.
                        if (scanned++ % 16 == 0 && expired())
                            return -2;
                        // Deleted layers are skipped and names compare case-insensitively, so an
                        // existing "Walls" is reused for a component "walls" instead of adding a
                        // sibling.
                        if (layer != null && !layer.IsDeleted && layer.ParentLayerId == parentId
                            && string.Equals(layer.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            index = layer.Index;
                            parentId = layer.Id;
                            break;
                        }
                    }
                    if (index < 0)
                    {
                        // A missing component is created under the current parent, and its id
                        // becomes the parent for the next component.
                        var created = new Layer { Name = name, ParentLayerId = parentId };
                        index = doc.Layers.Add(created);
                        if (index < 0)
                            return -1;
                        parentId = doc.Layers[index].Id;
                    }
                    // The leaf is the index of the last component processed, whether found or
                    // created.
                    leaf = index;
                }
                return leaf;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// A null entry passes a null label on to DefaultRoot.
        /// </summary>
        public static string DefaultRoot(CadImportEntry entry)
        {
            return CadLayerPath.DefaultRoot(entry == null ? null : entry.FileLabel);
        }

        /// <summary>Extrudes planar footprints (holes included) into Breps and cuts
        /// the openings in batches.</summary>
        private sealed class BrepFactory : ICadSolidFactory
        {
            /// <summary>
            /// Number of cut boxes subtracted per boolean call. For example, 20 cuts run as three
            /// differences of 8, 8 and 4 boxes.
            /// </summary>
            private const int CutBatch = 8;
            /// <summary>
            /// The model absolute tolerance from the read snapshot, used for planar faces and
            /// boolean differences.
            /// </summary>
            private readonly double _tol;
            /// <summary>
            /// Optional stop predicate checked before each cut batch. The executor sets it to its
            /// 60-second clock or Abort.
            /// </summary>
            public Func<bool> Expired;

            public BrepFactory(double tol)
            {
                _tol = tol;
            }

            /// <summary>
            /// Returns a Brep, or null when the outer ring, the planar face or the extrusion fails;
            /// a hole that does not form a closed ring is dropped. Coordinates are shifted by ox
            /// and oy. The footprint sits at Z0 and is extruded along Z by Height, capped when
            /// s.Cap is true.
            /// </summary>
            public object Build(CadSolidSpec s, double ox, double oy)
            {
                Brep solid = null;
                Brep[] planar = null;
                var rings = new List<Curve>();
                LineCurve path = null;
                try
                {
                    // At least three outer vertices are needed to enclose an area.
                    if (s == null || s.OuterX == null || s.OuterX.Length < 3)
                        return null;
                    Curve outer = Ring(s.OuterX, s.OuterY, s.Z0, ox, oy);
                    if (outer == null)
                        return null;
                    rings.Add(outer);
                    // Each hole is a pair of arrays, x at [0] and y at [1]. A hole with fewer than
                    // two arrays is skipped.
                    foreach (double[][] hole in s.Holes)
                    {
                        if (hole != null && hole.Length >= 2)
                        {
                            Curve inner = Ring(hole[0], hole[1], s.Z0, ox, oy);
                            if (inner != null)
                                rings.Add(inner);
                        }
                    }
                    // Only planar[0].Faces[0] is extruded. Any other Breps from this call are
                    // disposed in the finally block.
                    planar = Brep.CreatePlanarBreps(rings, _tol);
                    if (planar == null || planar.Length == 0)
                        return null;
                    // The path starts at the origin, so only its direction and length matter: a
                    // vector of (0, 0, Height).
                    path = new LineCurve(new Point3d(0.0, 0.0, 0.0), new Point3d(0.0, 0.0, s.Height));
                    solid = planar[0].Faces[0].CreateExtrusion(path, s.Cap);
                    if (solid == null || !solid.IsValid)
                    {
                        Dispose(solid);
                        return null;
                    }
                    // When there are cuts, Cut takes over the extruded wall. It returns either the
                    // cut result, having disposed the wall, or the wall itself.
                    return s.Cuts.Count > 0 ? Cut(s, solid, ox, oy) : solid;
                }
                catch
                {
                    Dispose(solid);
                    return null;
                }
                finally
                {
                    // Temporary rings, the path and the planar Breps are disposed on every exit;
                    // the returned solid is not among them.
                    foreach (Curve ring in rings)
                        Dispose(ring);
                    Dispose(path);
                    if (planar != null)
                        foreach (Brep face in planar)
                            Dispose(face);
                }
            }

            /// <summary>Subtract the cut boxes batch by batch; any failure keeps the
            /// uncut wall and records why.</summary>
            private Brep Cut(CadSolidSpec s, Brep wall, double ox, double oy)
            {
                // reason stays null while all batches succeed. Any value ends the loop and selects
                // the fallback to the uncut wall.
                string reason = null;
                Brep current = wall;
                // Measured before cutting, NaN if mass properties fail, and passed to the
                // verification below.
                double wallVolume = Volume(wall);
                try
                {
                    for (int start = 0; start < s.Cuts.Count && reason == null; start += CutBatch)
                    {
                        if (Expired != null && Expired())
                        {
                            reason = "budget";
                            break;
                        }
                        var boxes = new List<Brep>(CutBatch);
                        Brep[] pieces = null;
                        try
                        {
                            for (int i = start; i < s.Cuts.Count && i < start + CutBatch; i++)
                            {
                                Brep box = CutBrep(s.Cuts[i], ox, oy);
                                if (box == null)
                                {
                                    reason = "box_failed";
                                    break;
                                }
                                boxes.Add(box);
                            }
                            if (reason != null)
                                break;
                            if (boxes.Count == 0)
                            {
                                reason = "box_failed";
                                break;
                            }
                            // The running solid minus this batch must come back as exactly one
                            // piece. No piece gives boolean_null; two or more give boolean_split.
                            pieces = Brep.CreateBooleanDifference(new[] { current }, boxes, _tol);
                            int count = pieces == null ? 0 : pieces.Length;
                            if (count != 1)
                            {
                                reason = count == 0 ? "boolean_null" : "boolean_split";
                                break;
                            }
                            Brep next = pieces[0];
                            // An invalid or open piece stops cutting with not_closed.
                            if (next == null || !next.IsValid || !next.IsSolid)
                            {
                                reason = "not_closed";
                                break;
                            }
                            // The previous intermediate solid is disposed, but never the original
                            // wall, which is still needed if a later batch fails.
                            if (!ReferenceEquals(current, wall))
                                Dispose(current);
                            current = next;
                            // Clearing the slot keeps the finally block from disposing the solid
                            // just kept.
                            pieces[0] = null;
                        }
                        finally
                        {
                            foreach (Brep box in boxes)
                                Dispose(box);
                            if (pieces != null)
                                foreach (Brep piece in pieces)
                                    Dispose(piece);
                        }
                    }
                    if (reason == null)
                    {
                        double cutVolume = Volume(current);
                        // Only after all batches succeed is the cut volume checked against the
                        // wall volume and the spec's expected cut volume, within its tolerance. A
                        // rejection sets reason and falls through to the uncut wall.
                        if (CadCutVerify.Accept(wallVolume, s.ExpectedCutVolume, 1, true, cutVolume, s.CutVolumeTolerance, out reason))
                        {
                            // Success is recorded on the spec, and the wall is disposed because
                            // the cut solid replaces it.
                            s.CutOutcome = "ok";
                            s.CutsApplied = s.Cuts.Count;
                            Dispose(wall);
                            return current;
                        }
                    }
                }
                catch
                {
                    // An exception keeps any reason already set; otherwise it records exception.
                    reason = reason ?? "exception";
                }
                // On any failure the partly cut solid is discarded and all cuts count as failed,
                // including those in batches that succeeded.
                if (!ReferenceEquals(current, wall))
                    Dispose(current);
                s.CutOutcome = reason ?? "unknown";
                s.CutsFailed = s.Cuts.Count;
                return wall;
            }

            /// <summary>
            /// Disposal errors are swallowed, so cleanup in finally blocks never replaces the
            /// result.
            /// </summary>
            private static void Dispose(IDisposable d)
            {
                if (d == null)
                    return;
                try { d.Dispose(); }
                catch { }
            }

            private Brep CutBrep(CadCutBox c, double ox, double oy)
            {
                // Rejects boxes with no height or with non-positive half sizes. The negated
                // comparisons also reject NaN values.
                if (c == null || !(c.Z1 > c.Z0) || !(c.HalfLength > 0.0) || !(c.HalfDepth > 0.0))
                    return null;
                var center = new Point3d(c.Cx + ox, c.Cy + oy, (c.Z0 + c.Z1) / 2.0);
                // The box is oriented by the cut direction in plan. For example, Dx = 3 and Dy = 4
                // give along (0.6, 0.8) and across (-0.8, 0.6); a zero direction fails Unitize and
                // returns null.
                var along = new Vector3d(c.Dx, c.Dy, 0.0);
                var across = new Vector3d(-c.Dy, c.Dx, 0.0);
                if (!along.Unitize() || !across.Unitize())
                    return null;
                var plane = new Plane(center, along, across);
                // The intervals are symmetric about the center, so the box spans Z0 to Z1
                // vertically and 2 × HalfLength by 2 × HalfDepth in plan.
                double halfHeight = (c.Z1 - c.Z0) / 2.0;
                var box = new Box(plane,
                    new Interval(-c.HalfLength, c.HalfLength),
                    new Interval(-c.HalfDepth, c.HalfDepth),
                    new Interval(-halfHeight, halfHeight));
                if (!box.IsValid)
                    return null;
                Brep brep = box.ToBrep();
                if (brep != null && brep.IsValid)
                    return brep;
                Dispose(brep);
                return null;
            }

            /// <summary>
            /// NaN signals that the volume could not be computed.
            /// </summary>
            private static double Volume(Brep b)
            {
                try
                {
                    VolumeMassProperties props = VolumeMassProperties.Compute(b);
                    return props == null ? double.NaN : props.Volume;
                }
                catch
                {
                    return double.NaN;
                }
            }

            private static Curve Ring(double[] x, double[] y, double z, double ox, double oy)
            {
                if (x == null || x.Length < 3)
                    return null;
                // One extra slot repeats the first point to close the polyline, so a triangle
                // becomes four points.
                var points = new Point3d[x.Length + 1];
                for (int i = 0; i < x.Length; i++)
                    points[i] = new Point3d(x[i] + ox, y[i] + oy, z);
                points[x.Length] = points[0];
                PolylineCurve curve = new Polyline(points).ToPolylineCurve();
                // Null is returned for an invalid or open curve, which makes Build give up on an
                // outer ring or skip a hole.
                if (curve == null || !curve.IsValid || !curve.IsClosed)
                    return null;
                return curve;
            }
        }

        /// <summary>Document writes for one build: layer paths, deletion of the
        /// previous build of an import, and stamped solids.</summary>
        private sealed class DocWriter : ICadDocWriter
        {
            /// <summary>
            /// The document this writer acts on. WriteCore creates one writer per write, inside the
            /// open undo record.
            /// </summary>
            private readonly RhinoDoc _doc;

            public DocWriter(RhinoDoc doc)
            {
                _doc = doc;
            }

            public int EnsureLayerPath(string path, Func<bool> expired)
            {
                return CadBuildExecutor.EnsureLayerPath(_doc, path, expired);
            }

            /// <summary>
            /// Returns Failed when the document could not be read, and TimedOut when the search or
            /// the deletion ran out of budget. Otherwise it returns Ok with the count of objects
            /// actually removed.
            /// </summary>
            public CadDeleteOutcome DeletePrevious(string importId, Func<bool> expired)
            {
                if (expired == null)
                    expired = () => false;
                List<Guid> ids;
                if (!FindPreviousBuild(importId, expired, out ids))
                    return CadDeleteOutcome.Of(ids == null ? CadDeleteResult.Failed : CadDeleteResult.TimedOut, 0);

                int deleted = 0;
                int visited = 0;
                foreach (Guid id in ids)
                {
                    // The budget is checked on the first id and every 16th after it.
                    if (visited++ % 16 == 0 && expired())
                        return CadDeleteOutcome.Of(CadDeleteResult.TimedOut, deleted);
                    bool ok;
                    bool removed = false;
                    try
                    {
                        RhinoObject obj = _doc.Objects.Find(id);
                        // An id that no longer resolves, or is already deleted, counts as handled
                        // but not as removed.
                        if (obj == null || obj.IsDeleted)
                            ok = true;
                        else
                            ok = removed = _doc.Objects.Delete(obj, true, true);
                    }
                    catch
                    {
                        ok = false;
                    }
                    // The first failed deletion stops the loop and reports how many were removed
                    // before it; WriteCore's undo record covers those.
                    if (!ok)
                        return CadDeleteOutcome.Of(CadDeleteResult.Failed, deleted);
                    if (removed)
                        deleted++;
                }
                return CadDeleteOutcome.Of(CadDeleteResult.Ok, deleted);
            }

            /// <summary>False with null ids when the document could not be read,
            /// false with ids when the budget expired.</summary>
            private bool FindPreviousBuild(string importId, Func<bool> expired, out List<Guid> ids)
            {
                ids = new List<Guid>();
                try
                {
                    // Fast path: Rhino's case-sensitive user-string search for BuildKey with this
                    // import id. Any non-null array, even an empty one, is taken as the answer.
                    RhinoObject[] found = _doc.Objects.FindByUserString(BuildKey, importId, true);
                    if (found != null)
                    {
                        foreach (RhinoObject obj in found)
                            if (obj != null)
                                ids.Add(obj.Id);
                        return true;
                    }
                }
                catch
                {
                }

                // Fallback when the fast path returns null or throws: scan the objects from
                // DocObjectEnumeration.ListVisible and test each stamp with BelongsToImport.
                ids = new List<Guid>();
                int scanned = 0;
                try
                {
                    foreach (RhinoObject obj in DocObjectEnumeration.ListVisible(_doc))
                    {
                        // Timing out returns false with the partial list, which DeletePrevious
                        // reports as TimedOut.
                        if (scanned++ % 16 == 0 && expired())
                            return false;
                        if (obj == null)
                            continue;
                        string value;
                        try
                        {
                            value = obj.Attributes.GetUserString(BuildKey);
                        }
                        catch
                        {
                            // A failed attribute read sets ids to null, which DeletePrevious
                            // reports as Failed.
                            ids = null;
                            return false;
                        }
                        if (CadBuildIdentity.BelongsToImport(value, importId))
                            ids.Add(obj.Id);
                    }
                }
                catch
                {
                    ids = null;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Stamps BuildKey with the import id and BuildIdKey with the build id, the values
            /// FindPreviousBuild searches on. Returns the new id as a string, or null when the
            /// handle is not a Brep or the add fails.
            /// </summary>
            public string AddSolid(object handle, int layerIndex, string name, string importId, string buildId, out double[] bbox)
            {
                bbox = null;
                Brep brep = handle as Brep;
                if (brep == null)
                    return null;
                var attributes = new ObjectAttributes { Name = name };
                if (layerIndex >= 0)
                    attributes.LayerIndex = layerIndex;
                attributes.SetUserString(BuildKey, importId);
                attributes.SetUserString(BuildIdKey, buildId);
                Guid id = _doc.Objects.AddBrep(brep, attributes);
                if (id == Guid.Empty)
                    return null;
                try
                {
                    // The box is best effort: if it is invalid or the call throws, bbox stays
                    // null, but the added object's id is still returned.
                    BoundingBox box = brep.GetBoundingBox(true);
                    if (box.IsValid)
                        bbox = new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z };
                }
                catch
                {
                }
                return id.ToString();
            }
        }
    }
}
