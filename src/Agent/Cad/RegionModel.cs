/*
 * Holds plain data with no behavior. An options type carries tolerance, an optional clip box, an
 * abort callback and numeric caps. A region type stores an outer boundary as X and Y coordinate
 * arrays, a list of holes, and measured area, centroid, bounds and sizes. A result type gathers
 * the regions along with counts, open endpoints, outlines and flags that record which cap stopped
 * work.
 */
using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    public sealed class CadRegionOptions
    {
        public double[] ClipBBox;               // [minx,miny,maxx,maxy] or null = all
        public double Tolerance = 1.0;          // drawing units
        public int MaxSegments = 400000;
        public int MaxOpenEndpoints = 50;
        public double MinRegionArea = 1e-6;
        public Func<bool> Abort;

        /// <summary>
        /// These caps are typed long, like the PairChecks counter in the result.
        /// </summary>
        public long MaxPairChecks = 200000000L;
        public int MaxSplits = 4000000;
        public int MaxNodes = 2000000;
        public int MaxEdges = 2000000;
        public int MaxRegions = 20000;
        public long MaxContainmentChecks = 20000000L;
        /// <summary>
        /// The default of 30000 milliseconds is 30 seconds.
        /// </summary>
        public int DeadlineMs = 30000;
    }

    public sealed class CadRegion
    {
        public int Id;
        public double[] X, Y;                   // outer boundary
        /// <summary>
        /// Starts as an empty list, so a new region without holes has an empty Holes list, not
        /// null.
        /// </summary>
        public List<double[][]> Holes = new List<double[][]>();
        public double RawArea, Area;             // net of holes
        public double Cx, Cy;
        public double MinX, MinY, MaxX, MaxY;
        public double RectShort, RectLong, Perimeter;
        public int Component;
    }

    public sealed class CadRegionResult
    {
        /// <summary>
        /// The Regions, OpenEndpoints and ComponentOutlines lists all start empty, so a new result
        /// can be read before anything is added.
        /// </summary>
        public List<CadRegion> Regions = new List<CadRegion>();
        public int OpenEndpointTotal;
        public List<double[]> OpenEndpoints = new List<double[]>();
        public List<double[][]> ComponentOutlines = new List<double[][]>();
        public int SegmentCount;
        public int NodeCount, EdgeCount;
        public int DroppedZeroLength, ClippedOut;
        public bool SegmentLimitHit;
        public bool BudgetExceeded;
        public string LimitReason;
        public long PairChecks;
        public long ElapsedMs;
    }
}
