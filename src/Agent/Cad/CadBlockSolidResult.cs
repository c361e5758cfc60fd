using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// Solids and counters of one blocks_to_solids run. A refused run (BudgetExceeded) holds no
    /// solids and zero counts.
    /// </summary>
    public sealed class CadBlockSolidResult
    {
        public CadSolidArtifact Solids = new CadSolidArtifact();
        public bool BudgetExceeded;
        public string BudgetReason;                // null => not exceeded
        public long Work;
        public long RegexCalls;
        public int InstancesIn;
        public int Matched;
        public int Unmatched;
        public int BoxSolids;
        public int OutlineSolids;
        public int OutlineFallback;                // outline classes that ended as a box
        public int Degenerate;                     // matched, but no solid could be made
        public int RingsAsHoles;
        public int RingsIgnored;
        public int DefinitionsPrepared;
        public int BoxFromWorldAabb;
        public Dictionary<string, int> ByClass = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, int> FallbackReasons = new Dictionary<string, int>(StringComparer.Ordinal);

        // True when every instance is accounted for once: matched or not, a matched one as a
        // solid or as degenerate, a solid as exactly one of box / outline / fallback, and every
        // fallback with its reason.
        public bool CountsConsistent
        {
            get
            {
                if (InstancesIn != Matched + Unmatched) return false;
                if (Matched != Solids.Solids.Count + Degenerate) return false;
                if (Solids.Solids.Count != BoxSolids + OutlineSolids + OutlineFallback) return false;
                int reasons = 0;
                foreach (KeyValuePair<string, int> kv in FallbackReasons) reasons += kv.Value;
                return reasons == OutlineFallback;
            }
        }
    }
}
