using System.Collections.Generic;

namespace RhinoAIRender.Agent.Materials
{
    /// <summary>
    /// The rendering-relevant state of one live material, read back for <see cref="MaterialDrift.Extract"/>.
    /// Colours are RGBA in 0..1.
    /// </summary>
    public interface IMaterialReadback
    {
        bool IsPhysicallyBased { get; }
        float[] BaseColor { get; }
        float[] Emission { get; }
        IReadOnlyDictionary<string, double> Scalars { get; }
        IEnumerable<TextureReadback> Textures { get; }
    }
}
