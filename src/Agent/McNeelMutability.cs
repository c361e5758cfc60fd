namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Whether a mcneel-lane tool only reads or changes the Grasshopper canvas.
    /// </summary>
    public enum McNeelMutability
    {
        ReadOnly,
        MutatesGh
    }
}
