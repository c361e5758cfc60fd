using System;
using System.Collections.Generic;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using RhinoAIRender.Agent;

namespace RhinoAIRender.UI
{
    /// <summary>
    /// The controller for DesignToolbox Home's in-window Rhino fullscreen: when the page goes
    /// fullscreen, the hosting form takes its screen's bounds; when the page leaves, the form is
    /// put back where it was.
    ///
    /// <para>The decisions are made by <see cref="HostFullscreenState"/>,
    /// <see cref="FullscreenReconciler"/> and <see cref="FullscreenReconcileQueue"/>. This class only
    /// reads the page flag from the WebView2 core (by reflection, so the panel does not compile
    /// against the WebView2 core type), moves the form, and runs every pass on the Eto UI
    /// thread.</para>
    /// </summary>
    internal sealed class WebViewFullscreenHost
    {
        // Sent when the host owes the page an exit, so the page does not stay fullscreen inside a
        // window that is not.
        private const string ExitPageScript =
            "if (window.document && document.fullscreenElement && document.exitFullscreen) document.exitFullscreen();";

        private readonly HostFullscreenState _state;
        private readonly FullscreenReconcileQueue _queue = new FullscreenReconcileQueue();
        private readonly PanelLifecycle _life;
        private readonly Func<object> _resolveWebView2Control;
        private readonly Action<string, int, Func<bool>> _executeScript;
        private readonly Action<string> _note;
        private readonly Action<string> _verboseNote;

        // The hooked core, its event and the handler, kept so Close can unhook.
        private object _core;
        private EventInfo _event;
        private Delegate _handler;

        // The page flag as the last ContainsFullScreenElementChanged reported it; null before the
        // first report.
        private bool? _reported;

        // The window and its saved presentation; touched only on the UI thread.
        private Form _form;
        private PixelRect _saved;
        private WindowState _savedState;
        private PixelRect _target;
        private PixelRect _fallbackWork;

        internal WebViewFullscreenHost(bool enabled, PanelLifecycle life, Func<object> resolveWebView2Control,
            Action<string, int, Func<bool>> executeScript, Action<string> note, Action<string> verboseNote)
        {
            _state = new HostFullscreenState(enabled);
            _life = life;
            _resolveWebView2Control = resolveWebView2Control;
            _executeScript = executeScript;
            _note = note;
            _verboseNote = verboseNote;
        }

        internal bool IsHooked { get { return _handler != null; } }

