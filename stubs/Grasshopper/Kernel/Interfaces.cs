// Stand-in for Grasshopper (inside Rhino 8): the kernel's enums and object interfaces, written for this project's callers.
using System.Drawing;
using GH_IO;
using Grasshopper.Kernel.Data;

namespace Grasshopper.Kernel
{
    public enum GH_RuntimeMessageLevel
    {
        Blank = 0,
        Warning = 10,
        Error = 20,
        Remark = 255
    }

    public enum GH_SolutionMode
    {
        Default = 0,
        CommandLine = 1,
        Silent = 2
    }

    public enum GH_ParamAccess
    {
        item = 0,
        list = 1,
        tree = 2
    }

    public enum GH_ParamKind
    {
        unknown = 0,
        floating = 1,
        input = 2,
        output = 3
    }

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
    {
        /// <summary>The id of the object's kind (what the component server knows it by).</summary>
        Guid ComponentGuid { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        void NewInstanceGuid();
        /// <summary>The document the object is in, or null.</summary>
        GH_Document OnPingDocument();
        /// <summary>Expires this object and everything downstream; with recompute the document solves again.</summary>
        void ExpireSolution(bool recompute);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearRuntimeMessages();
        void ClearData();
        void CollectData();
        void ComputeData();
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamKind Kind { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        string TypeName { get; }
        Type Type { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    /// <summary>Where an object sits on the canvas.</summary>
    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; set; }
        IGH_Attributes GetTopLevel { get; }
        bool IsTopLevel { get; }
        bool Selected { get; set; }
        void ExpireLayout();
        void PerformLayout();
    }
}
