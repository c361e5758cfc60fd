using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Inserts a reusable .gh/.ghx "preset" definition ONTO the ACTIVE Grasshopper
    /// canvas. It uses the same GH_Document resolution as
    /// <c>GrasshopperExecutor.RunScriptComponent</c>: the active document, else
    /// spawn/promote a Default document. The definition is deserialized to a fresh
    /// detached GH_Document, its objects merged into the active doc, placed near the
    /// drop point, then a solution is triggered so the user immediately adjusts
    /// inputs, sees feedback, and tweaks.
    ///
    /// Each insert extracts the archive afresh, so two inserts of the same template
    /// get independent state — no instance sharing.
    /// </summary>
    public static class GhPresetService
    {
        public static ToolResult InsertPreset(JObject p)
        {
            // A missing params object is reported as a load failure, the same code as an
            // unreadable preset.
            if (p == null) return ToolResult.Fail("missing params", "gh_preset_load_failed");

            GH_Document doc = GetActiveGhDocument();
            if (doc == null)
                return ToolResult.Fail(
                    "No active Grasshopper document. Open Grasshopper first.",
                    "no_active_gh_doc");

            GH_Document preset;
            try { preset = LoadPreset(p); }
            catch (Exception ex)
            {
                return ToolResult.Fail(
                    "preset load failed: " + ex.Message, "gh_preset_load_failed");
            }

            // A preset with no objects would merge nothing, so it is rejected before the target
            // document is touched.
            if (preset == null || !preset.Objects.Any())
                return ToolResult.Fail(
                    "preset is empty or could not be loaded", "gh_preset_empty");

            List<IGH_DocumentObject> added = null;
            HashSet<Guid> before = null;
            try
            {
                // Instance GUIDs already present in the target doc, so merging the
                // preset does not disturb anything the user already placed.
                before = new HashSet<Guid>(
                    doc.Objects.Select(o => o.InstanceGuid));

                doc.MergeDocument(preset);

                // The new objects are found by set difference against the GUIDs taken before the
                // merge, which relies on the merge giving them GUIDs not already in the document.
                added = doc.Objects.Where(o => !before.Contains(o.InstanceGuid)).ToList();
                if (added.Count == 0)
                    return ToolResult.Fail(
                        "merge added no objects", "gh_preset_empty");

                // Objects are moved only after the merge, so the offset applies to the merged
                // copies and the drop point is computed against the canvas before the move.
                OffsetObjectsTo(added, ResolveDropPoint(p, doc));

                // Immediate feedback: the user drags inputs and sees the result.
                doc.NewSolution(false, GH_SolutionMode.Silent);

                if (Instances.ActiveCanvas != null)
                {
                    Instances.InvalidateCanvas();
                    Instances.RedrawCanvas();
                }

                string name = OptionalString(p, "preset_id")
                           ?? OptionalString(p, "name")
                           ?? "preset";
                return new ToolResult
                {
                    ok = true,
                    summary = $"Inserted preset '{name}' ({added.Count} object(s)) onto the "
                            + "Grasshopper canvas. Adjust its inputs to drive it.",
                    objectIds = added.Select(o => o.InstanceGuid.ToString()).ToList(),
                };
            }
            catch (Exception ex)
            {
                // On any failure, remove what was merged in so Grasshopper is left as
                // it was.
                List<IGH_DocumentObject> toRemove = added
                    ?? (before == null
                        ? null
                        : doc.Objects.Where(o => !before.Contains(o.InstanceGuid)).ToList());
                if (toRemove != null && toRemove.Count > 0)
                {
                    try
                    {
                        doc.RemoveObjects(toRemove, false);
                        doc.NewSolution(false, GH_SolutionMode.Silent);
                        if (Instances.ActiveCanvas != null)
                        {
                            Instances.InvalidateCanvas();
                            Instances.RedrawCanvas();
                        }
                    }
                    catch { /* best-effort rollback */ }
                }
                return ToolResult.Fail(
                    "preset insert failed: " + ex.Message, "gh_preset_insert_failed");
            }
            finally
            {
                // The detached preset is disposed on every path, success or failure, once its
                // objects have been merged.
                try { preset.Dispose(); } catch { }
            }
        }

        // ---- active Grasshopper document (same resolution as RunScriptComponent) ----

        private static GH_Document GetActiveGhDocument()
        {
            GH_Canvas canvas = Instances.ActiveCanvas;
            if (canvas == null)
            {
                // Open the Grasshopper editor if it is not up yet.
                Rhino.RhinoApp.RunScript("_Grasshopper", false);
                // Wait lets the editor finish opening so the next read of ActiveCanvas can see it.
                Rhino.RhinoApp.Wait();
                canvas = Instances.ActiveCanvas;
            }

            GH_Document doc = canvas?.Document;

            if (doc == null)
            {
                // Same fallback as RunScriptComponent: spawn/promote a Default
                // document from the DocumentServer and show it on this canvas.
                GH_DocumentServer server = Instances.DocumentServer;
                if (server != null)
                {
                    // An existing document is reused before a new one is created; server[0] covers
                    // a null from NextAvailableDocument.
                    doc = server.DocumentCount > 0
                        ? (server.NextAvailableDocument() ?? server[0])
                        : null;
                    if (doc == null)
                    {
                        doc = server.AddNewDocument();
                        if (doc != null) server.PromoteDocument(doc);
                    }
                }
                // With no canvas the document is still returned, but it is not attached to any
                // canvas.
                if (doc != null && canvas != null) canvas.Document = doc;
            }

            return doc;
        }

        // ---- preset archive -> fresh detached GH_Document --------------------------

        private static GH_Document LoadPreset(JObject p)
        {
            string b64 = OptionalString(p, "definition_b64");
            string path = OptionalString(p, "path");

            byte[] bytes;
            // definition_b64 wins over path when both are given.
            if (!string.IsNullOrEmpty(b64))
            {
                bytes = Convert.FromBase64String(b64);
            }
            else if (!string.IsNullOrEmpty(path))
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException("preset file not found: " + path);
                bytes = File.ReadAllBytes(path);
            }
            else
            {
                throw new ArgumentException(
                    "preset source required: 'definition_b64' or 'path'");
            }

            var archive = new GH_Archive();
            bool ok = archive.Deserialize_Binary(bytes);
            // The bytes are tried as a binary .gh first, then as UTF-8 .ghx XML text.
            if (!ok)
            {
                string text = System.Text.Encoding.UTF8.GetString(bytes);
                ok = archive.Deserialize_Xml(text);
            }
            if (!ok)
                throw new InvalidOperationException("not a valid .gh/.ghx archive");

            var document = new GH_Document();
            // The archive must hold a "Definition" chunk; the half-built document is disposed
            // before throwing so it does not leak.
            if (!archive.ExtractObject(document, "Definition"))
            {
                document.Dispose();
                throw new InvalidOperationException("could not extract Definition from archive");
            }
            return document;
        }

        // ---- placement --------------------------------------------------------------

        private static System.Drawing.PointF ResolveDropPoint(JObject p, GH_Document doc)
        {
            double[] pos = p["position"]?.ToObject<double[]>();
            // The position is used only with exactly two numbers; any other length falls back to
            // automatic placement.
            if (pos != null && pos.Length == 2)
                return new System.Drawing.PointF((float)pos[0], (float)pos[1]);

            var pivots = doc.Objects
                .Where(o => o.Attributes != null)
                .Select(o => o.Attributes.Pivot)
                .ToList();

            // An empty canvas gets a fixed drop point of (80, 80).
            if (pivots.Count == 0)
                return new System.Drawing.PointF(80f, 80f);

            // Right of everything already on the canvas, levelled with their top edge.
            return new System.Drawing.PointF(
                pivots.Max(v => v.X) + 240f,
                pivots.Min(v => v.Y));
        }

        private static void OffsetObjectsTo(List<IGH_DocumentObject> objs, System.Drawing.PointF target)
        {
            // Objects without attributes get them here, so they have a pivot to move.
            foreach (var obj in objs)
                if (obj.Attributes == null) obj.CreateAttributes();

            var moved = objs.Where(o => o.Attributes != null).ToList();
            if (moved.Count == 0) return;

            float minX = moved.Min(o => o.Attributes.Pivot.X);
            float minY = moved.Min(o => o.Attributes.Pivot.Y);
            // The whole group moves by one offset, so the top-left-most pivot lands on the target
            // and relative layout is kept; pivots at (10, 30) and (60, 5) moved to (540, 20) shift
            // by (530, 15).
            float dx = target.X - minX;
            float dy = target.Y - minY;

            foreach (var obj in moved)
            {
                var pivot = obj.Attributes.Pivot;
                obj.Attributes.Pivot = new System.Drawing.PointF(pivot.X + dx, pivot.Y + dy);
                obj.Attributes.ExpireLayout();
            }
        }

        private static string OptionalString(JObject p, string key)
        {
            JToken v = p[key];
            // A JSON null counts as missing, just like an absent key.
            return (v != null && v.Type != JTokenType.Null) ? v.ToString() : null;
        }
    }
}
