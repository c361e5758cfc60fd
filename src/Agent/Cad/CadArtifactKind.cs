namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// Which payload of a <see cref="CadArtifact"/> is filled: one value per payload field.
    /// The names are shown to the model in lower case ("input[1] ... is segments"), so they
    /// must stay as they are.
    /// </summary>
    public enum CadArtifactKind
    {
        Segments,
        Regions,
        Solids,
        Bands,
        Openings,
        Labels,
        Evidence
    }
}
