using Rhino.Geometry;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Pure "should we frame the scene this capture?" decision. Kept Rhino-state-free
    /// on purpose: the caller extracts the inputs on the UI thread, and this answers without
    /// touching any Rhino state, so it is unit-testable.
    /// </summary>
    internal static class SceneFramingDecision
    {
        /// <summary>
        /// Returns true exactly when the active view should be zoomed-to-scene:
        ///   - the scene has geometry at all (an invalid/empty scene box is never framed),
        ///   - the camera location is valid and NOT inside the scene box (a camera already
        ///     inside the box leaves composition alone), and
        ///   - the supplied frustum test reports that the view does not see the scene box.
        /// A missing frustum test means no framing.
        /// </summary>
        internal static bool NeedsAutoFrame(BoundingBox sceneBox, Point3d cameraLocation,
                                            System.Func<BoundingBox, bool> frustumSeesBox)
        {
            // The checks are ordered so that an empty scene, an invalid camera, or a camera inside
            // the box all return false before the frustum delegate is ever called.
            if (!sceneBox.IsValid) return false;
            if (!cameraLocation.IsValid) return false;
            // With strict: false, a camera lying exactly on the box boundary counts as inside, so
            // it is not reframed.
            if (sceneBox.Contains(cameraLocation, strict: false)) return false;
            if (frustumSeesBox == null) return false;
            return !frustumSeesBox(sceneBox);
        }
    }
}
