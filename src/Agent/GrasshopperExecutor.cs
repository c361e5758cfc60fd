/*
 * Sends a Grasshopper tool request to one of three handlers, chosen by the source string, and runs
 * each on the Rhino main thread through RhinoMainThread.Invoke. An unknown source fails with
 * "unknown_source" and nothing is invoked. "gh" looks the name up in the dispatch table of a
 * shared functions instance. "gh_py" builds a script component, sets its code through a reflected
 * SetSource, solves and reads its "out" output. "gh_tpl" hands the parameters to
 * GhPresetService.InsertPreset. Failures carry a GhDiag snapshot of canvas and document state.
 */
using System;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.GUI.Canvas;
using Newtonsoft.Json.Linq;
using Rhino;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Runs live Grasshopper operations. All Rhino/GH API is invoked on the Rhino
    /// main thread via <see cref="RhinoMainThread"/>.
    ///
    /// Three paths:
    ///   "gh"     — the RhinoMCPFunctions dispatch-table helpers.
    ///   "gh_py"  — a Python 3 (or, for gh_csharp_script, C#) Script component whose
    ///              source is set to agent-generated code.
    ///   "gh_tpl" — a preset definition merged onto the active canvas.
    /// </summary>
    public class GrasshopperExecutor
    {
        /// <summary>
        /// One functions instance serves every Execute call on this executor, and its dispatch
        /// table is fetched again on each "gh" call.
        /// </summary>
        private readonly RhinoMCPPlugin.Functions.RhinoMCPFunctions _fns
            = new RhinoMCPPlugin.Functions.RhinoMCPFunctions();

        public ToolResult Execute(string source, string name, JObject toolParams)
        {
            switch (source)
            {
                case "gh":
                    return RhinoMainThread.Invoke(() =>
                    {
                        try
                        {
                            // The active document is ensured before the table lookup, so any
                            // handler that is found runs against a canvas document if one could be
                            // set up.
                            EnsureActiveGhDocument();
                            var table = _fns.GetDispatchTable();
                            if (!table.TryGetValue(name, out var entry))
                                return ToolResult.Fail($"unknown gh tool: {name}", "unknown_gh_tool");
                            // A null toolParams becomes an empty JObject, so handlers never
                            // receive null.
                            var payload = entry.Handler(toolParams ?? new JObject());
                            return ToolResultAdapter.FromGhSuccess(payload);
                        }
                        catch (Exception ex)
                        {
                            // The exception type, its message and the first inner message are
                            // joined, then the GhDiag snapshot is added, e.g.
                            // "NullReferenceException: x | inner: y |
                            // gh[canvas=True,docs=1,activeDoc=False]".
                            string detail = ex.GetType().Name + ": " + ex.Message;
                            if (ex.InnerException != null) detail += " | inner: " + ex.InnerException.Message;
                            return ToolResult.Fail($"{detail} | {GhDiag()}", "gh_failed");
                        }
                    });

                case "gh_py":
                    return RhinoMainThread.Invoke(() => RunScriptComponent(name, toolParams ?? new JObject()));

                case "gh_tpl":
                    // Building-block template preset: merged onto the ACTIVE canvas,
                    // on the main thread like the two paths above.
                    return RhinoMainThread.Invoke(() => GhPresetService.InsertPreset(toolParams ?? new JObject()));

                default:
                    return ToolResult.Fail($"unknown gh source: {source}", "unknown_source");
            }
        }

        /// <summary>
        /// Make sure there is an active Grasshopper document BEFORE the gh tools
        /// run.
        /// </summary>
        private static void EnsureActiveGhDocument()
        {
            GH_Canvas canvas = Instances.ActiveCanvas;
            if (canvas == null)
            {
                // Open the Grasshopper editor if it is not up yet.
                RhinoApp.RunScript("_Grasshopper", false);
                // Wait lets Rhino process pending work after the editor command, so the canvas it
                // opens can be read on the next line.
                RhinoApp.Wait();
                canvas = Instances.ActiveCanvas;
            }
            // Returns early when the editor still has no canvas or the canvas already shows a
            // document; only a canvas without a document gets one assigned below.
            if (canvas == null || canvas.Document != null) return;

            GH_DocumentServer server = Instances.DocumentServer;
            if (server == null) return;
            // NextAvailableDocument is preferred, then index 0; with zero documents a new one is
            // added and promoted before it is put on the canvas.
            GH_Document doc = server.DocumentCount > 0
                ? (server.NextAvailableDocument() ?? server[0])
                : null;
            if (doc == null)
            {
                doc = server.AddNewDocument();
                if (doc != null) server.PromoteDocument(doc);
            }
            if (doc != null) canvas.Document = doc;
        }

        // Component GUIDs of the Python 3 and C# script components.
        private static readonly System.Guid GhPython3Guid = new System.Guid("719467e6-7cf5-4848-99b0-c5dd57e5442c");
        private static readonly System.Guid GhCSharpGuid  = new System.Guid("b6ba1144-02d6-4a2d-b53c-ec62e290eeb7");

        /// <summary>
        /// Add a script component to the active Grasshopper document, set its source
        /// to the code, solve, and read back its "out" output. On an error the
        /// component is removed again.
        /// </summary>
        private ToolResult RunScriptComponent(string name, JObject p)
        {
            // Any name other than "gh_csharp_script" selects the Python 3 component.
            bool isCs = name == "gh_csharp_script";
            System.Guid tid = isCs ? GhCSharpGuid : GhPython3Guid;
            string label = isCs ? "C# Script" : "Python 3 Script";

            // The code comes from "code", else "script", else "source"; a present "code" token
            // wins even when it is blank, and then the call fails as "empty_script" before any
            // Grasshopper work.
            string code = (p["code"] ?? p["script"] ?? p["source"])?.ToString();
            if (string.IsNullOrWhiteSpace(code))
                return ToolResult.Fail($"missing 'code' for {label}", "empty_script");

            // These are declared outside the try so the catch block can remove a component that
            // was already added.
            GH_Document activeDoc = null;
            IGH_DocumentObject placed = null;
            try
            {
                EnsureActiveGhDocument();
                activeDoc = Instances.ActiveCanvas?.Document;
                if (activeDoc == null)
                    return ToolResult.Fail("no active Grasshopper document | " + GhDiag(), "no_active_gh_doc");

                var proxy = Instances.ComponentServer.EmitObjectProxy(tid);
                var obj = proxy?.CreateInstance();
                // Reflection looks for a SetSource method that takes one string; if it is absent
                // or no instance was created, the call fails before anything reaches the document.
                var setMethod = obj?.GetType().GetMethod("SetSource", new[] { typeof(string) });
                if (obj == null || setMethod == null)
                    return ToolResult.Fail(
                        $"{label} script component is not available: Grasshopper script components require Rhino 8.29 or newer (this Rhino is older). Grasshopper 脚本电池需要 Rhino 8.29 或更高版本。",
                        "gh_needs_rhino_8_29");
                setMethod.Invoke(obj, new object[] { code });

                var comp = obj as IGH_Component;
                if (comp == null)
                    return ToolResult.Fail($"{label} instance is not an IGH_Component", "gh_failed");

                // Real attributes so the component lays out, at the requested
                // position or (200, 200).
                comp.CreateAttributes();
                float px = 200f, py = 200f;
                var posTok = p["position"] as JArray;
                // Only a JArray with at least two entries replaces the (200, 200) pivot; extra
                // entries are ignored.
                if (posTok != null && posTok.Count >= 2) { px = posTok[0].ToObject<float>(); py = posTok[1].ToObject<float>(); }
                comp.Attributes.Pivot = new System.Drawing.PointF(px, py);

                // Optional nickname.
                string nick = p["nickname"]?.ToString();
                if (!string.IsNullOrEmpty(nick)) comp.NickName = nick;

                activeDoc.AddObject(comp, false);
                // placed is set only after AddObject, so an exception before this point leaves
                // nothing for TryRemoveComponent to remove.
                placed = comp;
                // Runtime messages and the "out" output are read only after this solution, so they
                // reflect the code just set.
                activeDoc.NewSolution(true); // compute the component

                var errors = comp.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                var warns = comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
                string stdout = ReadTextOutput(comp);

                // Only Error-level messages fail the call; warnings go into the success summary.
                // Stdout is cut at 400 characters here and at 500 on success.
                if (errors != null && errors.Count > 0)
                {
                    string msg = $"{label} runtime error: " + string.Join(" | ", errors);
                    if (!string.IsNullOrEmpty(stdout)) msg += " || stdout: " + Trunc(stdout, 400);
                    TryRemoveComponent(activeDoc, placed);
                    return ToolResult.Fail(msg, isCs ? "csharp_error" : "script_error");
                }

                var text = new System.Text.StringBuilder();
                text.Append(label).Append(" component added (").Append(comp.Params.Output.Count).Append(" outputs)");
                if (warns != null && warns.Count > 0) text.Append("; warnings: ").Append(string.Join(" | ", warns));
                if (!string.IsNullOrEmpty(stdout)) text.Append("; stdout: ").Append(Trunc(stdout, 500));

                // The collection initializer adds to the list ToolResult already holds; it does
                // not assign a new list.
                return new ToolResult
                {
                    ok = true,
                    summary = text.ToString(),
                    objectIds = { comp.InstanceGuid.ToString() },
                };
            }
            catch (Exception ex)
            {
                // When the failure came before AddObject, placed is still null and this removal
                // does nothing.
                TryRemoveComponent(activeDoc, placed);
                string detail = ex.GetType().Name + ": " + ex.Message;
                if (ex.InnerException != null) detail += " | inner: " + ex.InnerException.Message;
                return ToolResult.Fail($"{label} failed: {detail} | {GhDiag()}", "gh_failed");
            }
        }

        /// <summary>Remove a failed component from the canvas so repeated script
        /// runs do not accumulate broken components.</summary>
        private static void TryRemoveComponent(GH_Document doc, IGH_DocumentObject obj)
        {
            if (doc == null || obj == null) return;
            try
            {
                // After the removal, the document is solved again and the canvas refreshed so that
                // it matches the document.
                doc.RemoveObject(obj, false);
                doc.NewSolution(false);
                Instances.ActiveCanvas?.Refresh();
            }
            catch { /* best-effort cleanup */ }
        }

        private static string ReadTextOutput(IGH_Component comp)
        {
            try
            {
                foreach (var param in comp.Params.Output)
                {
                    // The first output whose nickname or name is "out" is used, and each of its
                    // items goes on its own line. Null is returned when there is no such output or
                    // reading it throws.
                    if (param.NickName == "out" || param.Name == "out")
                    {
                        var sb = new System.Text.StringBuilder();
                        foreach (var g in param.VolatileData.AllData(true))
                            sb.AppendLine(g?.ToString());
                        return sb.ToString().Trim();
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Trunc("abcdef", 4) gives "abcd…"; null and strings of length n or less come back
        /// unchanged.
        /// </summary>
        private static string Trunc(string s, int n) =>
            s == null || s.Length <= n ? s : s.Substring(0, n) + "…";

        private static string GhDiag()
        {
            try
            {
                var canvas = Instances.ActiveCanvas;
                var server = Instances.DocumentServer;
                // docs is -1 when there is no document server, which tells that case apart from a
                // server holding zero documents.
                return "gh[canvas=" + (canvas != null) +
                       ",docs=" + (server != null ? server.DocumentCount : -1) +
                       ",activeDoc=" + (canvas != null && canvas.Document != null) + "]";
            }
            catch (Exception dex)
            {
                return "gh[diag-failed: " + dex.GetType().Name + "]";
            }
        }
    }
}
