/*
 * Shrinks a ToolResult in place until its UTF-8 JSON serialization fits maxBytes, applying lossier
 * steps in turn and re-measuring with Bytes after each. Structured data is cut down to any
 * rollback object, then summary is cut, objectIds halved, error cut, and data finally dropped. The
 * result can still exceed the budget if the remaining fields are large.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent
{
    public static class ToolResultBudgeter
    {
        /// <summary>
        /// Shrink strips this marker before each re-cut, so repeated passes never stack it.
        /// </summary>
        private const string TruncationMarker = " …[truncated]";

        private static int Bytes(ToolResult r)
        {
            return Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(r));
        }

        public static ToolResult Fit(ToolResult r, int maxBytes)
        {
            if (r == null)
                return null;
            if (Bytes(r) <= maxBytes)
                return r;

            if (r.data != null)
            {
                JObject rollback = r.data["rollback"] as JObject;
                JObject kept = null;
                if (rollback != null)
                {
                    kept = new JObject();
                    kept["rollback"] = rollback;
                }
                // This mutates the caller's object.
                r.data = kept;
                r.summary = r.summary + " [structured data omitted: result too large"
                    + (rollback == null ? "]" : "; rollback diagnostics kept]");
                if (Bytes(r) <= maxBytes)
                    return r;
            }

            Shrink(() => r.summary, s => r.summary = s, () => Bytes(r) > maxBytes);

            if (Bytes(r) > maxBytes && r.objectIds != null && r.objectIds.Count > 0)
            {
                int count = r.objectIds.Count;
                while (count > 0 && Bytes(r) > maxBytes)
                {
                    // Halving runs 10 ids to 5, 2, 1, 0; each pass appends another note to a
                    // summary that is no longer shrunk.
                    count /= 2;
                    r.objectIds = r.objectIds.GetRange(0, count);
                    r.summary = r.summary + " [" + count + " of many ids; result truncated]";
                }
            }

            Shrink(() => r.error, s => r.error = s, () => Bytes(r) > maxBytes);

            if (Bytes(r) > maxBytes && r.data != null)
                r.data = null;

            return r;
        }

        private static void Shrink(Func<string> get, Action<string> set, Func<bool> over)
        {
            if (string.IsNullOrEmpty(get()))
                return;

            while (over())
            {
                string text = get();
                if (string.IsNullOrEmpty(text))
                    return;
                if (text.EndsWith(TruncationMarker))
                    text = text.Substring(0, text.Length - TruncationMarker.Length);

                // The 13-char marker is reserved: 5000 chars keeps 2500, 100 chars keeps 86, and
                // 14 or fewer gives keep <= 0.
                int keep = Math.Min(text.Length > 2048 ? text.Length / 2 : text.Length - 1,
                    text.Length - TruncationMarker.Length - 1);
                // It stops here even if still over budget.
                if (keep <= 0)
                {
                    set(TruncationMarker.Trim());
                    return;
                }
                set(text.Substring(0, keep) + TruncationMarker);
            }
        }
    }
}
