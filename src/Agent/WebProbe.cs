namespace RhinoAIRender.Agent
{
    // Pure probe core: interprets the script output with no knowledge of the browser host.
    internal static class WebProbe
    {
        // Evaluated by the executor -> raw string. Returns explicit string tokens rather than bare booleans,
        // so the result always arrives as a string.
        internal const string Script = "return (typeof window.__rhinoAgentInit === 'function') ? 'ok' : 'no';";

        internal enum Verdict { Ready, Missing, Unknown }

        // Ordinal token match on the raw script result.
        internal static Verdict Classify(string raw)
        {
            // Empty or null script results are never read as missing, since the probe may simply
            // not have run.
            if (string.IsNullOrEmpty(raw)) return Verdict.Unknown;
            // Substring matching, so any text containing "no" or "ok" counts, including longer
            // words.
            bool saysOk = raw.IndexOf("ok", System.StringComparison.Ordinal) >= 0;
            bool saysNo = raw.IndexOf("no", System.StringComparison.Ordinal) >= 0;
            // A merged/garbled echo contains both tokens -> unreadable, never a fabricated verdict.
            if (saysOk && saysNo) return Verdict.Unknown;
            if (saysOk) return Verdict.Ready;
            if (saysNo) return Verdict.Missing;
            // Text with neither token stays Unknown rather than defaulting to a verdict.
            return Verdict.Unknown;
        }
    }
}
