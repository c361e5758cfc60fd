namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The next host step the fullscreen state machine asks for. <see cref="None"/> leaves the
    /// window as it is.
    /// </summary>
    internal enum FullscreenStep
    {
        None,
        /// <summary>The page is stably fullscreen: the host window takes its screen.</summary>
        Enter,
        /// <summary>The host fullscreen ends: the window is put back.</summary>
        Exit,
    }
}
