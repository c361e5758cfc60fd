// Replacement for the outside RhMcp.Server library, written from this project's callers: what the g1_* tools share on
// the Grasshopper canvas (opening the editor, finding the kind of component to place, objects, parameters, wires).
using System.Drawing;
using System.Text.Json;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

namespace RhMcp.Server
{
    internal static class GhCanvas
    {
        /// <summary>The active canvas's document; opens the editor (the _Grasshopper command on the given Rhino document)
        /// and attaches a document when there is none. Null when the editor cannot be opened.</summary>
        internal static GH_Document ActiveDocument(RhinoDoc doc)
        {
            if (Instances.ActiveCanvas == null)
            {
                RhinoApp.RunScript(doc.RuntimeSerialNumber, "_Grasshopper", false);
                RhinoApp.Wait();
            }
            var canvas = Instances.ActiveCanvas;
            if (canvas == null) return null;
            if (canvas.Document == null)
            {
                var server = Instances.DocumentServer;
                var ghDoc = server.DocumentCount > 0 ? server.NextAvailableDocument() ?? server[0] : null;
                if (ghDoc == null)
                {
                    ghDoc = server.AddNewDocument();
                    server.PromoteDocument(ghDoc);
                }
                canvas.Document = ghDoc;
            }
            return canvas.Document;
        }

        internal static GH_Document RequireDocument(RhinoDoc doc) =>
            ActiveDocument(doc) ?? throw new InvalidOperationException("the Grasshopper editor could not be opened");

        /// <summary>The kind of object by <c>guid</c>, else by <c>name</c> (name, nickname, then a loose match).</summary>
        internal static IGH_ObjectProxy FindProxy(string name, string guid)
        {
            var server = Instances.ComponentServer;
            if (!string.IsNullOrWhiteSpace(guid))
            {
                if (!Guid.TryParse(guid, out var id)) throw new ArgumentException("'guid' is not a valid id: " + guid);
                return server.EmitObjectProxy(id);
            }
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("missing argument 'name' (or 'guid')");
            return server.FindObjectByName(name, true, true);
        }

        /// <summary>Creates an object of the kind and adds it at the position (or to the right of what is there).</summary>
        internal static IGH_DocumentObject Place(GH_Document ghDoc, IGH_ObjectProxy proxy, PointF? position, string nickname)
        {
            var obj = proxy.CreateInstance() ?? throw new InvalidOperationException("could not create '" + proxy.Desc.Name + "'");
            obj.CreateAttributes();
            obj.Attributes.Pivot = position ?? NextFreePosition(ghDoc);
            if (!string.IsNullOrWhiteSpace(nickname)) obj.NickName = nickname;
            if (!ghDoc.AddObject(obj, false)) throw new InvalidOperationException("the document did not take '" + proxy.Desc.Name + "'");
            return obj;
        }

        private static PointF NextFreePosition(GH_Document ghDoc)
        {
            var pivots = ghDoc.Objects.Where(o => o.Attributes != null).Select(o => o.Attributes.Pivot).ToList();
            return pivots.Count == 0 ? new PointF(100, 100) : new PointF(pivots.Max(p => p.X) + 150, pivots.Min(p => p.Y));
        }

        internal static IGH_DocumentObject FindObject(GH_Document ghDoc, string id)
        {
            if (!Guid.TryParse(id ?? "", out var guid)) throw new ArgumentException("not an object id: " + id);
            return ghDoc.FindObject(guid, true) ?? throw new ArgumentException("no object with id " + id + " on the canvas");
        }

        /// <summary>The outputs of a component, or a floating parameter itself.</summary>
        internal static IList<IGH_Param> Outputs(IGH_DocumentObject obj) =>
            obj is IGH_Component c ? c.Params.Output : obj is IGH_Param p ? new[] { p } : Array.Empty<IGH_Param>();

        /// <summary>The inputs of a component, or a floating parameter itself (a slider takes none).</summary>
        internal static IList<IGH_Param> Inputs(IGH_DocumentObject obj) =>
            obj is IGH_Component c ? c.Params.Input
            : obj is IGH_Param p && !(obj is GH_NumberSlider) ? new[] { p }
            : Array.Empty<IGH_Param>();

        /// <summary>One parameter by index (number) or name / nickname (case ignored); the first when none is named.</summary>
        internal static IGH_Param PickParam(IList<IGH_Param> list, JsonElement? which, string side, IGH_DocumentObject owner)
        {
            if (list.Count == 0) throw new ArgumentException("'" + owner.NickName + "' has no " + side + "s");
            if (which == null) return list[0];
            var w = which.Value;
            if (w.ValueKind == JsonValueKind.Number)
            {
                if (!w.TryGetInt32(out int i) || i < 0 || i >= list.Count)
                    throw new ArgumentException("'" + owner.NickName + "' has no " + side + " " + w.GetRawText() + " (it has " + list.Count + ")");
                return list[i];
            }
            string name = ToolArguments.AsString(w, side);
            var hit = list.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                      ?? list.FirstOrDefault(p => string.Equals(p.NickName, name, StringComparison.OrdinalIgnoreCase));
            if (hit == null && int.TryParse(name, out int index) && index >= 0 && index < list.Count) hit = list[index];
            return hit ?? throw new ArgumentException("'" + owner.NickName + "' has no " + side + " named '" + name + "' (it has: "
                                                      + string.Join(", ", list.Select(p => p.Name)) + ")");
        }

        /// <summary>Wires source's output into target's input. Null when done, else why not.</summary>
        internal static string Connect(IGH_DocumentObject source, JsonElement? output, IGH_DocumentObject target, JsonElement? input)
        {
            try
            {
                var from = PickParam(Outputs(source), output, "output", source);
                var to = PickParam(Inputs(target), input, "input", target);
                if (to.Sources.Contains(from)) return null;
                to.AddSource(from);
                return to.Sources.Contains(from) ? null : "the wire was not made";
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                return ex.Message;
            }
        }

        /// <summary>The top-level object a parameter belongs to (the parameter itself when floating).</summary>
        internal static IGH_DocumentObject TopLevel(GH_Document ghDoc, IGH_Param param)
        {
            foreach (var obj in ghDoc.Objects)
            {
                if (obj == param) return obj;
                if (obj is IGH_Component c && (c.Params.Input.Contains(param) || c.Params.Output.Contains(param))) return obj;
            }
            return null;
        }

        internal static float[] Position(IGH_DocumentObject obj) =>
            obj.Attributes == null ? null : new[] { obj.Attributes.Pivot.X, obj.Attributes.Pivot.Y };

        internal static string Kind(IGH_DocumentObject obj) =>
            obj is GH_NumberSlider ? "slider" : obj is GH_Panel ? "panel" : obj is IGH_Component ? "component" : obj is IGH_Param ? "parameter" : "object";

        internal static List<string> Values(IGH_Param param, int max) =>
            param.VolatileData.AllData(false).Take(max).Select(g => g?.ToString() ?? "<null>").ToList();

        internal static object ParamInfo(IGH_Param p, int index) => new
        {
            Index = index,
            p.Name,
            p.NickName,
            Type = p.TypeName,
            Access = p.Access.ToString(),
            p.Optional,
            p.Description,
        };
    }
}
