using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Staged
{
    /// <summary>
    /// Document access for <see cref="StagedWriteCommitter"/>, so the committer stays free of Rhino.
    /// Any member may throw; the committer wraps every call.
    /// </summary>
    public interface IStagedDocWriter
    {
        /// <summary>Facts about a staged geometry; <paramref name="coerced"/> is what Add/Replace take.</summary>
        StagedGeometryFacts Inspect(object geometry, bool measure, out object coerced);

        /// <summary>Leaf layer index; -2 when <paramref name="expired"/> tripped, other negatives on failure.</summary>
        int EnsureLayerPath(string path, Func<bool> expired);

        bool Exists(string id);

        /// <summary>The new object's id, or null when the document refused it.</summary>
        string Add(object coerced, int layerIndex, string name, Dictionary<string, string> attrs);

        bool Delete(string id);

        bool Replace(string id, object coerced);

        /// <summary>The written object as read back, or null when it is missing.</summary>
        StagedWrittenObject ReadBack(string id);
    }
}
