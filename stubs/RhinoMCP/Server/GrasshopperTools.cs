// Replacement for the outside RhMcp.Server library, written from this project's callers: the eleven g1_* tools, which
// work on the active Grasshopper document (the editor opened on the Rhino document the caller hands in).
using System.Text.Json;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

namespace RhMcp.Server
{
    internal static class GrasshopperTools
    {
        /// <summary>{} → {Started, ObjectCount}: opens the editor with a document.</summary>
        [McpTool("g1_start", Description = "Open the Grasshopper editor with an active document")]
        private static CallToolResult Start(ToolArguments args, RhinoDoc doc)
        {
            var ghDoc = GhCanvas.ActiveDocument(doc);
            if (ghDoc == null) return CallToolResult.Error("the Grasshopper editor could not be opened");
            return CallToolResult.Json(new { Started = true, ObjectCount = ghDoc.ObjectCount });
        }

        /// <summary>{query, limit=20} → {Query, Count, Results:[{Name, NickName, Category, SubCategory, Description, Guid}]}:
        /// kinds whose name, nickname, category or description hold every word of the query; names first.</summary>
        [McpTool("g1_search_components", Description = "Find component kinds by name, category or description")]
        private static CallToolResult SearchComponents(ToolArguments args, RhinoDoc doc)
        {
            string query = args.String("query") ?? "";
            int limit = (int)Math.Max(1, args.Number("limit") ?? 20);
            var words = query.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var hits = new List<(int Rank, IGH_ObjectProxy Proxy)>();
            foreach (var proxy in Instances.ComponentServer.ObjectProxies.Where(p => !p.Obsolete))
            {
                var d = proxy.Desc;
                string all = string.Join(" ", d.Name, d.NickName, d.Category, d.SubCategory, d.Description);
                if (!words.All(w => all.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
                int rank = string.Equals(d.Name, query, StringComparison.OrdinalIgnoreCase) ? 0
                    : words.All(w => (d.Name + " " + d.NickName).Contains(w, StringComparison.OrdinalIgnoreCase)) ? 1 : 2;
                hits.Add((rank, proxy));
            }
            var results = hits.OrderBy(h => h.Rank).ThenBy(h => h.Proxy.Desc.Name, StringComparer.OrdinalIgnoreCase).Take(limit)
                .Select(h => new
                {
                    h.Proxy.Desc.Name,
                    h.Proxy.Desc.NickName,
                    h.Proxy.Desc.Category,
                    h.Proxy.Desc.SubCategory,
                    h.Proxy.Desc.Description,
                    Guid = h.Proxy.Guid.ToString(),
                }).ToList();
            return CallToolResult.Json(new { Query = query, Count = results.Count, Results = results });
        }

        /// <summary>{name | guid} → {Name, NickName, Guid, Category, SubCategory, Description, Kind, Inputs:[..], Outputs:[..]}.</summary>
        [McpTool("g1_describe_component", Description = "Describe a component kind and its inputs and outputs")]
        private static CallToolResult DescribeComponent(ToolArguments args, RhinoDoc doc)
        {
            var proxy = GhCanvas.FindProxy(args.String("name"), args.String("guid"));
            if (proxy == null) return CallToolResult.Error("no component kind matches '" + (args.String("name") ?? args.String("guid")) + "'");
            var sample = proxy.CreateInstance();
            if (sample == null) return CallToolResult.Error("could not create '" + proxy.Desc.Name + "'");
            var inputs = GhCanvas.Inputs(sample);
            var outputs = GhCanvas.Outputs(sample);
            return CallToolResult.Json(new
            {
                proxy.Desc.Name,
                proxy.Desc.NickName,
                Guid = proxy.Guid.ToString(),
                proxy.Desc.Category,
                proxy.Desc.SubCategory,
                proxy.Desc.Description,
                Kind = GhCanvas.Kind(sample),
                Inputs = inputs.Select((p, i) => GhCanvas.ParamInfo(p, i)).ToList(),
                Outputs = outputs.Select((p, i) => GhCanvas.ParamInfo(p, i)).ToList(),
            });
        }

        /// <summary>{name | guid, position:[x,y], nickname} → {Id, Name, NickName, Position, Inputs:[names], Outputs:[names]}.</summary>
        [McpTool("g1_place_component", Description = "Place a component on the canvas")]
        private static CallToolResult PlaceComponent(ToolArguments args, RhinoDoc doc)
        {
            var ghDoc = GhCanvas.RequireDocument(doc);
            var proxy = GhCanvas.FindProxy(args.String("name"), args.String("guid"));
            if (proxy == null)
                return CallToolResult.Error("no component kind matches '" + (args.String("name") ?? args.String("guid")) + "'; search with gh_search_components");
            var obj = GhCanvas.Place(ghDoc, proxy, args.Position("position"), args.String("nickname"));
            ghDoc.NewSolution(false);
            return CallToolResult.Json(Placed(obj));
        }

        /// <summary>{min=0, max=10, value=min, decimals, position, nickname} → {Id, NickName, Position, Min, Max, Value}.</summary>
        [McpTool("g1_place_slider", Description = "Place a number slider on the canvas")]
        private static CallToolResult PlaceSlider(ToolArguments args, RhinoDoc doc)
        {
            var ghDoc = GhCanvas.RequireDocument(doc);
            var proxy = Instances.ComponentServer.ObjectProxies.FirstOrDefault(p => typeof(GH_NumberSlider).IsAssignableFrom(p.Type));
            if (proxy == null) return CallToolResult.Error("this Grasshopper has no number slider");
            var (min, max, value, decimals) = SliderSettings(args.Number("min"), args.Number("max"), args.Number("value"), args.Number("decimals"));
            var slider = (GH_NumberSlider)GhCanvas.Place(ghDoc, proxy, args.Position("position"), args.String("nickname"));
            ConfigureSlider(slider, min, max, value, decimals);
            ghDoc.NewSolution(false);
            return CallToolResult.Json(new
            {
                Id = slider.InstanceGuid.ToString(),
                slider.NickName,
                Position = GhCanvas.Position(slider),
                Min = slider.Slider.Minimum,
                Max = slider.Slider.Maximum,
                Value = slider.Slider.Value,
            });
        }

        /// <summary>{source, source_output, target, target_input} (ids; params by index or name, first by default) →
        /// {Ok, Source, Target}.</summary>
        [McpTool("g1_connect", Description = "Wire an output to an input")]
        private static CallToolResult Connect(ToolArguments args, RhinoDoc doc)
        {
            var ghDoc = GhCanvas.RequireDocument(doc);
            var source = GhCanvas.FindObject(ghDoc, args.RequiredString("source"));
            var target = GhCanvas.FindObject(ghDoc, args.RequiredString("target"));
            string error = GhCanvas.Connect(source, args.Get("source_output"), target, args.Get("target_input"));
            if (error != null) return CallToolResult.Error("connect failed: " + error);
            ghDoc.NewSolution(false);
            return CallToolResult.Json(new { Ok = true, Source = source.InstanceGuid.ToString(), Target = target.InstanceGuid.ToString() });
        }

        /// <summary>{wires:[{source, source_output, target, target_input}]} → {Wires:[{Index, Ok, Error}], Connected, Failed};
        /// an error when none connects.</summary>
        [McpTool("g1_connect_many", Description = "Wire several outputs to inputs")]
        private static CallToolResult ConnectMany(ToolArguments args, RhinoDoc doc)
        {
            var ghDoc = GhCanvas.RequireDocument(doc);
            var wires = args.Array("wires").ToList();
            if (wires.Count == 0) throw new ArgumentException("missing argument 'wires'");
            var results = wires.Select((w, i) => WireResult(i, ConnectWire(ghDoc, w, null))).ToList();
            ghDoc.NewSolution(false);
            int ok = results.Count(r => r.Ok);
            var result = CallToolResult.Json(new { Wires = results, Connected = ok, Failed = results.Count - ok });
            result.IsError = ok == 0;
            return result;
        }

        /// <summary>{} → {ObjectCount, Objects:[{Id, Name, NickName, Kind, Position, Inputs, Outputs, Errors, Warnings, ..}],
        /// Wires:[{Source, SourceParam, Target, TargetParam}]}; outputs show up to 10 values each.</summary>
        [McpTool("g1_get_canvas_graph", Description = "The objects and wires on the canvas, with output values")]
        private static CallToolResult GetCanvasGraph(ToolArguments args, RhinoDoc doc)
        {
            var ghDoc = GhCanvas.RequireDocument(doc);
            var objects = new List<object>();
            var wires = new List<object>();
            foreach (var obj in ghDoc.Objects)
            {
                var active = obj as IGH_ActiveObject;
                var inputs = GhCanvas.Inputs(obj);
                foreach (var input in inputs)
                    foreach (var source in input.Sources)
                        wires.Add(new
                        {
                            Source = GhCanvas.TopLevel(ghDoc, source)?.InstanceGuid.ToString(),
                            SourceParam = source.Name,
                            Target = obj.InstanceGuid.ToString(),
                            TargetParam = input.Name,
                        });
                objects.Add(new
                {
                    Id = obj.InstanceGuid.ToString(),
                    obj.Name,
                    obj.NickName,
                    Kind = GhCanvas.Kind(obj),
                    Position = GhCanvas.Position(obj),
                    Inputs = inputs.Select(p => new { p.Name, p.NickName, Type = p.TypeName, Sources = p.SourceCount }).ToList(),
                    Outputs = GhCanvas.Outputs(obj).Select(p => new
                    {
                        p.Name,
                        p.NickName,
                        Type = p.TypeName,
                        Count = p.VolatileDataCount,
                        Values = GhCanvas.Values(p, 10),
                    }).ToList(),
                    Slider = obj is GH_NumberSlider s ? new { Min = s.Slider.Minimum, Max = s.Slider.Maximum, s.Slider.Value } : null,
                    Errors = active?.RuntimeMessages(GH_RuntimeMessageLevel.Error) ?? new List<string>(),
                    Warnings = active?.RuntimeMessages(GH_RuntimeMessageLevel.Warning) ?? new List<string>(),
                });
            }
            return CallToolResult.Json(new { ObjectCount = objects.Count, Objects = objects, Wires = wires });
        }

        /// <summary>{} → {Removed}: takes every object off the active document.</summary>
        [McpTool("g1_clear_canvas", Description = "Remove every object from the canvas")]
        private static CallToolResult ClearCanvas(ToolArguments args, RhinoDoc doc)
        {
            var ghDoc = GhCanvas.RequireDocument(doc);
            int removed = ghDoc.RemoveObjects(ghDoc.Objects.ToList(), false);
            Instances.ActiveCanvas?.Refresh();
            return CallToolResult.Json(new { Removed = removed });
        }

        /// <summary>{} → {Solved, ObjectCount, Errors:[{Id, NickName, Messages}], Warnings:[..]}: recomputes everything.</summary>
        [McpTool("g1_solve_graph", Description = "Recompute the whole definition")]
        private static CallToolResult SolveGraph(ToolArguments args, RhinoDoc doc)
        {
            var ghDoc = GhCanvas.RequireDocument(doc);
            ghDoc.NewSolution(true);
            var active = ghDoc.Objects.OfType<IGH_ActiveObject>().ToList();
            object Messages(GH_RuntimeMessageLevel level) => active
                .Where(o => o.RuntimeMessages(level).Count > 0)
                .Select(o => new { Id = o.InstanceGuid.ToString(), o.NickName, Messages = o.RuntimeMessages(level) })
                .ToList();
            return CallToolResult.Json(new
            {
                Solved = true,
                ObjectCount = ghDoc.ObjectCount,
                Errors = Messages(GH_RuntimeMessageLevel.Error),
                Warnings = Messages(GH_RuntimeMessageLevel.Warning),
            });
        }

        /// <summary>
        /// {components:[{key, name | guid, position, nickname, values:{input: value}, min, max, value, decimals (slider),
        /// text (panel)}], wires:[{source, source_output, target, target_input}] (source / target: a key or an object id),
        /// solve=true} → {Placed:[{Key, Id, Name}], PlaceErrors:[{Key, Error}], Wires:[{Index, Ok, Error}]}; an error when
        /// nothing was placed or wired.
        /// </summary>
        [McpTool("g1_apply_graph", Description = "Place components and wire them in one step")]
        private static CallToolResult ApplyGraph(ToolArguments args, RhinoDoc doc)
        {
            var ghDoc = GhCanvas.RequireDocument(doc);
            var components = args.Array("components").ToList();
            var wires = args.Array("wires").ToList();
            if (components.Count == 0 && wires.Count == 0) throw new ArgumentException("missing arguments 'components' and 'wires'");

            var byKey = new Dictionary<string, IGH_DocumentObject>(StringComparer.OrdinalIgnoreCase);
            var placed = new List<object>();
            var placeErrors = new List<object>();
            for (int i = 0; i < components.Count; i++)
            {
                var c = components[i];
                string key = Prop(c, "key") is JsonElement k ? ToolArguments.AsString(k, "key") : "#" + i;
                try
                {
                    var proxy = GhCanvas.FindProxy(Str(c, "name"), Str(c, "guid"))
                                ?? throw new ArgumentException("no component kind matches '" + (Str(c, "name") ?? Str(c, "guid")) + "'");
                    if (byKey.ContainsKey(key)) throw new ArgumentException("the key is used twice");
                    var obj = GhCanvas.Place(ghDoc, proxy,
                        Prop(c, "position") is JsonElement pos ? ToolArguments.AsPosition(pos, "position") : null, Str(c, "nickname"));
                    byKey[key] = obj;
                    placed.Add(new { Key = key, Id = obj.InstanceGuid.ToString(), obj.Name });
                    string setError = Configure(obj, c);
                    if (setError != null) placeErrors.Add(new { Key = key, Error = setError });
                }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
                {
                    placeErrors.Add(new { Key = key, Error = ex.Message });
                }
            }
            var wireResults = wires.Select((w, i) => WireResult(i, ConnectWire(ghDoc, w, byKey))).ToList();
            if (args.Bool("solve", true)) ghDoc.NewSolution(false);

            var result = CallToolResult.Json(new { Placed = placed, PlaceErrors = placeErrors, Wires = wireResults });
            result.IsError = placed.Count == 0 && !wireResults.Any(w => w.Ok);
            return result;
        }

        // ---- shared ----

        private static object Placed(IGH_DocumentObject obj) => new
        {
            Id = obj.InstanceGuid.ToString(),
            obj.Name,
            obj.NickName,
            Position = GhCanvas.Position(obj),
            Inputs = GhCanvas.Inputs(obj).Select(p => p.Name).ToList(),
            Outputs = GhCanvas.Outputs(obj).Select(p => p.Name).ToList(),
        };

        private sealed record Wire(int Index, bool Ok, string Error);

        private static Wire WireResult(int index, string error) => new Wire(index, error == null, error ?? "");

        /// <summary>Connects one wire entry; source and target are keys of this call's objects or object ids. Null when done.</summary>
        private static string ConnectWire(GH_Document ghDoc, JsonElement wire, Dictionary<string, IGH_DocumentObject> byKey)
        {
            try
            {
                var source = Resolve(ghDoc, Str(wire, "source"), byKey, "source");
                var target = Resolve(ghDoc, Str(wire, "target"), byKey, "target");
                return GhCanvas.Connect(source, Prop(wire, "source_output"), target, Prop(wire, "target_input"));
            }
            catch (ArgumentException ex)
            {
                return ex.Message;
            }
        }

        private static IGH_DocumentObject Resolve(GH_Document ghDoc, string reference, Dictionary<string, IGH_DocumentObject> byKey, string what)
        {
            if (string.IsNullOrWhiteSpace(reference)) throw new ArgumentException("missing '" + what + "'");
            if (byKey != null && byKey.TryGetValue(reference, out var obj)) return obj;
            if (byKey != null && !Guid.TryParse(reference, out _)) throw new ArgumentException("unknown key '" + reference + "'");
            return GhCanvas.FindObject(ghDoc, reference);
        }

        /// <summary>Applies an apply_graph entry's settings: slider range and value, panel text, input values. Null when all
        /// took, else what did not.</summary>
        private static string Configure(IGH_DocumentObject obj, JsonElement entry)
        {
            if (obj is GH_NumberSlider slider)
            {
                var (min, max, value, decimals) = SliderSettings(Num(entry, "min"), Num(entry, "max"), Num(entry, "value"), Num(entry, "decimals"));
                ConfigureSlider(slider, min, max, value, decimals);
                return null;
            }
            if (obj is GH_Panel panel)
            {
                if (Str(entry, "text") is string text) panel.SetUserText(text);
                return null;
            }
            if (!(Prop(entry, "values") is JsonElement values)) return null;
            if (values.ValueKind != JsonValueKind.Object) return "'values' must be an object of input: value";
            var errors = new List<string>();
            foreach (var v in values.EnumerateObject())
            {
                try
                {
                    var input = GhCanvas.PickParam(GhCanvas.Inputs(obj), JsonSerializer.SerializeToElement(v.Name), "input", obj);
                    if (!SetValues(input, v.Value)) errors.Add(v.Name + ": the value does not fit " + input.TypeName);
                }
                catch (ArgumentException ex)
                {
                    errors.Add(ex.Message);
                }
            }
            return errors.Count == 0 ? null : string.Join("; ", errors);
        }

        /// <summary>Sets a parameter's own data (a number, text, boolean or a list of them); false when it keeps none or a
        /// value does not convert.</summary>
        private static bool SetValues(IGH_Param param, JsonElement value)
        {
            var set = param.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) });
            if (set == null) return false;
            var items = value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToList() : new List<JsonElement> { value };
            var plain = items.Select(e => e.ValueKind switch
            {
                JsonValueKind.Number => (object)e.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => e.GetString(),
                _ => e.GetRawText(),
            }).ToArray();
            return (bool)set.Invoke(param, new object[] { plain });
        }

