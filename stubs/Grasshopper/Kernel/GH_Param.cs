// Stand-in for Grasshopper (inside Rhino 8): parameters (wires, volatile and persistent data) and the primitive
// parameter kinds, written for this project's callers.
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>What parameters of different item types ask of each other.</summary>
    internal interface IGH_ParamLinks
    {
        void SetOwner(GH_Component owner);
        void AddRecipient(IGH_Param recipient);
        void RemoveRecipient(IGH_Param recipient);
        /// <summary>Source ids read from an archive, wired once the whole definition is read.</summary>
        List<Guid> PendingSources { get; }
        /// <summary>Converts and appends one output value; false when it does not convert.</summary>
        bool AddVolatile(object value, GH_Path path);
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamLinks where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<IGH_Param> _recipients = new List<IGH_Param>();

        protected GH_Param(string name, string nickname, string description, string category, string subCategory,
            GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory)
        {
            Access = access;
        }

        /// <summary>The component this parameter belongs to; null for a parameter on its own.</summary>
        internal GH_Component Owner { get; set; }

        internal override GH_ActiveObject TopLevelObject => (GH_ActiveObject)Owner ?? this;

        public GH_ParamKind Kind =>
            Owner == null ? GH_ParamKind.floating
            : Owner.Params.Input.Contains(this) ? GH_ParamKind.input
            : Owner.Params.Output.Contains(this) ? GH_ParamKind.output
            : GH_ParamKind.unknown;

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public virtual string TypeName => typeof(T) == typeof(IGH_Goo) ? "Generic Data" : ((IGH_Goo)Activator.CreateInstance(typeof(T))).TypeName;
        public Type Type => typeof(T);
        public IList<IGH_Param> Sources => _sources.AsReadOnly();
        public IList<IGH_Param> Recipients => _recipients.AsReadOnly();
        public int SourceCount => _sources.Count;
        public IGH_Structure VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        List<Guid> IGH_ParamLinks.PendingSources { get; } = new List<Guid>();

        /// <summary>False for parameters without an input side (a slider).</summary>
        internal virtual bool AcceptsSources => true;

        public override void CreateAttributes() => Attributes = new GH_FloatingParamAttributes(this);

        public override GH_Document OnPingDocument() => Owner != null ? Owner.OnPingDocument() : base.OnPingDocument();

        /// <summary>A component's parameter reports on its component.</summary>
        public override void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (Owner != null) Owner.AddRuntimeMessage(level, text);
            else base.AddRuntimeMessage(level, text);
        }

        // ---- wires ----

        public void AddSource(IGH_Param source)
        {
            if (source == null || source == this || _sources.Contains(source)) return;
            if (!AcceptsSources) throw new InvalidOperationException($"{Name} takes no inputs");
            _sources.Add(source);
            ((IGH_ParamLinks)source).AddRecipient(this);
            ExpireSolution(false);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (!_sources.Remove(source)) return;
            ((IGH_ParamLinks)source).RemoveRecipient(this);
            ExpireSolution(false);
        }

        public void RemoveAllSources()
        {
            foreach (var source in _sources.ToList()) RemoveSource(source);
        }

        void IGH_ParamLinks.SetOwner(GH_Component owner) => Owner = owner;

        void IGH_ParamLinks.AddRecipient(IGH_Param recipient)
        {
            if (!_recipients.Contains(recipient)) _recipients.Add(recipient);
        }

        void IGH_ParamLinks.RemoveRecipient(IGH_Param recipient) => _recipients.Remove(recipient);

        internal override IEnumerable<GH_ActiveObject> Upstream =>
            _sources.OfType<GH_ActiveObject>().Select(s => s.TopLevelObject);

        internal override IEnumerable<GH_ActiveObject> Downstream =>
            _recipients.OfType<GH_ActiveObject>().Select(r => r.TopLevelObject);

        // ---- data ----

        public override void ClearData() => m_data.Clear();

        /// <summary>Data from the sources when wired, else the parameter's own.</summary>
        public override void CollectData()
        {
            m_data.Clear();
            if (_sources.Count > 0) CollectVolatileData_FromSources();
            else CollectVolatileData_Custom();
        }

        public override void ComputeData()
        {
        }

        /// <summary>
        /// Source paths are copied unchanged. This stub has none of the graft, flatten or other
        /// data mapping that Grasshopper parameters apply when they collect.
        /// </summary>
        protected virtual void CollectVolatileData_FromSources()
        {
            foreach (var source in _sources)
            {
                var data = source.VolatileData;
                foreach (var path in data.Paths)
                {
                    var target = m_data.EnsurePath(path);
                    foreach (IGH_Goo goo in data.get_Branch(path))
                    {
                        if (goo == null) continue;
                        var converted = ConvertGoo(goo);
                        if (converted != null) target.Add(converted);
                        else AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Data conversion failed from {goo.TypeName} to {TypeName}");
                    }
                }
            }
        }

        protected virtual void CollectVolatileData_Custom()
        {
        }

        /// <summary>The goo itself when it is already of this type, else a new one cast from it; null when it does not cast.</summary>
        protected virtual T ConvertGoo(IGH_Goo goo)
        {
            if (goo is T same) return same;
            var target = (T)Activator.CreateInstance(typeof(T));
            return target.CastFrom(goo) ? target : null;
        }

        bool IGH_ParamLinks.AddVolatile(object value, GH_Path path)
        {
            if (value == null)
            {
                m_data.Append(null, path);
                return true;
            }
            var converted = ConvertGoo(GooConvert.ToGoo(value));
            if (converted == null) return false;
            m_data.Append(converted, path);
            return true;
        }

        // ---- archive ----

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("Optional")) Optional = reader.GetBoolean("Optional");
            var pending = ((IGH_ParamLinks)this).PendingSources;
            pending.Clear();
            int count = reader.ItemExists("SourceCount") ? reader.GetInt32("SourceCount") : 0;
            for (int i = 0; i < count; i++) pending.Add(reader.GetGuid("Source", i));
            return true;
        }
    }

    /// <summary>A parameter that keeps its own values, used when nothing is wired in.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory, GH_ParamAccess.item)
        {
        }

        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();

        /// <summary>Replaces the own values (each converted to this type) and expires the parameter.</summary>
        public bool SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            bool all = true;
            foreach (object v in values ?? new object[0])
            {
                var converted = v == null ? null : ConvertGoo(GooConvert.ToGoo(v));
                if (converted == null) all = false;
                else PersistentData.Append(converted, new GH_Path(0));
            }
            ExpireSolution(false);
            return all;
        }

        protected override void CollectVolatileData_Custom()
        {
            foreach (var path in PersistentData.Paths)
                m_data.AppendRange(((List<T>)PersistentData.get_Branch(path)).Select(g => (T)g.Duplicate()), path);
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            PersistentData.Clear();
            var data = reader.FindChunk("PersistentData");
            if (data == null) return true;
            int branches = data.GetInt32("Count");
            for (int b = 0; b < branches; b++)
            {
                var branch = data.FindChunk("Branch", b);
                if (branch == null) return false;
                var path = GH_Path.Parse(branch.GetString("Path"));
                int count = branch.GetInt32("Count");
                for (int i = 0; i < count; i++)
                {
                    var item = branch.FindChunk("Item", i);
                    var goo = (T)Activator.CreateInstance(typeof(T));
                    if (item == null || !goo.Read(item)) return false;
                    PersistentData.Append(goo, path);
                }
            }
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive")
        {
        }

        public override Guid ComponentGuid => new Guid("23bb2a4c-32bf-4627-91d0-fb726f69ed32");
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive")
        {
        }

        public override Guid ComponentGuid => new Guid("6faab8a1-3521-4126-9525-e94e1b79fa47");
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive")
        {
        }

        public override Guid ComponentGuid => new Guid("4a12a9c9-87f5-467f-8524-9b4e28f120f2");
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive")
        {
        }

        public override Guid ComponentGuid => new Guid("b41d0fb0-c16e-4a86-8019-f207bdc65db2");
    }

    /// <summary>Takes any data as it comes.</summary>
    public class Param_GenericObject : GH_Param<IGH_Goo>
    {
        public Param_GenericObject()
            : base("Generic Data", "Generic", "Contains a collection of generic data", "Params", "Primitive", GH_ParamAccess.item)
        {
        }

        public override Guid ComponentGuid => new Guid("bb1e7b61-e59e-45a7-8c47-d6c088dc2deb");
    }
}
