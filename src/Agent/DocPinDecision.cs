namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Decides whether a chat round has to capture its document pin in the background: only when
    /// the capture could not be made because the caller was not on the Rhino main thread.
    /// </summary>
    internal static class DocPinDecision
    {
        internal static bool ShouldCaptureInBackground(DocPinOutcome outcome)
        {
            // NoActiveDoc is not retried in the background, because another attempt would find
            // nothing to pin.
            return outcome == DocPinOutcome.NotOnMainThread;
        }
    }
}
