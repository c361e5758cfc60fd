using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Runs a function on Rhino's UI thread and returns its result. Used by any Rhino document
    /// read/write the agent does off the main thread.
    ///
    /// The call is BOUNDED. A task that has not STARTED within <c>WaitStartMs</c> is
    /// abandoned (cancel-once via CAS, no double-run) and the caller gets a busy-main-thread
    /// <see cref="TimeoutException"/> instead of a silent hang; an already-running task still
    /// completes and its result (or exception) is returned.
    /// </summary>
    public static class RhinoMainThread
    {
        /// <summary>How long a queued main-thread action may wait for the UI thread to
        /// become idle. The action normally starts in milliseconds; anything past this
        /// means the main thread is busy - bail rather than hang.</summary>
        public const int WaitStartMs = 30000;

        // State of a queued request. The action flips Pending -> Started before it runs; a
        // caller whose wait expired flips Pending -> Abandoned. Only one CAS can win, so an
        // abandoned action never runs late, a started one is always awaited to completion,
        // and nothing is ever run twice.
        private const int Pending = 0, Started = 1, Abandoned = 2;

        /// <summary>Execute <paramref name="fn"/> on Rhino's UI thread and return its result.</summary>
        public static T Invoke<T>(Func<T> fn,
            [CallerFilePath] string callerFile = null,
            [CallerMemberName] string callerMember = null)
        {
            // On the UI thread, marshalling and then waiting would deadlock, so fn runs inline and
            // any exception propagates directly.
            if (!Rhino.RhinoApp.InvokeRequired)
            {
                // Already on the UI thread: run inline, still recording the UI work for the perf log.
                long selfT0 = PerfLog.Now;
                try { return fn(); }
                finally { PerfLog.MarkUiWork(selfT0, callerFile, callerMember); }
            }

            T result = default;
            Exception captured = null;
            int state = Pending;
            var started = new ManualResetEventSlim(false);
            var done = new ManualResetEventSlim(false);
            long queuedAt = PerfLog.Now;

            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // This CAS competes with the caller's abandon CAS; losing means the caller already
                // gave up, so fn must not run late.
                if (Interlocked.CompareExchange(ref state, Started, Pending) != Pending)
                    return; // abandoned by a caller whose wait expired
                // Signalled before fn runs, so a long-running fn does not trip the start timeout.
                started.Set();
                PerfLog.Mark("main-thread entry wait", queuedAt);
                long selfT0 = PerfLog.Now;
                try { result = fn(); }
                catch (Exception ex) { captured = ex; }
                finally { done.Set(); PerfLog.MarkUiWork(selfT0, callerFile, callerMember); }
            }));

            // Only the wait to start is bounded. Once started, done.Wait below waits with no limit
            // for fn to finish.
            if (!started.Wait(WaitStartMs))
            {
                // Winning this CAS guarantees the queued lambda will find the request Abandoned
                // and return without running fn.
                if (Interlocked.CompareExchange(ref state, Abandoned, Pending) == Pending)
                {
                    throw new TimeoutException(
                        "Rhino main thread is busy (a command, dialog, or Grasshopper load may "
                        + "be running). Try again when Rhino is idle.");
                }
                // The CAS lost the race - the UI thread already picked this up and is about to
                // run it, so wait for it to finish instead of reporting a timeout.
            }

            done.Wait();
            // An exception from fn is rethrown on the caller's thread, so the original stack trace
            // is replaced by this throw site.
            if (captured != null) throw captured;
            return result;
        }
    }
}
