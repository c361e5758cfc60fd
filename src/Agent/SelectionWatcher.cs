using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Watches Rhino's document selection while the design toolbox panel is open and
    /// pushes a small JSON snapshot to the panel's "live context" chip, e.g.
    /// <c>{"count":3,"summary":"2 curves, 1 surface","keys":["6f1c…","a02c…","9d81…"],"truncated":false}</c>.
    ///
    /// Rhino's selection events can fire in bursts, so updates are debounced (~160 ms) and
    /// only marshalled to the UI thread to READ the selection (RhinoDoc state must be read
    /// there). The push itself goes straight to the caller's closure.
    ///
    /// Started only while the panel is open, so an idle plugin does no selection work.
    /// </summary>
    public class SelectionWatcher
    {
        /// <summary>debounce window: a burst of selection events within this time collapses into
        /// one snapshot-and-push pass.</summary>
        private const int DebounceMs = 160;
        /// <summary>
        /// keys holds at most 60 ids, while count and the type summary still cover the whole
        /// selection; truncated tells the panel ids were dropped.
        /// </summary>
        private const int MaxIds = 60;    // object ids to forward - keeps the payload small

        private readonly object _gate = new object();
        private Action<string> _push;
        private Timer _debounce;
        private bool _started;
        /// <summary>
        /// Bumped by both Start and Stop, so a Fire captured before a Stop/Start cycle cannot push
        /// into the new session.
        /// </summary>
        private int _generation;

        /// <summary>Start observing. <paramref name="pushJson"/> is invoked off the UI thread
        /// (from the debounce timer or the caller of <see cref="PushCurrent"/>) - always
        /// marshal your UI/JS call before doing UI work with it.</summary>
        public void Start(Action<string> pushJson)
        {
            lock (_gate)
            {
                // A second Start is ignored, so handlers are never subscribed twice and the first
                // push closure is kept.
                if (_started) return;
                _push = pushJson;
                RhinoDoc.SelectObjects += OnSelChanged;
                RhinoDoc.DeselectObjects += OnSelChanged;
                RhinoDoc.DeselectAllObjects += OnDeselectAll;
                // Created disarmed; only Kick arms it, and it fires once per window.
                _debounce = new Timer(_ => Fire(), null, Timeout.Infinite, Timeout.Infinite);
                _generation++;
                _started = true;
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                if (!_started) return;
                RhinoDoc.SelectObjects -= OnSelChanged;
                RhinoDoc.DeselectObjects -= OnSelChanged;
                RhinoDoc.DeselectAllObjects -= OnDeselectAll;
                // Disposing does not wait for a callback already in flight; that callback is
                // stopped by the generation check in Fire.
                try { _debounce?.Dispose(); } catch { }
                _debounce = null;
                _push = null;
                _generation++;
                _started = false;
            }
        }

        /// <summary>Emit the current selection now: used right after Start so a panel that opens
        /// while objects are already selected seeds its chip and snapshot without waiting for the
        /// next Rhino selection-changed event.</summary>
        public void PushCurrent() { Fire(); }

        private void OnSelChanged(object sender, RhinoObjectSelectionEventArgs e) { Kick(); }
        private void OnDeselectAll(object sender, RhinoDeselectAllObjectsEventArgs e) { Kick(); }

        private void Kick()
        {
            lock (_gate)
            {
                Timer t = _debounce;
                // A null timer means the watcher is stopped, so late events are ignored.
                if (t == null) return;
                // Restart the debounce window on every event so a burst coalesces into one push.
                t.Change(DebounceMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// This runs on a timer thread or the caller's thread; only BuildJson is marshalled to the
        /// UI thread.
        /// </summary>
        private void Fire()
        {
            Action<string> push;
            int generation;
            lock (_gate)
            {
                push = _push;
                generation = _generation;
            }
            if (push == null) return;

            string json = null;
            try
            {
                json = RhinoMainThread.Invoke(() => BuildJson());
            }
            catch { json = null; }
            if (json == null) return;

            // Re-check the generation after the UI-thread marshal: Stop() may have run while we
            // were queued, in which case the closure is gone and must not fire.
            lock (_gate)
            {
                if (!_started || generation != _generation) return;
            }
            // The push runs outside the lock so a slow or re-entrant closure cannot block Start,
            // Stop or Kick.
            try { push(json); } catch { }
        }

        private static string BuildJson()
        {
            // With no active document the result is the empty snapshot rather than an error.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            var sel = doc?.Objects?.GetSelectedObjects(includeLights: false, includeGrips: false)?.ToList();
            int n = sel?.Count ?? 0;
            if (n == 0)
                return JsonConvert.SerializeObject(new { count = 0, summary = "", keys = Array.Empty<string>(), truncated = false });

            // Types are grouped most-frequent first with a plain "s" plural, for example "2
            // curves, 1 surface".
            string summary = string.Join(", ", sel
                .GroupBy(o => FriendlyType(o))
                .OrderByDescending(g => g.Count())
                .Select(g => $"{g.Count()} {g.Key}{(g.Count() > 1 ? "s" : "")}"));
            string[] keys = sel.Take(MaxIds).Select(o => o.Id.ToString()).ToArray();
            return JsonConvert.SerializeObject(new { count = n, summary, keys, truncated = n > MaxIds });
        }

        private static string FriendlyType(RhinoObject o)
        {
            switch (o.ObjectType)
            {
                case ObjectType.Curve: return "curve";
                // Breps and surfaces both report as "surface", so they merge into a single summary
                // group.
                case ObjectType.Brep: return "surface";
                case ObjectType.Surface: return "surface";
                case ObjectType.Extrusion: return "solid";
                case ObjectType.Mesh: return "mesh";
                case ObjectType.SubD: return "SubD";
                case ObjectType.Point: return "point";
                case ObjectType.PointSet: return "point cloud";
                case ObjectType.Annotation: return "annotation";
                case ObjectType.TextDot: return "text dot";
                case ObjectType.Hatch: return "hatch";
                case ObjectType.InstanceReference: return "block";
                case ObjectType.Light: return "light";
                default: return "object";
            }
        }
    }
}
