using Rhino;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Captures and resolves the serial of the document a tool operation is pinned to.
    /// </summary>
    internal static class DocPin
    {
        /// <summary>Capture the active document serial on the main thread, or null.</summary>
        public static uint? Capture()
        {
            return RhinoMainThread.Invoke(
                () => RhinoDoc.ActiveDoc?.RuntimeSerialNumber);
        }

        /// <summary>
        /// Captures the active document serial right here. Only succeeds on the main thread; the
        /// answer reflects the state observed at this moment.
        /// </summary>
        public static DocPinOutcome TryCaptureHere(out uint serial)
        {
            serial = 0;
            // Off the main thread, the answer is NotOnMainThread and no capture is attempted.
            if (Rhino.RhinoApp.InvokeRequired) return DocPinOutcome.NotOnMainThread;
            var active = RhinoDoc.ActiveDoc;
            if (active == null) return DocPinOutcome.NoActiveDoc;
            serial = active.RuntimeSerialNumber;
            return DocPinOutcome.Captured;
        }

        /// <summary>
        /// Resolves a captured document serial on the main thread. Refuses (with a visible log line and a
        /// matching error result) when the document closed mid-loop or the user has since switched to a
        /// different active document — the captured serial is the contract, not "whatever is active now".
        /// </summary>
        public static bool TryEnter(uint targetDocSerial, out RhinoDoc doc, out ToolResult refusal)
        {
            // A document that has been closed resolves to null even if another document is now
            // active.
            doc = RhinoDoc.FromRuntimeSerialNumber(targetDocSerial);
            if (doc == null)
            {
                RhinoApp.WriteLine("[DesignToolbox] refused to run the tool: the document this operation was started for has been closed.");
                refusal = ToolResult.Fail("no active document", "no_active_doc");
                return false;
            }
            var active = RhinoDoc.ActiveDoc;
            // The target may exist yet not be active; that case is refused too, and doc is reset
            // to null so the caller cannot use it.
            if (active == null || active.RuntimeSerialNumber != targetDocSerial)
            {
                doc = null;
                RhinoApp.WriteLine("[DesignToolbox] refused to run the tool: the document that started this operation is no longer the active document.");
                // This maps to the "busy" advice, which tells the model to wait and retry.
                refusal = ToolResult.Fail("the document is not accepting changes right now; try again", "busy");
                return false;
            }
            refusal = null;
            return true;
        }
    }
}
