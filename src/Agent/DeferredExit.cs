namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The answer of a ticket-validated exit (<see cref="HostFullscreenState.ForceExitDeferred(FullscreenTicket, bool?)"/>).
    /// Only <see cref="Exit"/> lets the caller restore the window; every other value leaves it alone.
    /// </summary>
    internal enum DeferredExit
    {
        /// <summary>The state is closed.</summary>
        Closed,
        /// <summary>The host is not active, or the ticket belongs to another session.</summary>
        Stale,
        /// <summary>A fullscreenchange seen after the ticket was captured supersedes it.</summary>
        Superseded,
        /// <summary>The exit is taken: the caller restores the window and marks the exit.</summary>
        Exit,
    }
}
