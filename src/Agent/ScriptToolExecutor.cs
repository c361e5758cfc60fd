using System;
using System.Collections;
using System.Collections.Generic;
using Rhino;
using Rhino.Runtime;
using RhinoAIRender.Agent.Staged;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Runs an agent-authored Python rule script inside Rhino's own embedded Python engine
    /// (RhinoPython - always present, no external Python install step, no port, nothing exposed).
    /// This is the "per-project scripted tool" mechanism: this class is what actually runs the
    /// script when such a tool is called.
    ///
    /// The script gets these in scope before it runs:
    ///   args              - a dict of the tool call's arguments (e.g. args['count'], args['region']).
    ///   dtb               - a staged writer for the script's document writes.
    ///   scriptcontext.doc - bound to the target RhinoDoc, so rhinoscriptsyntax works against it.
    ///
    /// To report back, the script sets (optionally):
    ///   __summary__ - a short human-readable result string
    ///   __ids__     - a GUID string, or a list of GUID strings, of any objects it created
    ///
    /// Safety: it runs on the Rhino UI thread (like every other doc-touching tool here) and IS
    /// undoable - it is wrapped in an Undo record so the whole script is one ctrl+Z, and a
    /// failed run is rolled back.
    /// </summary>
    public class ScriptToolExecutor
    {
        public ToolResult Execute(string script, IDictionary<string, object> args, uint targetDocSerial)
        {
            if (string.IsNullOrEmpty(script)) return ToolResult.Fail("empty script", "empty_script");

            // The rollback outcome and whether the undo record closed are set inside the
            // lambda's finally and applied to its result once it has returned.
            UndoGuard.RollbackResult rollback = default(UndoGuard.RollbackResult);
            // Captured by the lambda and read only after Invoke returns, so both wrappers see the
            // values set in its finally.
            bool recordClosed = true; // set by the finally inside the lambda
            // The rollback wrapper runs first and the record-close wrapper runs on its output;
            // both fold failures into the returned result.
            return UndoGuard.ApplyRecordCloseFailure(
                UndoGuard.ApplyRollbackFailure(
                RhinoMainThread.Invoke<ToolResult>(() =>
                {
                RhinoDoc doc;
                ToolResult refusal;
                // Refuses before any undo record is opened when the requested document cannot be
                // pinned.
                if (!DocPin.TryEnter(targetDocSerial, out doc, out refusal)) return refusal;

                uint undoSerial = UndoGuard.BeginUndoRecordWithRecovery(doc, "AI: script tool", out string undoNote);
                // Without an open undo record a failed script could not be rolled back, so the
                // script is never run.
                if (!UndoGuard.CanMutate(undoSerial))
                {
                    RhinoApp.WriteLine("[DesignToolbox] refused to run the script tool: Rhino did not open an undo record, so the change could not be rolled back on failure. Check that undo is enabled in Rhino options. " + undoNote);
                    return UndoGuard.UndoUnavailable();
                }
                bool completed = false;
                // This snapshot is taken before the script runs; both completion and rollback
                // compare against it.
                UndoGuard.DocState before = UndoGuard.Snapshot(doc);
                StagedWriter staged = null;
                try
                {
                    PythonScript py = PythonScript.Create();
                    // This early return leaves completed false, so the finally still closes the
                    // record and runs the rollback check.
                    if (py == null) return ToolResult.Fail("Python engine unavailable", "python_unavailable");

                    // Expose the args dict.
                    py.SetVariable("args", args ?? new Dictionary<string, object>());
                    // These are preset so that a script which never assigns them still yields the
                    // default summary "done" and an empty id list.
                    py.SetVariable("__summary__", "done");
                    py.SetVariable("__ids__", new List<string>());
                    staged = new StagedWriter();
                    py.SetVariable("dtb", staged);
                    // Bind scriptcontext.doc to the pinned document before the user script runs,
                    // so rhinoscriptsyntax reads and writes that document.
                    py.SetVariable("__dtb_active_doc__", doc);
                    // Runs in the same engine before the user script so that scriptcontext.doc
                    // already points at the pinned document.
                    py.ExecuteScript("import scriptcontext\nscriptcontext.doc = __dtb_active_doc__");
                    // RhinoPython's API has no intra-script cancel token: a rule that never
                    // returns keeps running until the user interrupts it.
                    RhinoApp.WriteLine("[DesignToolbox] Running script - if Rhino stops responding, press Esc to try to interrupt.");
                    py.ExecuteScript(script);

                    string summary = (py.GetVariable("__summary__") as string) ?? "done";
                    List<string> ids = new List<string>();
                    object idsVar = py.GetVariable("__ids__");
                    // A single string becomes one id; any other enumerable is flattened, with null
                    // entries skipped.
                    if (idsVar is string s) { if (!string.IsNullOrEmpty(s)) ids.Add(s); }
                    else if (idsVar is IEnumerable en) foreach (object o in en) if (o != null) ids.Add(o.ToString());

                    doc.Views.Redraw();
                    ToolResult result = StagedWriteRunner.Complete(doc, staged, before, new ToolResult { ok = true, summary = summary, objectIds = ids });
                    // Only a successful completion skips the rollback in the finally; a failed
                    // Complete still rolls back.
                    completed = result.ok;
                    return result;
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    if (ex.InnerException != null) msg += " | " + ex.InnerException.Message;
                    // The error message is capped at 1500 characters so a long traceback does not
                    // flood the tool result.
                    if (msg.Length > 1500) msg = msg.Substring(0, 1500) + "…";
                    return StagedWriteRunner.Failed(doc, staged, before, ToolResult.Fail("script error: " + msg, "script_error"));
                }
                finally
                {
                    // Closes the record on every path, including early returns, before the
                    // rollback check uses its closed state.
                    bool closed = UndoGuard.EndUndoRecordChecked(doc, undoSerial);
                    recordClosed = closed;
                    if (!completed) rollback = UndoGuard.RollbackIfChanged(doc, before, undoSerial, closed);
                }
                }, "/src/RhinoAIRender/Agent/ScriptToolExecutor.cs", "Execute"),
                    rollback),
                recordClosed);
        }
    }
}
