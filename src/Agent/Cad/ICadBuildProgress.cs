using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// Stage beats of a build_from_cad run: a "start" and a "done" beat per plan op, the done
    /// beat with the stage metrics. The interpreter swallows anything a listener throws.
    /// Implemented by <see cref="CadBuildProgressReporter"/>.
    /// </summary>
    public interface ICadBuildProgress
    {
        void Stage(string stageId, string op, int index, int total, string state, long ms, JObject metrics);
    }
}
