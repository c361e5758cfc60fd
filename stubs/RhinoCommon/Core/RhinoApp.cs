// Stand-in for RhinoCommon's Rhino.RhinoApp: the command line goes to stdout (and to the command-window capture),
// the UI thread is the host's, and command macros go to the host.
using Rhino.Runtime;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly object OutputLock = new object();
        private static readonly List<string> Captured = new List<string>();
        private static bool _capture;
        private static int _inCommand;

        public static Version Version { get; } = new Version(8, 0, 23304, 9001);

        public static event EventHandler Idle;

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static Rhino.UI.ToolbarFileCollection ToolbarFiles { get; } = new Rhino.UI.ToolbarFileCollection();

        public static void WriteLine(string message)
        {
            lock (OutputLock)
            {
                try
                {
                    Console.Out.WriteLine(message);
                    Console.Out.Flush();
                }
                catch { }
                if (_capture) Captured.Add(message ?? "");
            }
        }

        public static bool CommandWindowCaptureEnabled
        {
            get { lock (OutputLock) return _capture; }
            set { lock (OutputLock) _capture = value; }
        }

        public static string[] CapturedCommandWindowStrings(bool clearBuffer)
        {
            lock (OutputLock)
            {
                var lines = Captured.ToArray();
                if (clearBuffer) Captured.Clear();
                return lines;
            }
        }

        public static bool InvokeRequired => !StandInHost.IsUiThread;

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            StandInHost.Post(() => method.DynamicInvoke(args));
        }

        public static void Wait() => StandInHost.RunPending();

        public static int InCommand() => Volatile.Read(ref _inCommand);

        internal static void EnterCommand() => Interlocked.Increment(ref _inCommand);

        internal static void LeaveCommand() => Interlocked.Decrement(ref _inCommand);

        public static bool RunScript(string script, bool echo)
        {
            return RunScript(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, script, echo);
        }

        public static bool RunScript(uint documentSerialNumber, string script, bool echo)
        {
            var runner = StandInHost.ScriptRunner;
            return runner != null && runner(documentSerialNumber, script, echo);
        }
    }
}
