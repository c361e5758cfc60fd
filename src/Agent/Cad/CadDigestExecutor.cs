/*
 * Turns a registered import into a JSON digest for a tool call. It validates the arguments and
 * looks up the import for the current document. It then takes a raw snapshot on Rhino's main
 * thread, discretizes it, builds the digest with a layer prefix, and maps each failure stage to
 * its own error code. On success it returns the digest JSON, any extraction warnings and a
 * one-line summary.
 */
using System;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>Builds a layer/geometry/unit digest of a previously imported drawing.</summary>
    public sealed class CadDigestExecutor
    {
        private readonly CadImportRegistry _registry;

        public CadDigestExecutor(CadImportRegistry registry) { _registry = registry; }

        public ToolResult Execute(JObject args, uint docSerial)
        {
            var id = args?.Value<string>("import_id");
            // A missing key and an empty string are rejected alike.
            if (string.IsNullOrEmpty(id)) return ToolResult.Fail("import_id is required", "cad_bad_args");
            CadImportEntry entry;
            // The lookup is keyed by document serial as well, so an id from another open document
            // is reported as unknown.
            if (!_registry.TryGet(id, docSerial, out entry))
                return ToolResult.Fail("that import_id is not available in this document; import the drawing again", "cad_unknown_import");

            // Block expansion is turned on, so geometry inside block instances is extracted as
            // well.
            var opt = new CadEntityExtractor.Options { Tolerance = 0.5, ExpandBlocks = true };
            ToolResult docRefusal = null;
            CadEntities geometry;
            try
            {
                // The lambda cannot return two values, so a document refusal is captured in
                // docRefusal, and the lambda returns null for both a refusal and a blocked
                // document.
                CadRawSnapshot snap = RhinoMainThread.Invoke(() =>
                {
                    Rhino.RhinoDoc doc;
                    ToolResult refusal;
                    if (!DocPin.TryEnter(docSerial, out doc, out refusal)) { docRefusal = refusal; return null; }
                    return CadEntityExtractor.Snapshot(doc, entry.ObjectIds, opt);
                });
                if (snap == null)
                    return docRefusal ?? ToolResult.Fail("the document is not accepting changes right now; try again", "busy");
                // The using block disposes the snapshot's Rhino curves as soon as discretization
                // finishes, whether or not it throws.
                using (snap) { geometry = CadEntityExtractor.Discretize(snap, opt); }
            }
            catch (TimeoutException) { throw; }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("[DesignToolbox] cad digest read failed: " + ex.Message);
                return ToolResult.Fail("the drawing could not be summarized", "cad_digest_failed");
            }

            if (geometry.BudgetExceeded)
                return ToolResult.Fail("this drawing is too large to summarize in one call (limit: " + geometry.BudgetReason + ")", "cad_too_large");
            // Zero objects means the registry still knows the id, but its objects have been undone
            // or deleted.
            if (geometry.TotalObjects == 0)
                return ToolResult.Fail("the imported objects are gone from this document (undone or deleted); import the drawing again", "cad_unknown_import");

            // These labels come from the import entry, not the snapshot, so they must be set
            // before Build reads the geometry.
            geometry.FileLabel = entry.FileLabel;
            geometry.Ext = entry.Ext;
            geometry.ReadMs = entry.ReadMs;

            CadDigest digest;
            try { digest = CadDigestBuilder.Build(geometry, id, new CadDigestOptions { LayerPrefix = string.IsNullOrEmpty(entry.ParentLayer) ? null : entry.ParentLayer + "::" }); }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("[DesignToolbox] cad digest build failed: " + ex.Message);
                return ToolResult.Fail("the drawing could not be summarized", "cad_digest_failed");
            }
            if (digest.Aborted)
                return ToolResult.Fail("summarizing this drawing took too long (limit: digest_deadline)", "cad_too_large");
            if (!digest.FitsBudget)
                return ToolResult.Fail("this drawing's summary does not fit the size budget even after trimming; import a single view or a simpler drawing", "cad_too_large");
            // Storing the layer-id map on the entry makes it available to later tool calls against
            // this import.
            entry.LayerIds = digest.LayerIds;
            var digestJson = CadDigestBuilder.Serialize(digest);
            // The digest is parsed back into a JObject so that the warnings array can be added
            // beside the serialized fields.
            var data = JObject.Parse(digestJson);
            if (geometry.Warnings.Count > 0)
                data["warnings"] = new JArray(geometry.Warnings.ToArray());
            // Bytes is computed from the digest object, so it does not count the added warnings
            // array.
            int bytes = CadDigestBuilder.Bytes(digest);
            return new ToolResult
            {
                ok = true,
                data = data,
                summary = "Drawing summary ready: " + geometry.TotalObjects + " object(s), " + digest.Layers.Count + " layer(s) listed, "
                    + digest.Blocks.Count + " block(s), " + digest.Views.Count + " title candidate(s); " + bytes + " bytes."
                    + (digest.Truncated.Count > 0 ? " Truncated: " + string.Join(",", digest.Truncated) + "." : "")
                    + (geometry.Warnings.Count > 0 ? " WARNING: " + geometry.Warnings.Count + " block(s) could not be fully expanded - see data.warnings; tell the user." : "")
                    + " Confirm the unit candidate and the layer families with the user before extruding.",
            };
        }
    }
}
