namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// How deleting the previous build of an import ended (carried by <see cref="CadDeleteOutcome"/>).
    /// Failed: the document could not be read, or a delete threw or was refused.
    /// TimedOut: the budget ran out first; the objects deleted so far are still counted.
    /// </summary>
    public enum CadDeleteResult
    {
        Ok,
        Failed,
        TimedOut
    }
}
