using System;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// Document writes of one build, on the main thread inside the caller's undo record.
    /// </summary>
    public interface ICadDocWriter
    {
        /// <summary>
        /// Leaf layer index of the nested path, created as needed; -1 on failure, -2 when
        /// <paramref name="expired"/> tripped.
        /// </summary>
        int EnsureLayerPath(string path, Func<bool> expired);

        /// <summary>Deletes every object an earlier build of this import wrote.</summary>
        CadDeleteOutcome DeletePrevious(string importId, Func<bool> expired);

        /// <summary>
        /// Adds one built solid, stamped with the import and build ids. Returns the new object's
        /// id, or null when the document refused it; <paramref name="bbox"/> is
        /// [minX, minY, minZ, maxX, maxY, maxZ] or null.
        /// </summary>
        string AddSolid(object handle, int layerIndex, string name, string importId, string buildId, out double[] bbox);
    }
}
