namespace RhinoAIRender.Agent.Materials
{
    /// <summary>
    /// Embeds one file into the document so it is saved with it; false on failure.
    /// </summary>
    public interface IBitmapEmbedder
    {
        bool Embed(string fullPath);
    }
}
