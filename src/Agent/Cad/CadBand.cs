using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// One wall band: a run of parallel strokes on two face lines. The frame is the unit
    /// direction (Dx, Dy) and the unit normal (Nx, Ny) = (-Dy, Dx); a point's along coordinate
    /// is s = x*Dx + y*Dy and its normal coordinate n = x*Nx + y*Ny.
    /// </summary>
    public sealed class CadBand
    {
        public int Id;
        public double Dx, Dy;
        public double Nx, Ny;
        /// <summary>Normal coordinate of the centre line, halfway between the faces.</summary>
        public double Offset;
        /// <summary>Normal coordinates of the two faces; HighOffset - LowOffset = Thickness.</summary>
        public double LowOffset, HighOffset;
        public double Thickness;
        /// <summary>Extent along the direction, S0 &lt;= S1.</summary>
        public double S0, S1;
        /// <summary>
        /// Indices into the source segment list of the strokes on the low and the high face,
        /// ascending.
        /// </summary>
        public List<int> Low = new List<int>();
        public List<int> High = new List<int>();

        /// <summary>Centre-line length.</summary>
        public double Length => S1 - S0;

        /// <summary>World point at along coordinate s and normal coordinate n.</summary>
        public void Point(double s, double n, out double x, out double y)
        {
            x = s * Dx + n * Nx;
            y = s * Dy + n * Ny;
        }

        /// <summary>True for a stroke on either face of this band.</summary>
        public bool Owns(int segIndex) => Low.Contains(segIndex) || High.Contains(segIndex);
    }
}
