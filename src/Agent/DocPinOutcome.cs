namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Result of <see cref="DocPin.TryCaptureHere"/>.
    /// </summary>
    internal enum DocPinOutcome
    {
        Captured,
        NoActiveDoc,
        NotOnMainThread
    }
}
