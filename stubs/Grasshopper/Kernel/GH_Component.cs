// Stand-in for Grasshopper (inside Rhino 8): components (input and output parameters, one solve per item, runtime
// messages), written for this project's callers.
using System.Collections;
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    /// <summary>What SolveInstance reads and writes for one item of a solution.</summary>
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        /// <summary>
        /// This stub only reads one item by parameter index, whereas Grasshopper's IGH_DataAccess
        /// also has name-based overloads and GetDataList and GetDataTree reads.
        /// </summary>
        bool GetData<T>(int index, ref T destination);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);

        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);

        protected abstract void SolveInstance(IGH_DataAccess DA);

        internal void AddParam(IGH_Param param, bool input)
        {
            ((IGH_ParamLinks)param).SetOwner(this);
            (input ? Params.Input : Params.Output).Add(param);
        }

        public override void CreateAttributes()
        {
            Attributes = new GH_ComponentAttributes(this);
            foreach (var p in Params.Input.Concat(Params.Output))
                p.Attributes = new GH_LinkedParamAttributes(p, Attributes);
        }

        public override void NewInstanceGuid()
        {
            base.NewInstanceGuid();
            foreach (var p in Params.Input.Concat(Params.Output)) p.NewInstanceGuid();
        }

        internal override IEnumerable<GH_ActiveObject> Upstream =>
            Params.Input.SelectMany(p => p.Sources).OfType<GH_ActiveObject>().Select(s => s.TopLevelObject);

        internal override IEnumerable<GH_ActiveObject> Downstream =>
            Params.Output.SelectMany(p => p.Recipients).OfType<GH_ActiveObject>().Select(r => r.TopLevelObject);

        public override void ClearData()
        {
            foreach (var p in Params.Input.Concat(Params.Output)) p.ClearData();
        }

        public override void CollectData()
        {
            foreach (var p in Params.Input) p.CollectData();
        }

        /// <summary>Runs SolveInstance once per item, the longest input list setting the count (shorter lists repeat
        /// their last item); a required input without data stops the solve with a warning.</summary>
        public override void ComputeData()
        {
            // Every input is flattened to one list here, whatever its Access or tree paths,
            // whereas Grasshopper matches data-tree branches and gives a list-access input its
            // whole branch in each iteration.
            var lists = Params.Input.Select(p => p.VolatileData.AllData(true).ToList()).ToList();
            for (int i = 0; i < lists.Count; i++)
            {
                if (lists[i].Count > 0 || Params.Input[i].Optional) continue;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {Params.Input[i].NickName} failed to collect data");
                return;
            }
            int count = Math.Max(1, lists.Count == 0 ? 1 : lists.Max(l => l.Count));
            for (int iteration = 0; iteration < count; iteration++)
            {
                try
                {
                    SolveInstance(new DataAccess(this, lists, iteration));
                }
                catch (Exception ex)
                {
                    if (ex is System.Reflection.TargetInvocationException { InnerException: not null } tie) ex = tie.InnerException;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
                }
            }
        }

        // ---- archive: the component's own items, then each parameter in a param_input / param_output chunk ----

        public override bool Read(GH_IReader reader)
        {
            if (!base.Read(reader)) return false;
            for (int i = 0; i < Params.Input.Count; i++)
            {
                var chunk = reader.FindChunk("param_input", i);
                if (chunk != null && !Params.Input[i].Read(chunk)) return false;
            }
            for (int i = 0; i < Params.Output.Count; i++)
            {
                var chunk = reader.FindChunk("param_output", i);
                if (chunk != null && !Params.Output[i].Read(chunk)) return false;
            }
            return true;
        }

        private sealed class DataAccess : IGH_DataAccess
        {
            private readonly GH_Component _owner;
            private readonly List<List<IGH_Goo>> _inputs;

            internal DataAccess(GH_Component owner, List<List<IGH_Goo>> inputs, int iteration)
            {
                _owner = owner;
                _inputs = inputs;
                Iteration = iteration;
            }

            public int Iteration { get; }

            public bool GetData<T>(int index, ref T destination)
            {
                var list = _inputs[index];
                if (list.Count == 0) return false;
                var goo = list[Math.Min(Iteration, list.Count - 1)];
                if (goo is T same)
                {
                    destination = same;
                    return true;
                }
                if (goo.CastTo(out T cast))
                {
                    destination = cast;
                    return true;
                }
                object raw = goo.ScriptVariable();
                if (raw is T plain)
                {
                    destination = plain;
                    return true;
                }
                try
                {
                    if (raw is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)))
                    {
                        destination = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                        return true;
                    }
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                }
                _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Input parameter {_owner.Params.Input[index].NickName} failed to convert {goo.TypeName} to {typeof(T).Name}");
                return false;
            }

            public bool SetData(int index, object data)
            {
                var param = _owner.Params.Output[index];
                // This stub puts every output item in path {0}, whereas Grasshopper places each
                // iteration's output under the path matched from the input branches.
                if (((IGH_ParamLinks)param).AddVolatile(data, new GH_Path(0))) return true;
                _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Output parameter {param.NickName} could not take {data?.GetType().Name}");
                return false;
            }

            public bool SetDataList(int index, IEnumerable data)
            {
                bool all = true;
                foreach (object item in data ?? new object[0]) all &= SetData(index, item);
                return all;
            }
        }
    }

    /// <summary>Adds the component's inputs or outputs; the two managers differ only in which list they fill.</summary>
    public abstract class GH_ParamManager
    {
        private protected readonly GH_Component _owner;
        private readonly bool _input;

        private protected GH_ParamManager(GH_Component owner, bool input)
        {
            _owner = owner;
            _input = input;
        }

        private List<IGH_Param> Params => _input ? _owner.Params.Input : _owner.Params.Output;

        public IGH_Param this[int index] => Params[index];

        public int ParamCount => Params.Count;

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_Number(), name, nickname, description, access);

        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_Integer(), name, nickname, description, access);

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_String(), name, nickname, description, access);

        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_Boolean(), name, nickname, description, access);

        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_GenericObject(), name, nickname, description, access);

        private protected int Add(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
        {
            param.Name = name;
            param.NickName = nickname;
            param.Description = description;
            param.Access = access;
            _owner.AddParam(param, _input);
            return Params.Count - 1;
        }
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        internal GH_InputParamManager(GH_Component owner) : base(owner, true)
        {
        }

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) =>
            Add(new Param_Number(), name, nickname, description, access, @default);

        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) =>
            Add(new Param_Integer(), name, nickname, description, access, @default);

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) =>
            Add(new Param_String(), name, nickname, description, access, @default);

        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) =>
            Add(new Param_Boolean(), name, nickname, description, access, @default);

        private int Add<TGoo>(GH_PersistentParam<TGoo> param, string name, string nickname, string description,
            GH_ParamAccess access, object @default) where TGoo : class, IGH_Goo
        {
            int index = Add(param, name, nickname, description, access);
            param.SetPersistentData(@default);
            return index;
        }
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        internal GH_OutputParamManager(GH_Component owner) : base(owner, false)
        {
        }
    }
}
