namespace RhinoAIRender.Agent
{
    // Separated by design, for an invariant that otherwise stops holding.
    //
    // _closed and _generation are set while BeginInvoke lambdas are already queued on the UI thread.
    // A bare null-check is not enough, because a lambda can pass the check a moment before Close
    // clears the control's binding. Every path that touches the WebView must carry _generation:
    // a call without it can land on a panel that is being torn down, and that is exactly the crash
    // this guard exists to remove (Rhino 8 SIGSEGV in CFrameImpl::SetBrowser).
    internal sealed class PanelLifecycle
    {
        private readonly object _gate = new object();
        private bool _closed;
        private int _generation;

        // Opt-in, because OnPageFinished also fires for load results (errors, cancellations) with no
        // pairable nav id. The caller that knows it has a nav-start delegate bound enables it once.
        private bool _tracking;
        private bool _pairing;
        private bool _sawStart;
        // A document cannot navigate twice at once, so only one navigation is ever in flight. Used to
        // refuse a lifecycle-handler push for a page whose load has not claimed yet.
        private bool _navInFlight;
        private ulong _currentNavId;
        // This credential records that a navigation already completed and the generation it may serve,
        // until that load claims (consumed once) or the lifecycle invalidates. _credValid means "no claim
        // has consumed it since the last completion"; _credNavId is that completion's navigation id.
        // Comparing it to _currentNavId detects a superseding navigation that completed in between.
        private bool _credValid;
        private ulong _credNavId;
        private int _credGeneration;

        internal bool IsClosed { get { lock (_gate) return _closed; } }

        internal void Close()
        {
            // Raising the generation here makes every captured generation stale, including those
            // in lambdas already queued.
            lock (_gate) { _closed = true; _generation++; _credValid = false; } // invalidate anything queued too
        }

        // Lifecycle-handler push guard (Loaded/SizeChanged): the panel is still open. The
        // handler push still captures _generation so its async body cannot outlive a reload.
        internal bool CanPush { get { lock (_gate) return !_closed; } }

        // Captures the current generation for a lifecycle-driven push plus a point-in-time
        // in-flight flag. Only the load callback path uses this; the handler path uses CanPush instead.
        internal bool TryGetPushGeneration(out int generation)
        {
            lock (_gate) { generation = _generation; return !_closed && !_navInFlight; }
        }

        // Nullable generation, matching the hook's post-eval guard: a null value is tolerated, a
        // non-null value must match the live generation with no navigation in flight.
        internal bool AllowsPush(int? pageGeneration)
        {
            lock (_gate)
            {
                if (_closed) return false;
                if (!pageGeneration.HasValue) return true;
                // A non-null generation fails while a navigation is in flight, even if it matches.
                return _generation == pageGeneration.Value && !_navInFlight;
            }
        }

        internal bool Accepts(int generation)
        {
            lock (_gate) { return !_closed && _generation == generation; }
        }

        // Call once from any path that knows it has a nav-start delegate bound (the panel host).
        // Idempotent and only ever raised; there is no unset counterpart.
        internal void EnableNavigationTracking()
        {
            lock (_gate) { _tracking = true; }
        }

        // Turns on nav-id pairing, only once tracking is on.
        internal void EnableNavigationIdPairing()
        {
            lock (_gate)
            {
                // Ignored when tracking is off, so pairing can never be on without tracking.
                if (_tracking) _pairing = true;
            }
        }

        internal bool NavigationTrackingEnabled { get { lock (_gate) return _tracking; } }
        internal bool NavigationIdPairingEnabled { get { lock (_gate) return _pairing; } }

        // True between nav-start and the completion that ends it.
        internal bool IsNavigating { get { lock (_gate) return _navInFlight; } }

        // Called at nav-start. Returns the generation that BeginNavigation made current, the value a
        // nav-start push must be captured at. A start carrying an id records it as the current
        // navigation; an id-less start turns id pairing off.
        internal int BeginNavigation(ulong? navId = null)
        {
            lock (_gate)
            {
                // Every nav-start bumps the generation, so pushes captured before it are rejected
                // by Accepts.
                _generation++;
                // Invalidate the prior credential; this nav may supersede the one that just completed.
                _credValid = false;
                if (navId.HasValue)
                {
                    _sawStart = true;
                    _currentNavId = navId.Value;
                }
                else if (_pairing)
                {
                    // Once an id-less start is seen, pairing stays off; nothing here turns it back
                    // on.
                    _pairing = false;
                }
                // Without tracking, _navInFlight is never raised, so the in-flight checks never
                // block.
                if (_tracking) _navInFlight = true;
                return _generation;
            }
        }

        // Records _generation which the caller holds across BeginInvoke back to claim.
        // Returns false when id pairing is on and the completion id does not match the current
        // navigation. Otherwise it ends the navigation and arms a one-shot credential {nav id, the
        // generation} that a later load may claim.
        internal bool CompleteNavigation(ulong? navId, out int generation)
        {
            lock (_gate)
            {
                generation = _generation;
                bool paired = _pairing && _sawStart && navId.HasValue;
                // A mismatched id returns before anything changes: the navigation stays in flight
                // and no credential is armed.
                if (paired && navId.Value != _currentNavId) return false; // foreign or superseded: stays in flight
                _navInFlight = false;
                // Arm so a lone finish can claim for the matching navigation, paired or not. The
                // credential records the paired id or, absent it, the current navigation id.
                _credValid = true;
                _credNavId = paired ? navId.Value : _currentNavId;
                _credGeneration = _generation;
                // Promotion: with pairing on but no id-carrying start seen yet, a completion that
                // carries an id becomes the current navigation.
                if (_pairing && !_sawStart && navId.HasValue) _currentNavId = navId.Value;
                return true;
            }
        }

        // Overload for callers that do not need the generation.
        internal bool CompleteNavigation(ulong? navId = null)
        {
            int g;
            return CompleteNavigation(navId, out g);
        }

        /// <summary>
        /// Returns the new generation so the caller can capture it in the same step.
        /// </summary>
        internal int Invalidate() { lock (_gate) { _generation++; _credValid = false; return _generation; } }

        // Atomically decides whether this load may claim and mutate the page, and if so hands back the
        // generation to claim. Internal state moves only on success, inside the same lock, so a reentrant
        // event from the earlier claim step re-reads the updated state and fails closed, once.
        //
        // Paired navigation: the load may claim only while its completion has been recorded for the
        // current navigation and no navigation is still in flight, and it claims the credential's
        // generation then clears it.
        //
        // Plain load: when tracking is on, refuses while a navigation is in flight; otherwise it claims.
        internal bool TryClaimLoad(out int generation)
        {
            lock (_gate)
            {
                generation = _generation;
                if (_closed) return false;
                if (_pairing && _sawStart)
                {
                    // The credential must be armed, nothing in flight, and issued for the current
                    // nav; otherwise the claim is refused and nothing changes.
                    if (!_credValid || _navInFlight || _credNavId != _currentNavId) return false;
                    // Consumed on success, so a second claim for the same completion fails.
                    _credValid = false;
                    // Hands back the generation the completion recorded, not the live one.
                    generation = _credGeneration;
                    return true;
                }
                if (_tracking && _navInFlight) return false;
                return true;
            }
        }
    }
}
