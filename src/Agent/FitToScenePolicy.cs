namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Pure decision logic for the fit_to_scene option (no Rhino types, so it
    /// is unit-testable without a Rhino SDK). The value arrives as a STRING at the
    /// protocol boundary: "false" means NEVER zoom, "true" means ALWAYS zoom, and
    /// anything else (or nothing) means auto.
    /// </summary>
    internal static class FitToScenePolicy
    {
        /// <summary>Parse a fit_to_scene value as passed: null/empty means not passed
        /// (auto); "false"/"0" (surrounding whitespace ignored) mean never; "true"/"1"
        /// (case-insensitive) mean always; anything else present means auto.</summary>
        internal static FitToScene Parse(string raw)
        {
            // Whitespace-only input counts as not passed. For example, " TRUE " gives Always, and
            // "yes" or "2" gives Auto.
            if (string.IsNullOrWhiteSpace(raw)) return FitToScene.Auto;
            string s = raw.Trim();
            if (s.Equals("false", System.StringComparison.OrdinalIgnoreCase) || s == "0") return FitToScene.Never;
            if (s.Equals("true", System.StringComparison.OrdinalIgnoreCase) || s == "1") return FitToScene.Always;
            return FitToScene.Auto;
        }

        /// <summary>Whether the renderer should zoom-to-scene before capturing.
        /// sceneBoxValid: the scene has geometry (empty scenes are never zoomed in Always
        /// mode). frameIsEmpty: the captured frame shows nothing; Auto zooms only then.</summary>
        internal static bool ShouldZoom(FitToScene mode, bool sceneBoxValid, bool frameIsEmpty)
        {
            switch (mode)
            {
                case FitToScene.Never: return false;
                // Always still skips the zoom when the scene has no geometry, since there is
                // nothing to fit.
                case FitToScene.Always: return sceneBoxValid;
                default: return frameIsEmpty;   // Auto
            }
        }

        /// <summary>Whether to report the empty_frame warning: only when the frame
        /// is empty and no zoom moved the camera for this capture.</summary>
        internal static bool ReportFrameEmpty(bool frameIsEmpty, bool didZoom)
        {
            // If a zoom happened, the warning is suppressed even when the frame was empty before
            // the zoom.
            return frameIsEmpty && !didZoom;
        }
    }
}
