// Stand-in for Grasshopper (inside Rhino 8): the component server and its object proxies (what can be placed, found
// by id, name or category), written for this project's callers.
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace Grasshopper.Kernel
{
    public class GH_InstanceDescription : IGH_InstanceDescription
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid => Guid.Empty;
    }

    /// <summary>A kind of object the server can make.</summary>
    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        IGH_InstanceDescription Desc { get; }
        Type Type { get; }
        bool Obsolete { get; }
        /// <summary>A new object of this kind, or null when it cannot be made.</summary>
        IGH_DocumentObject CreateInstance();
    }

    internal sealed class GH_ObjectProxy : IGH_ObjectProxy
    {
        internal GH_ObjectProxy(Type type)
        {
            Type = type;
            var sample = (IGH_DocumentObject)Activator.CreateInstance(type);
            Guid = sample.ComponentGuid;
            Desc = new GH_InstanceDescription
            {
                Name = sample.Name,
                NickName = sample.NickName,
                Description = sample.Description,
                Category = sample.Category,
                SubCategory = sample.SubCategory,
            };
        }

        public Guid Guid { get; }
        public IGH_InstanceDescription Desc { get; }
        public Type Type { get; }
        public bool Obsolete => false;

        public IGH_DocumentObject CreateInstance()
        {
            try
            {
                return (IGH_DocumentObject)Activator.CreateInstance(Type);
            }
            catch (System.Reflection.TargetInvocationException)
            {
                return null;
            }
        }
    }

    public class GH_ComponentServer
    {
        private static readonly Type[] BuiltIn =
        {
            typeof(Component_Addition), typeof(Component_Subtraction), typeof(Component_Multiplication),
            typeof(Component_Division), typeof(Component_Series), typeof(Component_Concatenate),
            typeof(GH_NumberSlider), typeof(GH_Panel),
            typeof(Param_Number), typeof(Param_Integer), typeof(Param_String), typeof(Param_Boolean), typeof(Param_GenericObject),
            typeof(Python3ScriptComponent), typeof(CSharpScriptComponent),
        };

        public GH_ComponentServer()
        {
            foreach (var type in BuiltIn) ObjectProxies.Add(new GH_ObjectProxy(type));
        }

        /// <summary>Every kind the server knows; search by category, name or description over Desc.</summary>
        public List<IGH_ObjectProxy> ObjectProxies { get; } = new List<IGH_ObjectProxy>();

        public IGH_ObjectProxy EmitObjectProxy(Guid id) => ObjectProxies.FirstOrDefault(p => p.Guid == id);

        public IGH_DocumentObject EmitObject(Guid id) => EmitObjectProxy(id)?.CreateInstance();

        /// <summary>The kind with that name (case ignored), or nickname when asked; fuzzy also takes names that contain
        /// it, ignoring spaces. Null when none.</summary>
        public IGH_ObjectProxy FindObjectByName(string name, bool nickname, bool fuzzy)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string wanted = name.Trim();
            var live = ObjectProxies.Where(p => !p.Obsolete).ToList();
            var hit = live.FirstOrDefault(p => string.Equals(p.Desc.Name, wanted, StringComparison.OrdinalIgnoreCase))
                      ?? (nickname ? live.FirstOrDefault(p => string.Equals(p.Desc.NickName, wanted, StringComparison.OrdinalIgnoreCase)) : null);
            if (hit != null || !fuzzy) return hit;
            string squeezed = Squeeze(wanted);
            return live.Where(p => Squeeze(p.Desc.Name).Contains(squeezed) || squeezed.Contains(Squeeze(p.Desc.Name)))
                       .OrderBy(p => Math.Abs(p.Desc.Name.Length - wanted.Length))
                       .FirstOrDefault();
        }

        private static string Squeeze(string s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
    }
}
