namespace RhinoAIRender.Agent
{
    // Status of one picked file: a missing or unreadable file is Failed, an empty or non-image
    // file is Rejected, a file over the size limit is Oversize.
    internal enum PickedFileStatus
    {
        Ok,
        Failed,
        Rejected,
        Oversize
    }
}
