// Stand-in for Grasshopper (inside Rhino 8): the base of every canvas object (ids, names, attributes, runtime messages,
// expiry), written for this project's callers.
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; private set; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public IGH_Attributes Attributes { get; set; }

        /// <summary>The document holding this object (set by GH_Document for top-level objects).</summary>
        internal GH_Document Document { get; set; }

        public abstract void CreateAttributes();

        public virtual void NewInstanceGuid() => InstanceGuid = Guid.NewGuid();

        public virtual GH_Document OnPingDocument() => Document;

        public abstract void ExpireSolution(bool recompute);

        /// <summary>Reads the object's "Container" contents: ids, nickname and the pivot; the name stays the kind's own.</summary>
        public virtual bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("InstanceGuid")) InstanceGuid = reader.GetGuid("InstanceGuid");
            if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
            var a = reader.FindChunk("Attributes");
            if (a != null && a.ItemExists("Pivot"))
            {
                if (Attributes == null) CreateAttributes();
                Attributes.Pivot = a.GetDrawingPointF("Pivot");
                Attributes.ExpireLayout();
            }
            return true;
        }

        public override string ToString() => $"{Name} ({NickName}) {InstanceGuid}";
    }

    /// <summary>An object that takes part in solutions.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages =
            new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        /// <summary>True until the next solution has computed the object.</summary>
        internal bool Expired { get; set; } = true;

        /// <summary>The top-level object this one belongs to (a component for its parameters).</summary>
        internal virtual GH_ActiveObject TopLevelObject => this;

        /// <summary>Top-level objects whose data this one reads.</summary>
        internal abstract IEnumerable<GH_ActiveObject> Upstream { get; }

        /// <summary>Top-level objects that read this one's data.</summary>
        internal abstract IEnumerable<GH_ActiveObject> Downstream { get; }

        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get
            {
                foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                    if (_messages.Any(m => m.Key == level)) return level;
                return GH_RuntimeMessageLevel.Blank;
            }
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();

        public virtual void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) =>
            _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));

        public void ClearRuntimeMessages() => _messages.Clear();

        public abstract void ClearData();

        public abstract void CollectData();

        public abstract void ComputeData();

        public override void ExpireSolution(bool recompute)
        {
            ExpireDownstream(TopLevelObject, new HashSet<GH_ActiveObject>());
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        private static void ExpireDownstream(GH_ActiveObject obj, HashSet<GH_ActiveObject> seen)
        {
            if (!seen.Add(obj)) return;
            obj.Expired = true;
            obj.ClearData();
            foreach (var next in obj.Downstream.ToList()) ExpireDownstream(next, seen);
        }
    }
}