        private static (decimal Min, decimal Max, decimal Value, int? Decimals) SliderSettings(double? min, double? max, double? value, double? decimals)
        {
            decimal lo = (decimal)(min ?? 0.0), hi = (decimal)(max ?? 10.0);
            if (lo > hi) throw new ArgumentException("slider 'min' is above 'max'");
            decimal v = value.HasValue ? (decimal)value.Value : lo;
            if (v < lo || v > hi) throw new ArgumentException("slider 'value' is outside min..max");
            return (lo, hi, v, decimals.HasValue ? (int)decimals.Value : (int?)null);
        }

        private static void ConfigureSlider(GH_NumberSlider slider, decimal min, decimal max, decimal value, int? decimals)
        {
            if (decimals.HasValue) slider.Slider.DecimalPlaces = decimals.Value;
            slider.Slider.Maximum = max;
            slider.Slider.Minimum = min;
            slider.SetSliderValue(value);
        }

        private static JsonElement? Prop(JsonElement obj, string name) => ToolArguments.Property(obj, name);

        private static string Str(JsonElement obj, string name) =>
            Prop(obj, name) is JsonElement v ? ToolArguments.AsString(v, name) : null;

        private static double? Num(JsonElement obj, string name) =>
            Prop(obj, name) is JsonElement v ? ToolArguments.AsNumber(v, name) : (double?)null;
    }
}
