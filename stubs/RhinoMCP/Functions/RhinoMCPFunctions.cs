// Replacement for the outside RhinoMCPPlugin.Functions library, written from this project's callers: the dispatch
// table of the rhino tools (name → JSON handler) that the gh and rhino_mcp lanes look names up in.
using Newtonsoft.Json.Linq;

namespace RhinoMCPPlugin.Functions
{
    public class RhinoMCPFunctions
    {
        /// <summary>One tool: its handler (JSON arguments in, JSON result out) and whether it leaves the document
        /// unchanged.</summary>
        public sealed class DispatchEntry
        {
            public DispatchEntry(Func<JObject, JObject> handler, bool readOnly)
            {
                Handler = handler;
                ReadOnly = readOnly;
            }

            public Func<JObject, JObject> Handler { get; }

            public bool ReadOnly { get; }
        }

        /// <summary>The tools by name. Handlers work on the active Rhino document and expect Rhino's UI thread.</summary>
        public Dictionary<string, DispatchEntry> GetDispatchTable()
        {
            return new Dictionary<string, DispatchEntry>(StringComparer.Ordinal)
            {
                ["rhino_run_script"] = new DispatchEntry(RunScriptTool.Run, false),
                // The camera belongs to the document's views, so it is a change (the caller redraws after it).
                ["rhino_set_camera"] = new DispatchEntry(SetCameraTool.Run, false),
            };
        }
    }
}
