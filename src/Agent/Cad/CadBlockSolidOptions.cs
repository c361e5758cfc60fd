using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// Classes and budgets of one blocks_to_solids run. Every budget is positive by default, so a
    /// run without options is still bounded.
    /// </summary>
    public sealed class CadBlockSolidOptions
    {
        public List<CadBlockClass> Classes = new List<CadBlockClass>();
        public int MaxInstances = 20000;
        public int MaxSolids = 5000;
        /// <summary>
        /// The reader stopped collecting definitions at its cap, so a missing definition is
        /// reported as "definition_cap" rather than "no_definition".
        /// </summary>
        public bool DefinitionCapHit;
        public Func<bool> Abort;                   // null = never
        public long MaxWork = 20000000L;           // instances, class tests, ring and vertex work
        public long MaxRegexCalls = 200000L;
        /// <summary>
        /// A definition with more closed rings or vertices than this is treated as truncated
        /// (box fallback), not walked.
        /// </summary>
        public int MaxDefRings = 200;
        public long MaxDefVertices = 100000L;
    }
}
