/*
 * Replaces the error text of a failed tool result with a fixed sentence chosen by the result's
 * code, telling the reader what to do next instead of showing the original error text. A lookup
 * table maps each known code to one message, and any other code, or a missing code, falls back to
 * one generic sentence. Successful results, null results and debug calls pass through unchanged.
 * Scrub edits the result it is given and hands back that same object.
 */
using System.Collections.Generic;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Holds no state apart from the read-only table, which is only read after construction, so
    /// concurrent Scrub calls only ever read it.
    /// </summary>
    public static class ErrorSanitizer
    {
        /// <summary>
        /// Keys use the dictionary's default ordinal, case-sensitive comparison, so
        /// "rollback_failed" and "ROLLBACK_FAILED" are two separate entries with different texts,
        /// and a code must be spelled exactly as a key to get its message. Several texts tell the
        /// reader not to retry, or to retry only once, and some refer to argument or result fields
        /// by name, such as clip_bbox, target_root, replace_policy or data.errors[]; those texts
        /// stay accurate only while the names they mention do.
        /// </summary>
        private static readonly Dictionary<string, string> _actionable = new Dictionary<string, string>
        {
            ["no_active_doc"] = "No active Rhino document. Open or create a document, then retry.",
            ["unsupported_tool"] = "That tool isn't available. Use a different tool for this step.",
            ["unknown_gh_tool"] = "Unknown Grasshopper tool. Pick a supported gh_* operation.",
            ["unknown_source"] = "Tool routing failed. Retry, or use a different tool.",
            ["empty_script"] = "No script was provided. Retry with a concrete operation.",
            ["python_unavailable"] = "The script engine is unavailable in this Rhino. Use a non-script tool.",
            ["script_error"] = "The script failed. Adjust the inputs or approach and retry.",
            ["gh_failed"] = "The Grasshopper operation failed. Check component name/inputs and retry.",
            ["gh_needs_rhino_8_29"] = "Grasshopper script components require Rhino 8.29 or newer; this Rhino is older. Do NOT retry: use rhino_run_script or another tool instead. / Grasshopper 脚本电池需要 Rhino 8.29 或更高版本，当前 Rhino 版本过低，请改用其它工具。",
            ["not_implemented"] = "That capability isn't available yet. Use a different tool.",
            ["add_failed"] = "Could not create the geometry. Adjust parameters and retry.",
            ["operation_lost"] = "The operation did not complete. Retry.",
            ["auth_required"] = "You are not signed in. Sign in to your account, then retry.",
            ["busy"] = "A previous operation is still running. Wait for it to finish, then retry.",
            ["rollback_failed"] = "The tool failed and its changes could not be rolled back automatically, " +
                "so the document may contain partial geometry. Do NOT retry automatically: tell the user " +
                "to check the model and undo (Ctrl+Z), or run the ClearUndo command if write tools keep refusing.",
            ["upload_failed"] = "Couldn't upload the image. Check the connection and retry.",
            ["import_bad_url"] = "The model link is not a valid http(s) address. Provide a direct download link and retry.",
            ["import_download_failed"] = "Couldn't download the model file. Check the link, then retry or use a different one.",
            ["import_download_timeout"] = "Downloading the model file took too long. Try a smaller model or a faster link.",
            ["import_too_large"] = "That model file is too large to import. Use a smaller or simplified model.",
            ["import_bad_file"] = "That link did not return a glTF/GLB model. Use a direct link to a .glb or .gltf file.",
            ["import_nothing_created"] = "The model file contained no importable geometry. Use a different model file.",
            ["import_failed"] = "The model could not be imported. Use a different model file or approach.",
            ["cad_bad_file_token"] = "The drawing selection is no longer valid. Ask the user to pick the drawing file again.",
            ["cad_bad_file"] = "That file could not be read as a DWG/DXF drawing. Ask the user to pick a different drawing.",
            ["cad_too_large"] = "That drawing is too large for one operation. Ask the user for a smaller drawing, or work on one view at a time with clip_bbox.",
            ["cad_unsupported_target"] = "Only the active document is supported. Retry without the target argument.",
            ["cad_import_failed"] = "The drawing could not be imported. Ask the user to try a different file.",
            ["cad_nothing_imported"] = "The drawing contained no importable geometry. Ask the user for a different drawing.",
            ["cad_unknown_import"] = "That import is no longer available in this document. Import the drawing again before summarizing or extruding.",
            ["cad_bad_args"] = "The arguments were rejected. Fix them exactly as described and retry once.",
            ["cad_digest_failed"] = "The drawing could not be summarized. Import it again, or continue without the summary.",
            ["cad_no_curves"] = "Those layers hold no curves in this import. Re-read the layer names from the drawing summary.",
            ["cad_no_regions"] = "No closed region survived the filter. Add the remaining layers of the family, or relax region_filter, and tell the user which line work is open.",
            ["cad_extrude_failed"] = "The regions could not be extruded. Adjust the layer family or the filter and retry once.",
            ["cad_bad_plan"] = "The build plan was rejected before anything was created. Read data.errors[], fix every one of them, and send a corrected plan.",
            ["cad_build_failed"] = "The build failed and the document was left as it was before the call. Tell the user which step failed, then adjust the plan or ask about the drawing.",
            ["cad_layer_failed"] = "The output layer could not be created, so nothing was left in the document. Use a shorter, simpler layer name in target_root or in the write op, then retry once.",
            ["cad_nothing_built"] = "The plan produced no objects. Widen the layer family or relax the region filter, then retry once.",
            ["cad_budget"] = "The build ran out of its time budget. Anything it had written was rolled back, so the document is unchanged. Build one view at a time with clip_bbox, or split the plan into several calls.",
            ["material_bad_args"] = "The material request arguments are invalid. Fix them from the resolve ticket and retry once.",
            ["STALE_TARGET"] = "The targets or document changed. Re-read the targets, then send a new request.",
            ["SHARED_INSTANCE_SCOPE"] = "The target is shared by block instances. Ask the user, then resend with scope=explicit_shared_impact and the full impact list.",
            ["ROLLBACK_FAILED"] = "Applying the material failed and could not be fully rolled back. Stop writing to the model and ask the user to check the document.",
            ["IDEMPOTENCY_CONFLICT"] = "That idempotency_key was already used for a different request. Use a new key.",
            ["TARGET_NOT_FOUND"] = "A target object or layer was not found. Re-read the document and retry with valid targets.",
            ["HOST_UNSUPPORTED"] = "This Rhino cannot apply that material request (face/slot targets or a failed material write). Nothing was changed.",
            ["VARIANT_UNAVAILABLE"] = "The material files could not be downloaded or decoded. Resolve the material again for a fresh ticket.",
            ["DIGEST_MISMATCH"] = "A downloaded material file did not match its declared size or sha256. Resolve the material again.",
            ["BUDGET_EXCEEDED"] = "The material package exceeds the download budget for this profile. Use a smaller profile.",
            ["TARGET_ALREADY_ASSIGNED"] = "A target already has its own material and replace_policy=fail_if_assigned. Nothing was changed. Ask the user, or resend with replace_policy=replace or skip_if_assigned.",
            ["SCOPE_DIGEST_MISMATCH"] = "scope_digest does not match the resolved targets. Re-read the targets and resend.",
            ["staged_all_rejected"] = "None of the staged objects passed validation, so nothing was written and the document is unchanged. Read data.staged.rejected[] (index = the dtb call number, reason = why), fix the geometry, and retry once.",
            ["staged_budget"] = "Committing the staged objects ran out of its time budget. Anything it had written was rolled back, so the document is unchanged. Stage fewer objects per script call and continue in the next call.",
            ["staged_commit_failed"] = "The staged objects could not be committed and everything was rolled back, so the document is unchanged. Use a shorter, simpler layer name, or stage different geometry, then retry once.",
        };

        /// <summary>
        /// With debug true the original error text is kept for diagnosis; otherwise only r.error is
        /// rewritten, while ok, code, summary and every other field stay as they were.
        /// </summary>
        public static ToolResult Scrub(ToolResult r, bool debug)
        {
            // A null result, a successful result and any debug call return at once, so a success
            // never has its error field touched even if it carries one.
            if (r == null || r.ok || debug) return r;
            // Example: a result with code "busy", as DocPin.TryEnter's refusal passes, gets "A
            // previous operation is still running..."; the C# executor's "csharp_error" is not a
            // key, so even a compile error becomes the generic sentence, as does a result whose
            // code is null. The previous error text is discarded, not appended.
            r.error = r.code != null
                ? (_actionable.TryGetValue(r.code, out var a) ? a : "The operation could not be completed. Rephrase or try a different tool.")
                : "The operation could not be completed. Rephrase or try a different tool.";
            // Returning r allows chaining, but any holder of the same object already sees the new
            // text.
            return r;
        }
    }
}
