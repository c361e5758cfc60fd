namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The window-present queue's per-drain bookkeeping, separated out so the bounded reconciliation
    /// can be unit-tested without Rhino or System.Windows.Forms.
    ///
    /// It is pure bookkeeping over a queued flag and two counters. It does not touch native window
    /// placement, the dialog, or the UI thread, and every member takes the same lock, so it is safe to
    /// call from more than one thread at a time. One queue belongs to one host window.
    /// </summary>
    internal sealed class FullscreenReconcileQueue
    {
        /// <summary>
        /// The largest number of back-to-back follow-up drains allowed without an external request in
        /// between. The cap is a circuit breaker against a retry storm; hitting it counts one fuse trip
        /// and no further drain is posted.
        /// </summary>
        internal const int MaxConsecutiveFollowUps = 6;

        private readonly object _gate = new object();
        private bool _queued;
        private int _followUps;
        private int _fuseTrips;

        /// <summary>
        /// Both properties read under the lock so the caller sees a consistent value across
        /// threads.
        /// </summary>
        internal bool IsQueued { get { lock (_gate) return _queued; } }

        internal int FuseTrips { get { lock (_gate) return _fuseTrips; } }

        /// <summary>
        /// An external caller wanting a drain. Resets the follow-up budget rather than consuming it:
        /// every genuinely new event must always be honored; only back-to-back re-requests that arrive
        /// with no external event between them are capped.
        /// Returns whether to actually post a drain now, or false if one already is queued — in which case
        /// the caller must NOT post a second one; the existing drain will pick this request up itself.
        /// </summary>
        internal bool RequestExternal()
        {
            lock (_gate)
            {
                // The budget is reset even when a drain is already queued, so a new event also
                // clears a run of follow-ups.
                _followUps = 0;
                if (_queued) return false;
                _queued = true;
                return true;
            }
        }

        /// <summary>
        /// Called at the start of a drain. Returns true if this drain was genuinely what had been waiting
        /// — the caller should only do its work then; a false means a stray drain that no longer matches
        /// the queued state and should do nothing at all.
        /// </summary>
        internal bool BeginRun()
        {
            lock (_gate)
            {
                bool wasQueued = _queued;
                // The flag is cleared at the start of the drain, so a request arriving during the
                // drain can queue the next one.
                _queued = false;
                return wasQueued;
            }
        }

        /// <summary>
        /// Possibly re-arm: only when the drain just applied actually changed the host window's state,
        /// and within the cap. Returns whether the caller should post one more drain. Bounded by
        /// <see cref="MaxConsecutiveFollowUps"/> plus the queued guard.
        /// </summary>
        internal bool RequestFollowUp(bool hostStateChanged)
        {
            lock (_gate)
            {
                if (!hostStateChanged) return false;
                // An external request queued during the drain already covers the follow-up, so no
                // second drain is posted.
                if (_queued) return false;
                if (_followUps >= MaxConsecutiveFollowUps)
                {
                    // Each refusal at the cap counts one trip. The counter is never reset here.
                    _fuseTrips++;
                    return false;
                }
                _followUps++;
                _queued = true;
                return true;
            }
        }

        /// <summary>
        /// A drain that was requested could not be posted. Leaving the queue flagged would block every
        /// future request, so reset it so the next genuine event can register again.
        /// </summary>
        internal void CancelQueued()
        {
            lock (_gate)
            {
                // The follow-up budget is left as it was; only the queued flag is cleared.
                _queued = false;
            }
        }
    }
}
