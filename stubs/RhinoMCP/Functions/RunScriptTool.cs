// Replacement for the outside RhinoMCPPlugin.Functions library, written from this project's callers: rhino_run_script,
// which runs Python through Rhino.Runtime.PythonScript on the active document and reports what it printed and added.
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Runtime;

namespace RhinoMCPPlugin.Functions
{
    internal static class RunScriptTool
    {
        /// <summary>
        /// Arguments: <c>script</c> (or <c>code</c>): Python source. <c>scriptcontext.doc</c> is the active document.
        /// Result: <c>{success:true, message, output, object_ids:[added ids]}</c>, or
        /// <c>{success:false, error, output}</c>.
        /// </summary>
        internal static JObject Run(JObject args)
        {
            string script = (args["script"] ?? args["code"])?.ToString();
            if (string.IsNullOrWhiteSpace(script))
                return Fail("missing 'script': the Python source to run", null);

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return Fail("no active Rhino document", null);

            PythonScript py = PythonScript.Create();
            if (py == null) return Fail("Python is not available in this Rhino", null);

            var before = new HashSet<Guid>(doc.Objects.Select(o => o.Id));

            // Printed lines go to the command line; the command-window capture collects them for the answer.
            bool wasCapturing = RhinoApp.CommandWindowCaptureEnabled;
            int skip = wasCapturing ? RhinoApp.CapturedCommandWindowStrings(false).Length : 0;
            if (!wasCapturing)
            {
                RhinoApp.CapturedCommandWindowStrings(true);
                RhinoApp.CommandWindowCaptureEnabled = true;
            }
            string error = null;
            try
            {
                py.SetVariable("__mcp_doc__", doc);
                py.ExecuteScript("import scriptcontext\nscriptcontext.doc = __mcp_doc__");
                py.ExecuteScript(script);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                if (!wasCapturing) RhinoApp.CommandWindowCaptureEnabled = false;
            }
            string[] lines = RhinoApp.CapturedCommandWindowStrings(!wasCapturing);
            string output = string.Join("\n", lines.Skip(skip)).Trim();

            if (error != null) return Fail("Python error: " + error, output);

            var added = doc.Objects.Where(o => !before.Contains(o.Id)).Select(o => o.Id.ToString()).ToList();
            string message = "Script ran; added " + added.Count + " object(s).";
            if (output.Length > 0) message += " Output: " + (output.Length > 2000 ? output.Substring(0, 2000) + "…" : output);
            return new JObject
            {
                ["success"] = true,
                ["message"] = message,
                ["output"] = output,
                ["object_ids"] = new JArray(added),
            };
        }

        private static JObject Fail(string error, string output)
        {
            var result = new JObject { ["success"] = false, ["error"] = error };
            if (!string.IsNullOrEmpty(output)) result["output"] = output;
            return result;
        }
    }
}
