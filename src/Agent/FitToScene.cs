namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The fit_to_scene option as parsed by <see cref="FitToScenePolicy.Parse"/>.
    /// </summary>
    internal enum FitToScene
    {
        Auto,
        Never,
        Always
    }
}
