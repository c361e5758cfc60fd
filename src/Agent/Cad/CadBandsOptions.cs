using System;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// Pairing rules of the bands op, in drawing units. The work budgets are those of
    /// <see cref="CadPairOptions"/>.
    /// </summary>
    public sealed class CadBandsOptions
    {
        /// <summary>How far from parallel the two faces of a band may be.</summary>
        public double AngleToleranceDeg = 3.0;
        /// <summary>Face distance window of a band.</summary>
        public double MinThickness = 60.0;
        public double MaxThickness = 600.0;
        /// <summary>
        /// Along overlap two facing strokes need to pair. -1 = not given: then the smaller of
        /// MinOverlapAbsolute and half the shorter stroke, so a short jamb return still pairs.
        /// </summary>
        public double MinOverlap = -1;
        public double MinOverlapAbsolute = 200.0;
        /// <summary>
        /// Pieces on the same two face lines join into one band across an along gap of at most
        /// this (a door or window breaks both faces); a wider gap starts another band.
        /// </summary>
        public double MaxRunGap = 5400.0;
        public Func<bool> Abort;                   // null = never
    }
}
