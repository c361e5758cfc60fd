/*
 * Turns a CallToolResult into a ToolResult. A null call fails at once; otherwise only the first
 * text content block is used. An error result fails with "gh_failed" when the descriptor's
 * category starts with "GH", and with "tool_failed" otherwise. A success is shaped by the
 * descriptor's Projector string: "gh_apply_graph" parses the text as JSON and rebuilds a compact
 * JSON summary, collecting placed ids into objectIds, while "large" and every other value keep the
 * raw text truncated. Str, Esc and Trunc keep the hand-built JSON quoted and bounded.
 */
using System;
using System.Text;
using System.Text.Json;
using RhMcp.Server;

namespace RhinoAIRender.Agent
{
    internal static class McNeelResultProjector
    {
        public static ToolResult Project(McNeelToolDescriptor descriptor, CallToolResult call)
        {
            if (call == null) return ToolResult.Fail("null tool result", "tool_failed");
            string text = FirstText(call) ?? "";
            // A null descriptor gives "tool_failed". A category of "GH1" (or "gh1", since the
            // comparison ignores case) gives "gh_failed".
            string failCode = descriptor != null && descriptor.Category.StartsWith("GH", StringComparison.OrdinalIgnoreCase)
                ? "gh_failed" : "tool_failed";
            if (call.IsError) return ToolResult.Fail(Trunc(text, 800), failCode);
            // A null descriptor or an empty Projector falls through to the default case and gets
            // the 8000-character limit.
            switch (descriptor?.Projector)
            {
                case "gh_apply_graph": return ProjectApplyGraph(text, failCode);
                case "large":          return new ToolResult { ok = true, summary = Trunc(text, 40000) };
                default:               return new ToolResult { ok = true, summary = Trunc(text, 8000) };
            }
        }

        private static ToolResult ProjectApplyGraph(string text, string failCode)
        {
            JsonDocument doc;
            // Text that is not valid JSON becomes a failure carrying its first 400 characters,
            // even though the call itself reported no error.
            try { doc = JsonDocument.Parse(text); }
            catch (JsonException) { return ToolResult.Fail(Trunc(text, 400), failCode); }
            // Every JsonElement read below is only valid while doc is undisposed, so the whole
            // summary is built inside this block.
            using (doc)
            {
                var root = doc.RootElement;
                var r = new ToolResult { ok = true };
                var sb = new System.Text.StringBuilder();
                // The output has the shape
                // {"placed":{"key":"id",...},"errors":[{"key":..,"error":..}],"wires_failed":[{"i":..,"error":..}],"wires_ok":N}.
                // A missing or non-array section leaves an empty object or array.
                sb.Append("{\"placed\":{");
                bool first = true;
                JsonElement placed;
                if (root.TryGetProperty("Placed", out placed) && placed.ValueKind == JsonValueKind.Array)
                {
                    foreach (var p in placed.EnumerateArray())
                    {
                        string key = Str(p, "Key"), id = Str(p, "Id");
                        // A placement with an empty Id is still written under its key but is not
                        // added to objectIds.
                        if (id.Length > 0) r.objectIds.Add(id);
                        if (!first) sb.Append(',');
                        sb.Append('"').Append(Esc(key)).Append("\":\"").Append(Esc(id)).Append('"');
                        first = false;
                    }
                }
                sb.Append('}');
                sb.Append(",\"errors\":[");
                first = true;
                JsonElement placeErrors;
                if (root.TryGetProperty("PlaceErrors", out placeErrors) && placeErrors.ValueKind == JsonValueKind.Array)
                {
                    foreach (var e in placeErrors.EnumerateArray())
                    {
                        if (!first) sb.Append(',');
                        sb.Append("{\"key\":\"").Append(Esc(Str(e, "Key"))).Append("\",\"error\":\"").Append(Esc(Trunc(Str(e, "Error"), 200))).Append("\"}");
                        first = false;
                    }
                }
                sb.Append(']');
                sb.Append(",\"wires_failed\":[");
                first = true;
                int wiresOk = 0;
                JsonElement wires;
                if (root.TryGetProperty("Wires", out wires) && wires.ValueKind == JsonValueKind.Array)
                {
                    foreach (var w in wires.EnumerateArray())
                    {
                        JsonElement okEl;
                        // A wire counts as ok only when "Ok" is the JSON literal true. A missing
                        // "Ok", false, or a string "true" puts it in wires_failed.
                        if (w.TryGetProperty("Ok", out okEl) && okEl.ValueKind == JsonValueKind.True) { wiresOk++; continue; }
                        if (!first) sb.Append(',');
                        // Index is appended without quotes, so a numeric index such as 2 is
                        // written as "i":2.
                        sb.Append("{\"i\":").Append(Str(w, "Index")).Append(",\"error\":\"").Append(Esc(Trunc(Str(w, "Error"), 200))).Append("\"}");
                        first = false;
                    }
                }
                sb.Append("],\"wires_ok\":").Append(wiresOk).Append('}');
                r.summary = sb.ToString();
                return r;
            }
        }

        /// <summary>
        /// Skips null blocks and non-text blocks. It returns null when no text block exists, and
        /// Project turns that into "".
        /// </summary>
        private static string FirstText(CallToolResult call)
        {
            if (call.Content != null)
                foreach (var b in call.Content)
                    if (b != null && b.Type == "text" && b.Text != null) return b.Text;
            return null;
        }
        /// <summary>
        /// A missing property or JSON null gives "", a string gives its unescaped value, and any
        /// other kind gives its raw JSON text; for example true becomes "true".
        /// </summary>
        private static string Str(JsonElement el, string prop)
        {
            JsonElement v;
            if (!el.TryGetProperty(prop, out v)) return "";
            switch (v.ValueKind)
            {
                case JsonValueKind.String: return v.GetString() ?? "";
                case JsonValueKind.Number: return v.GetRawText();
                case JsonValueKind.Null:   return "";
                default:                    return v.GetRawText();
            }
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added before quotes are not doubled
        /// again. CR and LF become spaces so a value stays on one line.
        /// </summary>
        private static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " "); }
        /// <summary>
        /// A longer string keeps max characters plus an ellipsis, so 900 characters with max 800
        /// become 801 characters.
        /// </summary>
        private static string Trunc(string s, int max) { return string.IsNullOrEmpty(s) ? "" : (s.Length > max ? s.Substring(0, max) + "…" : s); }
    }
}
