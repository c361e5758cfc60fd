namespace RhinoAIRender.Agent.Materials
{
    /// <summary>
    /// Result of <see cref="MaterialDrift.Decide"/>: no mapped material, a mapped material whose
    /// fingerprint drifted, or one that can be reused as it is.
    /// </summary>
    public enum MaterialReuseDecision
    {
        Create,
        CreateAfterDrift,
        Reuse
    }
}
