using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Rhino;

namespace RhinoAIRender.Agent
{
    // Opt-in, release-enabled timing instrumentation for diagnosing "why is this slow".
    //
    // This is the one sanctioned way to put a timing or a RhinoApp.WriteLine next to work that
    // runs on Rhino's UI thread. Call sites wrap a block as:
    //
    //     long t = PerfLog.Now;
    //     ... the work ...
    //     PerfLog.Mark("html.fragment", t);
    //
    // Cost model, on purpose:
    //   * The flag is read once into a static field at first use: no file IO per call, just one
    //     read plus a branch.
    //   * Mark() is silent below a threshold, so a fast call stays quiet and an opt-in log
    //     stays readable even with the flag on.
    //
    // Default OFF. Turn on with the environment variable DESIGNTOOLBOX_PERFLOG=1, then restart
    // Rhino. Lines carry what ran and how long it took, never prompt/response bodies.
    //
    // HARD RULE: do not call this from the disposal teardown
    // (AgentWebPanel.Shutdown / Dispose). Those run while
    // the WebView is being torn down, and reaching into the engine there is exactly the Rhino 8.21
    // CPanelManager::PanelDestroyed SIGSEGV this guard exists to remove.
    // Instrument project-side lifecycle handlers only, never the disposal path.
    internal static class PerfLog
    {
        // Durations at or above this are always reported; shorter ones only with the flag on.
        internal const int AlwaysReportMs = 1500;

        /// <summary>
        /// Read once in the static initializer; changing the variable needs a restart.
        /// </summary>
        private static readonly bool _verbose = ReadFlag();

        // Nonzero while a bracket of Rhino command actions runs (BeginCommandCapture/EndCommandCapture).
        // A line issued from inside a command is dropped outright, here at the single write chokepoint,
        // so it cannot disturb the command that is running.
        private static int _captureDepth;

        private static bool ReadFlag()
        {
            try
            {
                string v = Environment.GetEnvironmentVariable("DESIGNTOOLBOX_PERFLOG");
                // Only "1" or "true" in any case enable verbose mode; "yes" or "0" leave it off.
                return !string.IsNullOrEmpty(v) && (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        internal static bool Verbose { get { return _verbose; } }

        // Millisecond tick count; about 16ms granularity on Windows.
        internal static long Now
        {
            // On failure returns 0, which makes Since report the full tick count.
            get { try { return Environment.TickCount64; } catch { return 0; } }
        }
        internal static long Since(long start)
        {
            long d = Now - start;
            // Clamped at 0 so a bad or later start can never give a negative duration.
            return d < 0 ? 0 : d;
        }

        // The one write path. Quiet below AlwaysReportMs unless verbose, so a decision that costs
        // nothing stays out of the log.
        internal static void Mark(string what, long startTicks)
        {
            long ms = Since(startTicks);
            if (ms < AlwaysReportMs && !_verbose) return;
            Write(what, ms);
        }

        // Time spent in one of our methods on Rhino's UI thread. Those methods must stay pure data
        // and return immediately; anything else that works on the UI thread is freezing Rhino.
        internal static void MarkUiWork(
            long startTicks,
            [CallerFilePath] string file = null,
            [CallerMemberName] string member = null)
        {
            long ms = Since(startTicks);
            if (ms < AlwaysReportMs && !_verbose) return;
            Write("ui-thread work in " + ShortFile(file) + "." + (member ?? "?"), ms);
        }

        // A free-text marker rather than a timing, for evidence a number cannot carry, such as
        // whether a command was running in this very stack when a call blocked.
        internal static void Note(string what)
        {
            if (string.IsNullOrEmpty(what)) return;
            // No RhinoApp.WriteLine while a command capture runs (see _captureDepth): the line is dropped.
            try
            {
                string line = "[DesignToolbox][perf] " + what;
                // The capture check comes after the string is built but before any engine call, so
                // a dropped line never reaches RhinoApp.
                if (Volatile.Read(ref _captureDepth) > 0) return;
                RhinoApp.WriteLine(line);
            }
            catch { }
        }

        // Bracket a synchronous run of Rhino command actions. Reentrant and thread-safe through the
        // Interlocked adds; PerfLog lines issued on any thread inside the bracket are dropped.
        // Keep the two calls balanced: a skipped End would leave the depth stuck above zero and
        // silence PerfLog process-wide.
        internal static void BeginCommandCapture()
        {
            Interlocked.Increment(ref _captureDepth);
        }

        internal static void EndCommandCapture()
        {
            // Going below zero resets to 0, so an extra End cannot offset a later Begin.
            if (Interlocked.Decrement(ref _captureDepth) < 0)
                Interlocked.Exchange(ref _captureDepth, 0); // unbalanced End, self-heal instead of sticking
        }

        private static void Write(string what, long ms)
        {
            string line = "[DesignToolbox][perf] " + what + ": " + ms + "ms";
            // Checked at write time, not at Mark time, so a line started before a capture began is
            // still dropped.
            if (Volatile.Read(ref _captureDepth) > 0)
            {
                return;
            }
            try { RhinoApp.WriteLine(line); } catch { }
        }

        private static string ShortFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return "?";
            try { return Path.GetFileNameWithoutExtension(path); } catch { return "?"; }
        }
    }
}