        /// <summary>
        /// Subscribes to the core's ContainsFullScreenElementChanged. Idempotent; false while the
        /// core is not ready (the panel retries on every DocumentLoaded and on core init), when
        /// switched off, and after close.
        /// </summary>
        internal bool TryHook(object webView2Control)
        {
            if (IsHooked) return true;
            if (!_state.Enabled || _state.IsClosed || webView2Control == null) return false;
            try
            {
                var core = webView2Control.GetType().GetProperty("CoreWebView2")?.GetValue(webView2Control);
                if (core == null) return false;
                var ev = core.GetType().GetEvent("ContainsFullScreenElementChanged");
                if (ev == null || ev.EventHandlerType == null) return false;
                var mi = typeof(WebViewFullscreenHost).GetMethod("OnContainsFullScreenElementChanged",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (mi == null) return false;
                var handler = Delegate.CreateDelegate(ev.EventHandlerType, this, mi);
                ev.AddEventHandler(core, handler);
                _core = core;
                _event = ev;
                _handler = handler;
                _verboseNote("host fullscreen hooked");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Asks for one reconcile pass on the UI thread. Requests that arrive while a pass is
        /// queued are picked up by that pass.
        /// </summary>
        internal void RequestReconcile()
        {
            if (!_state.Enabled || _state.IsClosed) return;
            if (_queue.RequestExternal()) PostDrain();
        }

        // The window whose bounds are saved, set to its screen and restored.
        internal void UseHostWindow(Form form)
        {
            _form = form;
        }

        /// <summary>
        /// Leaves host fullscreen synchronously (before the form is hidden). The exit is
        /// validated against a ticket, so it cannot undo a newer switch.
        /// </summary>
        internal void ExitNow()
        {
            if (!_state.Enabled || _state.IsClosed) return;
            int generation = Generation();
            bool? page = ReadPageFullscreen();
            bool stable = IsStable(page);
            bool followUp;
            FullscreenTicket? pageExit;
            if (_state.TryCaptureTicket(generation, out var ticket))
            {
                var outcome = FullscreenReconciler.ForceExitDeferred(_state, _queue, ticket, page, stable,
                    RestoreWindow, out followUp, out pageExit);
                _verboseNote("host fullscreen exit now: " + outcome);
            }
            else
            {
                FullscreenReconciler.ForceExit(_state, _queue, page, stable, generation,
                    RestoreWindow, out followUp, out pageExit);
            }
            TellPageToExit(pageExit);
            if (followUp) PostDrain();
        }

        /// <summary>
        /// Final: puts the window back if it is fullscreen and unhooks. Safe to call twice.
        /// </summary>
        internal void Close()
        {
            bool wasActive = _state.IsActive;
            // After this every transition answers None or Closed, so queued passes do nothing.
            _state.Close();
            if (wasActive)
            {
                try { RestoreWindow(); } catch { }
            }
            Unhook();
            _form = null;
        }

        private void OnContainsFullScreenElementChanged(object sender, object e)
        {
            try
            {
                bool? page = ReadFlag(sender) ?? ReadFlag(_core);
                _reported = page;
                // Only a real browser report advances the state's mutation counter.
                _state.NoteFullscreenChanged(page);
                _verboseNote("page fullscreen changed: " + (page.HasValue ? page.Value.ToString() : "unknown"));
                RequestReconcile();
            }
            catch { }
        }

        private void PostDrain()
        {
            try
            {
                Application.Instance.AsyncInvoke(Drain);
            }
            catch
            {
                // A drain that could not be posted must not leave the queue flagged.
                _queue.CancelQueued();
            }
        }

        private void Drain()
        {
            try
            {
                // A stray drain that no longer matches the queued state does nothing.
                if (!_queue.BeginRun()) return;
                if (_state.IsClosed) return;
                if (!IsHooked) TryHook(_resolveWebView2Control());

                int generation = Generation();
                bool? page = ReadPageFullscreen();
                var outcome = FullscreenReconciler.Reconcile(_state, _queue, page, IsStable(page), generation,
                    HostCanEnter(), Prepare, Apply, RestoreWindow, RestoreWindow,
                    out bool followUp, out FullscreenTicket? pageExit);
                if (outcome != FullscreenReconciler.Outcome.None) _note("host fullscreen: " + outcome);

                // The enter is checked again on the next UI tick, when the window has settled.
                if (outcome == FullscreenReconciler.Outcome.Entered && _state.TryCaptureTicket(generation, out var ticket))
                    Application.Instance.AsyncInvoke(() => VerifyEntered(ticket));

                TellPageToExit(pageExit);
                if (followUp) PostDrain();
            }
            catch { }
        }

        private void VerifyEntered(FullscreenTicket ticket)
        {
            try
            {
                if (_state.IsClosed) return;
                if (!FullscreenReconciler.Verify(_state, _queue, ticket, ReadPageFullscreen(), StillApplied,
                        RestoreWindow, out bool followUp, out FullscreenTicket? pageExit))
                    _note("host fullscreen did not hold; window restored");
                TellPageToExit(pageExit);
                if (followUp) PostDrain();
            }
            catch { }
        }

        // The page is only asked while the latch intent is still the host's live intent.
        private void TellPageToExit(FullscreenTicket? pageExit)
        {
            if (!pageExit.HasValue) return;
            var intent = pageExit.Value;
            _executeScript(ExitPageScript, intent.Generation, () => _state.ExitScriptStillWanted(intent));
        }

        private int Generation()
        {
            // The generation is handed back whether or not a push is allowed right now.
            _life.TryGetPushGeneration(out int generation);
            return generation;
        }

        private bool? ReadPageFullscreen()
        {
            return ReadFlag(_core);
        }

        // Stable means the live flag agrees with the last fullscreenchange report, so a page
        // caught between a switch and its event cannot pull the window into fullscreen.
        private bool IsStable(bool? page)
        {
            return page.HasValue && page == _reported;
        }

        private static bool? ReadFlag(object core)
        {
            try
            {
                var value = core?.GetType().GetProperty("ContainsFullScreenElement")?.GetValue(core);
                if (value is bool b) return b;
                return null;
            }
            catch { return null; }
        }

        private bool HostCanEnter()
        {
            var form = _form;
            return form != null && form.Visible && form.WindowState != WindowState.Minimized;
        }

        // Saves the windowed presentation and picks the form's screen as the target.
        private bool Prepare()
        {
            var form = _form;
            if (form == null) return false;
            var screen = form.Screen ?? Screen.FromRectangle(form.Bounds) ?? Screen.PrimaryScreen;
            if (screen == null) return false;
            // A maximized form keeps its windowed rectangle in RestoreBounds.
            var saved = ToPixel(form.WindowState == WindowState.Normal ? form.Bounds : form.RestoreBounds);
            var target = ToPixel(screen.Bounds);
            if (!saved.IsValid || !FullscreenGeometry.IsPlausibleMonitor(target)) return false;
            _saved = saved;
            _savedState = form.WindowState;
            _target = target;
            _fallbackWork = ToPixel(screen.WorkingArea);
            return true;
        }

        private bool Apply()
        {
            var form = _form;
            if (form == null) return false;
            if (form.WindowState != WindowState.Normal) form.WindowState = WindowState.Normal;
            return FullscreenGeometry.ApplyBounded(SetBounds, ReadBounds, _target);
        }

        private bool StillApplied()
        {
            var form = _form;
            return form != null && form.WindowState == WindowState.Normal
                && FullscreenGeometry.Matches(ToPixel(form.Bounds), _target);
        }

        // Puts the saved presentation back, onto a screen the user can still reach.
        private void RestoreWindow()
        {
            var form = _form;
            if (form == null || !_saved.IsValid) return;
            var workAreas = new List<PixelRect>();
            foreach (var screen in Screen.Screens)
                workAreas.Add(ToPixel(screen.WorkingArea));
            var rect = FullscreenGeometry.ResolveRestoreRect(_saved, workAreas, _fallbackWork);
            // Restoring is best effort; a window that does not match is left where it landed.
            FullscreenGeometry.ApplyBounded(SetBounds, ReadBounds, rect);
            if (_savedState != WindowState.Normal) form.WindowState = _savedState;
        }

        private bool SetBounds(PixelRect r)
        {
            var form = _form;
            if (form == null) return false;
            form.Bounds = new Rectangle(r.Left, r.Top, r.Width, r.Height);
            return true;
        }

        private PixelRect? ReadBounds()
        {
            var form = _form;
            if (form == null) return null;
            return ToPixel(form.Bounds);
        }

        private void Unhook()
        {
            var core = _core;
            var ev = _event;
            var handler = _handler;
            _core = null;
            _event = null;
            _handler = null;
            if (core == null || ev == null || handler == null) return;
            try { ev.RemoveEventHandler(core, handler); } catch { }
        }

        private static PixelRect ToPixel(Rectangle r)
        {
            return new PixelRect(r.X, r.Y, r.X + r.Width, r.Y + r.Height);
        }

        private static PixelRect ToPixel(RectangleF r)
        {
            return new PixelRect((int)Math.Round(r.X), (int)Math.Round(r.Y),
                (int)Math.Round(r.X + r.Width), (int)Math.Round(r.Y + r.Height));
        }
    }
}
