namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// Turns one solid spec into a host solid, off the main thread. The handle is opaque to the
    /// caller and only handed on to <see cref="ICadDocWriter.AddSolid"/>; null means the solid
    /// could not be made. A factory that cuts openings records how on the spec (CutOutcome,
    /// CutsApplied, CutsFailed).
    /// </summary>
    public interface ICadSolidFactory
    {
        object Build(CadSolidSpec s, double ox, double oy);
    }
}
