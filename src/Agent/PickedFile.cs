namespace RhinoAIRender.Agent
{
    // One file the user picked with the upload control. Each carries a status, so a rejection is
    // counted rather than silently dropped.
    internal sealed class PickedFile
    {
        internal PickedFile(PickedFileStatus status, byte[] bytes = null, string contentType = null)
        {
            Status = status;
            Bytes = bytes;
            ContentType = contentType;
        }

        internal PickedFileStatus Status { get; }
        internal byte[] Bytes { get; }
        internal string ContentType { get; }
    }

    internal sealed class PickedImagesOutcome
    {
        /// <summary>
        /// Empty arrays by default, so a consumer can count without a null check.
        /// </summary>
        internal string[] ImageUrls { get; set; } = new string[0];
        internal string[] CanonicalUrls { get; set; } = new string[0];
        /// <summary>
        /// Each rejection kind is counted separately, so a file dropped from the URL list is still
        /// accounted for.
        /// </summary>
        internal int Rejected { get; set; }
        internal int Oversize { get; set; }
        internal int Failed { get; set; }
    }
}
