/*
 * Routes a tool call by its exact name to one of four CAD executors. Every executor shares the
 * single CadImportRegistry created in the constructor, so what the import tool records is what the
 * other three look up. Only the build executor receives the progress callback. An unrecognised
 * name becomes a failed ToolResult instead of an exception.
 */
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Cad;

/// <summary>The tool orchestrator: owns the registry and dispatches to the four CAD executors.</summary>
public sealed class CadToolExecutor
{
    public const string ToolImport = "rhino_cad_import";
    public const string ToolDigest = "rhino_cad_digest";
    public const string ToolExtrude = "rhino_cad_extrude_regions";
    public const string ToolBuild = "rhino_cad_build";

    readonly CadImportExecutor _import;
    readonly CadDigestExecutor _digest;
    readonly CadExtrudeRegionsExecutor _extrude;
    readonly CadBuildExecutor _build;

    public CadImportRegistry Registry { get; }

    public CadToolExecutor()
    {
        Registry = new CadImportRegistry();
        _import = new CadImportExecutor(Registry);
        _digest = new CadDigestExecutor(Registry);
        _extrude = new CadExtrudeRegionsExecutor(Registry);
        _build = new CadBuildExecutor(Registry);
    }

    public ToolResult Execute(string name, JObject args, uint docSerial, ICadBuildProgress progress = null)
    {
        return name switch
        {
            ToolImport => _import.Execute(args, docSerial),
            ToolDigest => _digest.Execute(args, docSerial),
            ToolExtrude => _extrude.Execute(args, docSerial),
            ToolBuild => _build.Execute(args, docSerial, progress),
            _ => ToolResult.Fail("unknown CAD tool: " + name, "unsupported_tool"),
        };
    }

    /// <summary>
    /// Matches the same four names that Execute dispatches on. Callers can use it to decide whether
    /// to route a call here at all.
    /// </summary>
    public static bool IsCadTool(string name)
    {
        return name == ToolImport || name == ToolDigest || name == ToolExtrude || name == ToolBuild;
    }
}
