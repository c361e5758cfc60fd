namespace RhinoAIRender.Agent
{
    // Summary text for ViewportCaptureExecutor, kept separate so tests can pin the exact strings.
    // The hint text is model-facing guidance.
    internal static class ViewportCaptureSummary
    {
        // Tells the model the camera was changed for this capture, so it does not misread the framing.
        internal const string AutoFramedHint =
            " CAMERA OVERRIDDEN - auto-framed to the whole scene: nothing was inside the camera you set, so"
            + " this image is a fit-to-all view, NOT your framing. To keep your own camera, capture again with"
            + " fit_to_scene:false, or use rhino_set_camera (preset: street_eye / aerial_34 / top / front / ...)"
            + " to place a correct camera first. Do NOT re-capture the same framing more than once.";
        // fit_to_scene:false with nothing in view: the image is blank and the model is told why.
        internal const string FrameEmptyHint =
            " FRAME EMPTY - camera kept as set: you asked not to re-frame (fit_to_scene:false) and no geometry"
            + " is inside this camera's view, so the image is blank. Move the camera (rhino_set_camera with a"
            + " preset, or aim it at the scene bounding box) instead of capturing the same view again.";
        /// <summary>
        /// Appended when neither auto-framing nor a blank frame applies, so the model knows the
        /// framing is its own.
        /// </summary>
        internal const string CameraKeptHint = " Camera kept as set - this image is your own framing, not an automatic fit.";

        /// <summary>
        /// autoFramed wins over frameEmpty; only one camera hint is ever appended.
        /// </summary>
        internal static string Compose(string requestedVp, string viewName, int w, int h, int objCount, bool viewFallback, bool autoFramed,
                                       bool frameEmpty = false)
        {
            // On fallback, say plainly that the requested viewport did not exist.
            string summary = viewFallback
                ? $"Requested viewport '{requestedVp}' was not found; captured the active '{viewName}' viewport ({w}x{h}) and uploaded it for visual analysis."
                : $"Captured the '{viewName}' viewport ({w}x{h}) and uploaded it for visual analysis.";
            // objCount counts only visible objects, although the text says document.
            summary += $" Document contains {objCount} object(s).";
            if (autoFramed)
            {
                summary += AutoFramedHint;
            }
            else if (frameEmpty)
            {
                summary += FrameEmptyHint;
            }
            else
            {
                summary += CameraKeptHint;
            }
            return summary;
        }
    }
}
