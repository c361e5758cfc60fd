// Stand-in for Grasshopper's script components (inside Rhino 8): Python 3 Script runs through the RhinoCommon stand-in's
// Rhino.Runtime.PythonScript (IronPython), C# Script through its script-editor runner (Roslyn). What a script prints
// becomes the "out" output, its errors become runtime errors. Written for this project's callers.
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Runtime;

namespace Grasshopper.Kernel.Components
{
    /// <summary>A component whose behaviour is its source text (set with SetSource).</summary>
    public abstract class ScriptComponent : GH_Component
    {
        protected ScriptComponent(string name, string nickname, string description)
            : base(name, nickname, description, "Maths", "Script")
        {
        }

        internal string Source { get; private set; } = "";

        /// <summary>Replaces the script; the component expires.</summary>
        public void SetSource(string source)
        {
            Source = source ?? "";
            ExpireSolution(false);
        }

        /// <summary>Each printed line is one item of "out".</summary>
        protected void SetPrinted(IGH_DataAccess DA, int outIndex, string printed)
        {
            var lines = (printed ?? "").Replace("\r\n", "\n").Split('\n').ToList();
            if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
            DA.SetDataList(outIndex, lines);
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("ScriptSource")) Source = reader.GetString("ScriptSource");
            return true;
        }
    }

    /// <summary>Inputs x, y (any data, optional); outputs out (printed text, then the script's own "out" value if it
    /// sets one) and a (the script's variable a).</summary>
    public class Python3ScriptComponent : ScriptComponent
    {
        private const string CaptureStart =
            "import sys as _gh_sys\n" +
            "class _GhOut(object):\n" +
            "    def __init__(self):\n" +
            "        self.parts = []\n" +
            "    def write(self, s):\n" +
            "        self.parts.append(s)\n" +
            "        return len(s)\n" +
            "    def flush(self):\n" +
            "        pass\n" +
            "_gh_stdout = _GhOut()\n" +
            "_gh_prev_stdout = _gh_sys.stdout\n" +
            "_gh_sys.stdout = _gh_stdout\n";

        private const string CaptureEnd =
            "_gh_sys.stdout = _gh_prev_stdout\n" +
            "_gh_printed = ''.join(_gh_stdout.parts)\n";

        public Python3ScriptComponent() : base("Python 3 Script", "Py3", "A Python 3 scriptable component")
        {
        }

        public override Guid ComponentGuid => new Guid("719467e6-7cf5-4848-99b0-c5dd57e5442c");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("x", "x", "Script input x", GH_ParamAccess.item);
            pManager.AddGenericParameter("y", "y", "Script input y", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("out", "out", "The execution information, as output and error streams", GH_ParamAccess.list);
            pManager.AddGenericParameter("a", "a", "Script output a", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Rhino 8's Python 3 Script component runs CPython 3, while this stub hands the source
            // to whatever engine PythonScript.Create returns and, when there is none, only adds an
            // error.
            var script = PythonScript.Create();
            if (script == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Python is not available");
                return;
            }
            IGH_Goo x = null, y = null;
            script.SetVariable("x", DA.GetData(0, ref x) ? x.ScriptVariable() : null);
            script.SetVariable("y", DA.GetData(1, ref y) ? y.ScriptVariable() : null);
            script.ExecuteScript(CaptureStart);
            try
            {
                script.ExecuteScript(Source);
            }
            catch (InvalidOperationException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
            finally
            {
                script.ExecuteScript(CaptureEnd);
            }

            SetPrinted(DA, 0, script.GetVariable("_gh_printed") as string);
            object outValue = script.GetVariable("out");
            if (outValue != null) DA.SetDataList(0, GooConvert.Items(outValue));
            object a = script.GetVariable("a");
            if (a != null) DA.SetDataList(1, GooConvert.Items(a));
        }
    }

    /// <summary>No inputs; output out: what the script writes to the console. The source runs as a C# script through
    /// the RhinoCommon stand-in's script-editor runner; compile errors and exceptions become runtime errors.</summary>
    public class CSharpScriptComponent : ScriptComponent
    {
        public CSharpScriptComponent() : base("C# Script", "C#", "A C# scriptable component")
        {
        }

        public override Guid ComponentGuid => new Guid("b6ba1144-02d6-4a2d-b53c-ec62e290eeb7");

        /// <summary>
        /// Rhino 8's C# Script component starts with inputs x and y and outputs out and a, while
        /// this stub registers no inputs and only the out output.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("out", "out", "The execution information, as output and error streams", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string path = Path.Combine(Path.GetTempPath(), "gh_csharp_" + Guid.NewGuid().ToString("N") + ".cs");
            File.WriteAllText(path, Source);
            bool wasCapturing = RhinoApp.CommandWindowCaptureEnabled;
            int before = RhinoApp.CapturedCommandWindowStrings(false).Length;
            bool ok;
            string[] lines;
            RhinoApp.CommandWindowCaptureEnabled = true;
            try
            {
                ok = ScriptEditor.Run(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, "_Run \"" + path + "\"");
            }
            finally
            {
                lines = RhinoApp.CapturedCommandWindowStrings(false).Skip(before).ToArray();
                if (!wasCapturing)
                {
                    RhinoApp.CapturedCommandWindowStrings(true);
                    RhinoApp.CommandWindowCaptureEnabled = false;
                }
                try { File.Delete(path); } catch (IOException) { }
            }

            var printed = new List<string>();
            foreach (string line in lines)
            {
                bool isError = !ok && (line.StartsWith("error ", StringComparison.Ordinal)
                                       || line.StartsWith("Unhandled exception:", StringComparison.Ordinal)
                                       || line.StartsWith("ScriptEditor:", StringComparison.Ordinal));
                if (isError) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, line);
                else printed.Add(line);
            }
            if (!ok && RuntimeMessages(GH_RuntimeMessageLevel.Error).Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The script did not run");
            DA.SetDataList(0, printed);
        }
    }
}
