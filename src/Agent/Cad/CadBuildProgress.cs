/*
 * Turns one stage progress beat into a one-line JavaScript call for the host page, or returns null
 * when the beat is malformed, cannot be serialized or would exceed MaxScriptChars.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Cad
{
    public static class CadBuildProgress
    {
        public const string Stage = "cad_stage";
        public const string StateStart = "start";
        public const string StateDone = "done";
        public const int MaxScriptChars = 8000;

        private static readonly JsonSerializerSettings PayloadJson = new JsonSerializerSettings
        {
            StringEscapeHandling = StringEscapeHandling.EscapeHtml,
            Formatting = Formatting.None,
        };

        public static string BuildStageScript(string id, string stageId, string op,
                                              int index, int total, string state,
                                              long ms, JObject metrics)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(stageId) || string.IsNullOrEmpty(op)) return null;
            if (state != StateStart && state != StateDone) return null;
            // The index must satisfy 0 <= index < total; index 3 with total 3 is rejected, as is
            // any total below 1.
            if (index < 0 || total < 1 || index >= total) return null;
            var p = new JObject
            {
                ["id"]    = id,
                ["stage"] = Stage,
                ["stage_id"] = stageId,
                ["op"]    = op,
                ["index"] = index,
                ["total"] = total,
                ["state"] = state,
                ["ms"]    = ms < 0 ? 0 : ms,
            };
            if (state == StateDone && metrics != null) p["metrics"] = metrics;
            string body;
            try { body = JsonConvert.SerializeObject(p, PayloadJson); }
            catch { return null; }
            // The guard makes the statement evaluate to false and do nothing on a page that has
            // not defined the progress handler.
            string script = "window.__rhinoAgentProgress && window.__rhinoAgentProgress(" + body + ");";
            // An oversized script is dropped whole rather than cut, since a cut would leave
            // invalid JSON.
            return script.Length > MaxScriptChars ? null : script;
        }
    }
}
