namespace RhinoAIRender.Agent.Materials
{
    /// <summary>
    /// Turns an opacity texture into a binary mask, written as a PNG at <c>dstPath</c>. Throws on
    /// failure.
    /// </summary>
    public interface IOpacityMaskConverter
    {
        void ConvertToMask(string srcPath, string dstPath);
    }
}
