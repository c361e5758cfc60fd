/*
 * Plain data types shared with the gap bridge: an opening record and its set, the tuning options,
 * and the counters and samples it reports. Options set to -1 are sentinels the bridge replaces
 * with values derived from segment tolerance or band thickness, and the result counters accumulate
 * across the main pairing loop and the evidence sweep.
 */
using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// A wall opening found by the gap bridge: its span along the band, its
    /// frame, and where it came from.
    /// </summary>
    public sealed class CadOpening
    {
        public int Id;
        public int BandId;
        /// <summary>Extent along the band.</summary>
        public double S0, S1, Width;
        public double Cx, Cy, Dx, Dy;
        public double Thickness;
        public double? Sill, Head;
        public string Kind = "unknown";
        /// <summary>
        /// The bridge's evidence sweep overwrites this with "evidence" or "evidence_rescue", and
        /// evidence cuts set "evidence_cut".
        /// </summary>
        public string Source = "gap";
        public int EvidenceLines;
    }

    /// <summary>
    /// Gap-openings set.
    /// </summary>
    public sealed class CadOpeningSet
    {
        public List<CadOpening> Openings = new List<CadOpening>();
    }

    public sealed class CadGapBridgeOptions
    {
        public double MinEndOffset;
        public double MaxOpeningWidth = 3600.0;
        /// <summary>
        /// Required ratio of interval overlap to the wider of the two paired gaps.
        /// </summary>
        public double MinIntervalOverlap = 0.7;
        /// <summary>
        /// -1 derives max(tol * 4, MinEndOffset); with tol 1 and MinEndOffset 0 that is 4.
        /// </summary>
        public double MaxEndOffset = -1;
        public double JunctionAngleDeg = 20.0;
        public double JunctionRadiusFactor = 3.0;
        public double JunctionMinRun = 1.0;
        /// <summary>
        /// -1 derives twice the segment tolerance.
        /// </summary>
        public double IntervalMergeTolerance = -1;
        public int MaxOpenings = 5000;

        public double EvidenceNormalMargin = 600.0;
        public double EvidenceCutMargin = 120.0;
        public double MinEvidenceOpeningWidth = 300.0;
        public CadEvidenceSet Evidence;
        /// <summary>
        /// -1 uses the band's thickness as the hole size that cover spans may be merged across.
        /// </summary>
        public double CoverMergeHole = -1;
        /// <summary>
        /// Evidence cuts stay off unless set.
        /// </summary>
        public bool EvidenceCut;

        /// <summary>Polled so a long pass can be aborted.</summary>
        public Func<bool> Abort;

        /// <summary>Work ceilings for the gap pass.</summary>
        public long MaxGapChecks = 20000000;
        public long MaxIndexWork = 40000000;
        public long MaxIndexCells = 4000000;

        /// <summary>How many diagnostic rows are kept.</summary>
        public int MaxDiagnostics = 50;
    }

    /// <summary>
    /// Counters and samples the gap bridge reports.
    /// </summary>
    public sealed class CadGapBridgeResult
    {
        public int BridgesAdded;
        public int JunctionBreaksSkipped;
        public int TooWideSkipped;
        public int CrossedSkipped;
        public int MisalignedSkipped;
        public int UnpairedGaps;
        /// <summary>
        /// Filled at the end of a full run as unpaired + too-wide + crossed + misaligned counts.
        /// </summary>
        public int UnbridgedEnds;
        public int EvidenceBridged;
        public int EvidenceSpans;
        public int EvidenceUnexplained;
        public int EvidenceRefused;
        public int EvidenceCutOpenings;
        public int EvidenceRescued;
        public int CutRejectNormal;
        public int CutRejectWidth;
        public int CutRejectDuplicate;
        public int CutRejectCover;
        public int CoverBreakBothSides;
        public int CoverBreakIsEvidenceSpan;
        public int CoverBreakNoCoverReach;
        public int EvidenceHitsJunctionPair;
        public int EvidenceHitsCrossedPair;
        public int EvidenceHitsWidePair;
        public int CutGapBothSides;
        public int CutGapOneSide;
        public int CutGapNeither;
        public int JunctionShortTransverse;
        public int EvidenceNoHost;
        public int EvidenceOneSidedSkipped;
        public int CoverMerges;
        public long HostIndexCells;
        public long HostIndexWork;

        /// <summary>
        /// Each sample list stops growing at this count; the matching counters keep counting.
        /// </summary>
        public const int MaxSamples = 2000;
        public List<double[]> Diagnostics = new List<double[]>();
        public long GapChecks;
        public long IndexCells;
        public long IndexWork;

        public bool BudgetExceeded;

        public string BudgetReason;

        public CadSegmentSet Set = new CadSegmentSet();
        public CadOpeningSet Openings = new CadOpeningSet();

        /// <summary>
        /// Nearest-rank quantile of <paramref name="v"/>; -1 when empty.
        /// </summary>
        public static double Quantile(List<double> v, double p)
        {
            if (v == null || v.Count == 0) return -1;
            var a = new List<double>(v); a.Sort();
            // Example: five values with p 0.5 give Round(2.0) = 2, the median; p 0.9 gives
            // Round(3.6) = 4. The clamp keeps p outside 0 to 1 in range.
            int i = (int)Math.Round(p * (a.Count - 1));
            return a[Math.Max(0, Math.Min(a.Count - 1, i))];
        }

        public readonly List<double> CoverGapRatioSamples = new List<double>();
        /// <summary>
        /// Six buckets of gap width over band thickness: under 0.5, under 1, under 2, under 4,
        /// under 8, and 8 or more.
        /// </summary>
        public readonly int[] CoverGapRatioHist = new int[6];
        public readonly List<double> EndOffsetSamples = new List<double>();
        public readonly List<double> UnpairedWidthSamples = new List<double>();
    }
}
