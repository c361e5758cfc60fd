namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// The sill and head an opening is cut with, and where they came from: "opening" (its own
    /// pair), "class" (its kind's [sill, head]) or "default". The rule that picks them is
    /// CadWallFromBands.HeightOf, the same rule CadCutPlanner.Heights applies to cuts; this type
    /// only carries its answer.
    /// </summary>
    public struct CadOpeningHeight
    {
        public double Sill;
        public double Head;
        public string Source;
    }
}
