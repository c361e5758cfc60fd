namespace RhinoAIRender.Agent.Materials
{
    /// <summary>
    /// Turns a DirectX-convention normal map into an OpenGL one (green channel flipped), written as a
    /// PNG at <c>dstPath</c>. Throws on failure.
    /// </summary>
    public interface INormalMapConverter
    {
        void ConvertDirectXToOpenGl(string srcPath, string dstPath);
    }
}
