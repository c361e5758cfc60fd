// Stand-in for the Rhino host's own plumbing (UI thread, command line, command-window capture), used by the
// RhinoCommon stand-in and filled in by stubs/RhinoHost. Not part of RhinoCommon's public surface.
using System.Collections.Concurrent;

namespace Rhino.Runtime
{
    internal static class StandInHost
    {
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static int _uiThreadId = -1;
        private static int _busy;
        private static readonly object PromptLock = new object();
        private static TaskCompletionSource<string> _prompt;

        /// <summary>Runs a command macro (set by the host): document serial, macro, echo → completed.</summary>
        internal static Func<uint, string, bool, bool> ScriptRunner;

        /// <summary>Other stand-ins add macro handlers here, keyed by the command name without '_' / '-'.</summary>
        internal static readonly ConcurrentDictionary<string, Func<uint, string, bool>> Macros =
            new ConcurrentDictionary<string, Func<uint, string, bool>>(StringComparer.OrdinalIgnoreCase);

        internal static bool IsUiThread => Environment.CurrentManagedThreadId == _uiThreadId;

        internal static void Post(Action action)
        {
            if (action != null) Queue.Add(action);
        }

        /// <summary>True while the UI queue is empty and nothing runs on the UI thread.</summary>
        internal static bool IsIdle => Queue.Count == 0 && Volatile.Read(ref _busy) == 0;

        /// <summary>Runs queued actions on the calling thread, which becomes the UI thread, until cancelled.
        /// Raises RhinoApp.Idle when the queue stays empty.</summary>
        internal static void RunUiLoop(CancellationToken token)
        {
            _uiThreadId = Environment.CurrentManagedThreadId;
            while (!token.IsCancellationRequested)
            {
                Action next;
                try
                {
                    if (!Queue.TryTake(out next, 50, token))
                    {
                        RunGuarded(RhinoApp.RaiseIdle);
                        continue;
                    }
                }
                catch (OperationCanceledException) { break; }
                Interlocked.Exchange(ref _busy, 1);
                RunGuarded(next);
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>Runs what is queued now (RhinoApp.Wait on the UI thread).</summary>
        internal static void RunPending()
        {
            if (!IsUiThread) return;
            int n = Queue.Count;
            while (n-- > 0 && Queue.TryTake(out var next)) RunGuarded(next);
        }

        private static void RunGuarded(Action a)
        {
            try { a(); }
            catch (Exception ex) { RhinoApp.WriteLine("Unhandled exception on the UI thread: " + ex); }
        }

        /// <summary>Asks on the command line and waits for the next line the user types; null when input ended.</summary>
        internal static string ReadAnswer(string prompt)
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (PromptLock) _prompt = tcs;
            RhinoApp.WriteLine(prompt);
            // As at Rhino's prompts, the UI thread keeps running queued work (panels, pushes) while it waits.
            while (IsUiThread && !tcs.Task.IsCompleted)
            {
                if (Queue.TryTake(out var next, 20)) RunGuarded(next);
            }
            return tcs.Task.Result;
        }

        internal static bool PromptPending
        {
            get { lock (PromptLock) return _prompt != null; }
        }

        /// <summary>Hands a typed line to the pending prompt; false when nothing asks.</summary>
        internal static bool Answer(string line)
        {
            TaskCompletionSource<string> tcs;
            lock (PromptLock) { tcs = _prompt; _prompt = null; }
            if (tcs == null) return false;
            tcs.TrySetResult(line);
            return true;
        }
    }
}
