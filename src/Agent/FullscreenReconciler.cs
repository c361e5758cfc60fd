using System;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// One pass over the reconcile queue: asks the state machine for the next step, runs the
    /// fullscreen presentation transaction or the exit, and hands one result back to the shared
    /// follow-up rule.
    /// </summary>
    internal static class FullscreenReconciler
    {
        internal enum Outcome
        {
            None,
            Entered,
            /// <summary>
            /// The reducer answered <see cref="FullscreenStep.Enter"/>, but the border transaction did
            /// not commit going fullscreen.
            /// </summary>
            EnterNotStarted,
            /// <summary>
            /// Prepare or apply threw part-way through and the presentation was put back. The caller may
            /// owe the page an exit, because its pending enter request was consumed before this was known
            /// to have failed.
            /// </summary>
            RolledBack,
            Exited,
        }

        /// <summary>
        /// One reconcile decision, and its presentation if it enters fullscreen.
        ///
        /// <paramref name="postFollowUp"/> reports whether the caller should post another queued drain:
        /// only when this drain actually acted, so a pass with both sides already settled does not chain.
        /// </summary>
        internal static Outcome Reconcile(
            HostFullscreenState state,
            FullscreenReconcileQueue queue,
            bool? pageFullscreen,
            bool pageStable,
            int generation,
            bool hostCanEnter,
            Func<bool> prepare,
            Func<bool> apply,
            Action restoreFailedEnter,
            Action exitWindow,
            out bool postFollowUp)
        {
            return Reconcile(state, queue, pageFullscreen, pageStable, generation, hostCanEnter, prepare,
                apply, restoreFailedEnter, exitWindow, out postFollowUp, out _);
        }

        /// <summary>
        /// As above, returning through <paramref name="pageExit"/> the session the caller is now
        /// obliged to tell the page has left — set only when the enter did not start or was rolled back.
        /// </summary>
        internal static Outcome Reconcile(
            HostFullscreenState state,
            FullscreenReconcileQueue queue,
            bool? pageFullscreen,
            bool pageStable,
            int generation,
            bool hostCanEnter,
            Func<bool> prepare,
            Func<bool> apply,
            Action restoreFailedEnter,
            Action exitWindow,
            out bool postFollowUp,
            out FullscreenTicket? pageExit)
        {
            Outcome outcome;
            switch (state.Reconcile(pageFullscreen, pageStable, generation, hostCanEnter))
            {
                case FullscreenStep.Enter:
                    switch (FullscreenTransaction.Enter(state, generation, prepare, apply, restoreFailedEnter))
                    {
                        case FullscreenTransaction.EnterOutcome.Entered:
                            outcome = Outcome.Entered;
                            break;
                        case FullscreenTransaction.EnterOutcome.RolledBack:
                            outcome = Outcome.RolledBack;
                            break;
                        default:
                            outcome = Outcome.EnterNotStarted;
                            break;
                    }
                    break;

                case FullscreenStep.Exit:
                    // MarkExited runs in finally, so the state records the exit even when the
                    // window restore throws.
                    try { exitWindow?.Invoke(); }
                    catch { /* restoring the pre-fullscreen presentation is best-effort */ }
                    finally { state.MarkExited(); }
                    outcome = Outcome.Exited;
                    break;

                default:
                    outcome = Outcome.None;
                    break;
            }

            // Any outcome other than None counts as a state change, including a failed or
            // rolled-back enter, so it may chain a follow-up.
            postFollowUp = queue != null && queue.RequestFollowUp(hostStateChanged: outcome != Outcome.None);
            // An exit is owed to the page only after an enter that failed, never after Entered or
            // Exited.
            pageExit = outcome is Outcome.EnterNotStarted or Outcome.RolledBack
                ? LatchExitIntent(state, pageFullscreen)
                : null;
            return outcome;
        }

        /// <summary>
        /// Takes the latched exit intent, but only when the page has actually reported fullscreen:
        /// when it did not, no exit message is owed.
        /// </summary>
        private static FullscreenTicket? LatchExitIntent(HostFullscreenState state, bool? pageFullscreen)
        {
            // The order matters: TryGetLatchExitIntent is not called when the page did not report
            // fullscreen, so the latch is left alone.
            return pageFullscreen == true && state.TryGetLatchExitIntent(out var ticket)
                ? ticket
                : null;
        }

        /// <summary>
        /// Synchronous convenience: assumes the page is stable (<c>pageStable: true</c>).
        /// </summary>
        internal static bool ForceExit(
            HostFullscreenState state,
            FullscreenReconcileQueue queue,
            bool? pageFullscreen,
            int generation,
            Action exitWindow,
            out bool postFollowUp)
        {
            return ForceExit(state, queue, pageFullscreen, pageStable: true, generation,
                exitWindow, out postFollowUp, out _);
        }

        internal static bool ForceExit(
            HostFullscreenState state,
            FullscreenReconcileQueue queue,
            bool? pageFullscreen,
            bool pageStable,
            int generation,
            Action exitWindow,
            out bool postFollowUp,
            out FullscreenTicket? pageExit)
        {
            postFollowUp = false;
            var step = state.ForceExit(pageFullscreen, pageStable, generation);
            var exitNow = step == FullscreenStep.Exit;
            // Only a stable page may consume the latched exit intent.
            pageExit = pageStable ? LatchExitIntent(state, pageFullscreen) : null;
            if (!exitNow) return false;

            try { exitWindow?.Invoke(); }
            catch { /* the page's set_full_screen(false) response is sufficient to leave */ }
            finally { state.MarkExited(); }

            postFollowUp = queue != null && queue.RequestFollowUp(hostStateChanged: true);
            return true;
        }

        /// <summary>
        /// Synchronous exit used by window-close / compact / toggle-off paths. The exit intent is
        /// latched only when the outcome requires the exit here and the page is stable.
        /// </summary>
        internal static DeferredExit ForceExitDeferred(
            HostFullscreenState state,
            FullscreenReconcileQueue queue,
            FullscreenTicket ticket,
            bool? pageFullscreen,
            Action exitWindow,
            out bool postFollowUp)
        {
            return ForceExitDeferred(state, queue, ticket, pageFullscreen, true, exitWindow,
                out postFollowUp, out _);
        }

        internal static DeferredExit ForceExitDeferred(
            HostFullscreenState state,
            FullscreenReconcileQueue queue,
            FullscreenTicket ticket,
            bool? pageFullscreen,
            bool pageStable,
            Action exitWindow,
            out bool postFollowUp,
            out FullscreenTicket? pageExit)
        {
            postFollowUp = false;
            pageExit = null;
            var outcome = state.ForceExitDeferred(ticket, pageFullscreen, pageStable);
            // Every other outcome returns without touching the window, the state or the queue.
            if (outcome != DeferredExit.Exit)
            {
                return outcome;
            }
            pageExit = pageStable ? LatchExitIntent(state, pageFullscreen) : null;

            try { exitWindow?.Invoke(); }
            catch { /* the page's set_full_screen(false) response is sufficient to leave */ }
            finally { state.MarkExited(); }
            postFollowUp = queue != null && queue.RequestFollowUp(hostStateChanged: true);
            return outcome;
        }

        /// <summary>
        /// Post-set verification without a known page state (<c>pageFullscreen: null</c>).
        /// </summary>
        internal static bool Verify(
            HostFullscreenState state,
            FullscreenReconcileQueue queue,
            FullscreenTicket ticket,
            Func<bool> stillApplied,
            Action restore,
            out bool postFollowUp)
        {
            return Verify(state, queue, ticket, pageFullscreen: null, stillApplied, restore,
                out postFollowUp, out _);
        }

        internal static bool Verify(
            HostFullscreenState state,
            FullscreenReconcileQueue queue,
            FullscreenTicket ticket,
            bool? pageFullscreen,
            Func<bool> stillApplied,
            Action restore,
            out bool postFollowUp,
            out FullscreenTicket? pageExit)
        {
            postFollowUp = false;
            pageExit = null;
            // A ticket from an earlier session counts as verified, so stale checks do nothing.
            if (!state.IsCurrentSession(ticket))
            {
                return true;
            }

            if (FullscreenTransaction.Verify(state, ticket, stillApplied, restore))
            {
                return true;
            }

            // A failed verification re-arms a drain and may owe the page an exit.
            postFollowUp = queue != null && queue.RequestFollowUp(hostStateChanged: true);
            pageExit = LatchExitIntent(state, pageFullscreen);
            return false;
        }
    }
}
