/*
 * Lists and counts a document's objects with one fixed filter: normal, locked, hidden, active and
 * reference objects plus lights, leaving out deleted objects, grips and phantoms.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace RhinoAIRender.Agent
{
    internal static class DocObjectEnumeration
    {
        internal static ObjectEnumeratorSettings VisibleObjects()
        {
            return new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true,
                ActiveObjects = true,
                ReferenceObjects = true,
                DeletedObjects = false,
                IncludeLights = true,
                IncludeGrips = false,
                IncludePhantoms = false
            };
        }

        internal static IReadOnlyList<RhinoObject> ListVisible(RhinoDoc doc)
        {
            // A null document yields an empty list, so CountVisible returns 0 instead of throwing.
            if (doc == null)
                return new List<RhinoObject>();
            // Null entries from the enumerator are removed before the list is built.
            return doc.Objects.GetObjectList(VisibleObjects()).Where(o => o != null).ToList();
        }

        internal static int CountVisible(RhinoDoc doc)
        {
            return ListVisible(doc).Count;
        }
    }
}
