/*
 * Runs a named tool through a handler registry that is scanned lazily from this assembly. It looks
 * up the descriptor, finds the handler by the descriptor's key, and converts the Newtonsoft
 * arguments to System.Text.Json elements. It then pins the target document on Rhino's main thread,
 * calls the handler synchronously with a service provider that serves that document, and projects
 * the result. The pinned document sits in an instance field only for the duration of the handler
 * call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using RhinoMCPPlugin.Functions;
using RMServer = RhMcp.Server;

namespace RhinoAIRender.Agent
{
    public class McNeelToolExecutor
    {
        /// <summary>
        /// Set just before the handler runs and cleared in finally. RuntimeProvider reads it while
        /// the handler is running.
        /// </summary>
        private Rhino.RhinoDoc _pinnedDoc;

        public ToolResult Execute(string name, JObject rawArgs, uint targetDocSerial)
        {
            McNeelToolDescriptor descriptor;
            // An unknown public name and a missing registry handler both fail with
            // "unsupported_tool".
            if (!McNeelToolDescriptors.TryGet(name, out descriptor))
                return ToolResult.Fail("unknown mcneel tool: " + name, "unsupported_tool");

            RMServer.ToolHandler handler;
            if (!Registry.Value.TryGet(descriptor.McneelKey, out handler))
                return ToolResult.Fail("mcneel handler missing: " + descriptor.McneelKey, "unsupported_tool");

            var args = ToJsonArguments(rawArgs);
            ToolResult refusal = null;
            // The result is judged by refusal, which the lambda captures, rather than by the
            // returned doc: a non-null refusal means DocPin refused the target serial.
            var doc = RhinoMainThread.Invoke(() =>
            {
                Rhino.RhinoDoc d;
                if (!DocPin.TryEnter(targetDocSerial, out d, out refusal)) return null;
                return d;
            });
            if (refusal != null) return refusal;

            RMServer.CallToolResult mcResult;
            try
            {
                _pinnedDoc = doc;
                var sp = new RuntimeProvider(this);
                // GetAwaiter().GetResult() blocks until the handler finishes and rethrows its
                // exception unwrapped rather than as an AggregateException, so the catches below
                // see the real type.
                mcResult = handler.InvokeAsync(args, sp,
                    System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (ArgumentException e)
            {
                return ToolResult.Fail(e.Message, "tool_failed");
            }
            catch (Exception e)
            {
                // Any other exception's message is prefixed with its type name, for example
                // "InvalidOperationException: ...".
                return ToolResult.Fail(e.GetType().Name + ": " + e.Message, "tool_failed");
            }
            finally
            {
                _pinnedDoc = null;
            }

            return McNeelResultProjector.Project(descriptor, mcResult);
        }

        /// <summary>
        /// Keys are matched case-insensitively. Each value is cloned because the parsed document is
        /// disposed when the using block ends. A null rawArgs gives an empty dictionary.
        /// </summary>
        private static IDictionary<string, JsonElement> ToJsonArguments(JObject rawArgs)
        {
            var dict = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            if (rawArgs == null) return dict;
            using (var doc = JsonDocument.Parse(rawArgs.ToString(Newtonsoft.Json.Formatting.None)))
                foreach (var prop in doc.RootElement.EnumerateObject())
                    dict[prop.Name] = prop.Value.Clone();
            return dict;
        }

        /// <summary>
        /// ExecutionAndPublication lets only one thread run the scan. Every caller then shares the
        /// single registry it builds.
        /// </summary>
        private static readonly Lazy<RMServer.ToolRegistry> Registry =
            new Lazy<RMServer.ToolRegistry>(() =>
                RMServer.ToolRegistry.Scan(typeof(McNeelToolExecutor).Assembly,
                    ClassifierProvider.Instance),
                System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Used only during the scan. It answers a RhinoDoc request with a placeholder object and
        /// any other type with null.
        /// </summary>
        private sealed class ClassifierProvider : IServiceProvider
        {
            public static readonly ClassifierProvider Instance = new ClassifierProvider();
            private static readonly object Marker = new object();

            public object GetService(Type serviceType)
            {
                if (serviceType != typeof(Rhino.RhinoDoc)) return null;
                return Marker;
            }
        }

        private sealed class RuntimeProvider : IServiceProvider
        {
            private readonly McNeelToolExecutor _owner;
            public RuntimeProvider(McNeelToolExecutor owner) { _owner = owner; }
            public object GetService(Type serviceType)
            {
                if (serviceType != typeof(Rhino.RhinoDoc)) return null;
                // Falls back to the active document when no document is pinned.
                return _owner._pinnedDoc ?? Rhino.RhinoDoc.ActiveDoc;
            }
        }
    }
}
