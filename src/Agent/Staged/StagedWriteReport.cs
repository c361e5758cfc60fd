using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RhinoAIRender.Agent.Cad;

namespace RhinoAIRender.Agent.Staged
{
    /// <summary>
    /// Builds the <c>data.staged</c> readback block of a run_cad_script result (pure — no Rhino dependency).
    ///
    /// Every count is the staging call count (rejected calls are real attempts the caller counts);
    /// per-layer rows and the objects list are bounded (truncated rows are NEVER dropped from the totals).
    /// </summary>
    public static class StagedWriteReport
    {
        /// <summary>Per-layer rows are bounded; truncated rows are never dropped from the written totals.</summary>
        public const int MaxLayerRows = 64;

        /// <summary>data key of this block (the tool's standard readback surface).</summary>
        public const string Key = "staged";

        /// <summary>The full block for a COMMITTED staged write.</summary>
        public static JObject Build(StagedWriteOutcome o, string directCheck)
        {
            // Counts come straight from the outcome and are written even when the commit failed,
            // so the caller sees attempts alongside results.
            var st = new JObject
            {
                ["direct_check"]   = directCheck,
                ["written"]        = o.Written,
                ["deleted"]        = o.Deleted,
                ["replaced"]       = o.Replaced,
                ["rejected_count"] = o.RejectedCount,
                ["over_cap"]       = o.OverCap,
                ["open"]           = o.OpenBreps,
                ["measure_checked"] = o.MeasureChecked,
                ["layers_rewritten"] = o.LayersRewritten,
                ["counts_reliable"]  = o.CountsReliable,
                ["ms_validate"]    = o.ValidateMs,
                ["ms_commit"]      = o.CommitMs,
            };

            var rejected = new JArray();
            foreach (StagedReject r in o.Rejected)
            {
                var e = new JObject { ["index"] = r.Index, ["reason"] = r.Reason };
                if (r.Kind != null) e["kind"] = r.Kind;
                if (r.Type != null) e["type"] = r.Type;
                rejected.Add(e);
            }
            st["rejected"] = rejected;
            // The rejected list may be shorter than RejectedCount; this flag tells the reader the
            // list is partial while the count stays exact.
            if (o.RejectedCount > o.Rejected.Count) st["rejected_truncated"] = true;

            // Layer rows, the bbox and the object list describe committed objects, so they appear
            // only on a successful outcome.
            if (o.Ok)
            {
                // Rows past MaxLayerRows are folded away by BoundedCounts; the written total above
                // still includes them.
                st["by_layer"] = CadBuildReport.BoundedCounts(o.ByLayer, MaxLayerRows);
                if (o.BBox != null) st["bbox"] = Box(o.BBox);
                var objs = new JArray();
                foreach (StagedWrittenObject w in o.Objects)
                {
                    var e = new JObject { ["id"] = w.Id, ["type"] = w.Type };
                    if (w.Layer != null) e["layer"] = w.Layer;
                    if (w.BBox != null) e["bbox"] = Box(w.BBox);
                    objs.Add(e);
                }
                st["objects"] = objs;
                // Only set when true, so a missing key means the list is complete.
                if (o.ObjectsTruncated) st["objects_truncated"] = true;
                if (o.ReadbackMissing > 0) st["readback_missing"] = o.ReadbackMissing;
                if (o.ReadbackAborted) st["readback_aborted"] = true;
            }
            return st;
        }

        /// <summary>The block for a NON-committed result (script error / undo / discarded commit): everything
        /// the caller thinks it wrote is gone, and says so.</summary>
        public static JObject Discarded(StagedWriteSession session, string directCheck)
        {
            // A null session reports zero calls rather than throwing, keeping the failure path
            // from failing again.
            return new JObject
            {
                ["direct_check"] = directCheck,
                ["discarded"]    = session == null ? 0 : session.Calls,
                ["over_cap"]     = session == null ? 0 : session.OverCap,
                ["written"]      = 0,
            };
        }

        /// <summary>The human-facing summary: written / deleted / rejected counts + the fresh-readback hint.</summary>
        public static string Summary(StagedWriteOutcome o, string writeMode)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Staged write (" + writeMode + "): " + o.Written + " object(s) written");
            if (o.Replaced > 0) sb.Append(", " + o.Replaced + " replaced");
            if (o.Deleted > 0) sb.Append(", " + o.Deleted + " deleted");
            if (o.RejectedCount > 0) sb.Append(", " + o.RejectedCount + " rejected (see data.staged.rejected)");
            if (o.OpenBreps > 0) sb.Append(", " + o.OpenBreps + " open (not closed) object(s)");
            // Flagged in the summary as well as the data so a reader of the summary alone is not
            // misled by the counts.
            if (!o.CountsReliable) sb.Append(", counts_reliable=false");
            // Direct writes in mixed mode bypassed validation, so the summary states they are
            // absent from the object list.
            if (writeMode == WriteModeDecision.Mixed)
                sb.Append(". The script ALSO wrote to the document directly; those objects were not validated" +
                          " and are not listed");
            sb.Append(". Compare data.staged.objects against the plan before reporting success.");
            return sb.ToString();
        }

        private static JArray Box(double[] b)
        {
            var a = new JArray();
            // Assumes six ordinates, Min.X..Max.Z; values are rounded to 3 decimals, e.g. 1.23456
            // becomes 1.235.
            for (int i = 0; i < 6; i++) a.Add(System.Math.Round(b[i], 3));
            return a;
        }
    }
}
