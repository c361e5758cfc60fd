using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    public struct CadDeleteOutcome
    {
        public CadDeleteResult Result;
        public int Deleted;
        public static CadDeleteOutcome Of(CadDeleteResult r, int deleted = 0) { return new CadDeleteOutcome { Result = r, Deleted = deleted }; }
    }

    public sealed class CadSolidBuildOutcome
    {
        public int Made;
        public int Failed;
        public List<KeyValuePair<string, List<KeyValuePair<CadSolidSpec, object>>>> Batches =
            new List<KeyValuePair<string, List<KeyValuePair<CadSolidSpec, object>>>>();
        public long Ms;
        // Boolean-cut telemetry: how many cuts the run *attempted* (CutPlanned) and how
        // each was decided, plus the same per wall. Ok + Fallback + NotRun == Planned is
        // the invariant CutCountsConsistent checks.
        public int CutPlanned;
        public int CutOk;
        public int CutFallback;
        public int CutNotRun;
        public int CutPlannedWalls;
        public int CutOkWalls;
        public int CutFallbackWalls;
        public int CutNotRunWalls;
        public Dictionary<string, int> CutReasons = new Dictionary<string, int>(StringComparer.Ordinal);
        public string Code;   // null on success
        public string Error;

        // True when both tallies add up and the reasons account for every wall that
        // fell back or was not run.
        public bool CutCountsConsistent
        {
            get
            {
                // Each planned cut must end as exactly one of ok, fallback or not run.
                if (CutOk + CutFallback + CutNotRun != CutPlanned) return false;
                if (CutOkWalls + CutFallbackWalls + CutNotRunWalls != CutPlannedWalls) return false;
                int reasons = 0;
                foreach (KeyValuePair<string, int> kv in CutReasons) reasons += kv.Value;
                // Reasons are counted per wall, and only for walls that fell back or were not run;
                // successful walls add no reason entry.
                return reasons == CutFallbackWalls + CutNotRunWalls;
            }
        }
    }

    public sealed class CadWriteOutcome
    {
        public int Made;
        public int Failed;
        public int ReplacedPrevious;
        public string Code;  // null on success
        public string Error; // human text
        public double FootprintArea;
        public double Perimeter;
        public Dictionary<string, int> ByLayer = new Dictionary<string, int>(StringComparer.Ordinal);
        public List<string> Ids = new List<string>();
        public List<double[]> SolidBoxes = new List<double[]>();
        public long Ms;
        /// <summary>
        /// Success depends on Code alone; Error and Failed do not affect it.
        /// </summary>
        public bool Ok { get { return Code == null; } }
    }
}
