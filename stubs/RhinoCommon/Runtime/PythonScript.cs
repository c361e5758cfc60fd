// Stand-in for Rhino's embedded Python (Rhino.Runtime.PythonScript): hands scripts on to IronPython, with a
// scriptcontext module, the plug-in's and this stand-in's namespaces importable, and print going to the command line.
using System.Reflection;
using System.Text;
using IronPython.Hosting;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace Rhino.Runtime
{
    public class PythonScript
    {
        private static readonly object EngineLock = new object();
        private static ScriptEngine _engine;
        private static CommandLineStream _output;
        private static readonly HashSet<Assembly> Loaded = new HashSet<Assembly>();

        private readonly ScriptScope _scope;

        private PythonScript(ScriptScope scope)
        {
            _scope = scope;
        }

        /// <summary>A script with its own scope on the shared engine; null when the engine cannot start.</summary>
        public static PythonScript Create()
        {
            try
            {
                var engine = Engine();
                return new PythonScript(engine.CreateScope());
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Python engine unavailable: " + ex.Message);
                return null;
            }
        }

        public void SetVariable(string name, object value) => _scope.SetVariable(name, value);

        public object GetVariable(string name) => _scope.TryGetVariable(name, out object value) ? value : null;

        /// <summary>Runs the script in this scope. Python errors are thrown with their type, message and line.</summary>
        public bool ExecuteScript(string script)
        {
            var engine = Engine();
            try
            {
                engine.CreateScriptSourceFromString(script, SourceCodeKind.Statements).Execute(_scope);
                return true;
            }
            catch (SyntaxErrorException ex)
            {
                throw new InvalidOperationException($"SyntaxError: {ex.Message} (line {ex.Line})");
            }
            catch (Exception ex)
            {
                var ops = engine.GetService<ExceptionOperations>();
                ops.GetExceptionMessage(ex, out string message, out string typeName);
                int line = ops.GetStackFrames(ex).Select(f => f.GetFileLineNumber()).FirstOrDefault(n => n > 0);
                if (!message.StartsWith(typeName + ":", StringComparison.Ordinal)) message = typeName + ": " + message;
                throw new InvalidOperationException(line > 0 ? $"{message} (line {line})" : message);
            }
            finally
            {
                engine.Execute("import sys\nsys.stdout.flush()\nsys.stderr.flush()", engine.CreateScope());
                _output.FlushLine();
            }
        }

        /// <summary>The shared engine; loads RhinoCommon and every loaded assembly that references it.</summary>
        private static ScriptEngine Engine()
        {
            lock (EngineLock)
            {
                if (_engine == null)
                {
                    var engine = Python.CreateEngine();
                    _output = new CommandLineStream();
                    engine.Runtime.IO.SetOutput(_output, Encoding.UTF8);
                    engine.Runtime.IO.SetErrorOutput(_output, Encoding.UTF8);
                    // scriptcontext: a plain module whose doc the caller sets.
                    engine.Execute("import sys\nscriptcontext = type(sys)('scriptcontext')\nscriptcontext.doc = None\n" +
                                   "sys.modules['scriptcontext'] = scriptcontext", engine.CreateScope());
                    // The scriptcontext module built just above carries only doc. Rhino's own
                    // scriptcontext also has sticky, id and escape_test, so scripts that use those
                    // get an AttributeError here.
                    _engine = engine;
                }
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.IsDynamic || Loaded.Contains(asm)) continue;
                    bool rhino = asm == typeof(PythonScript).Assembly
                                 || asm.GetReferencedAssemblies().Any(n => n.Name == "RhinoCommon");
                    if (!rhino) continue;
                    _engine.Runtime.LoadAssembly(asm);
                    Loaded.Add(asm);
                }
                return _engine;
            }
        }

        /// <summary>Python's stdout/stderr: each completed line goes to RhinoApp.WriteLine.</summary>
        private sealed class CommandLineStream : Stream
        {
            private readonly List<byte> _line = new List<byte>();

            public override void Write(byte[] buffer, int offset, int count)
            {
                for (int i = offset; i < offset + count; i++)
                {
                    if (buffer[i] == (byte)'\n') Emit();
                    else _line.Add(buffer[i]);
                }
            }

            /// <summary>Writes out a line that print left unfinished (end="").</summary>
            public void FlushLine()
            {
                if (_line.Count > 0) Emit();
            }

            private void Emit()
            {
                string text = Encoding.UTF8.GetString(_line.ToArray()).TrimEnd('\r');
                _line.Clear();
                RhinoApp.WriteLine(text);
            }

            public override void Flush() { }
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
