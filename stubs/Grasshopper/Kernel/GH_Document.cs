// Stand-in for Grasshopper (inside Rhino 8): the definition document (objects, synchronous solutions, merging,
// the "Definition" archive chunk) and the document server, written for this project's callers.
using GH_IO;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public class GH_Document : GH_ISerializable, IDisposable
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();

        /// <summary>The top-level objects in canvas order.</summary>
        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();

        public int ObjectCount => _objects.Count;

        public bool AddObject(IGH_DocumentObject docObject, bool update, int index = int.MaxValue)
        {
            if (docObject is not GH_DocumentObject obj || _objects.Contains(obj) || obj.Document != null) return false;
            if (FindObject(obj.InstanceGuid, false) != null) obj.NewInstanceGuid();
            if (obj.Attributes == null) obj.CreateAttributes();
            obj.Document = this;
            _objects.Insert(Math.Clamp(index, 0, _objects.Count), obj);
            obj.ExpireSolution(false);
            return true;
        }

        /// <summary>Takes the object out with its wires; what it fed is expired.</summary>
        public bool RemoveObject(IGH_DocumentObject docObject, bool update)
        {
            if (docObject is not GH_DocumentObject obj || !_objects.Remove(obj)) return false;
            IEnumerable<IGH_Param> parameters = obj switch
            {
                IGH_Component c => c.Params.Input.Concat(c.Params.Output),
                IGH_Param p => new[] { p },
                _ => Enumerable.Empty<IGH_Param>(),
            };
            foreach (var p in parameters.ToList())
            {
                p.RemoveAllSources();
                foreach (var recipient in p.Recipients.ToList()) recipient.RemoveSource(p);
            }
            obj.Document = null;
            return true;
        }

        public int RemoveObjects(IEnumerable<IGH_DocumentObject> objectList, bool update)
        {
            int removed = 0;
            foreach (var obj in (objectList ?? Enumerable.Empty<IGH_DocumentObject>()).ToList())
                if (RemoveObject(obj, false)) removed++;
            return removed;
        }

        /// <summary>A top-level object by instance id, or with topLevelOnly false also a component's parameter.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in _objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (!topLevelOnly && obj is IGH_Component c)
                {
                    var p = c.Params.Input.Concat(c.Params.Output).FirstOrDefault(x => x.InstanceGuid == id);
                    if (p != null) return p;
                }
            }
            return null;
        }

        public IGH_Component FindComponent(Guid id) => FindObject(id, true) as IGH_Component;

        public void NewSolution(bool expireAllObjects) => NewSolution(expireAllObjects, GH_SolutionMode.Default);

        /// <summary>Computes every expired object, upstream first, before returning. A loop in the wiring leaves an
        /// error on the object where it closes.</summary>
        public void NewSolution(bool expireAllObjects, GH_SolutionMode mode)
        {
            var active = _objects.OfType<GH_ActiveObject>().ToList();
            if (expireAllObjects)
                foreach (var a in active) a.Expired = true;
            var visiting = new HashSet<GH_ActiveObject>();
            var looped = new HashSet<GH_ActiveObject>();
            foreach (var a in active) Solve(a, visiting, looped);
            foreach (var a in looped) a.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Recursive data stream: the object feeds itself");
        }

        private void Solve(GH_ActiveObject obj, HashSet<GH_ActiveObject> visiting, HashSet<GH_ActiveObject> looped)
        {
            if (!obj.Expired) return;
            if (!visiting.Add(obj))
            {
                looped.Add(obj);
                return;
            }
            foreach (var up in obj.Upstream.ToList())
                if (up.Document == this) Solve(up, visiting, looped);
            if (!obj.Expired) return;
            obj.ClearRuntimeMessages();
            obj.ClearData();
            obj.CollectData();
            obj.ComputeData();
            obj.Expired = false;
        }

        /// <summary>Moves the other document's objects in, each with new instance ids (its parameters too); the other
        /// document is left empty. Nothing is solved.</summary>
        public bool MergeDocument(GH_Document other)
        {
            if (other == null || other == this) return false;
            var moved = other._objects.ToList();
            foreach (var obj in moved.Cast<GH_DocumentObject>())
            {
                other._objects.Remove(obj);
                obj.Document = null;
                obj.NewInstanceGuid();
            }
            foreach (var obj in moved) AddObject(obj, false);
            return moved.Count > 0;
        }

        /// <summary>Empties the document and takes it off the server and the canvas.</summary>
        public void Dispose()
        {
            foreach (var obj in _objects.Cast<GH_DocumentObject>()) obj.Document = null;
            _objects.Clear();
            Instances.DocumentServer?.Remove(this);
            if (Instances.ActiveCanvas?.Document == this) Instances.ActiveCanvas.Document = null;
        }

        // ---- archive: the "Definition" chunk holds "DefinitionObjects", one "Object" chunk per object ----

        /// <summary>Adds the archived objects and their wires. False when an object's kind is unknown to the
        /// component server or a chunk is missing.</summary>
        public bool Read(GH_IReader reader)
        {
            var objects = reader.FindChunk("DefinitionObjects");
            if (objects == null) return false;
            int count = objects.GetInt32("ObjectCount");
            var loaded = new List<GH_DocumentObject>();
            for (int i = 0; i < count; i++)
            {
                var chunk = objects.FindChunk("Object", i);
                if (chunk == null) return false;
                var obj = Instances.ComponentServer.EmitObject(chunk.GetGuid("GUID")) as GH_DocumentObject;
                var container = chunk.FindChunk("Container");
                if (obj == null || container == null || !obj.Read(container)) return false;
                loaded.Add(obj);
            }

            var parameters = loaded.SelectMany(o => o switch
            {
                IGH_Component c => c.Params.Input.Concat(c.Params.Output),
                IGH_Param p => new[] { p },
                _ => Enumerable.Empty<IGH_Param>(),
            }).ToList();
            var byId = new Dictionary<Guid, IGH_Param>();
            foreach (var p in parameters) byId[p.InstanceGuid] = p;
            foreach (var p in parameters)
            {
                var pending = ((IGH_ParamLinks)p).PendingSources;
                foreach (var id in pending)
                    if (byId.TryGetValue(id, out var source)) p.AddSource(source);
                pending.Clear();
            }
            foreach (var obj in loaded) AddObject(obj, false);
            return true;
        }
    }

    /// <summary>The open documents, most important first.</summary>
    public sealed class GH_DocumentServer : IEnumerable<GH_Document>
    {
        private readonly List<GH_Document> _documents = new List<GH_Document>();

        public int DocumentCount => _documents.Count;

        public GH_Document this[int index] => _documents[index];

        public GH_Document AddNewDocument()
        {
            var doc = new GH_Document();
            _documents.Add(doc);
            return doc;
        }

        /// <summary>Moves the document to the top of the list.</summary>
        public void PromoteDocument(GH_Document document)
        {
            if (!_documents.Remove(document)) return;
            _documents.Insert(0, document);
        }

        /// <summary>The first document that the active canvas does not show, or null.</summary>
        public GH_Document NextAvailableDocument() =>
            _documents.FirstOrDefault(d => d != Instances.ActiveCanvas?.Document);

        internal void Remove(GH_Document document) => _documents.Remove(document);

        public IEnumerator<GH_Document> GetEnumerator() => _documents.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
