using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Normalized result every tool returns to the harness (and therefore into the agent transcript).
    /// image_url is the hosted URL the image was uploaded to, so the model can surface it;
    /// image_canonical_url ties it back to the canonical upload URL for provenance.
    /// </summary>
    public class ToolResult
    {
        public bool ok { get; set; }
        public string summary { get; set; }
        public List<string> objectIds { get; set; } = new List<string>();
        public string error { get; set; }
        public string code { get; set; }
        public string image_url { get; set; }
        /// <summary>
        /// An absent canonical URL is left out of the JSON; image_url is always written, even as
        /// null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string image_canonical_url { get; set; }
        /// <summary>True/false when a render tool auto-framed (or declined to frame)
        /// the scene before capture; null/absent on every non-render tool, so the agent can
        /// narrate, e.g. "framed to the scene".</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? auto_framed { get; set; }
        /// <summary>The render captured a Rhino view that came out empty, so the image
        /// shows only the background. Lets the agent act on it (or say so); never used as a
        /// failure - the image still returns.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? frame_empty { get; set; }
        /// <summary>Tool-specific payload placed under <c>data</c> by manager-hosted scripted adapters.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public JObject data { get; set; }
        /// <summary>Staged write envelope placed beside <c>data</c>; never inside it.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string write_mode { get; set; }

        public static ToolResult Fail(string msg, string code = null)
        {
            return new ToolResult { ok = false, error = msg, code = code };
        }

        /// <summary>Deep copy, so two holders of the same result cannot see each
        /// other's later mutations of the id list or the data payload.</summary>
        public ToolResult CloneSafe()
        {
            // The id list and the data payload are copied; the string fields are immutable, so
            // sharing them is harmless.
            return new ToolResult
            {
                ok = ok,
                summary = summary,
                objectIds = objectIds != null ? new List<string>(objectIds) : new List<string>(),
                error = error,
                code = code,
                image_url = image_url,
                image_canonical_url = image_canonical_url,
                auto_framed = auto_framed,
                frame_empty = frame_empty,
                data = data == null ? null : (JObject)data.DeepClone(),
                write_mode = write_mode
            };
        }
    }

    /// <summary>
    /// Maps a per-tool GH component result (the JSON a design_toolbox_* GH component
    /// returns) onto the ToolResult shape the tool-call router answers with. Kept pure (no
    /// GH/Rhino types) so it is testable on its own.
    /// </summary>
    public static class ToolResultAdapter
    {
        public static ToolResult FromGhSuccess(JObject res)
        {
            if (res == null) return new ToolResult { ok = true, summary = "ok" };

            JToken successToken = res["success"];
            // Only an explicit boolean false counts as failure; a missing success key or a
            // non-boolean value is ignored.
            bool explicitFalse = successToken != null && successToken.Type == JTokenType.Boolean
                         && !successToken.Value<bool>();
            string error = res.Value<string>("error");
            bool hasError = !string.IsNullOrEmpty(error);
            bool statusError = string.Equals(res.Value<string>("status"), "error",
                                  System.StringComparison.OrdinalIgnoreCase);

            // Batch contract: a failure_count>0 (or a zero success_count) turns the result into
            // an overall error even though some items may have landed. Absent counts leave
            // single-item tools (create/delete) untouched.
            int? failures = res.Value<int?>("failure_count");
            int? successes = res.Value<int?>("success_count");
            // Both counts must be present. For example, 2 failures and 3 successes give "2 of 5
            // item(s) failed", and 0 and 0 give "batch produced no results".
            bool batchFailed = failures.HasValue && successes.HasValue
                               && (failures.Value > 0 || successes.Value == 0);

            if (explicitFalse || hasError || batchFailed || statusError)
            {
                string msg;
                // Message priority is: the top-level error, then the first per-item error or count
                // message for a batch, then message, then a generic fallback.
                if (hasError) msg = error;
                else if (batchFailed)
                    msg = FirstBatchError(res)
                          ?? (failures.Value > 0
                                ? failures.Value + " of " + (successes.Value + failures.Value) + " item(s) failed"
                                : "batch produced no results");
                else msg = res.Value<string>("message") ?? "operation failed";
                // Every failure shape maps to the single code gh_failed; the detail is carried
                // only in the message.
                return ToolResult.Fail(msg, "gh_failed");
            }

            return new ToolResult
            {
                ok = true,
                summary = res.Value<string>("message") ?? Compact(res),
                objectIds = CollectIds(res)
            };
        }

        private static string FirstBatchError(JObject res)
        {
            if (res["errors"] is JArray errs)
                foreach (JToken e in errs)
                    if (e is JObject eo)
                    {
                        string em = eo.Value<string>("error");
                        if (!string.IsNullOrEmpty(em)) return em;
                    }
            return null;
        }

        /// <summary>
        /// Ids are gathered from top-level fields, id arrays, per-item fields in known lists, and
        /// alias values, in that order; duplicates are kept.
        /// </summary>
        private static List<string> CollectIds(JObject res)
        {
            var ids = new List<string>();
            foreach (string k in new[] { "instance_id", "deleted_id", "id" })
            {
                string id = res.Value<string>(k);
                if (!string.IsNullOrEmpty(id)) ids.Add(id);
            }
            foreach (string k in new[] { "object_ids", "guids", "instance_ids", "deleted_ids" })
                if (res[k] is JArray arr)
                    foreach (JToken id in arr) { string s = (id)?.ToString(); if (!string.IsNullOrEmpty(s)) ids.Add(s); }
            foreach (string k in new[] { "components", "operations", "positions", "created", "groups", "objects" })
                if (res[k] is JArray arr)
                    foreach (JToken item in arr)
                        foreach (string f in new[] { "instance_id", "target_id", "deleted_id", "id" })
                        {
                            string id = (item is JObject io ? io[f] : null)?.ToString();
                            if (!string.IsNullOrEmpty(id)) ids.Add(id);
                        }
            if (res["aliases"] is JObject aliases)
                foreach (JProperty p in aliases.Properties())
                { string id = (p.Value)?.ToString(); if (!string.IsNullOrEmpty(id)) ids.Add(id); }
            return ids;
        }

        private static readonly string[] _dropFromSummary = { "image_data", "image", "thumbnail", "png", "base64" };

        private static string Compact(JObject res)
        {
            JObject trimmed = (JObject)res.DeepClone();
            foreach (string field in _dropFromSummary)
                if (trimmed[field] != null) trimmed[field] = "[omitted]";
            string s = trimmed.ToString(Formatting.None);
            // For example, a 1000-character compact JSON keeps its first 800 characters followed
            // by the truncation marker.
            return s.Length <= 800 ? s : s.Substring(0, 800) + " …[truncated]";
        }
    }
}
