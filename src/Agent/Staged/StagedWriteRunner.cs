using System;
using Rhino;
using Rhino.DocObjects;
using RhinoAIRender.Agent.Materials;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Staged
{
    /// <summary>
    /// Attaches run_cad_script's result to the event ActionDispatcher declared: a commit, a rejection, or
    /// a discard with the staged-write report. A declared-staged failure never reports objects as written.
    /// </summary>
    internal static class StagedWriteRunner
    {
        /// <summary>The AppDomain key both this runner and the script's fallback check agree on.</summary>
        public const string AppDomainKey = "DesignToolbox.dtb";

        /// <summary>Validate, commit atomically (or discard with a named code), build data.staged.</summary>
        public static ToolResult Complete(RhinoDoc doc, StagedWriter dtb, UndoGuard.DocState before,
                                          ToolResult scriptResult)
        {
            if (scriptResult == null) return null;
            // With no staging calls there is nothing to commit, and the script's own result stands
            // as direct.
            if (dtb == null || !dtb.Session.Used)
            {
                // Staged writing never engaged: direct is the whole truth.
                scriptResult.write_mode = WriteModeDecision.Direct;
                return scriptResult;
            }

            // The direct check must run before the commit; afterwards the staged objects would
            // themselves look like a direct change.
            string dc   = DirectCheck(doc, before);        // measured on the MAIN thread (doc access is not)
            var    mode = WriteModeDecision.Decide(stagedUsed: true, directCheck: dc);
            var    writer = new StagedDocWriter(doc);
            // The validation context is captured here on the main thread so the committer works
            // only from this snapshot.
            StagedValidationContext ctx = writer.Context(); // MainThread: the committer NEVER queries Rhino itself

            var clock = System.Diagnostics.Stopwatch.StartNew();
            StagedWriteOutcome outcome = StagedWriteCommitter.Run(
                dtb.Session, writer, ctx, StagedWriteCommitter.DefaultValidateBudgetMs, StagedWriteCommitter.DefaultCommitBudgetMs,
                StagedWriteCommitter.DefaultReadbackBudgetMs, () => clock.ElapsedMilliseconds, null);

            var report = StagedWriteReport.Build(outcome, dc);

            // On failure the script's own result is dropped entirely, so no object id from it can
            // be reported as written.
            if (!outcome.Ok)
            {
                // The document gained NOTHING. Recording the block on a failure result is what keeps the
                // caller's count from being guessed away.
                ToolResult failed = ToolResult.Fail(outcome.Error, outcome.Code);
                failed.write_mode = mode;
                failed.data = new JObject { [StagedWriteReport.Key] = report };
                return failed;
            }

            scriptResult.write_mode = mode;
            if (scriptResult.objectIds == null) scriptResult.objectIds = new System.Collections.Generic.List<string>();
            // Committed ids are appended after any ids the script already reported.
            foreach (string id in outcome.Ids) scriptResult.objectIds.Add(id);
            if (scriptResult.data == null) scriptResult.data = new JObject();
            scriptResult.data[StagedWriteReport.Key] = report;
            string stagedSummary = StagedWriteReport.Summary(outcome, mode);
            // The staged summary is joined to any existing script summary, never replacing it.
            scriptResult.summary = string.IsNullOrEmpty(scriptResult.summary)
                ? stagedSummary : scriptResult.summary + " | " + stagedSummary;

            // A redraw failure must not turn a successful commit into a failed result.
            try { doc.Views.Redraw(); } catch { }
            return scriptResult;
        }

        /// <summary>The script FAILED (undo path / script error / non-finite result): it never committed, so
        /// everything it thinks it wrote is already gone. Say precisely that — chat confirming objects that
        /// do not exist is the worst outcome this pipeline exists to prevent.</summary>
        public static ToolResult Failed(RhinoDoc doc, StagedWriter dtb, UndoGuard.DocState before, ToolResult failure)
        {
            if (failure == null) return null;
            // Without staging calls, a failure is reported exactly as a direct run would report
            // it.
            if (dtb == null || !dtb.Session.Used) { failure.write_mode = WriteModeDecision.Direct; return failure; }
            string dc = DirectCheck(doc, before);
            failure.write_mode = WriteModeDecision.Decide(stagedUsed: true, directCheck: dc);
            if (failure.data == null) failure.data = new JObject();
            // The discarded block names how many calls were lost, so the caller does not count
            // them as written.
            failure.data[StagedWriteReport.Key] = StagedWriteReport.Discarded(dtb.Session, dc);
            return failure;
        }

        // Compares the document before and after the script: invalid dimensions make the check blind,
        // a change the undo guard would act on marks it changed. Any failure is reported as blind.
        private static string DirectCheck(RhinoDoc doc, UndoGuard.DocState before)
        {
            try
            {
                var after = UndoGuard.Snapshot(doc);
                // A count change between snapshots is treated as making the check blind, not as a
                // detected change.
                bool blind = UndoGuard.InvalidDimensions(before, after) != null;
                bool changed = UndoGuard.ShouldUndo(before, after);
                return WriteModeDecision.DirectCheck(blind: blind, changed: changed);
            }
            catch
            {
                // Any exception yields blind, never clean, so an unknown state is never presented
                // as untouched.
                return WriteModeDecision.CheckBlind;
            }
        }
    }
}
