using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace RhinoAIRender.Agent.Cad
{
    // Imports a 2D drawing (.dwg/.dxf) into the active document.
    //
    //   1. A native dialog hands us a file token (CadImportRegistry). No path or
    //      filename is ever taken from a tool call.
    //   2. The file is parsed into a headless RhinoDoc off the UI thread.
    //   3. The parsed geometry is staged to a short-lived .3dm via
    //      Write3dmFile, still off the UI thread.
    //   4. The UI thread does exactly one Import() of the staged file, then
    //      reparents the new top-level layers under the import layer inside
    //      the undo record and registers the run.
    //
    // Coordinates land in the drawing's own units with no rescaling — the
    // importer tells the agent what those units are via doc_units.
    public sealed class CadImportExecutor
    {
        /// <summary>
        /// Upper bound on the drawing's size, 300 MiB (300 × 1024 × 1024 = 314,572,800 bytes); a
        /// larger file is refused before any parsing starts.
        /// </summary>
        const long MaxFileBytes = 300L * 1024 * 1024;

        // Drawings land on the layer "CAD::<drawing>".
        public const string ParentLayerRoot = "CAD";
        /// <summary>
        /// Staged files get a recognisable prefix plus a GUID, so two imports running at once never
        /// collide on a temp path.
        /// </summary>
        const string TempFilePrefix = "RHINO_AI_CAD_";

        readonly CadImportRegistry _registry;

        public CadImportExecutor(CadImportRegistry registry)
        {
            _registry = registry;
        }

        // `docSerial` is the target document.
        public ToolResult Execute(JObject args, uint docSerial)
        {
            // Missing args or a missing key leave token null, which TryRedeemToken rejects as a
            // bad token.
            string token = args?.Value<string>("file_token");
            string target = args?.Value<string>("target");
            // An omitted or empty target means the active document; any other value is refused
            // before the token is spent.
            if (!string.IsNullOrEmpty(target) && !string.Equals(target, "active", StringComparison.OrdinalIgnoreCase))
                return ToolResult.Fail("only target \"active\" is supported: the drawing must land in the document the user is looking at", "cad_unsupported_target");

            string path;
            // Redeeming consumes the token even when it fails, so every error after this point
            // needs a fresh pick from the user.
            if (!_registry.TryRedeemToken(token, docSerial, out path))
                return ToolResult.Fail("the file selection has expired, was already used, or belongs to another document; ask the user to pick the drawing again", "cad_bad_file_token");

            string ext;
            var bad = InspectFile(path, out ext);
            if (bad != null) return bad;

            // The layer label comes from the file name without extension, sanitized so it forms a
            // single layer-path component.
            string label = SafeLabel(Path.GetFileNameWithoutExtension(path));
            // Stays null unless staging succeeds; the finally block skips deletion when it is
            // null.
            string temp3dm = null;
            int parseMs, writeMs, parsedObjects;
            try
            {
                // Phase 1 — off the UI thread: parse the file and stage the
                // parsed geometry to a short-lived .3dm.
                var parseFail = ParseToTemp3dm(path, out temp3dm, out parseMs, out writeMs, out parsedObjects);
                if (parseFail != null) return parseFail;

                // Phase 2 — on the UI thread: one Import() + undo-guarded
                // layer parenting + registration.
                return RhinoMainThread.Invoke(() =>
                    ImportOnMainThread(temp3dm, ext, label, docSerial, parseMs, writeMs, parsedObjects), "/src/RhinoAIRender/Agent/Cad/CadImportExecutor.cs", "Execute");
            }
            finally
            {
                // Runs on every exit, including failures and a throw from Invoke; deletion is
                // delayed so the UI-thread Import has finished reading the file.
                ScheduleTempFileDeletion(temp3dm);
            }
        }

        // Builds a headless doc from the drawing off the UI thread and stages
        // it to a temporary .3dm. Returns null on success (the staged path
        // comes back in `temp3dm`), otherwise the failure to report.
        static ToolResult ParseToTemp3dm(string path, out string temp3dm, out int parseMs, out int writeMs, out int objects)
        {
            temp3dm = null;
            parseMs = writeMs = objects = 0;
            RhinoDoc headless = null;
            try
            {
                // A headless document keeps the parse away from the user's document and from its
                // undo history.
                headless = RhinoDoc.CreateHeadless(null);
                var parseSw = Stopwatch.StartNew();
                bool readOk;
                try
                {
                    // A false result is not treated as failure here; it only picks the error
                    // message once the object count is known.
                    readOk = FileDwg.Read(path, headless, ReadOptions());
                }
                catch (Exception e)
                {
                    RhinoApp.WriteLine("[DesignToolbox] cad parse failed: " + e.Message);
                    return ToolResult.Fail("the drawing could not be read", "cad_import_failed");
                }
                parseSw.Stop();
                parseMs = (int)parseSw.ElapsedMilliseconds;

                objects = 0;
                // Only objects the enumeration yields count toward the total, and that count is
                // reported later as parsed_objects.
                foreach (RhinoObject o in DocObjectEnumeration.ListVisible(headless))
                    if (o != null) objects++;
                // An empty parse never writes a staged file, so nothing is left for deletion.
                if (objects == 0)
                    return readOk
                        ? ToolResult.Fail("the drawing contained no importable geometry", "cad_nothing_imported")
                        : ToolResult.Fail("the drawing could not be imported", "cad_import_failed");

                // Temp paths look like RHINO_AI_CAD_<32 hex digits>.3dm in the user's temp folder.
                string tempPath = Path.Combine(Path.GetTempPath(), TempFilePrefix + Guid.NewGuid().ToString("N") + ".3dm");
                var writeSw = Stopwatch.StartNew();
                bool wrote;
                try
                {
                    wrote = headless.Write3dmFile(tempPath, new FileWriteOptions());
                }
                catch (Exception e)
                {
                    RhinoApp.WriteLine("[DesignToolbox] cad staging write failed: " + e.Message);
                    // A failed or partial write is removed right away, because temp3dm is never
                    // set for it and the scheduled deletion would not see it.
                    try { File.Delete(tempPath); } catch { }
                    return ToolResult.Fail("the drawing could not be imported", "cad_import_failed");
                }
                writeSw.Stop();
                writeMs = (int)writeSw.ElapsedMilliseconds;
                if (!wrote)
                {
                    try { File.Delete(tempPath); } catch { }
                    return ToolResult.Fail("the drawing could not be imported", "cad_import_failed");
                }
                temp3dm = tempPath;
                return null;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("[DesignToolbox] cad parse failed: " + e.Message);
                return ToolResult.Fail("the drawing could not be read", "cad_import_failed");
            }
            finally
            {
                // Disposal errors are swallowed so they cannot replace the result already being
                // returned.
                if (headless != null) try { headless.Dispose(); } catch { }
            }
        }

        // The staged .3dm is deleted in the background after a delay, retried
        // with back-off; nothing on the response path waits for it.
        static readonly int[] TempFileDeleteBackoffMs = { 15000, 15000, 30000, 60000 };

        static void ScheduleTempFileDeletion(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Fire-and-forget: the tool response never waits on deletion, and an exception inside
            // the task is caught.
            Task.Run(async () =>
            {
                foreach (var wait in TempFileDeleteBackoffMs)
                {
                    await Task.Delay(wait).ConfigureAwait(false);
                    try
                    {
                        // Already gone counts as success, so no retry follows.
                        if (!File.Exists(path)) return;
                        File.Delete(path);
                        return;
                    }
                    catch { /* retry until the backoff list is exhausted */ }
                }
                try { RhinoApp.WriteLine("[DesignToolbox] temporary CAD staging file could not be deleted: " + path); } catch { }
            });
        }

        // Pre-flight wrapped in try/catch: an access failure mid-inspect must
        // report, never escape the tool boundary.
        static ToolResult InspectFile(string path, out string ext)
        {
            ext = null;
            try
            {
                var info = new FileInfo(path);
                // Reported under the token error code, since the user must pick the file again.
                if (!info.Exists)
                    return ToolResult.Fail("the selected drawing is no longer available", "cad_bad_file_token");
                if (info.Length == 0) return ToolResult.Fail("the selected drawing is empty", "cad_bad_file");
                if (info.Length > MaxFileBytes) return ToolResult.Fail("the selected drawing is too large to import", "cad_too_large");

                // Compared lower-case, so ".DWG" and ".Dxf" are accepted.
                ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
                if (ext != ".dwg" && ext != ".dxf")
                    return ToolResult.Fail("only .dwg and .dxf drawings can be imported", "cad_bad_file");
                return null;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("[DesignToolbox] cad import could not read the selected file: " + e.Message);
                return ToolResult.Fail("the selected drawing could not be read", "cad_bad_file");
            }
        }

        ToolResult ImportOnMainThread(string staged3dm, string ext, string label, uint docSerial, int parseMs, int writeMs, int parsedObjects)
        {
            // Written by ImportCore's finally block only when the body did not succeed.
            UndoGuard.RollbackResult bodyFailureRollback = default(UndoGuard.RollbackResult);
            // Starts true so that an early return before the undo record opens does not report a
            // close failure.
            bool recordClosed = true;
            CadFrameBox frameBox = CadFrameBox.Invalid;
            ToolResult response = ImportCore(staged3dm, ext, label, docSerial, parseMs, writeMs, parsedObjects,
                ref bodyFailureRollback, ref recordClosed, ref frameBox);

            // A failed rollback or an undo record that could not be closed
            // still fails the tool.
            response = UndoGuard.ApplyRollbackFailure(response, bodyFailureRollback);
            response = UndoGuard.ApplyRecordCloseFailure(response, recordClosed);

            // Frame the views and redraw; outside a completed import the
            // framing contributes nothing.
            RhinoDoc viewDoc;
            ToolResult viewRefusal;
            // Re-pins the document after ImportCore; when that fails the framer still gets a
            // best-effort lookup but an Invalid box.
            bool reachable = DocPin.TryEnter(docSerial, out viewDoc, out viewRefusal);
            if (!reachable) viewDoc = RhinoDoc.FromRuntimeSerialNumber(docSerial);
            var frameOutcome = CadViewFramer.FrameAllModelViewsAndRedraw(
                viewDoc, reachable && response != null && response.ok ? CadViewFraming.Frame(frameBox) : CadFrameBox.Invalid);
            CadViewFramer.Report(response, frameOutcome);
            return response;
        }

        // The guarded body: undo record + Import + reparent + register +
        // response. Always balances the BeginUndoRecord/EndUndoRecord pair.
        // `frameBox` stays Invalid when the import did not complete.
        ToolResult ImportCore(string staged3dm, string ext, string label, uint docSerial, int parseMs, int writeMs, int parsedObjects,
            ref UndoGuard.RollbackResult rollback, ref bool recordClosed, ref CadFrameBox frameBox)
        {
            RhinoDoc doc;
            ToolResult preflight;
            if (!DocPin.TryEnter(docSerial, out doc, out preflight))
                return preflight;

            string undoError;
            // Nothing may change the document until an undo record is open, so the whole import
            // can be undone as one step.
            uint undoSerial = UndoGuard.BeginUndoRecordWithRecovery(doc, "AI: import CAD drawing", out undoError);
            if (!UndoGuard.CanMutate(undoSerial))
            {
                RhinoApp.WriteLine("[DesignToolbox] refused to import the drawing: Rhino did not open an undo record. " + undoError);
                return UndoGuard.UndoUnavailable();
            }

            bool success = false;
            // Baseline for RollbackIfChanged when a failure happens part-way through the body.
            UndoGuard.DocState baseState = UndoGuard.Snapshot(doc);
            try
            {
                // The shared "CAD" root layer; a later run reuses it instead of adding a
                // duplicate.
                int parentIdx = EnsureLayer(doc, ParentLayerRoot, Guid.Empty);
                // If the parent could not be made, the label layer is created at the root, and a
                // -1 index leaves rootId empty, which turns reparenting off.
                int layerIdx = EnsureLayer(doc, label, parentIdx >= 0 ? doc.Layers[parentIdx].Id : Guid.Empty);
                Guid rootId = layerIdx >= 0 ? doc.Layers[layerIdx].Id : Guid.Empty;
                // Must be taken before Import: objects missing from this set are counted as this
                // import's objects.
                HashSet<Guid> before = SnapshotIds(doc);

                // Pre-Import layer-id baseline, used by ReparentNewLayers to
                // find the layers this import created.
                HashSet<Guid> layersBefore = SnapshotLayerIds(doc);

                var importSw = Stopwatch.StartNew();
                bool imported;
                try
                {
                    // The staged file is brought in as a whole; a false return with objects still
                    // added is treated as partial success below.
                    imported = doc.Import(staged3dm);
                }
                catch (Exception e)
                {
                    RhinoApp.WriteLine("[DesignToolbox] cad import failed: " + e.Message);
                    return ToolResult.Fail("the drawing could not be imported", "cad_import_failed");
                }
                importSw.Stop();

                // Attribute the run by ID diff against the pre-import snapshot.
                var newIds = new List<Guid>();
                // MaxValue/MinValue sentinels: if no object has a valid box, bx0 > bx1 and the
                // bbox field is left out.
                double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
                var boxes = new List<double[]>();
                foreach (RhinoObject o in DocObjectEnumeration.ListVisible(doc))
                {
                    if (o == null || before.Contains(o.Id)) continue;
                    newIds.Add(o.Id);
                    // Per-object bounding box (min then max per coordinate,
                    // six doubles) for the framing reduction.
                    try
                    {
                        var bb = o.Geometry != null ? o.Geometry.GetBoundingBox(true) : BoundingBox.Unset;
                        // Objects with an invalid box still count in newIds but do not add to the
                        // extent or to the framing boxes.
                        if (!bb.IsValid) continue;
                        if (bb.Min.X < bx0) bx0 = bb.Min.X;
                        if (bb.Min.Y < by0) by0 = bb.Min.Y;
                        if (bb.Max.X > bx1) bx1 = bb.Max.X;
                        // Only X and Y feed the reported 2D extent; Z is kept only in the framing
                        // boxes.
                        if (bb.Max.Y > by1) by1 = bb.Max.Y;
                        boxes.Add(new[] { bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z });
                    }
                    catch { }
                }
                // No new objects means failure; the finally block then rolls back the layers
                // created above.
                if (newIds.Count == 0)
                    return ToolResult.Fail(imported ? "the drawing contained no importable geometry" : "the drawing could not be imported", imported ? "cad_nothing_imported" : "cad_import_failed");

                // Reparent every top-level layer the import left at the
                // document root under the import layer, inside this undo record.
                int nested = ReparentNewLayers(doc, layersBefore, rootId);

                int mainThreadMs = (int)importSw.ElapsedMilliseconds;

                // Recorded before success is set; if anything after this throws, the entry stays
                // registered even though the document is rolled back.
                CadImportEntry entry = _registry.Register(docSerial, label, ext, parseMs + writeMs + mainThreadMs, newIds, ParentLayerRoot + CadLayerPath.Separator + label);
                // A framing failure fails soft — the drawing is imported.
                try { frameBox = CadViewFraming.RobustBox(boxes); entry.FrameBox = frameBox.ToArray(); }
                catch (Exception e) { RhinoApp.WriteLine("[DesignToolbox] could not compute the framing box: " + e.Message); }

                // Set before the response is built, so a throw while building it still skips the
                // rollback.
                success = true;

                var countsData = new JObject
                {
                    ["import_id"] = entry.ImportId,
                    ["objects"] = newIds.Count,
                    ["layers_nested"] = nested,
                    ["parent_layer"] = entry.ParentLayer,
                    ["parse_ms"] = parseMs,
                    ["stage_ms"] = writeMs,
                    ["main_thread_ms"] = mainThreadMs,
                    ["read_ms"] = parseMs + writeMs + mainThreadMs
                };
                countsData["doc_units"] = doc.ModelUnitSystem.ToString();
                // Present only when the headless count differs from what landed in the document.
                if (parsedObjects != newIds.Count)
                    countsData["parsed_objects"] = parsedObjects;
                // For example, a min of (0.04, 12.36) and a max of (842.96, 595.0) are reported as
                // [0.0, 12.4, 843.0, 595.0].
                if (bx0 <= bx1) // rounded to one decimal — coordinates stay in drawing units
                    countsData["bbox"] = new JArray(Math.Round(bx0, 1), Math.Round(by0, 1), Math.Round(bx1, 1), Math.Round(by1, 1));
                return new ToolResult
                {
                    ok = true,
                    summary = "Imported " + newIds.Count + " object(s) from the drawing into layer \"" + entry.ParentLayer + "\" ("
                        + parseMs + "ms parsing off the UI thread, " + mainThreadMs + "ms in the document)"
                        + ". import_id=" + entry.ImportId + ". Call rhino_cad_digest with this import_id before doing anything else"
                        + "; coordinates are in drawing units and were NOT rescaled.",
                    data = countsData
                };
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("[DesignToolbox] cad import failed: " + e.Message);
                return ToolResult.Fail("the drawing could not be imported", "cad_import_failed");
            }
            finally
            {
                // Always closes the record; if the close fails, the rollback is still tried and
                // the failure is raised by the caller.
                bool closed = UndoGuard.EndUndoRecordChecked(doc, undoSerial);
                recordClosed = closed;
                if (!success) rollback = UndoGuard.RollbackIfChanged(doc, baseState, undoSerial, closed);
            }
        }

        public static FileDwgReadOptions ReadOptions()
        {
            return new FileDwgReadOptions
            {
                ImportUnreferencedLayers = true,
                ImportUnreferencedBlocks = true,
                ImportUnreferencedLinetypes = true,
                // Regions come in as curves.
                ConvertRegionsToCurves = true,
                ConvertWidePolylinesToSurfaces = false,
                IgnoreThickness = true
            };
        }

        // Moves every top-level layer that did not exist before this import
        // (diffed by layer id) under `parentId`. A layer the file declared as
        // a child of another keeps that parent, so the file's own hierarchy
        // survives intact. Returns the number of layers reparented.
        static int ReparentNewLayers(RhinoDoc doc, HashSet<Guid> layersBefore, Guid parentId)
        {
            // Without a valid import layer there is nothing to nest under, so file layers stay at
            // the root.
            if (parentId == Guid.Empty) return 0;
            var candidates = new List<int>();
            foreach (Layer existing in doc.Layers)
            {
                if (existing == null || existing.IsDeleted) continue;
                if (layersBefore.Contains(existing.Id) || existing.Id == parentId) continue;
                // Only top-level new layers move; their children follow them, which keeps the
                // file's own tree.
                if (existing.ParentLayerId != Guid.Empty) continue; // declared its own parent
                // Indices are collected first and the layers changed after, so the table is not
                // modified while it is enumerated.
                candidates.Add(existing.Index);
            }

            int reparented = 0;
            foreach (int idx in candidates)
            {
                try
                {
                    Layer lyr = doc.Layers[idx];
                    if (lyr == null || lyr.IsDeleted) continue;
                    lyr.ParentLayerId = parentId;
                    // The final true makes the change quiet, with no redraw for each layer.
                    if (doc.Layers.Modify(lyr, idx, true)) reparented++;
                }
                catch { }
            }
            return reparented;
        }

        // Returns the layer index, creating the layer if needed. Reuses an existing
        // child layer of the same name under the same parent so repeated imports of
        // the same file do not create duplicate layers.
        static int EnsureLayer(RhinoDoc doc, string name, Guid parentId)
        {
            try
            {
                foreach (Layer existing in doc.Layers)
                {
                    if (existing == null || existing.IsDeleted) continue;
                    if (existing.ParentLayerId != parentId) continue;
                    // The name match ignores case, so "Plan" and "plan" under one parent resolve
                    // to the same layer.
                    if (string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase))
                        return existing.Index;
                }

                var layer = new Layer { Name = name };
                if (parentId != Guid.Empty) layer.ParentLayerId = parentId;
                // A failed add returns a negative index, and callers treat that the same as the -1
                // from the catch.
                return doc.Layers.Add(layer);
            }
            catch
            {
                return -1;
            }
        }

        static HashSet<Guid> SnapshotIds(RhinoDoc doc)
        {
            var ids = new HashSet<Guid>();
            // This must use the same enumeration as the post-import diff; otherwise pre-existing
            // objects would show up as new.
            foreach (RhinoObject o in DocObjectEnumeration.ListVisible(doc))
                if (o != null) ids.Add(o.Id);
            return ids;
        }

        // Layer ids, the stable identity for ReparentNewLayers' "which layers
        // did this import create" diff.
        static HashSet<Guid> SnapshotLayerIds(RhinoDoc doc)
        {
            var ids = new HashSet<Guid>();
            foreach (Layer l in doc.Layers)
                if (l != null && !l.IsDeleted) ids.Add(l.Id);
            return ids;
        }

        // Sanitised label for the import's layer.
        public static string SafeLabel(string name)
        {
            return CadLayerPath.SanitizeComponent(name);
        }
    }
}
