// Replacement for the outside RhMcp.Server library, written from this project's callers: the tool registry (a scan for
// [McpTool] methods), the handler that runs one tool on Rhino's UI thread, and the arguments it reads.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Rhino;

namespace RhMcp.Server
{
    /// <summary>Marks a static method <c>CallToolResult M(ToolArguments args, RhinoDoc doc)</c> as the tool <c>Name</c>.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class McpToolAttribute : Attribute
    {
        public McpToolAttribute(string name) { Name = name; }

        public string Name { get; }

        public string Description { get; set; }
    }

    public sealed class ToolRegistry
    {
        private readonly Dictionary<string, ToolHandler> _tools = new Dictionary<string, ToolHandler>(StringComparer.Ordinal);

        /// <summary>
        /// Registers the [McpTool] methods of the assembly and this library's own tools. The services tell which tools
        /// the host can serve: a tool that works on a Rhino document is registered only when the services hand out
        /// something for <see cref="RhinoDoc"/>.
        /// </summary>
        public static ToolRegistry Scan(Assembly assembly, IServiceProvider services)
        {
            var registry = new ToolRegistry();
            bool hasDocument = services?.GetService(typeof(RhinoDoc)) != null;
            foreach (var asm in new[] { typeof(ToolRegistry).Assembly, assembly }.Where(a => a != null).Distinct())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var attr = method.GetCustomAttribute<McpToolAttribute>();
                        if (attr == null) continue;
                        var ps = method.GetParameters();
                        if (method.ReturnType != typeof(CallToolResult) || ps.Length != 2
                            || ps[0].ParameterType != typeof(ToolArguments) || ps[1].ParameterType != typeof(RhinoDoc))
                            throw new InvalidOperationException("tool method has the wrong shape: " + type.FullName + "." + method.Name);
                        if (!hasDocument) continue;
                        var run = (Func<ToolArguments, RhinoDoc, CallToolResult>)method.CreateDelegate(
                            typeof(Func<ToolArguments, RhinoDoc, CallToolResult>));
                        registry._tools[attr.Name] = new ToolHandler(attr.Name, attr.Description ?? "", run);
                    }
            }
            return registry;
        }

        public bool TryGet(string name, out ToolHandler handler) => _tools.TryGetValue(name ?? "", out handler);

        public IReadOnlyCollection<ToolHandler> Tools => _tools.Values;
    }

    public sealed class ToolHandler
    {
        private readonly Func<ToolArguments, RhinoDoc, CallToolResult> _run;

        internal ToolHandler(string name, string description, Func<ToolArguments, RhinoDoc, CallToolResult> run)
        {
            Name = name;
            Description = description;
            _run = run;
        }

        public string Name { get; }

        public string Description { get; }

        /// <summary>
        /// Runs the tool on Rhino's UI thread with the document the services hand out. Bad arguments throw
        /// <see cref="ArgumentException"/>; other failures come back as an error result.
        /// </summary>
        public Task<CallToolResult> InvokeAsync(IDictionary<string, JsonElement> arguments, IServiceProvider services,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var doc = services?.GetService(typeof(RhinoDoc)) as RhinoDoc;
            if (doc == null) return Task.FromResult(CallToolResult.Error(Name + ": no Rhino document"));
            var args = new ToolArguments(arguments);
            if (!RhinoApp.InvokeRequired) return Task.FromResult(_run(args, doc));

            var tcs = new TaskCompletionSource<CallToolResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (tcs.Task.IsCompleted) return;
                try { tcs.TrySetResult(_run(args, doc)); }
                catch (Exception ex) { tcs.TrySetException(ex); }
                finally { registration.Dispose(); }
            }));
            return tcs.Task;
        }
    }

    /// <summary>The JSON arguments of one call, with readers that throw <see cref="ArgumentException"/> on a bad value.</summary>
    public sealed class ToolArguments
    {
        private readonly IDictionary<string, JsonElement> _values;

        public ToolArguments(IDictionary<string, JsonElement> values)
        {
            _values = new Dictionary<string, JsonElement>(values ?? new Dictionary<string, JsonElement>(),
                StringComparer.OrdinalIgnoreCase);
        }

        public bool Has(string name) =>
            _values.TryGetValue(name, out var v) && v.ValueKind != JsonValueKind.Null && v.ValueKind != JsonValueKind.Undefined;

        public JsonElement? Get(string name) => Has(name) ? _values[name] : (JsonElement?)null;

        public string String(string name, string fallback = null) => Get(name) is JsonElement v ? AsString(v, name) : fallback;

        public string RequiredString(string name)
        {
            string s = String(name);
            if (string.IsNullOrWhiteSpace(s)) throw new ArgumentException("missing argument '" + name + "'");
            return s;
        }

        public double? Number(string name) => Get(name) is JsonElement v ? AsNumber(v, name) : (double?)null;

        public bool Bool(string name, bool fallback) =>
            Get(name) is JsonElement v
                ? v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out bool b) && b)
                : fallback;

        /// <summary>An <c>[x, y]</c> canvas position.</summary>
        public System.Drawing.PointF? Position(string name) => Get(name) is JsonElement v ? AsPosition(v, name) : null;

        public IEnumerable<JsonElement> Array(string name)
        {
            if (!(Get(name) is JsonElement v)) return System.Array.Empty<JsonElement>();
            if (v.ValueKind != JsonValueKind.Array) throw new ArgumentException("'" + name + "' must be an array");
            return v.EnumerateArray().ToList();
        }

        public static string AsString(JsonElement v, string name) =>
            v.ValueKind == JsonValueKind.String ? v.GetString()
            : v.ValueKind == JsonValueKind.Number || v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False ? v.GetRawText()
            : throw new ArgumentException("'" + name + "' must be a string");

        public static double AsNumber(JsonElement v, string name)
        {
            if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
            if (v.ValueKind == JsonValueKind.String
                && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            throw new ArgumentException("'" + name + "' must be a number");
        }

        public static System.Drawing.PointF AsPosition(JsonElement v, string name)
        {
            if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() < 2)
                throw new ArgumentException("'" + name + "' must be [x, y]");
            return new System.Drawing.PointF((float)AsNumber(v[0], name), (float)AsNumber(v[1], name));
        }

        /// <summary>A property of a JSON object, or null.</summary>
        public static JsonElement? Property(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object) return null;
            foreach (var p in obj.EnumerateObject())
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind != JsonValueKind.Null)
                    return p.Value;
            return null;
        }
    }
}
