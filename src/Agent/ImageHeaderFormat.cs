namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The image type read from a file's header by <see cref="ImageHeaderProbe"/>.
    /// </summary>
    internal enum ImageHeaderFormat
    {
        Unknown,
        Png,
        Jpeg
    }
}
