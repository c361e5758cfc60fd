using Rhino.Geometry;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The camera <see cref="CameraPresets.Solve"/> computes for a preset: where it stands, what it
    /// looks at, its lens and whether it is a parallel view framed on the bounding box.
    /// </summary>
    internal sealed class CameraSolution
    {
        internal Point3d Location { get; set; }
        internal Point3d Target { get; set; }
        internal Vector3d Up { get; set; }
        internal double LensMm { get; set; }
        internal bool Parallel { get; set; }
        internal bool FrameByBoundingBox { get; set; }
    }
}
