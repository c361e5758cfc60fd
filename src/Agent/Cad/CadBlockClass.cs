using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// One blocks_to_solids class: which block instances it takes (name patterns, layers, size
    /// range) and the solid it makes of them (base z, height, output layer leaf, box or outline
    /// footprint). First matching class wins (CadBlockSolids.Match).
    /// </summary>
    public sealed class CadBlockClass
    {
        public string Name;
        public double Height;
        public double BaseZ;
        /// <summary>Output layer leaf; null writes to the layer the write op maps the artifact to.</summary>
        public string Layer;
        /// <summary>CadBlockSolids.ModeBox or CadBlockSolids.ModeOutline.</summary>
        public string Mode = CadBlockSolids.ModeBox;
        /// <summary>
        /// Size range of the instance's world extent; a negative bound is off.
        /// </summary>
        public double MinW = -1, MaxW = -1, MinH = -1, MaxH = -1;
        /// <summary>Matched against the cleaned block name; null or empty matches any name.</summary>
        public List<Regex> Patterns;
        /// <summary>Exact layer names; null or empty matches any layer.</summary>
        public HashSet<string> Layers;
    }
}
