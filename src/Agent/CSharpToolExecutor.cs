/*
 * Execute rejects an empty script, then does all document work inside one main-thread call. It
 * pins the target document, opens an undo record, snapshots a baseline, publishes a StagedWriter
 * under a shared AppDomain key, writes the script to a temp file and runs it. Captured
 * command-window lines are filtered and scanned for the first error or cancel line. The result is
 * then routed through StagedWriteRunner.Failed or Complete with the same writer and baseline. Once
 * the writer is published, the finally block clears it, closes the undo record and rolls back
 * unless completion succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Rhino;
using RhinoAIRender.Agent.Staged;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Runs model-written C# (plain RhinoCommon) against the pinned document: the code is written to a
    /// temporary file and executed through the ScriptEditor with <c>-ScriptEditor _Run "&lt;path&gt;"</c>.
    /// The command-window output is captured to detect errors and cancellation, and the run is wrapped
    /// in an undo record that is rolled back when the script does not complete.
    /// </summary>
    public class CSharpToolExecutor
    {
        public ToolResult Execute(string code, uint targetDocSerial)
        {
            if (string.IsNullOrEmpty(code))
                return ToolResult.Fail("empty script", "empty_script");

            UndoGuard.RollbackResult rollback = default;
            bool recordClosed = true;
            // The lambda assigns rollback and recordClosed, and C# evaluates arguments left to
            // right, so each wrapper reads them only after RhinoMainThread.Invoke has produced the
            // lambda's result; on the early refusals both keep their initial values.
            return UndoGuard.ApplyRecordCloseFailure(
                UndoGuard.ApplyRollbackFailure(RhinoMainThread.Invoke(() =>
                {
                    // A closed or no-longer-active target returns the refusal before any file,
                    // writer or undo record exists.
                    if (!DocPin.TryEnter(targetDocSerial, out var doc, out var refused))
                        return refused;
                    // `// #! csharp` marks the file as C# for the script editor.
                    if (!code.TrimStart().StartsWith("// #! csharp"))
                        code = "// #! csharp\n" + code;

                    uint undoSerial = UndoGuard.BeginUndoRecordWithRecovery(doc, "AI: C# script tool", out string cannotRollBackNotice);
                    // Without an open undo record a failed script could not be undone, so the tool
                    // refuses here, before anything is written.
                    if (!UndoGuard.CanMutate(undoSerial))
                    {
                        RhinoApp.WriteLine("[DesignToolbox] refused to run the C# script tool: Rhino did not open an undo record, so the change could not be rolled back on failure. Check that undo is enabled in Rhino options. " + cannotRollBackNotice);
                        return UndoGuard.UndoUnavailable();
                    }
                    bool completed = false;
                    UndoGuard.DocState baseline = UndoGuard.Snapshot(doc);
                    string path = Path.Combine(Path.GetTempPath(), $"rhino_ai_{Guid.NewGuid():N}.cs");
                    // The staging writer is made available to the script for the duration of the run.
                    var staged = new StagedWriter();
                    // Cleared again in finally, so the slot holds this writer only while the run
                    // is inside try.
                    AppDomain.CurrentDomain.SetData(StagedWriteRunner.AppDomainKey, staged);
                    try
                    {
                        File.WriteAllText(path, code);
                        RhinoApp.WriteLine("[DesignToolbox] Running script - if Rhino stops responding, press Esc to try to interrupt.");

                        PerfLog.BeginCommandCapture();
                        RhinoApp.CommandWindowCaptureEnabled = true;
                        bool ok = RhinoApp.RunScript(doc.RuntimeSerialNumber, $"-ScriptEditor _Run \"{path}\"", false);

                        // Passing true clears the capture buffer as it is read, so the next
                        // capture starts empty.
                        string[] captured = RhinoApp.CapturedCommandWindowStrings(true);
                        RhinoApp.CommandWindowCaptureEnabled = false;
                        PerfLog.EndCommandCapture();
                        captured ??= Array.Empty<string>();

                        int errorIndex = -1;
                        int cancelIndex = -1;
                        var kept = new List<string>();
                        foreach (string raw in captured)
                        {
                            string line = raw ?? "";
                            if (CommandOutputFilter.ShouldDrop(line))
                                continue;
                            // Indexes are positions in kept, taken before the Add, so Tail starts
                            // at the marker line itself; only the first marker of each kind is
                            // recorded.
                            if (errorIndex < 0 && IsErrorMarker(line)) errorIndex = kept.Count;
                            if (cancelIndex < 0 && IsCancelMarker(line)) cancelIndex = kept.Count;
                            kept.Add(line);
                        }

                        if (errorIndex >= 0)
                            return StagedWriteRunner.Failed(doc, staged, baseline,
                                ToolResult.Fail(Tail(kept, errorIndex), "csharp_error"));
                        if (cancelIndex >= 0)
                            return StagedWriteRunner.Failed(doc, staged, baseline,
                                ToolResult.Fail("the C# script did not complete (cancelled or interrupted): " + Tail(kept, cancelIndex), "csharp_error"));
                        // Tail(kept, 0) appends the whole filtered output, or nothing when kept is
                        // empty.
                        if (!ok)
                            return StagedWriteRunner.Failed(doc, staged, baseline,
                                ToolResult.Fail("the C# script did not complete: Rhino reported the script command as failed or cancelled (it may have been interrupted with Esc). " + Tail(kept, 0), "csharp_error"));

                        doc.Views.Redraw();
                        string output = string.Join("\n", kept);
                        // Caps the success summary at 4000 characters plus an ellipsis; empty
                        // output becomes the fixed "C# script ran." text.
                        if (output.Length > 4000) output = output.Substring(0, 4000) + "…";
                        ToolResult completion = StagedWriteRunner.Complete(doc, staged, baseline,
                            new ToolResult { ok = true, summary = string.IsNullOrEmpty(output) ? "C# script ran." : output });
                        // completed follows Complete's verdict, so a run that printed no error but
                        // fails completion is still rolled back in finally.
                        completed = completion.ok;
                        return completion;
                    }
                    catch (Exception ex)
                    {
                        // The exception may come after capture was switched on, so it is switched
                        // off here; each step swallows its own failure so the original exception's
                        // message is returned.
                        try { RhinoApp.CommandWindowCaptureEnabled = false; } catch { }
                        try { PerfLog.EndCommandCapture(); } catch { }
                        return StagedWriteRunner.Failed(doc, staged, baseline, ToolResult.Fail(ex.Message, "csharp_error"));
                    }
                    finally
                    {
                        try { AppDomain.CurrentDomain.SetData(StagedWriteRunner.AppDomainKey, null); } catch { }
                        bool closed = UndoGuard.EndUndoRecordChecked(doc, undoSerial);
                        recordClosed = closed;
                        // Every non-completed path, the catch included, rolls back against the
                        // same baseline and undo serial, passing whether the record closed.
                        if (!completed)
                            rollback = UndoGuard.RollbackIfChanged(doc, baseline, undoSerial, closed);
                        // Deletion runs after 15 seconds and is not awaited; a failed delete is
                        // ignored and leaves the file in the temp folder.
                        Task.Delay(15000).ContinueWith(_ => { try { File.Delete(path); } catch { } });
                    }
                }),
                    rollback),
                recordClosed);
        }

        /// <summary>
        /// Returns the lines from index to the end, joined by newlines and cut to 1500 characters
        /// plus an ellipsis; an out-of-range index, including 0 on an empty list, gives an empty
        /// string.
        /// </summary>
        private static string Tail(List<string> lines, int index)
        {
            if (lines == null || index < 0 || index >= lines.Count)
                return "";
            string tail = string.Join("\n", lines.GetRange(index, lines.Count - index));
            return tail.Length > 1500 ? tail.Substring(0, 1500) + "…" : tail;
        }

        private static bool IsCancelMarker(string line)
        {
            // Plugin-own "[DesignToolbox] ..." notices are not script output.
            if (string.IsNullOrEmpty(line)) return false;
            if (line.StartsWith(CommandOutputFilter.PluginPrefix, StringComparison.Ordinal)) return false;
            // Matches ignore case, so "Cancelled", "Interrupted" and "Aborted" all count, as would
            // ordinary script text containing those words.
            return line.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("interrupt", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("aborted", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Kept narrow so benign script output cannot trip a false error line.
        private static bool IsErrorMarker(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            // Only "Exception:" is case-sensitive; a line such as "NullReferenceException: ..."
            // matches it.
            return line.StartsWith("Compile Error", StringComparison.OrdinalIgnoreCase)
                || line.IndexOf("error CS", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("Exception:", StringComparison.Ordinal) >= 0
                || line.StartsWith("Unhandled exception", StringComparison.OrdinalIgnoreCase);
        }
    }
}
