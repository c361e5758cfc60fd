/*
 * Turns closed regions drawn on chosen layers of an imported CAD drawing into extruded solids in a
 * Rhino document. Execute parses the request, resolves the import entry and its layer names,
 * snapshots curves on the main thread under a document pin, then discretizes, solves, filters and
 * builds Breps off that thread without touching the document. Only when at least one solid exists
 * does it hop back to the main thread, where WriteOnMainThread and WriteCore add every solid under
 * one undo record, optionally draw open-endpoint points, and assemble the JSON report. Any
 * WriteCore pass that does not reach its commit point is rolled back in its finally block, and
 * successful results then frame the active view.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// Closed footprint regions to solid boxes. The orchestrator reads as ONE
    /// operation: discretize the layer family -> solve the closed regions ->
    /// extrude every region to <c>z0 + height</c> -> write every solid.
    ///
    /// Threading: hop 1 is a READ-ONLY snapshot of the document, hop 2 does
    /// every mutation. The value crossing between hops is plain data.
    ///
    /// Nothing is written until at least one region has been BUILT. A filter
    /// that keeps nothing, a failed solve, or a budget breach all refuse with
    /// a diagnostic.
    /// </summary>
    public sealed class CadExtrudeRegionsExecutor
    {
        /// <summary>Layer the open-endpoint diagnostics go to.</summary>
        public const string DiagnosticLayer = "DTB_诊断";

        /// <summary>
        /// Caps only the ids listed in objectIds; solids past this count are still written and
        /// counted in regions_built.
        /// </summary>
        private const int MaxReportedRegions = 200;
        /// <summary>
        /// Passed to the region solver as MaxOpenEndpoints, so it bounds the open-endpoint samples
        /// that become diagnostic points and open_endpoint_samples.
        /// </summary>
        private const int MaxDiagnosticPoints = 50;

        /// <summary>
        /// Maps an import id plus document serial to its import entry; a lookup from another
        /// document's serial is refused in Execute.
        /// </summary>
        private readonly CadImportRegistry _registry;

        public CadExtrudeRegionsExecutor(CadImportRegistry registry)
        {
            _registry = registry;
        }

        /// <summary>
        /// Every refusal before the final main-thread hop returns without any document write; the
        /// tool error codes (cad_bad_args, cad_unknown_import, busy, cad_too_large, cad_no_curves,
        /// cad_no_regions, cad_extrude_failed) tell the caller which stage stopped.
        /// </summary>
        public ToolResult Execute(JObject args, uint docSerial)
        {
            CadExtrudeRequest req; string parseError;
            if (!CadToolArgs.TryParseExtrude(args, out req, out parseError))
                return ToolResult.Fail(parseError, "cad_bad_args");

            CadImportEntry entry;
            if (!_registry.TryGet(req.ImportId, docSerial, out entry))
                return ToolResult.Fail("that import_id is not available in this document; import the drawing again", "cad_unknown_import");

            var layers = new List<string>(req.Layers.Count);
            foreach (var raw in req.Layers)
            {
                // Display name -> Rhino layer full path.
                string resolved;
                // A name with no LayerIds entry passes through unchanged, so a full layer path
                // given directly still matches; the later HashSet compares case-insensitively.
                layers.Add(entry.LayerIds != null && entry.LayerIds.TryGetValue(raw, out resolved) ? resolved : raw);
            }

            // Hop 1 - READ the document's own curves: copy geometry out under
            // a doc pin, then discretize.
            var layerSet = new HashSet<string>(layers, StringComparer.OrdinalIgnoreCase);
            // Tolerance clamp example: a request tolerance of 2.0 extracts at 0.5, while 0.1 stays
            // 0.1.
            var opt = new CadEntityExtractor.Options
            {
                // The extraction tolerance is clamped to 0.5 drawing units.
                Tolerance = Math.Min(req.Tolerance, 0.5),
                LayerFilter = layerSet,
                ExpandBlocks = true,
                CurvesOnly = true,
            };
            // Always replaced by the snapshot's model tolerance before BuildSolid runs; every path
            // that skips that assignment returns first.
            double modelTol = 0.001;

            // Captured by the delegate so the pin's own refusal can be returned instead of the
            // generic busy failure.
            ToolResult docRefusal = null;
            CadRawSnapshot snapshot;
            CadEntities ent;
            try
            {
                // Only the copy-out runs on the main thread; the delegate returns null when the
                // document pin is refused.
                snapshot = RhinoMainThread.Invoke<CadRawSnapshot>(delegate
                {
                    RhinoDoc doc; ToolResult busy;
                    if (!DocPin.TryEnter(docSerial, out doc, out busy)) { docRefusal = busy; return null; }
                    return CadEntityExtractor.Snapshot(doc, entry.ObjectIds, opt);
                });
                // A null from Snapshot itself, with no pin refusal recorded, falls back to the
                // generic busy failure.
                if (snapshot == null)
                    return docRefusal ?? ToolResult.Fail("the document is not accepting changes right now; try again", "busy");
                // Read before the using block disposes the snapshot.
                modelTol = snapshot.ModelAbsoluteTolerance;
                // Hold the snapshot's copied geometry only until discretize
                // finishes, then release it.
                using (snapshot)
                {
                    // Runs on the calling thread after Invoke returns, so discretizing does not
                    // hold Rhino's main thread; the using block disposes the snapshot even if it
                    // throws.
                    ent = CadEntityExtractor.Discretize(snapshot, opt);
                }
            }
            catch (TimeoutException) { throw; }
            catch (Exception ex)
            {
                // TimeoutException is rethrown above, so only other read failures are logged and
                // turned into cad_extrude_failed.
                RhinoApp.WriteLine("[DesignToolbox] cad extrude read failed: " + ex.Message);
                return ToolResult.Fail("the drawing geometry could not be read", "cad_extrude_failed");
            }

            // Hop 2a - off the doc thread: region solve -> filter -> BUILD.
            // Written only after everything built.
            if (ent.BudgetExceeded)
                return ToolResult.Fail(
                    "that layer family is too large to read in one call (limit: " + ent.BudgetReason +
                    "); use clip_bbox to work on one view at a time, or select fewer layers", "cad_too_large");
            if (ent.Curves.Count == 0)
                return ToolResult.Fail(
                    "those layers contain no curves in this import; check the layer names against the digest", "cad_no_curves");

            // The solver gets the unclamped request tolerance, unlike the extraction options
            // above.
            var solved = CadRegionBuilder.Build(ent.Curves, new CadRegionOptions
            {
                Tolerance = req.Tolerance,
                ClipBBox = req.ClipBBox,
                MaxOpenEndpoints = MaxDiagnosticPoints,
            });
            // Either flag refuses the whole call; a null LimitReason is reported as "segments".
            if (solved.SegmentLimitHit || solved.BudgetExceeded)
                return ToolResult.Fail(
                    "that layer family is too large to solve in one call (limit: " + (solved.LimitReason ?? "segments") +
                    "); use clip_bbox to work on one view at a time, or select fewer layers", "cad_too_large");

            var filtered = CadRegionFilter.Apply(solved.Regions, req.Filter);
            if (filtered.Kept.Count == 0)
            {
                // "0 regions" is a real answer: report the counts so the
                // caller can see why.
                return ToolResult.Fail(
                    "no closed region survived the filter (" + solved.Regions.Count + " closed region(s) inside the clip, " +
                    solved.ClippedOut + " discarded for lying outside clip_bbox, " + solved.OpenEndpointTotal +
                    " open endpoint(s)); relax region_filter, widen clip_bbox, or add the missing layers", "cad_no_regions");
            }

            // Each solid stays paired with its region so the writer can name it by region id and
            // sum area and perimeter.
            var built = new List<Tuple<CadRegion, Brep>>(filtered.Kept.Count);
            var buildSw = System.Diagnostics.Stopwatch.StartNew();
            int buildFailed = 0;
            // A null from BuildSolid is counted and skipped; the count later seeds regions_failed.
            foreach (var r in filtered.Kept)
            {
                Brep solid = BuildSolid(r, req, modelTol);
                if (solid == null) { buildFailed++; continue; }
                built.Add(Tuple.Create(r, solid));
            }
            buildSw.Stop();

            // With nothing built there is no main-thread hop, so no undo record is opened.
            if (built.Count == 0)
                return ToolResult.Fail("none of the " + filtered.Kept.Count + " region(s) could be turned into a solid", "cad_extrude_failed");

            // Hop 2b - write every solid under ONE undo record.
            ToolResult res = RhinoMainThread.Invoke<ToolResult>(delegate
            {
                // Build time was measured off-thread and is passed in, since it cannot be read
                // from the main thread's own stopwatch.
                return WriteOnMainThread(req, entry, built, buildFailed, filtered, solved, docSerial, buildSw.ElapsedMilliseconds);
            });

            // Extraction warnings are attached only to a successful result that carries data.
            if (res != null && res.ok && res.data != null && ent.Warnings.Count > 0)
            {
                res.data["warnings"] = new JArray(ent.Warnings.ToArray());
                res.summary += " WARNING: " + ent.Warnings.Count + " block(s) could not be fully expanded - see data.warnings; tell the user.";
            }
            return res;
        }

        // ------------------------------------------------------------
        // Doc-thread half
        // ------------------------------------------------------------
        private ToolResult WriteOnMainThread(CadExtrudeRequest req, CadImportEntry entry, List<Tuple<CadRegion, Brep>> built, int buildFailed, CadRegionFilterResult filtered, CadRegionResult solved, uint docSerial, long buildMs)
        {
            // Stays default unless WriteCore's finally performs a rollback.
            UndoGuard.RollbackResult rollback = default(UndoGuard.RollbackResult);
            // Defaults to true so a return before the undo record opens is not reported as a
            // record-close failure.
            bool recordClosed = true;
            CadFrameBox builtBox = CadFrameBox.Invalid;
            var solidBoxes = new List<double[]>();
            ToolResult result = WriteCore(req, entry, built, buildFailed, filtered, solved,
                docSerial, buildMs, ref rollback, ref recordClosed, ref builtBox, solidBoxes);
            // The rollback outcome is applied first, then the record-close outcome, each able to
            // change the result.
            result = UndoGuard.ApplyRecordCloseFailure(UndoGuard.ApplyRollbackFailure(result, rollback), recordClosed);

            // Frame the target doc's active view on the extruded solids only
            // when they are not already visible. The target doc is resolved
            // from its serial, never from the active document.
            RhinoDoc doc;
            ToolResult busyUnused;
            bool reachable = DocPin.TryEnter(docSerial, out doc, out busyUnused);
            // When the pin is refused the document is still looked up by serial for the framer,
            // but framing is disabled below.
            if (!reachable) doc = RhinoDoc.FromRuntimeSerialNumber(docSerial);
            bool frameable = reachable && result != null && result.ok;
            // The frame covers both the import's stored frame box and the solids written in this
            // pass.
            CadFrameBox frame = frameable
                ? CadViewFraming.Frame(CadViewFraming.Union(CadFrameBox.FromArray(entry.FrameBox), builtBox))
                : CadFrameBox.Invalid;
            // When not frameable, null solid boxes and an invalid frame are passed; the framer's
            // outcome is reported onto the result.
            CadViewFramer.Report(result,
                CadViewFramer.FrameActiveViewIfNotVisibleAndRedraw(doc,
                    frameable ? solidBoxes : null, frame));
            return result;
        }

        private ToolResult WriteCore(CadExtrudeRequest req, CadImportEntry entry, List<Tuple<CadRegion, Brep>> built, int buildFailed, CadRegionFilterResult filtered, CadRegionResult solved, uint docSerial, long buildMs, ref UndoGuard.RollbackResult rollback, ref bool recordClosed, ref CadFrameBox builtBox, List<double[]> solidBoxes)
        {
            RhinoDoc doc; ToolResult busy;
            // Both this return and the undo refusal below happen before the try, so the finally
            // block and its rollback never run for them.
            if (!DocPin.TryEnter(docSerial, out doc, out busy)) return busy;

            uint undoRecord;
            string undoError;
            undoRecord = UndoGuard.BeginUndoRecordWithRecovery(doc, "AI: extrude CAD regions", out undoError);
            if (!UndoGuard.CanMutate(undoRecord))
            {
                RhinoApp.WriteLine("[DesignToolbox] refused to extrude CAD regions: Rhino did not open an undo record. " + undoError);
                return UndoGuard.UndoUnavailable();
            }
            // Set only after every write, diagnostics included; any earlier return or exception
            // leaves it false and the finally block rolls the pass back.
            bool committed = false;
            // Taken before the first mutation so the rollback can tell whether this pass changed
            // the document.
            var undoSnapshot = UndoGuard.Snapshot(doc);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Default layer example: a FileLabel of "plan" gives the layer "plan 3D".
                string layerName = string.IsNullOrEmpty(req.TargetLayer) ? entry.FileLabel + " 3D" : req.TargetLayer;
                // Returns -1 on failure, in which case LayerIndex is left unset on each solid's
                // attributes.
                int targetIdx = EnsureLayer(doc, layerName);

                var ids = new List<string>();
                // Starts from the off-thread build failures so regions_failed counts both build
                // and AddBrep failures.
                int written = 0; int failed = buildFailed;
                double totalArea = 0, totalPerim = 0;
                var bbox = BoundingBox.Unset;
                foreach (Tuple<CadRegion, Brep> b in built)
                {
                    CadRegion r = b.Item1; Brep solid = b.Item2;
                    // Objects are named from the layer and region id, for example "plan 3D 17".
                    var attrs = new ObjectAttributes { Name = layerName + " " + r.Id };
                    if (targetIdx >= 0) attrs.LayerIndex = targetIdx;
                    Guid id = doc.Objects.AddBrep(solid, attrs);
                    // Guid.Empty marks a solid the document did not accept; it counts as failed,
                    // not written.
                    if (id == Guid.Empty) { failed++; continue; }
                    written++;
                    totalArea += r.Area;
                    totalPerim += r.Perimeter;
                    if (ids.Count < MaxReportedRegions) ids.Add(id.ToString());
                    // A bounding-box failure is swallowed; the solid is still written and counted,
                    // only missing from bbox and solidBoxes.
                    try
                    {
                        var bb = solid.GetBoundingBox(true);
                        bbox.Union(bb);
                        if (bb.IsValid)
                            solidBoxes.Add(new double[] { bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z });
                    }
                    catch { }
                }

                // Returns with committed still false, so the finally block rolls back anything
                // already changed, such as a newly created layer.
                if (written == 0) return ToolResult.Fail("none of the " + filtered.Kept.Count + " region(s) could be turned into a solid", "cad_extrude_failed");

                // Diagnostics go to their OWN layer.
                int diagDrawn = 0;
                // Diagnostic points are drawn only when requested and the solver reported open
                // endpoints.
                if (req.Diagnostics && solved.OpenEndpoints.Count > 0)
                    diagDrawn = DrawDiagnostics(doc, solved, req);

                sw.Stop();
                committed = true;

                // The framing box is the union of the solids this pass wrote.
                if (bbox.IsValid)
                {
                    builtBox = CadFrameBox.FromArray(new double[] { bbox.Min.X, bbox.Min.Y, bbox.Min.Z, bbox.Max.X, bbox.Max.Y, bbox.Max.Z });
                }

                // Converts drawing units to metres. Example: UnitScaleMm 1 gives scale 0.001, so
                // an area of 2,000,000 square units reports 2 m2 and a height of 3000 reports 3 m.
                double scale = req.UnitScaleMm / 1000.0;
                var data = new JObject
                {
                    ["import_id"] = req.ImportId,
                    ["regions_closed"] = solved.Regions.Count,
                    ["regions_kept"] = filtered.Kept.Count,
                    ["regions_built"] = written,
                    ["regions_failed"] = failed,
                    ["rejected"] = new JObject
                    {
                        ["too_small"] = filtered.RejectedTooSmall,
                        ["too_large"] = filtered.RejectedTooLarge,
                        ["shape"] = filtered.RejectedShape,
                        ["overflow"] = filtered.RejectedOverflow,
                    },
                    ["clipped_out"] = solved.ClippedOut,
                    ["open_endpoints"] = solved.OpenEndpointTotal,
                    ["open_endpoint_samples"] = SamplePoints(solved.OpenEndpoints),
                    ["segments"] = solved.SegmentCount,
                    ["nodes"] = solved.NodeCount,
                    ["edges"] = solved.EdgeCount,
                    ["solve_ms"] = solved.ElapsedMs,
                    ["build_ms"] = buildMs,
                    ["write_ms"] = sw.ElapsedMilliseconds,
                    ["target_layer"] = layerName,
                    ["diagnostic_objects"] = diagDrawn,
                    ["expected"] = new JObject
                    {
                        ["objects"] = written,
                        ["footprint_area_m2"] = Math.Round(totalArea * scale * scale, 3),
                        ["footprint_area_drawing_units"] = Math.Round(totalArea, 1),
                        ["total_perimeter_drawing_units"] = Math.Round(totalPerim, 1),
                        ["height_drawing_units"] = req.Height,
                        ["height_m"] = Math.Round(req.Height * scale, 3),
                        ["base_z"] = req.Z0,
                    },
                };
                // Omitted when no written solid produced a valid bounding box.
                if (bbox.IsValid)
                    data["bbox"] = new JArray(Math.Round(bbox.Min.X, 1), Math.Round(bbox.Min.Y, 1), Math.Round(bbox.Min.Z, 1), Math.Round(bbox.Max.X, 1), Math.Round(bbox.Max.Y, 1), Math.Round(bbox.Max.Z, 1));

                return new ToolResult
                {
                    ok = true,
                    objectIds = ids,
                    data = data,
                    summary = "Built " + written + " solid(s) from " + solved.Regions.Count + " closed region(s) on layer \"" + layerName + "\" (" +
                        filtered.Kept.Count + " passed the filter, " + failed + " failed, " + solved.OpenEndpointTotal +
                        " open endpoint(s) in the line work). Footprint " + Math.Round(totalArea * scale * scale, 1) +
                        " m2, height " + Math.Round(req.Height * scale, 2) + " m. Capture a viewport and compare against these numbers before reporting success.",
                };
            }
            catch (Exception ex)
            {
                // committed is still false here, so the finally block rolls the pass back.
                RhinoApp.WriteLine("[DesignToolbox] cad extrude failed: " + ex.Message);
                return ToolResult.Fail("the regions could not be extruded", "cad_extrude_failed");
            }
            finally
            {
                // Close our own record, and roll back whatever an
                // uncommitted pass changed.
                bool closed = UndoGuard.EndUndoRecordChecked(doc, undoRecord);
                recordClosed = closed;
                // Rollback runs only for an uncommitted pass; whether the record closed is passed
                // so the guard can act on its state.
                if (!committed) rollback = UndoGuard.RollbackIfChanged(doc, undoSnapshot, undoRecord, closed);
            }
        }

        /// <summary>
        /// Only X and Y are reported, each rounded to one decimal place.
        /// </summary>
        private static JArray SamplePoints(List<double[]> pts)
        {
            var arr = new JArray();
            foreach (var p in pts) arr.Add(new JArray(Math.Round(p[0], 1), Math.Round(p[1], 1)));
            return arr;
        }

        /// <summary>
        /// Closed ring (+ holes) to a capped solid: a planar face at z0
        /// extruded by the requested height. Returns null rather than ever
        /// handing back a solid Rhino has not confirmed valid.
        /// </summary>
        private static Brep BuildSolid(CadRegion r, CadExtrudeRequest req, double tol)
        {
            try
            {
                var curves = new List<Curve>();
                // A failed outer ring fails the whole region, while a failed hole ring is dropped
                // and the solid is built without that hole.
                Curve outer = Ring(r.X, r.Y, req.Z0);
                if (outer == null) return null;
                curves.Add(outer);
                foreach (double[][] h in r.Holes)
                {
                    Curve c = Ring(h[0], h[1], req.Z0);
                    if (c != null) curves.Add(c);
                }
                // Only the first face of the first Brep returned is extruded.
                Brep[] faces = Brep.CreatePlanarBreps(curves, tol);
                if (faces == null || faces.Length == 0) return null;

                // The path is a vector from the origin, so the face stays at z0 and the solid
                // spans z0 to z0 + Height.
                var path = new LineCurve(new Point3d(0, 0, 0), new Point3d(0, 0, req.Height));
                Brep solid = faces[0].Faces[0].CreateExtrusion(path, req.Cap);
                return solid != null && solid.IsValid ? solid : null;
            }
            catch
            {
                return null; // the caller counts it as a failed build
            }
        }

        /// <summary>
        /// Precondition: y has at least as many entries as x. The ring is closed by repeating the
        /// first point, so a 4-point square becomes a 5-point polyline.
        /// </summary>
        private static Curve Ring(double[] x, double[] y, double z)
        {
            if (x == null || x.Length < 3) return null;
            var pts = new Point3d[x.Length + 1];
            for (int i = 0; i < x.Length; i++) pts[i] = new Point3d(x[i], y[i], z);
            pts[x.Length] = pts[0];
            var pl = new Polyline(pts);
            // ToPolylineCurve may return null; the check keeps a bad ring
            // from becoming an exception.
            var crv = pl.ToPolylineCurve();
            if (crv == null || !crv.IsValid || !crv.IsClosed) return null;
            return crv;
        }

        /// <summary>
        /// Places one named point per open endpoint at the base height z0 and returns how many the
        /// document accepted.
        /// </summary>
        private static int DrawDiagnostics(RhinoDoc doc, CadRegionResult solved, CadExtrudeRequest req)
        {
            int layerIdx = EnsureLayer(doc, DiagnosticLayer);
            int shownPts = 0;

            // One point per open endpoint, so the gap's location is visible.
            foreach (var p in solved.OpenEndpoints)
            {
                var attrs = new ObjectAttributes { Name = "open endpoint" };
                if (layerIdx >= 0) attrs.LayerIndex = layerIdx;
                if (doc.Objects.AddPoint(new Point3d(p[0], p[1], req.Z0), attrs) != Guid.Empty) shownPts++;
            }
            return shownPts;
        }

        /// <summary>
        /// Matches only undeleted top-level layers, case-insensitively; a nested layer with the
        /// same name is ignored and a new top-level layer is added. Any exception yields -1.
        /// </summary>
        private static int EnsureLayer(RhinoDoc doc, string name)
        {
            try
            {
                foreach (Layer existing in doc.Layers)
                {
                    if (existing == null || existing.IsDeleted) continue;
                    if (existing.ParentLayerId != Guid.Empty) continue;
                    if (string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase))
                        return existing.Index;
                }
                return doc.Layers.Add(new Layer { Name = name });
            }
            catch { return -1; }
        }
    }
}
