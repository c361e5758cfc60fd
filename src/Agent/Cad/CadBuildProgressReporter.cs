using System;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Cad
{
    public sealed class CadBuildProgressReporter : ICadBuildProgress
    {
        private readonly string _id;
        private readonly Action<string> _push;

        /// <summary>
        /// Private so that Create is the only way in and every instance has a non-empty id and a
        /// push target.
        /// </summary>
        private CadBuildProgressReporter(string id, Action<string> push) { _id = id; _push = push; }

        // Null when there is nothing to report to (no build id or no push target).
        // Never throws: a failed post is dropped silently because it must never fail a build.
        public static CadBuildProgressReporter Create(string id, Action<string> push)
        {
            return (string.IsNullOrEmpty(id) || push == null) ? null : new CadBuildProgressReporter(id, push);
        }

        public void Stage(string stageId, string op, int index, int total, string state, long ms, JObject metrics)
        {
            string script = CadBuildProgress.BuildStageScript(_id, stageId, op, index, total, state, ms, metrics);
            // BuildStageScript returns null for bad arguments or an oversized script, so no beat
            // is sent.
            if (script == null) return;                     // invalid beat → silent no-op
            // Any exception from the push target is swallowed so reporting can never abort the
            // build.
            try { _push(script); } catch { }                // failed post → silent drop
        }
    }
}
