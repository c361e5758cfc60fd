namespace RhinoAIRender.Agent.Materials
{
    /// <summary>
    /// Outcome of one <see cref="IMaterialFetcher.FetchAsync"/> download.
    /// </summary>
    public enum FetchStatus
    {
        Ok,
        Failed,
        // Cancellation and connect timeouts both end here.
        Timeout,
        // More bytes than the caller's limit, declared or received.
        TooLarge
    }
}
