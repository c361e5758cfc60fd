using System;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The fullscreen enter/verify transaction. Owns the ordering and rollback,
    /// so it is testable without a desktop.
    /// </summary>
    internal static class FullscreenTransaction
    {
        internal enum EnterOutcome
        {
            /// <summary>Fullscreen is entered.</summary>
            Entered,
            /// <summary>Nothing was done — nothing to undo.</summary>
            NotStarted,
            /// <summary>The enter did not stick, and the window was restored.</summary>
            RolledBack,
        }

        /// <summary>
        /// Drive one <see cref="FullscreenStep.Enter"/>: run <paramref name="prepare"/>, record
        /// the enter, then run <paramref name="apply"/>. If prepare fails the enter is aborted.
        /// If apply fails the window is restored through <paramref name="restore"/> and the
        /// flag is cleared, so a later Reconcile may retry.
        /// </summary>
        internal static EnterOutcome Enter(HostFullscreenState state, int generation,
            Func<bool> prepare, Func<bool> apply, Action restore)
        {
            // A null state means no transaction at all: nothing is recorded and nothing is undone.
            if (state == null) return EnterOutcome.NotStarted;

            bool prepared;
            // A null prepare counts as a failed prepare, and so does a thrown exception, so the
            // enter is aborted before the flag is ever set.
            try { prepared = prepare != null && prepare(); }
            catch { prepared = false; }

            if (!prepared)
            {
                // Aborting before MarkEntered arms the latch, but with the flag still clear it
                // asks for no exit.
                state.AbortEnter(generation);
                return EnterOutcome.NotStarted;
            }

            // The enter is recorded before apply runs, so a concurrent Reconcile already sees the
            // host as active and will not start a second enter.
            state.MarkEntered(generation);

            // MarkEntered does nothing on a closed state, so the flag stays clear and apply must
            // not run.
            if (!state.IsActive)
                return EnterOutcome.NotStarted;

            bool applied;
            // A missing apply or a thrown exception is treated as an enter that did not stick.
            try { applied = apply != null && apply(); }
            catch { applied = false; }

            if (applied)
                return EnterOutcome.Entered;

            // The enter did not stick, so do not leave the flag saying entered.
            RollBack(state, generation, restore);
            return EnterOutcome.RolledBack;
        }

        /// <summary>
        /// Verify that a previously entered fullscreen is still OUR fullscreen: the host
        /// flag is set and the window still presents as fullscreen. False means the enter
        /// was undone.
        /// </summary>
        internal static bool Verify(HostFullscreenState state, int generation,
            Func<bool> stillApplied, Action restore)
        {
            return Verify(state, generation, null, stillApplied, restore);
        }

        /// <summary>
        /// The <paramref name="ticket"/> form: the rollback latches against the ticket's Seq.
        /// </summary>
        internal static bool Verify(HostFullscreenState state, FullscreenTicket ticket,
            Func<bool> stillApplied, Action restore)
        {
            return Verify(state, ticket.Generation, ticket.Seq, stillApplied, restore);
        }

        private static bool Verify(HostFullscreenState state, int generation, long? latchSeq,
            Func<bool> stillApplied, Action restore)
        {
            // With no state or no active enter there is nothing of ours to lose, so the verify
            // passes.
            if (state == null) return true;
            if (!state.IsActive) return true;

            bool applied;
            try { applied = stillApplied != null && stillApplied(); }
            catch { applied = false; }

            // Only when the window no longer presents as fullscreen is the enter undone.
            if (applied) return true;

            RollBack(state, generation, restore, latchSeq);
            return false;
        }

        private static void RollBack(HostFullscreenState state, int generation, Action restore,
            long? latchSeq = null)
        {
            // With a ticket the latch is armed against the Seq the ticket captured, so a
            // fullscreenchange seen after that Seq can still release it.
            FullscreenStep step = latchSeq.HasValue
                ? state.AbortEnter(generation, latchSeq.Value)
                : state.AbortEnter(generation);

            // Restore runs only when AbortEnter reports the host as still active; on a closed
            // state it returns None and the window is left alone.
            bool restoreNow = step == FullscreenStep.Exit;
            try
            {
                if (restoreNow && restore != null) restore();
            }
            catch
            {
                // Restore is best effort.
            }
            finally
            {
                // The flag is cleared even when restore throws, so a later Reconcile may try the
                // enter again.
                state.MarkExited();
            }
        }
    }
}
