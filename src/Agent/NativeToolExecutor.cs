/*
 * Runs the one native tool, rhino_create_box. It reads and bounds the size, then on Rhino's main
 * thread pins the target document and opens an undo record, refusing the change if no record
 * opens. It adds a cube centred on the world origin and closes the record in finally; the wrapper
 * reports whether that close succeeded.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RhinoAIRender.Agent
{
    // Executes the narrow set of native (non-MCP) tools the model may request.
    public class NativeToolExecutor : IAgentToolExecutor
    {
        public bool CanHandle(string toolName)
        {
            return toolName == "rhino_create_box";
        }

        public ToolResult Execute(string toolName, IDictionary<string, object> args, uint targetDocSerial)
        {
            if (toolName != "rhino_create_box") return ToolResult.Fail("unsupported tool", "unsupported_tool");

            double size = 10.0;
            object sz;
            // double.TryParse sets size to 0 on failure, so an input such as "abc" becomes 0 here
            // and is reset to 10 on the next line.
            if (args != null && args.TryGetValue("size", out sz) && sz != null) double.TryParse(sz.ToString(), out size);
            // Only sizes in the range (0, 1000] are kept. For example, 1500 or -2 both become 10.
            if (size <= 0 || size > 1000) size = 10.0;

            // Record-close outcome, stored before the wrapper that reports it.
            bool recordClosed = true;
            // C# evaluates arguments left to right, so Invoke, including the finally that assigns
            // recordClosed, completes before recordClosed is read as the second argument.
            return UndoGuard.ApplyRecordCloseFailure(RhinoMainThread.Invoke(() =>
            {
                Rhino.RhinoDoc doc;
                ToolResult refusal;
                if (!DocPin.TryEnter(targetDocSerial, out doc, out refusal)) return refusal;
                // Recover any record a previous failure left open before starting this turn's record.
                uint undoRecord = UndoGuard.BeginUndoRecordWithRecovery(doc, "AI: create box", out var undoNote);
                if (!UndoGuard.CanMutate(undoRecord))
                {
                    Rhino.RhinoApp.WriteLine("[DesignToolbox] refused to create the box: Rhino did not open an undo record, so the change could "
                        + "not be rolled back on failure. Check that undo is enabled in Rhino options. " + undoNote);
                    return UndoGuard.UndoUnavailable();
                }
                try
                {
                    double half = size / 2.0;
                    // For size 10, half is 5, so the box spans -5 to 5 on each axis in the world
                    // XY plane.
                    var box = new Box(Plane.WorldXY, new Interval(-half, half), new Interval(-half, half), new Interval(-half, half));
                    Guid id = doc.Objects.AddBox(box);
                    doc.Views.Redraw();
                    // AddBox returns Guid.Empty on failure. The redraw has already run, and the
                    // finally still closes the undo record.
                    if (id == Guid.Empty) return ToolResult.Fail("failed to add box", "add_failed");
                    return new ToolResult { ok = true, summary = $"Created a {size}-unit box.", objectIds = new List<string> { id.ToString() } };
                }
                finally
                {
                    // Runs on the success path and the add-failure path. The undo refusal returns
                    // before the try, so it does not reach this line.
                    recordClosed = UndoGuard.EndUndoRecordChecked(doc, undoRecord);
                }
            }), recordClosed);
        }
    }
}
