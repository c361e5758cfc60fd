namespace RhinoAIRender.Agent.Staged
{
    /// <summary>
    /// What one staged intent does. The lower-cased name goes into reject rows.
    /// </summary>
    public enum StagedIntentKind
    {
        Add,
        Delete,
        Replace
    }
}
