using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using RhinoAIRender.UI;

namespace RhinoAIRender.Commands
{
    /// <summary>
    /// Opens the agent panel: an Eto Form that hosts the agent web client.
    /// Minimizing the Form collapses it into a floating pill.
    /// </summary>
    [Guid("C7D8E9FA-1B2C-4D3E-8F40-5A6B7C8D9E0F")]
    public class AgentWebCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// Null until the first OpenPanel call and reset to null when the Form closes; every static
        /// entry point checks it before touching the window.
        /// </summary>
        private static Form _form;
        private static AgentWebPanel _panel;
        private static CollapsePill _pill;

        // Last known pill position, screen coordinates. Updated on every drag
        // and reused by the next collapse.
        private static Point? _pillPos;

        // Re-entrancy guard for the collapse: WindowStateChanged may fire
        // again while the Form is being hidden.
        private static bool _collapsing;

        // Set while the Form's Closed handler closes the pill, so the pill's
        // own Closed handler does not try to restore the Form.
        private static bool _pillCloseIntentional;

        public override string EnglishName => "DesignToolbox";

        /// <summary>The live panel hosting the agent web client, or null when
        /// the panel has not been opened.</summary>
        internal static AgentWebPanel CurrentPanel => _panel;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            OpenPanel();
            return Result.Success;
        }

        /// <summary>
        /// Hides the Form and shows a floating CollapsePill so the user has a
        /// one-click route back.
        ///
        /// Setting <see cref="_collapsing"/> around the hide lets the
        /// WindowStateChanged handler ignore the state changes made here.
        ///
        /// If anything throws between creating the pill and finishing the
        /// swap, we best-effort roll back to the Form so the user is never
        /// left with no UI at all.
        /// </summary>
        public static void CollapseToPill()
        {
            var form = _form;
            // A second collapse while a pill already exists would orphan the first pill, so it is
            // ignored.
            if (form == null || _pill != null) return;
            _collapsing = true;
            CollapsePill newPill = null;
            try
            {
                if (form.WindowState == WindowState.Minimized) form.WindowState = WindowState.Normal;
                // Fullscreen is left before hiding so the Form is not hidden in a fullscreen
                // state.
                try { _panel?.ExitHostFullscreenNow(); } catch { }

                // First-ever collapse uses a top-right anchor on the Form; after
                // that the last known pill position is reused. The position is
                // clamped onto the nearest screen.
                Point preferred = _pillPos ?? new Point(
                    form.Location.X + form.Width - 64,
                    form.Location.Y + 8);
                // First pass uses the default 56x56 keep size because the pill's real size is
                // unknown until it is constructed.
                Point initial = ClampToScreens(preferred);

                newPill = new CollapsePill(initial, RestoreFromPill);
                // Recompute once the pill size is known so the full pill
                // rectangle is clamped, not just the top-left corner.
                try
                {
                    var goal = _pillPos ?? new Point(
                        form.Location.X + form.Width - newPill.Width - 12,
                        form.Location.Y + 8);
                    newPill.Location = ClampToScreens(goal, newPill.Width, newPill.Height);
                } catch { }

                // If the pill is closed by other means than a restore, bring
                // the Form back.
                newPill.Closed += (s, e) =>
                {
                    // Closed can arrive from an older pill after a newer one has been stored; only
                    // the current pill may clear the field or trigger a restore.
                    if (!ReferenceEquals(_pill, s)) return; // stale instance
                    _pill = null;
                    // Restore is deferred with AsyncInvoke so it does not run inside the pill's
                    // own close handling.
                    if (!_pillCloseIntentional && _form != null && !_form.Visible)
                        Application.Instance.AsyncInvoke(() => RestoreFromPill());
                };

                // Track where the user drags the pill so the next collapse
                // reuses that spot.
                newPill.LocationChanged += (s, e) =>
                {
                    try { _pillPos = newPill.Location; } catch { }
                };

                // The pill is shown and stored before the Form is hidden, so a throw here still
                // leaves the Form visible.
                newPill.Show();
                _pill = newPill;
                form.Visible = false;
            }
            catch
            {
                // Best-effort rollback.
                bool formShown = false;
                // Rollback keeps whichever window actually ended up visible: if the Form came
                // back, the new pill is closed; otherwise the pill is kept so some UI remains.
                try { form.Visible = true; formShown = form.Visible; } catch { }
                if (formShown)
                {
                    try { newPill?.Close(); } catch { }
                    if (ReferenceEquals(_pill, newPill)) _pill = null;
                }
                else if (newPill != null && !ReferenceEquals(_pill, newPill))
                {
                    _pill = newPill;
                }
            }
            finally
            {
                // Cleared in finally so a failed collapse cannot leave minimize permanently
                // ignored.
                _collapsing = false;
            }
        }

        /// <summary>
        /// Clamp a proposed screen coordinate so a window of the given size
        /// lands fully inside a screen. Picks the screen that needs the
        /// smallest move; returns <paramref name="p"/> unchanged if it is
        /// already inside a screen or if no usable screen is reported.
        /// </summary>
        private static Point ClampToScreens(Point p)
        {
            return ClampToScreens(p, 56, 56);
        }

        private static Point ClampToScreens(Point p, int keepW, int keepH)
        {
            try
            {
                // Sizes below 56 are raised to 56, so even a tiny window keeps a grabbable area on
                // screen.
                if (keepW < 56) keepW = 56;
                if (keepH < 56) keepH = 56;
                double best = double.MaxValue;
                Point bestFit = p;
                foreach (var screen in Screen.Screens)
                {
                    var b = screen.Bounds;
                    // Screens smaller than the keep area are skipped; if all are skipped, the
                    // point comes back unchanged.
                    if (b.Width < 56 || b.Height < 56) continue;
                    int w = (int)Math.Min(keepW, b.Width);
                    int h = (int)Math.Min(keepH, b.Height);
                    // Clamps X into [Left, Right - w]. Example: bounds 0..1920, w 56, p.X 1900
                    // gives 1864.
                    int fx = (int)Math.Min(Math.Max(p.X, b.Left), b.Right - w);
                    int fy = (int)Math.Min(Math.Max(p.Y, b.Top), b.Bottom - h);
                    double dx = fx - p.X, dy = fy - p.Y;
                    double dist = dx * dx + dy * dy;
                    if (dist < best) { best = dist; bestFit = new Point(fx, fy); }
                    // A zero move means the point already fits this screen, so the search stops
                    // early.
                    if (dist <= 0) return p; // already inside a screen
                }
                return bestFit;
            }
            catch { return p; }
        }

        /// <summary>
        /// Reverse of <see cref="CollapseToPill"/>. Re-shows the Form first,
        /// then closes the pill. A minimized Form is reset to Normal.
        /// </summary>
        public static void RestoreFromPill()
        {
            // Capture the pill's current screen position before closing it.
            var cur = _pill;
            if (cur != null)
            {
                // Saved before the close so the next collapse reopens at the dragged spot.
                try { _pillPos = cur.Location; } catch { }
            }
            var form = _form;
            if (form == null) return;
            bool alive;
            try
            {
                form.Visible = true;
                if (form.WindowState == WindowState.Minimized)
                    form.WindowState = WindowState.Normal;
                alive = form.Visible;
            }
            catch { alive = false; }
            // If the Form cannot be shown, the pill is left open so the user still has a way back.
            if (!alive)
            {
                return;
            }
            if (cur != null)
            {
                // The field is cleared before Close so the pill's Closed handler sees a stale
                // instance and does not restore again.
                if (ReferenceEquals(_pill, cur)) _pill = null;
                try { cur.Close(); } catch { }
            }

            try { form.BringToFront(); } catch { }
            try { form.Focus(); } catch { }

            try { _panel?.RequestHostFullscreenReconcile(); } catch { }
        }

        /// <summary>
        /// Opens (or focuses) the persistent agent panel and returns it. Safe
        /// to call when already open. The panel itself is built on the next UI
        /// tick after the Form is shown, so the first call returns null.
        /// </summary>
        public static AgentWebPanel OpenPanel()
        {
            // A collapsed panel is restored rather than opening a second Form.
            if (_pill != null)
            {
                RestoreFromPill();
                return _panel;
            }

            if (_form != null)
            {
                if (!_form.Visible) _form.Visible = true;
                if (_form.WindowState == WindowState.Minimized) _form.WindowState = WindowState.Normal;
                _form.BringToFront();

                try { _panel?.RequestHostFullscreenReconcile(); } catch { }
                return _panel;
            }

            // Only one Form exists at a time; it is owned by the Rhino main window.
            _form = new Form
            {
                Title = string.Empty,
                Size = new Size(460, 760),
                MinimumSize = new Size(380, 560),
                BackgroundColor = Color.FromArgb(14, 14, 17),
                Owner = Rhino.UI.RhinoEtoApp.MainWindow,
            };

            // Placeholder content until the web panel is built.
            _form.Content = new Panel
            {
                Content = new Label { Text = "DesignToolbox …", TextColor = Color.FromArgb(150, 152, 160), TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };

            // Embedded icon, or a blank 16x16 as a last resort.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream("RhinoAIRender.Resources.rhino.ico"))
                    _form.Icon = stream != null
                        ? new Icon(stream)
                        : new Icon(1.0f, new Bitmap(16, 16, PixelFormat.Format32bppRgba));
            }
            catch
            {
                _form.Icon = new Icon(1.0f, new Bitmap(16, 16, PixelFormat.Format32bppRgba));
            }

            _form.Closed += (s, e) =>
            {
                // The flag stops the pill's Closed handler from trying to restore a Form that is
                // closing.
                _pillCloseIntentional = true;
                try { _pill?.Close(); } catch { }
                _pillCloseIntentional = false;
                _pill = null;
                // Panel shutdown comes before the statics are cleared so the next OpenPanel builds
                // a fresh Form and panel.
                try { _panel?.Shutdown(); } catch { }
                _form = null;
                _panel = null;
            };

            // The minimize button collapses the Form into the pill.
            _form.WindowStateChanged += (s, e) =>
            {
                // State changes made by CollapseToPill itself must not start another collapse.
                if (_collapsing) return;
                var f = _form;
                // Events from an already-closed Form are ignored.
                if (f == null || !ReferenceEquals(f, s)) return;
                if (f.WindowState == WindowState.Minimized)
                    Application.Instance.AsyncInvoke(() => CollapseToPill());
            };

            _form.Show();

            // Build and attach the web panel after the Form is visible, on the
            // next UI tick. If the Form was closed in the meantime, skip it.
            var shownForm = _form;
            Application.Instance.AsyncInvoke(new Action(() =>
            {
                // If the Form was closed or replaced before this tick ran, the panel is not built.
                if (_form == null || !ReferenceEquals(_form, shownForm)) return;
                var panel = new AgentWebPanel();
                panel.UseHostWindowForFullscreen(_form);
                _panel = panel;
                _form.Content = panel;
            }));
            // Always null on a first open because the panel is created on the next UI tick.
            return _panel;
        }
    }
}
