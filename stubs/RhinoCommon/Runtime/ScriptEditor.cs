// Stand-in for Rhino's script editor command (-ScriptEditor _Run "<file>"): compiles and runs a C# script file with
// Roslyn scripting in this process; its console output, compile errors and exceptions go to the command line.
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace Rhino.Runtime
{
    internal static class ScriptEditor
    {
        private static readonly Regex RunArgument = new Regex("_?Run\\s+(?:\"([^\"]*)\"|(\\S+))", RegexOptions.IgnoreCase);
        private static readonly Dictionary<string, MetadataReference> ReferenceCache = new Dictionary<string, MetadataReference>();

        /// <summary>Adds the ScriptEditor command to the host's macro handlers; the host calls it once at start.</summary>
        internal static void Register()
        {
            StandInHost.Macros["ScriptEditor"] = Run;
        }

        /// <summary>Runs the file named by <c>_Run "&lt;path&gt;"</c> in the macro; true when it compiled and ran
        /// without an exception.</summary>
        internal static bool Run(uint documentSerialNumber, string macro)
        {
            var m = RunArgument.Match(macro ?? "");
            if (!m.Success)
            {
                RhinoApp.WriteLine("ScriptEditor: only _Run \"<file>\" is supported here.");
                return false;
            }
            string path = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            if (!File.Exists(path))
            {
                RhinoApp.WriteLine("ScriptEditor: file not found: " + path);
                return false;
            }
            return RunFile(path, RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber));
        }

        private static bool RunFile(string path, RhinoDoc doc)
        {
            string code = File.ReadAllText(path);
            var options = ScriptOptions.Default
                .WithReferences(References())
                .WithImports("System", "System.Collections.Generic", "System.IO", "System.Linq", "System.Text",
                             "System.Threading.Tasks")
                .WithFilePath(path)
                .WithFileEncoding(Encoding.UTF8)
                .WithEmitDebugInformation(true);
            var script = CSharpScript.Create(code, options);
            var errors = script.Compile().Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
            if (errors.Count > 0)
            {
                foreach (var d in errors)
                {
                    int line = d.Location.GetLineSpan().StartLinePosition.Line + 1;
                    RhinoApp.WriteLine($"error {d.Id}: {d.GetMessage()} (line {line})");
                }
                return false;
            }

            var previousDoc = RhinoDoc.ActiveDoc;
            var previousContext = SynchronizationContext.Current;
            var output = new ScriptConsole(Console.Out);
            var errorOutput = new ScriptConsole(Console.Error);
            Console.SetOut(output);
            Console.SetError(errorOutput);
            SynchronizationContext.SetSynchronizationContext(null);
            ScriptConsole.InScript.Value = true;
            try
            {
                if (doc != null) RhinoDoc.ActiveDoc = doc;
                script.RunAsync().GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex)
            {
                output.FlushLine();
                errorOutput.FlushLine();
                int line = new StackTrace(ex, true).GetFrames()
                    .Where(f => string.Equals(f.GetFileName(), path, StringComparison.Ordinal))
                    .Select(f => f.GetFileLineNumber()).FirstOrDefault(n => n > 0);
                string where = line > 0 ? $" (line {line})" : "";
                RhinoApp.WriteLine($"Unhandled exception: {ex.GetType().FullName}: {ex.Message}{where}");
                return false;
            }
            finally
            {
                ScriptConsole.InScript.Value = false;
                output.FlushLine();
                errorOutput.FlushLine();
                Console.SetOut(output.Original);
                Console.SetError(errorOutput.Original);
                SynchronizationContext.SetSynchronizationContext(previousContext);
                if (doc != null && RhinoDoc.ActiveDoc == doc) RhinoDoc.ActiveDoc = previousDoc;
            }
        }

        /// <summary>System assemblies of the runtime, RhinoCommon, Newtonsoft.Json, every loaded assembly that references
        /// RhinoCommon (the plug-in among them) and the loaded assemblies those reference.</summary>
        private static List<MetadataReference> References()
        {
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string tpa = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "";
            foreach (string file in tpa.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (name.StartsWith("System", StringComparison.Ordinal) || name == "mscorlib" || name == "netstandard"
                    || name == "Microsoft.CSharp" || name.StartsWith("Microsoft.Win32.", StringComparison.Ordinal))
                    paths[name] = file;
            }

            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
                .GroupBy(a => a.GetName().Name)
                .ToDictionary(g => g.Key, g => g.First());
            var wanted = new List<Assembly> { typeof(RhinoApp).Assembly, typeof(Newtonsoft.Json.JsonConvert).Assembly };
            foreach (var asm in loaded.Values)
            {
                var refs = asm.GetReferencedAssemblies();
                if (!refs.Any(n => n.Name == "RhinoCommon")) continue;
                wanted.Add(asm);
                foreach (var r in refs)
                    if (loaded.TryGetValue(r.Name, out var dep)) wanted.Add(dep);
            }
            foreach (var asm in wanted)
                if (!string.IsNullOrEmpty(asm.Location)) paths[asm.GetName().Name] = asm.Location;

            lock (ReferenceCache)
            {
                var list = new List<MetadataReference>();
                foreach (string file in paths.Values)
                {
                    if (!ReferenceCache.TryGetValue(file, out var reference))
                        ReferenceCache[file] = reference = MetadataReference.CreateFromFile(file);
                    list.Add(reference);
                }
                return list;
            }
        }

        /// <summary>The console while a script runs: whole lines the script writes go to RhinoApp.WriteLine; what
        /// RhinoApp.WriteLine itself writes, or anything written outside the script, goes to the original console.</summary>
        private sealed class ScriptConsole : TextWriter
        {
            internal static readonly AsyncLocal<bool> InScript = new AsyncLocal<bool>();

            private readonly StringBuilder _line = new StringBuilder();

            internal ScriptConsole(TextWriter original)
            {
                Original = original;
            }

            internal TextWriter Original { get; }

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                if (PassThrough()) { Original.Write(value); return; }
                Append(value);
            }

            public override void Write(char[] buffer, int index, int count)
            {
                if (PassThrough()) { Original.Write(buffer, index, count); return; }
                for (int i = index; i < index + count; i++) Append(buffer[i]);
            }

            public override void Write(string value)
            {
                if (PassThrough()) { Original.Write(value); return; }
                foreach (char c in value ?? "") Append(c);
            }

            public override void WriteLine(string value)
            {
                if (PassThrough()) { Original.WriteLine(value); return; }
                foreach (char c in value ?? "") Append(c);
                Append('\n');
            }

            public override void Flush()
            {
                if (PassThrough()) Original.Flush();
            }

            internal void FlushLine()
            {
                if (_line.Length > 0) Emit();
            }

            private void Append(char c)
            {
                if (c == '\n') Emit();
                else if (c != '\r') _line.Append(c);
            }

            private void Emit()
            {
                string text = _line.ToString();
                _line.Clear();
                RhinoApp.WriteLine(text);
            }

            private static bool PassThrough()
            {
                if (!InScript.Value) return true;
                var frames = new StackTrace(2, false).GetFrames();
                for (int i = 0; i < frames.Length && i < 6; i++)
                {
                    var method = frames[i].GetMethod();
                    if (method?.DeclaringType == typeof(RhinoApp) && method.Name == nameof(RhinoApp.WriteLine)) return true;
                }
                return false;
            }
        }
    }
}
