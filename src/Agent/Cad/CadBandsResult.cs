using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// The bands artifact and the pairing counters. A refused run (BudgetExceeded) holds no
    /// bands and no pair counts; the work counters say how far it got.
    /// </summary>
    public sealed class CadBandsResult
    {
        public List<CadBand> Bands = new List<CadBand>();
        public int SegmentsIn;                      // strokes with a length, the ones tested
        public int PairsFound;                      // facing pairs kept, each counted once
        public int SegmentsPaired;                  // distinct strokes in a kept pair
        public int ArcPairsSkipped;                 // facing pairs dropped because a stroke is an arc chord
        public long PairChecks;
        public long MergeChecks;
        public long IndexCells;
        public long IndexWork;
        public bool BudgetExceeded;
        public string BudgetReason;                 // null => not exceeded
    }
}
