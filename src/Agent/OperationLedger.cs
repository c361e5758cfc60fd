using System;
using System.Collections.Generic;
using System.Threading;

namespace RhinoAIRender.Agent
{
    // A model can re-emit an identical tool call (same operation_id) while the first execution is still blocked in the UI-thread queue.
    // One entry per id, completed or pending.
    public class OperationLedger
    {
        /// <summary>
        /// Waiters block on Done; Result is written under the lock before Set, so a woken waiter
        /// sees it.
        /// </summary>
        private sealed class Pending
        {
            public ToolResult Result;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }

        private readonly Dictionary<string, Pending> _inflight = new Dictionary<string, Pending>();
        private readonly Dictionary<string, ToolResult> _done = new Dictionary<string, ToolResult>();
        private readonly object _lock = new object();

        public bool TryGetCompleted(string operationId, out ToolResult cached)
        {
            cached = null;
            if (string.IsNullOrEmpty(operationId)) return false;
            // Empty ids are never stored, so they always miss.
            lock (_lock) { return _done.TryGetValue(operationId, out cached); }
        }

        public ToolResult GetOrStart(string operationId, Func<ToolResult> fn)
        {
            // No key to dedup on, and adding one would grow the ledger forever.
            if (string.IsNullOrEmpty(operationId)) return Run(fn);
            Pending claim;
            bool mine = false;
            lock (_lock)
            {
                ToolResult cached;
                if (_done.TryGetValue(operationId, out cached)) return cached;
                Pending p;
                // A second caller with the same id joins the existing claim instead of running fn
                // again.
                if (_inflight.TryGetValue(operationId, out p)) claim = p;
                else { claim = new Pending(); _inflight[operationId] = claim; mine = true; }
            }
            if (!mine)
            {
                // Waits without a timeout; the owner always sets Done after Run, and Run never
                // throws, so the wait ends.
                claim.Done.Wait();
                // Result is null only if the owner never set it, which is reported as
                // operation_lost.
                return claim.Result ?? ToolResult.Fail("operation lost", "operation_lost");
            }
            ToolResult result = Run(fn);
            lock (_lock)
            {
                claim.Result = result;
                // "rollback_failed" is the one failure that must cache: the doc may already be changed,
                // so a re-emitted call has to return the same realized-state story, not a second mutation.
                // Other failures are not cached, so a timed out or refused call still executes when the
                // model retries it.
                if (result.ok || ShouldCacheFailure(result)) _done[operationId] = result;
                // Removed from inflight even when the result is not cached, so the next call with
                // this id runs fresh.
                _inflight.Remove(operationId);
            }
            // Signalled outside the lock; waiters return the same result object even when it was
            // not cached.
            claim.Done.Set();
            return result;
        }

        // The caching policy on its own, so it can be asserted directly: only rollback_failed is cached.
        internal static bool ShouldCacheFailure(ToolResult result)
        {
            return result != null && !result.ok && result.code == "rollback_failed";
        }

        /// <summary>
        /// Never throws: a TimeoutException maps to busy, any other exception or a null result maps
        /// to tool_failed.
        /// </summary>
        private static ToolResult Run(Func<ToolResult> fn)
        {
            try { return fn() ?? ToolResult.Fail("null result", "tool_failed"); }
            catch (TimeoutException te) { return ToolResult.Fail(te.Message, "busy"); }
            catch (Exception e) { return ToolResult.Fail(e.Message, "tool_failed"); }
        }
    }
}
