using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Newtonsoft.Json.Linq;
using RhinoAIRender.Agent;

namespace RhinoAIRender.Agent.Cad;

/// <summary>
/// Zooms viewports onto imported or built CAD geometry so that a successful result is actually visible.
/// Page views are skipped because they do not frame model geometry.
/// </summary>
internal static class CadViewFramer
{
    /// <summary>How many viewport names to report.</summary>
    internal const int MaxReportedViewports = 8;
    const int MaxViewportNameChars = 32;

    /// <summary>
    /// Zoom every model (non-page) viewport onto the drawing. Used after the extruded/built geometry
    /// exists.
    /// </summary>
    internal static FrameOutcome FrameAllModelViewsAndRedraw(RhinoDoc doc, CadFrameBox box)
    {
        return Run(doc, box, allViews: true);
    }

    /// <summary>
    /// Zoom the ACTIVE viewport onto the drawing, but ONLY if it cannot already see any of the probe boxes.
    /// </summary>
    internal static FrameOutcome FrameActiveViewIfNotVisibleAndRedraw(RhinoDoc doc, IList<double[]> probeBoxes, CadFrameBox target)
    {
        bool blind;
        // Measuring visibility can throw; the import still succeeds and the view is left as it is.
        try { blind = ActiveViewMissesAll(doc, probeBoxes); }
        catch (Exception ex)
        {
            // Fail open into "do not reframe": an import must never fail because visibility could not be
            // measured. The geometry still exists; the user can zoom manually.
            Log("could not test the active viewport: " + ex.Message);
            blind = false;
        }
        // An Invalid box makes Run skip zooming and only redraw.
        return Run(doc, blind ? target : CadFrameBox.Invalid, allViews: false);
    }

    /// <summary>
    /// True only when there are probe boxes and the active viewport misses all of them. A probe box we
    /// cannot reconstruct counts as "missed", which biases toward reframing.
    /// </summary>
    static bool ActiveViewMissesAll(RhinoDoc doc, IList<double[]> probeBoxes)
    {
        if (doc == null) return false;
        List<double[]> boxes = CadViewFraming.SelectProbeBoxes(probeBoxes);
        // With no probe boxes nothing can be shown to be missed, so no reframe happens.
        if (boxes.Count == 0) 
            return false;

        RhinoView view = doc.Views.ActiveView;
        RhinoViewport vp = view?.ActiveViewport;
        if (vp == null) return false;

        foreach (double[] raw in boxes)
        {
            CadFrameBox b = CadFrameBox.FromArray(raw);
            if (!b.Valid) continue;
            BoundingBox bb = ToBoundingBox(b);
            if (!bb.IsValid) continue;
            // A single visible probe is enough to leave the view alone.
            if (!SceneFramingDecision.NeedsAutoFrame(bb, vp.CameraLocation, viewport => vp.IsVisible(viewport)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Must be called on the Rhino UI thread. Zooms each target viewport and redraws. Returns an outcome
    /// with Framed false when there was nothing to do or nothing was framed.
    /// </summary>
    static FrameOutcome Run(RhinoDoc doc, CadFrameBox box, bool allViews)
    {
        var outcome = new FrameOutcome();
        try
        {
            // Even on these early returns the finally block still redraws.
            if (doc == null || !box.Valid) return outcome;
            BoundingBox bb = ToBoundingBox(box);
            if (!bb.IsValid) return outcome;

            foreach (RhinoView view in TargetViews(doc, allViews))
            {
                try
                {
                    if (view == null || view is RhinoPageView) continue;
                    RhinoViewport vp = view.ActiveViewport;
                    if (vp == null) continue;
                    // A viewport whose zoom returns false is not counted and not reported.
                    if (!vp.ZoomBoundingBox(bb)) continue;
                    outcome.Views++;
                    // Views counts every zoomed viewport, while only the first
                    // MaxReportedViewports names are listed.
                    if (outcome.Viewports.Count < MaxReportedViewports)
                    {
                        string name = SafeName(vp.Name);
                        if (name != null) outcome.Viewports.Add(name);
                    }
                }
                catch (Exception ex)
                {
                    // One view refusing must not forfeit framing the rest. Log, keep going.
                    Log("a viewport could not be zoomed to the drawing: " + ex.Message);
                }
            }
            outcome.Framed = outcome.Views > 0;
        }
        catch (Exception ex)
        {
            Log("view framing failed: " + ex.Message);
        }
        finally
        {
            // Runs whether or not framing worked, so views show the new geometry either way.
            try { doc?.Views.Redraw(); }
            catch { /* redraw is cosmetic; the geometry is already in the doc */ }
        }
        return outcome;
    }

    static IEnumerable<RhinoView> TargetViews(RhinoDoc doc, bool allViews)
    {
        if (!allViews)
        {
            RhinoView active = doc.Views.ActiveView;
            return active == null ? Array.Empty<RhinoView>() : new[] { active };
        }
        // Only model views are listed; the page-view check in Run covers the active-view path.
        return doc.Views.GetViewList(ViewTypeFilter.Model) ?? Array.Empty<RhinoView>();
    }

    static BoundingBox ToBoundingBox(CadFrameBox b)
    {
        return new BoundingBox(
            new Point3d(b.MinX, b.MinY, b.MinZ),
            new Point3d(b.MaxX, b.MaxY, b.MaxZ));
    }

    /// <summary>Cleans viewport names before echoing them: single line, trimmed, length-capped.</summary>
    static string SafeName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string s = raw.Replace("\r", " ").Replace("\n", " ").Trim();
        if (s.Length == 0) return null;
        return s.Length <= MaxViewportNameChars ? s : s.Substring(0, MaxViewportNameChars);
    }

    /// <summary>
    /// Adds the framing outcome to a successful result so the agent knows which viewports were framed.
    /// </summary>
    internal static void Report(ToolResult result, FrameOutcome outcome)
    {
        try
        {
            // Only successful results get framing data, so a failure summary is never changed.
            if (result == null || !result.ok || outcome == null) return;
            if (result.data == null) result.data = new JObject();
            result.data["view_framed"] = outcome.Framed;
            result.data["views_framed"] = outcome.Views;
            result.data["framed_viewports"] = new JArray(outcome.Viewports.ToArray());
            if (outcome.Framed)
            {
                result.summary = result.summary + " The viewport(s) were zoomed to the new geometry.";
            }
        }
        catch (Exception ex)
        {
            Log("could not report the framing result: " + ex.Message);
        }
    }

    static void Log(string msg)
    {
        // Swallows the error so that logging outside a Rhino host never throws.
        try { RhinoApp.WriteLine("[DesignToolbox] " + msg); }
        catch { /* no Rhino host */ }
    }

    internal sealed class FrameOutcome
    {
        /// <summary>ZoomBoundingBox succeeded on at least one viewport.</summary>
        public bool Framed;
        public int Views;
        public List<string> Viewports = new List<string>();
    }
}
