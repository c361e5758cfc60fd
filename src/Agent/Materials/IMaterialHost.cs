using System.Collections.Generic;

namespace RhinoAIRender.Agent.Materials
{
    /// <summary>
    /// The document side of apply_material. Both calls run on the main thread against the document
    /// re-entered by its serial; a <c>LocalFailure</c> in the answer short-circuits the service.
    /// </summary>
    public interface IMaterialHost
    {
        HostPreflight Preflight(uint docSerial, MaterialApplyRequest r);

        HostApplyOutcome Apply(uint docSerial, MaterialApplyRequest r, IReadOnlyList<ProvisionedFile> files,
            HostPreflight pre);
    }
}
