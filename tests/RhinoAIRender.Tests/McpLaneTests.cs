/*
 * Runs the gh, rhino_mcp and mcneel lanes of executeTool from a host session with the panel open.
 * It checks the results, the document or canvas each tool changes, and the codes each lane returns
 * for unknown or failing tools. Tool sends one call and returns its result object, and ObjectCount
 * reads the document's object count through the host's List command. The last test calls
 * ToolResultAdapter.FromGhSuccess directly, to pin down how raw Grasshopper results map to ok,
 * error, code and objectIds.
 */
using Newtonsoft.Json.Linq;
using RhinoAIRender.Agent;
using Xunit;

namespace RhinoAIRender.Tests;

/// <summary>The gh, rhino_mcp and mcneel tool lanes: the dispatch table (rhino_run_script, rhino_set_camera) and the g1_*
/// Grasshopper tools, run from the panel as the agent page runs them.</summary>
public class McpLaneTests : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// In this verbatim string, \n stays a backslash and an n. Inside the single-quoted JSON
    /// argument it is decoded as a newline.
    /// </summary>
    private const string AddPoint = @"import Rhino\nimport scriptcontext as sc\nsc.doc.Objects.AddPoint(Rhino.Geometry.Point3d(1,2,3))";

    private readonly ServiceFixture _service;

    public McpLaneTests(ServiceFixture service) => _service = service;

    /// <summary>
    /// args is inserted raw into the envelope, so it must itself be valid relaxed JSON.
    /// </summary>
    private static JObject Tool(HostSession host, string source, string name, string args = "{}") =>
        (JObject)host.Call("executeTool", $"{{source:'{source}', name:'{name}', args:{args}}}")["result"];

    private static int ObjectCount(HostSession host)
    {
        host.Send("List");
        // Waits for a line of the form "N object(s)" and parses N from its first word.
        string line = host.WaitFor(@"^\d+ object\(s\)$");
        return int.Parse(line.Split(' ')[0]);
    }

    [Fact]
    public void RunScriptAddsInsideAnUndoRecordAndAFailedScriptLeavesTheDocument()
    {
        using var host = HostSession.WithPanel(_service);
        var added = Tool(host, "rhino_mcp", "rhino_run_script", $"{{script:'{AddPoint}'}}");
        Assert.True((bool)added["ok"], added.ToString());
        Assert.Single(added["objectIds"]);
        Assert.Equal(1, ObjectCount(host));

        // This script adds a point, then raises. The call fails and the count stays at 1, so the
        // failed script's point is removed. Undo then brings the count to 0, which shows the first
        // script's point was one undoable step.
        var failed = Tool(host, "rhino_mcp", "rhino_run_script", $"{{script:'{AddPoint}\\nraise ValueError(\"boom\")'}}");
        Assert.False((bool)failed["ok"]);
        Assert.Equal(1, ObjectCount(host));
        host.Send("Undo");
        Assert.Equal(0, ObjectCount(host));

        // An unknown name gives unknown_mcp_tool, while gh_solve on this lane gives
        // unsupported_tool.
        Assert.Equal("unknown_mcp_tool", (string)Tool(host, "rhino_mcp", "rhino_no_such_tool")["code"]);
        Assert.Equal("unsupported_tool", (string)Tool(host, "rhino_mcp", "gh_solve")["code"]);
    }

    [Fact]
    public void SetCameraAerialMovesTheActiveViewportOntoTheScene()
    {
        using var host = HostSession.WithPanel(_service);
        // This box is 10 by 20 by 30 and sits about 5000 units from the origin, so a capture
        // without fitting shows an empty frame.
        const string farBox = @"import Rhino\nimport scriptcontext as sc\nI = Rhino.Geometry.Interval\n"
                              + @"sc.doc.Objects.AddBox(Rhino.Geometry.Box(Rhino.Geometry.Plane.WorldXY, I(5000,5010), I(5000,5020), I(0,30)))";
        Assert.True((bool)Tool(host, "rhino_mcp", "rhino_run_script", $"{{script:'{farBox}'}}")["ok"]);
        Assert.True((bool)Tool(host, "capture", "capture_viewport", "{fit_to_scene:false}")["frame_empty"]);

        var camera = Tool(host, "rhino_mcp", "rhino_set_camera", "{preset:'aerial_34'}");
        Assert.True((bool)camera["ok"], camera.ToString());
        Assert.StartsWith("Camera set to 'aerial_34' in the 'Perspective' view", (string)camera["summary"]);

        // The capture is still taken without fit_to_scene, and it is neither empty nor
        // auto-framed, so the aerial_34 camera alone brought the box into view.
        var shot = Tool(host, "capture", "capture_viewport", "{fit_to_scene:false}");
        Assert.True((bool)shot["ok"], shot.ToString());
        Assert.False((bool)shot["frame_empty"]);
        Assert.False((bool)shot["auto_framed"]);
    }

    [Fact]
    public void GhLaneRunsTheDispatchTableOnceTheGrasshopperDocumentIsMade()
    {
        using var host = HostSession.WithPanel(_service);
        // Each \"" pair in the verbatim string reaches the JSON as \", so the Python sees ordinary
        // double quotes.
        const string probe = @"import clr\nclr.AddReference(\""Grasshopper\"")\nimport Grasshopper\n"
                             + @"print(\""gh document:\"", Grasshopper.Instances.ActiveCanvas.Document is not None)";
        var ran = Tool(host, "gh", "rhino_run_script", $"{{script:'{probe}'}}");
        Assert.True((bool)ran["ok"], ran.ToString());
        // The gh lane is expected to create the Grasshopper document before the script runs, so
        // the probe prints True.
        Assert.Contains("gh document: True", (string)ran["summary"]);
        Assert.Equal("unknown_gh_tool", (string)Tool(host, "gh", "gh_no_such_tool")["code"]);
    }

    [Fact]
    public void McNeelLanePlacesWiresSolvesAndClearsTheCanvas()
    {
        using var host = HostSession.WithPanel(_service);
        // Placement tools return a JSON string in summary, and the new component's Id is read from
        // it.
        string script = (string)JObject.Parse((string)Tool(host, "mcneel", "gh_place_component", "{name:'Python 3 Script'}")["summary"])["Id"];
        string slider = (string)JObject.Parse((string)Tool(host, "mcneel", "gh_place_slider", "{min:0, max:10, value:4}")["summary"])["Id"];
        Assert.True((bool)Tool(host, "mcneel", "gh_connect", $"{{source:'{slider}', target:'{script}', target_input:'x'}}")["ok"]);
        Assert.True((bool)Tool(host, "mcneel", "gh_solve")["ok"]);

        // Two sliders and an Addition node are keyed a, b and sum. Wires name keys, and
        // summary.placed maps each key to its placed id.
        var applied = Tool(host, "mcneel", "gh_apply_graph",
            "{components:[{key:'a', name:'Number Slider', value:2}, {key:'b', name:'Number Slider', value:3}, {key:'sum', name:'Addition'}],"
            + " wires:[{source:'a', target:'sum', target_input:'A'}, {source:'b', target:'sum', target_input:'B'}]}");
        var summary = JObject.Parse((string)applied["summary"]);
        Assert.Equal(3, applied["objectIds"].Count());
        Assert.Equal(2, (int)summary["wires_ok"]);
        Assert.Contains((string)summary["placed"]["sum"], applied["objectIds"].Values<string>());

        Assert.True((bool)Tool(host, "mcneel", "gh_clear_canvas")["ok"]);
        Assert.Equal("unsupported_tool", (string)Tool(host, "mcneel", "gh_frobnicate")["code"]);
    }

    [Fact]
    public void McNeelFailuresCarryTheirCodesAndApplyGraphReportsWhatDidNotLand()
    {
        using var host = HostSession.WithPanel(_service);
        // A bad argument is an ArgumentException in the handler: tool_failed. A tool's own error result: gh_failed.
        Assert.Equal("tool_failed", (string)Tool(host, "mcneel", "gh_place_slider", "{min:5, max:1}")["code"]);
        // A wire between unknown ids, and a graph whose only component cannot be placed, are both
        // reported as the tool's own failure.
        Assert.Equal("gh_failed", (string)Tool(host, "mcneel", "gh_connect_many", "{wires:[{source:'x', target:'y'}]}")["code"]);
        Assert.Equal("gh_failed", (string)Tool(host, "mcneel", "gh_apply_graph", "{components:[{key:'k', name:'No Such Kind'}]}")["code"]);

        // A graph with one good and one bad component still succeeds. errors names the bad key,
        // the only wire fails at index 0, and only the slider's id comes back.
        var partial = Tool(host, "mcneel", "gh_apply_graph",
            "{components:[{key:'a', name:'Number Slider'}, {key:'bad', name:'No Such Kind'}], wires:[{source:'a', target:'nowhere'}]}");
        Assert.True((bool)partial["ok"], partial.ToString());
        var summary = JObject.Parse((string)partial["summary"]);
        Assert.Equal("bad", (string)summary["errors"][0]["key"]);
        Assert.Equal(0, (int)summary["wires_ok"]);
        Assert.Equal(0, (int)summary["wires_failed"][0]["i"]);
        Assert.Single(partial["objectIds"]);
    }

    [Fact]
    public void DispatchResultsFailOnAnyFailureShapeAndCollectIdsFromEveryListedField()
    {
        Assert.False(ToolResultAdapter.FromGhSuccess(JObject.Parse("{success:false, message:'no'}")).ok);
        // Only a boolean false fails; the string "false" is not read as failure.
        Assert.True(ToolResultAdapter.FromGhSuccess(JObject.Parse("{success:'false'}")).ok);
        // An error field wins over success:true.
        Assert.Equal("bad", ToolResultAdapter.FromGhSuccess(JObject.Parse("{success:true, error:'bad'}")).error);
        Assert.Equal("gh_failed", ToolResultAdapter.FromGhSuccess(JObject.Parse("{status:'Error'}")).code);
        // Two failures out of 2 + 3 items give this message. When errors is present, the first
        // entry carrying an error text is used. Zero of both counts is a failure, and
        // failure_count alone is not judged.
        Assert.Equal("2 of 5 item(s) failed", ToolResultAdapter.FromGhSuccess(JObject.Parse("{failure_count:2, success_count:3}")).error);
        Assert.Equal("e1", ToolResultAdapter.FromGhSuccess(JObject.Parse("{failure_count:1, success_count:1, errors:[{}, {error:'e1'}]}")).error);
        Assert.Equal("batch produced no results", ToolResultAdapter.FromGhSuccess(JObject.Parse("{failure_count:0, success_count:0}")).error);
        Assert.True(ToolResultAdapter.FromGhSuccess(JObject.Parse("{failure_count:1}")).ok);

        var ok = ToolResultAdapter.FromGhSuccess(JObject.Parse(
            "{id:'a', object_ids:['b', ''], components:[{instance_id:'c'}, {target_id:'d'}], positions:[[0, 0, 0]], aliases:{x:'e'}, image:'zzz'}"));
        // Ids are gathered from id, object_ids (dropping empty strings), components' instance_id
        // and target_id, and the values of aliases, in that order. positions add none, and image
        // is masked in the summary.
        Assert.Equal(new[] { "a", "b", "c", "d", "e" }, ok.objectIds);
        Assert.Contains("\"image\":\"[omitted]\"", ok.summary);
    }
}
