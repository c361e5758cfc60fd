using System.Threading;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The identity of a host enter intent (<see cref="FullscreenStep.Enter"/>).<para>
    /// Captured under the state lock, so at verify time it answers "is this STILL the
    /// intent the user made, or did they take fullscreen away / put it back since?".
    /// These are opaque tokens, not wall-clock times.</para>
    /// </summary>
    internal readonly struct FullscreenTicket
    {
        internal FullscreenTicket(int session, int generation, long seq)
        {
            Session = session;
            Generation = generation;
            Seq = seq;
        }

        internal int Session { get; }
        internal int Generation { get; }
        internal long Seq { get; }
    }

    /// <summary>
    /// Pure state machine for DesignToolbox Home's in-window Rhino fullscreen.
    ///
    /// <para>This type owns no native window handles. The controller passes in the
    /// page fullscreen flag and the controller-wide generation. Every method is a small
    /// transition under one lock, so the browser polling thread and host Reconcile
    /// cannot interleave inside it.</para>
    /// </summary>
    internal sealed class HostFullscreenState
    {
        private readonly bool _enabled;
        private readonly object _gate = new object();

        private bool _closed;

        // Set by MarkEntered, cleared by MarkExited and Close.
        private bool _active;
        private int _enteredGeneration;

        // Opaque monotonic host mutation counter. It is deliberately not a
        // nullable timestamp, so a browser snapshot that was captured before a
        // fullscreen switch can never clear the latch left by a newer switch.
        private long _seq;
        private long _lastExitSeq;

        /// <summary>
        /// Numbers the host's enter intents, counting every switch to enter, so a verify that
        /// outlived its command cannot act on one the user has since repeated.
        /// </summary>
        private int _session;

        // The latch stays until a browser fullscreenchange proves the exit or the
        // generation changes.
        private bool _latched;
        private int _latchGeneration;
        private long _latchSeq;

        internal HostFullscreenState(bool enabled)
        {
            _enabled = enabled;
        }

        internal bool Enabled { get { return _enabled; } }
        internal bool IsActive { get { lock (_gate) return _active; } }
        internal bool IsClosed { get { lock (_gate) return _closed; } }
        internal bool IsSuppressed { get { lock (_gate) return _latched; } }
        internal int EnteredGeneration { get { lock (_gate) return _enteredGeneration; } }

        /// <summary>
        /// Capture the identity of the host enter intent the caller is about to act on, if one
        /// is open. False after close or while not active.
        /// </summary>
        internal bool TryCaptureTicket(int generation, out FullscreenTicket ticket)
        {
            lock (_gate)
            {
                if (_closed || !_active)
                {
                    ticket = default(FullscreenTicket);
                    return false;
                }

                // _seq is read under the lock, but NoteFullscreenChanged increments it without
                // taking the lock, hence the interlocked read.
                ticket = new FullscreenTicket(_session, generation, Interlocked.Read(ref _seq));
                return true;
            }
        }

        /// <summary>True while <paramref name="intent"/> is still the host's live intent: not
        /// closed, its session current, and no host mutation after it was captured.</summary>
        internal bool ExitScriptStillWanted(FullscreenTicket intent)
        {
            lock (_gate)
                return !_closed && _session == intent.Session && Interlocked.Read(ref _seq) == intent.Seq;
        }

        /// <summary>
        /// The identity of the armed latch (current session, latch generation and Seq),
        /// if a latch is armed and the state is not closed.
        /// </summary>
        internal bool TryGetLatchExitIntent(out FullscreenTicket intent)
        {
            lock (_gate)
            {
                if (_closed || !_latched)
                {
                    intent = default(FullscreenTicket);
                    return false;
                }

                intent = new FullscreenTicket(_session, _latchGeneration, _latchSeq);
                return true;
            }
        }

        /// <summary>
        /// True while <paramref name="ticket"/> is still THIS session's live intent. It is
        /// false after close and after the fullscreen ended, so a verify that outlived
        /// its command cannot roll back a newer session.
        /// </summary>
        internal bool IsCurrentSession(FullscreenTicket ticket)
        {
            lock (_gate)
                return !_closed && _active && ticket.Session != 0 && _session == ticket.Session;
        }

        // Decide the next host step from the page state: exit a stale or abandoned
        // fullscreen, enter when the page is stably fullscreen and nothing suppresses it.
        internal FullscreenStep Reconcile(bool? pageFullscreen, bool pageStable,
                                          int generation, bool hostCanEnter)
        {
            lock (_gate)
            {
                if (_closed)
                    return FullscreenStep.None;

                // This runs before the active branch because it may clear the latch, so an active
                // host still releases a latch that is no longer needed.
                bool latchHolds = LatchHolds(pageFullscreen, generation);

                if (_active)
                {
                    // A re-entry replaces the generation; only the current generation
                    // may keep the fullscreen.
                    if (generation != _enteredGeneration)
                        return FullscreenStep.Exit;

                    // A page that is no longer fullscreen ends the host fullscreen.
                    if (pageFullscreen != true)
                        return FullscreenStep.Exit;

                    return FullscreenStep.None;
                }

                // While a latch holds, a stably fullscreen page cannot pull the host back into
                // fullscreen.
                if (!_enabled || latchHolds || !pageStable || !hostCanEnter)
                    return FullscreenStep.None;

                return pageFullscreen == true
                    ? FullscreenStep.Enter
                    : FullscreenStep.None;
            }
        }

        /// <summary>Teardown / navigation exit: suppress the next native enter until the browser
        /// proves an actual page fullscreen false, so the generic sweep cannot re-fire it.</summary>
        internal FullscreenStep ForceExit(bool? pageFullscreen, int generation)
        {
            // This overload treats the snapshot as stable.
            return ForceExit(pageFullscreen, true, generation);
        }

        internal FullscreenStep ForceExit(bool? pageFullscreen, bool pageStable, int generation)
        {
            lock (_gate)
            {
                if (_closed)
                    return FullscreenStep.None;

                // Latch only on a STABLE page-fullscreen=true snapshot.
                if (pageFullscreen == true && pageStable)
                    SetLatch(generation);

                // Exit only when the host fullscreen is active.
                return _active ? FullscreenStep.Exit : FullscreenStep.None;
            }
        }

        /// <summary>
        /// Hide/close/dispose exit validated against <paramref name="ticket"/>: a closed
        /// state, a stale session or a host mutation after the ticket was captured rejects
        /// the exit. The latch arms with the ticket's generation and Seq, and only after a
        /// STABLE page-fullscreen=true snapshot.
        /// </summary>
        internal DeferredExit ForceExitDeferred(FullscreenTicket ticket, bool? pageFullscreen)
        {
            return ForceExitDeferred(ticket, pageFullscreen, true);
        }

        internal DeferredExit ForceExitDeferred(FullscreenTicket ticket, bool? pageFullscreen,
                                                bool pageStable)
        {
            lock (_gate)
            {
                if (_closed)
                    return DeferredExit.Closed;

                if (!_active || ticket.Session == 0 || _session != ticket.Session)
                    return DeferredExit.Stale;

                // Any fullscreenchange seen after the ticket's Seq supersedes it, so a stale hide
                // cannot undo a newer switch.
                if (Interlocked.Read(ref _seq) > ticket.Seq)
                    return DeferredExit.Superseded;

                if (pageFullscreen == true && pageStable)
                    SetLatch(ticket.Generation, ticket.Seq);

                return DeferredExit.Exit;
            }
        }

        /// <summary>Record a real (non-synthesized) page fullscreenchange observation.</summary>
        internal void NoteFullscreenChanged(bool? pageFullscreen)
        {
            // Every observation advances the mutation counter.
            // Only a NOT-fullscreen observation advances the exit marker.
            long seq = Interlocked.Increment(ref _seq);
            if (pageFullscreen == true)
                return;

            long previous;
            do
            {
                previous = Interlocked.Read(ref _lastExitSeq);
                // The CAS loop only ever moves _lastExitSeq forward, so a slower thread holding a
                // smaller seq cannot lower it.
                if (seq <= previous)
                    return;
            }
            while (Interlocked.CompareExchange(ref _lastExitSeq, seq, previous) != previous);
        }

        // This deliberately does not clear the fullscreenchange latch.
        internal void MarkEntered(int generation)
        {
            lock (_gate)
            {
                if (_closed)
                    return;
                _active = true;
                _enteredGeneration = generation;
                // Every switch to enter is a new host intent.
                _session++;
            }
        }

        /// <summary>
        /// Clears the active flag; the latch is left to the fullscreenchange observations.
        /// </summary>
        internal void MarkExited()
        {
            lock (_gate)
            {
                // MarkExited works even after Close, because clearing the flag is harmless there.
                _active = false;
            }
        }

        /// <summary>
        /// Aborts an enter: arms the latch and asks for an exit when the host
        /// fullscreen is still active.
        /// </summary>
        internal FullscreenStep AbortEnter(int generation)
        {
            lock (_gate)
            {
                if (_closed)
                    return FullscreenStep.None;

                // The latch takes the current Seq, so only an exit observed after this abort
                // releases it.
                SetLatch(generation);
                return _active ? FullscreenStep.Exit : FullscreenStep.None;
            }
        }

        /// <summary>Variant of <see cref="AbortEnter(int)"/> that arms the fullscreenchange
        /// latch against the given <paramref name="latchSeq"/> instead of the current one.</summary>
        internal FullscreenStep AbortEnter(int generation, long latchSeq)
        {
            lock (_gate)
            {
                if (_closed)
                    return FullscreenStep.None;

                SetLatch(generation, latchSeq);
                return _active ? FullscreenStep.Exit : FullscreenStep.None;
            }
        }

        internal void Close()
        {
            lock (_gate)
            {
                // Close is final: every later transition returns None, Closed or false.
                _closed = true;
                _active = false;
                _latched = false;
            }
        }

        private void SetLatch(int generation)
        {
            SetLatch(generation, Interlocked.Read(ref _seq));
        }

        private void SetLatch(int generation, long seq)
        {
            _latched = true;
            _latchGeneration = generation;
            _latchSeq = seq;
        }

        private bool LatchHolds(bool? pageFullscreen, int generation)
        {
            if (!_latched)
                return false;

            // The latch ends on a new generation, a page observed not fullscreen,
            // or an exit observation after the latch was armed.
            if (_latchGeneration != generation || pageFullscreen == false ||
                Interlocked.Read(ref _lastExitSeq) > _latchSeq)
            {
                _latched = false;
                return false;
            }

            return true;
        }
    }
}
