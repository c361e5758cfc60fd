using System;
using Newtonsoft.Json.Linq;
using RhinoMCPPlugin.Functions;

namespace RhinoAIRender.Agent
{
    public class McpToolExecutor
    {
        private readonly RhinoMCPFunctions _fns = new RhinoMCPFunctions();
        private readonly Lazy<MaterialApplyExecutor> _material =
            new Lazy<MaterialApplyExecutor>(() => new MaterialApplyExecutor());

        public ToolResult Execute(string name, JObject toolParams, uint targetDocSerial)
        {
            // gh_* names belong to McNeelToolExecutor; they are refused here before any dispatch
            // lookup.
            if (!string.IsNullOrEmpty(name) && name.StartsWith("gh_", StringComparison.OrdinalIgnoreCase))
                return ToolResult.Fail("gh_* tools are served by the mcneel lane", "unsupported_tool");
            if (name == "apply_material")
                return _material.Value.Execute(name, toolParams, targetDocSerial);
            // Assigned inside the lambda's finally and read by the outer wrapper after Invoke
            // returns.
            UndoGuard.RollbackResult rollback = default(UndoGuard.RollbackResult);
            // Declared outside the lambda so the outer wrapper sees the value once Invoke returns.
            bool recordClosed = true;
            // Wrapping order: the rollback result is applied first, then the record-close outcome,
            // on the value the main-thread lambda returned.
            return UndoGuard.ApplyRecordCloseFailure(UndoGuard.ApplyRollbackFailure(RhinoMainThread.Invoke(() =>
            {
                Rhino.RhinoDoc doc;
                ToolResult refusal;
                if (!DocPin.TryEnter(targetDocSerial, out doc, out refusal)) return refusal;
                RhinoMCPFunctions.DispatchEntry entry;
                if (!_fns.GetDispatchTable().TryGetValue(name, out entry))
                    return ToolResult.Fail("unknown rhino tool: " + name, "unknown_mcp_tool");

                if (entry.ReadOnly)
                {
                    // Read-only tools open no undo record and get no rollback.
                    try { return ToolResultAdapter.FromGhSuccess(entry.Handler(toolParams ?? new JObject())); }
                    catch (Exception e) { return ToolResult.Fail(e.Message, "mcp_failed"); }
                }

                // The undo record and Redraw stay on Rhino's main thread.
                // Recover any record a previous failure left open before starting this turn's record.
                uint undoRecord = UndoGuard.BeginUndoRecordWithRecovery(doc, "AI: " + name, out var undoNote);
                // Refuse to run the mutation when no record could be opened: if `handler` then throws, there is
                // nothing to roll back to, so the canvas would be left half changed.
                if (!UndoGuard.CanMutate(undoRecord))
                {
                    Rhino.RhinoApp.WriteLine("[DesignToolbox] refused to run '" + name + "': Rhino did not open an undo record, so the change could "
                        + "not be rolled back on failure. Check that undo is enabled in Rhino options. " + undoNote);
                    return UndoGuard.UndoUnavailable();
                }
                // If the result says !ok (a handler may return a JSON failure without throwing),
                // discard what the handler added/cleared rather than keep a half-done record. The record is closed in
                // `finally`, which also runs on return, so the snapshot is taken before the try.
                // `recordClosed` is assigned in that `finally`, which runs after the return value is fixed,
                // and reported through the wrapper below.
                bool mutationOk = false;
                UndoGuard.DocState before = UndoGuard.Snapshot(doc);
                try
                {
                    JObject hr = entry.Handler(toolParams ?? new JObject());
                    doc.Views.Redraw();
                    var result = ToolResultAdapter.FromGhSuccess(hr);
                    mutationOk = result.ok;
                    return result;
                }
                catch (Exception e) { return ToolResult.Fail(e.Message, "mcp_failed"); }
                finally
                {
                    // The record is closed before any rollback, and the close result is passed in
                    // so rollback knows whether the record is closed.
                    bool closed = UndoGuard.EndUndoRecordChecked(doc, undoRecord);
                    recordClosed = closed;
                    if (!mutationOk)
                        rollback = UndoGuard.RollbackIfChanged(doc, before, undoRecord, closed);
                }
            }), rollback), recordClosed);
        }
    }
}
