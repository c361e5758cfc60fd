namespace RhinoAIRender.Agent
{
    /// <summary>
    /// What <see cref="ImportDownloadPump.CopyAsync"/> copied: the byte total, how much of the head
    /// buffer was filled, and whether it stopped because the limit was passed.
    /// </summary>
    internal sealed class ImportDownloadResult
    {
        internal long Total { get; set; }
        internal int HeadLen { get; set; }
        internal bool TooLarge { get; set; }
    }
}
