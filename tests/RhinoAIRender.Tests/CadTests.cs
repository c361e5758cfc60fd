/*
 * Covers the drawing path from the page: picking a file for a one-time token, importing it under a
 * CAD parent layer, digesting it and extruding its closed wall regions. Each step is checked
 * against the sample plan's known figures. Unit tests drive CadImportRegistry with a settable
 * clock to show that tokens and imports are bound to a document number and expire. Others pin
 * CadToolArgs' extrude rules and messages. CadHost holds the page and command-line steps these
 * tests and the build tests share.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RhinoAIRender.Agent.Cad;
using Xunit;

namespace RhinoAIRender.Tests;

/// <summary>CAD from a drawing: pickCadFile, rhino_cad_import, rhino_cad_digest and rhino_cad_extrude_regions on
/// Data/plan.dxf (three rooms, 200 walls, three doors, a window block inserted twice, room names, a boundary).</summary>
public class CadTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _service;

    public CadTests(ServiceFixture service) => _service = service;

    [Fact]
    public void PickedDrawingImportsUnderCadLabelOnceAndDwgIsRefused()
    {
        using var host = HostSession.WithPanel(_service);
        string plan = CadHost.PlanPath;
        var picked = CadHost.Pick(host, plan);
        Assert.True((bool)picked["success"]);
        Assert.Equal("plan.dxf", (string)picked["fileName"]);
        Assert.Equal(new FileInfo(plan).Length, (long)picked["sizeBytes"]);
        string token = (string)picked["cadFileToken"];
        // The token does not contain the file's name.
        Assert.DoesNotContain("plan", token);

        var import = CadHost.Tool(host, "rhino_cad_import", new JObject { ["file_token"] = token, ["target"] = "active" });
        Assert.True((bool)import["ok"], import.ToString());
        var data = import["data"];
        // The import holds 49 objects in a bbox of x 0–10000 and y 0–7000 millimetres, with 36
        // wall curves and 2 window inserts among them.
        Assert.Equal(49, (int)data["objects"]);
        Assert.Equal(7, (int)data["layers_nested"]);
        Assert.Equal("CAD::plan", (string)data["parent_layer"]);
        Assert.Equal("Millimeters", (string)data["doc_units"]);
        Assert.Equal(new[] { 0.0, 0, 10000, 7000 }, data["bbox"].ToObject<double[]>());
        Assert.True((bool)data["view_framed"]);
        Assert.Equal(4, (int)data["views_framed"]);
        var objects = CadHost.List(host);
        Assert.Equal(49, objects.Count);
        Assert.Equal(36, objects.Count(l => l.Contains(" Curve layer=CAD::plan::WALLS ")));
        Assert.Equal(2, objects.Count(l => l.Contains(" InstanceReference layer=CAD::plan::WINDOWS ")));

        // A second import with the same token is refused, even though the first succeeded.
        var again = CadHost.Tool(host, "rhino_cad_import", new JObject { ["file_token"] = token, ["target"] = "active" });
        Assert.Equal("cad_bad_file_token", (string)again["code"]);

        string dwg = Path.Combine(host.Home, "plan.dwg");
        // A small byte array saved with a .dwg name still gets a token at pick time, but fails at
        // import and leaves the document at 49 objects.
        File.WriteAllBytes(dwg, new byte[] { 0x41, 0x43, 0x31, 0x30, 0x33, 0x32, 0, 0, 1, 2, 3 });
        var dwgToken = (string)CadHost.Pick(host, dwg)["cadFileToken"];
        var failed = CadHost.Tool(host, "rhino_cad_import", new JObject { ["file_token"] = dwgToken, ["target"] = "active" });
        Assert.Equal("cad_import_failed", (string)failed["code"]);
        Assert.Equal(49, CadHost.List(host).Count);
    }

    [Fact]
    public void DigestSummarisesLayersBlocksTextsUnitsAndBounds()
    {
        using var host = HostSession.WithPanel(_service);
        string importId = CadHost.Import(host);
        var digest = CadHost.Tool(host, "rhino_cad_digest", new JObject { ["import_id"] = importId });
        Assert.True((bool)digest["ok"], digest.ToString());
        var d = digest["data"];
        var layers = d["layers"].ToDictionary(l => (string)l["n"]);
        Assert.Equal(new[] { "WALLS", "DOORS", "WINDOWS", "TEXT", "BOUNDARY" }, layers.Keys);
        Assert.Equal(36, (int)layers["WALLS"]["o"]);
        // WALLS length 81,000 equals the extrude tool's total perimeter below; BOUNDARY 34,000 is
        // 2 × (10,000 + 7,000), the outline of the whole drawing.
        Assert.Equal(81000, (double)layers["WALLS"]["len"]);
        Assert.Equal(new[] { 1.0, 0, 0 }, layers["WALLS"]["ang"].ToObject<double[]>());
        Assert.Equal(new[] { 3.0, 900, 1, 0 }, layers["DOORS"]["arc"].ToObject<double[]>());
        Assert.Equal(34000, (double)layers["BOUNDARY"]["len"]);
        Assert.Equal("WIN900", (string)d["blocks"][0]["n"]);
        Assert.Equal(2, (int)d["blocks"][0]["i"]);
        Assert.Equal(new[] { "LIVING", "KITCHEN", "BED 1" }, d["texts"][0]["s"].ToObject<string[]>());
        Assert.Equal(250, (double)d["texts"][0]["h"]);
        Assert.Equal(1, (double)d["units"]["candidates"][0]["mm"]);
        Assert.Equal(new[] { 0.0, 0 }, d["bbox"]["raw_min"].ToObject<double[]>());
        Assert.Equal(new[] { 10000.0, 7000 }, d["bbox"]["raw_max"].ToObject<double[]>());

        // A well-formed id that was never registered is refused with cad_unknown_import.
        var unknown = CadHost.Tool(host, "rhino_cad_digest", new JObject { ["import_id"] = "cad_0123456789abcdef" });
        Assert.Equal("cad_unknown_import", (string)unknown["code"]);
    }

    [Fact]
    public void ExtrudeRegionsBuildsTheWallSolidsTheDrawingHolds()
    {
        using var host = HostSession.WithPanel(_service);
        string importId = CadHost.Import(host);
        // The digest runs first, as in the build tests, but its result is not asserted here.
        CadHost.Tool(host, "rhino_cad_digest", new JObject { ["import_id"] = importId });
        var built = CadHost.Tool(host, "rhino_cad_extrude_regions", new JObject
        {
            ["import_id"] = importId, ["layers"] = new JArray("L0"), ["height"] = 3000, ["target_layer"] = "Walls 3D",
        });
        Assert.True((bool)built["ok"], built.ToString());
        var d = built["data"];
        // Three closed regions with no loose ends give 7,980,000 of footprint and 81,000 of
        // perimeter.
        Assert.Equal(3, (int)d["regions_closed"]);
        Assert.Equal(3, (int)d["regions_built"]);
        Assert.Equal(0, (int)d["open_endpoints"]);
        Assert.Equal(3, (int)d["expected"]["objects"]);
        Assert.Equal(7980000, (double)d["expected"]["footprint_area_drawing_units"]);
        Assert.Equal(81000, (double)d["expected"]["total_perimeter_drawing_units"]);
        Assert.Equal("Walls 3D", (string)d["target_layer"]);
        var solids = CadHost.List(host).Where(l => l.Contains(" Brep layer=Walls 3D ")).ToList();
        Assert.Equal(3, solids.Count);
        // Every solid spans z 0 to the requested 3000.
        Assert.All(solids, l => Assert.Matches(@"min=\S+,\S+,0 max=\S+,\S+,3000$", l));
        Assert.Equal(3, built["objectIds"].Count());

        var noHeight = CadHost.Tool(host, "rhino_cad_extrude_regions", new JObject { ["import_id"] = importId, ["layers"] = new JArray("L0") });
        // Height has no default, so leaving it out is refused as bad arguments.
        Assert.Equal("cad_bad_args", (string)noHeight["code"]);
    }

    [Fact]
    public void FileTokensAreSingleUseBoundToTheirDocumentAndExpire()
    {
        var now = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The registry reads time through the lambda, so moving now past a TTL expires entries
        // without waiting.
        var registry = new CadImportRegistry(() => now);
        string token = registry.IssueToken("/d/plan.dxf", 7);
        // A redeem for the wrong document fails and also uses up the token, so the next try with
        // the right document fails too.
        Assert.False(registry.TryRedeemToken(token, 8, out _));
        Assert.False(registry.TryRedeemToken(token, 7, out _));

        string fresh = registry.IssueToken("/d/plan.dxf", 7);
        Assert.True(registry.TryRedeemToken(fresh, 7, out string path));
        Assert.Equal("/d/plan.dxf", path);

        string stale = registry.IssueToken("/d/plan.dxf", 7);
        // One second past TokenTtl, a token that was never redeemed no longer works.
        now += CadImportRegistry.TokenTtl + TimeSpan.FromSeconds(1);
        Assert.False(registry.TryRedeemToken(stale, 7, out _));

        // Imports are bound the same way: found for document 7 but not 8, and gone after
        // ImportTtl.
        var entry = registry.Register(7, "plan", ".dxf", 5, new[] { Guid.NewGuid() }, "CAD::plan");
        Assert.True(registry.TryGet(entry.ImportId, 7, out _));
        Assert.False(registry.TryGet(entry.ImportId, 8, out _));
        now += CadImportRegistry.ImportTtl + TimeSpan.FromSeconds(1);
        Assert.False(registry.TryGet(entry.ImportId, 7, out _));
    }

    [Theory]
    [InlineData("{layers:['L0'], height:3000}", "import_id is required and must be a string")]
    [InlineData("{import_id:'cad_1', layers:[], height:3000}", "layers must be a non-empty array of layer ids or names")]
    [InlineData("{import_id:'cad_1', layers:['L0'], height:0}", "height must be > 0 and <= 10000000")]
    [InlineData("{import_id:'cad_1', layers:['L0'], height:3000, tolerance:1001}", "tolerance must be > 0 and <= 1000")]
    [InlineData("{import_id:'cad_1', layers:['L0'], height:3000, clip_bbox:[0,0,0,10]}", "clip_bbox max must be greater than min")]
    [InlineData("{import_id:'cad_1', layers:['L0'], height:3000, target_layer:'a\\nb'}", "target_layer must be a single line")]
    [InlineData("{import_id:'cad_1', layers:['L0'], height:3000, region_filter:{shape:'blob'}}", "region_filter.shape must be any, wall_band, or room")]
    public void ExtrudeArgumentsOutsideTheirRulesAreRefused(string json, string error)
    {
        // A refused parse leaves the request null and returns the exact message in the row.
        Assert.False(CadToolArgs.TryParseExtrude(JObject.Parse(json), out var req, out string why));
        Assert.Null(req);
        Assert.Equal(error, why);
    }

    [Fact]
    public void ExtrudeArgumentsKeepLayerOrderAndDropCaseDuplicates()
    {
        // The import id is trimmed, layers compare ignoring case with the first spelling kept in
        // order, z0 may be negative, and cap is on when not given.
        Assert.True(CadToolArgs.TryParseExtrude(JObject.Parse("{import_id:' cad_1 ', layers:['L0','l0','L2'], height:3000, z0:-50}"),
            out var req, out string why), why);
        Assert.Equal("cad_1", req.ImportId);
        Assert.Equal(new[] { "L0", "L2" }, req.Layers);
        Assert.Equal(-50, req.Z0);
        Assert.True(req.Cap);
    }
}

/// <summary>The CAD jobs as the agent page runs them: the panel open and signed in, the drawing picked at the file
/// dialog prompt and imported.</summary>
internal static class CadHost
{
    public static string PlanPath => Path.Combine(AppContext.BaseDirectory, "Data", "plan.dxf");

    /// <summary>pickCadFile, answering the file dialog's prompt on the command line with the path.</summary>
    public static JObject Pick(HostSession host, string path)
    {
        // The mark lets the later reads start at the output produced by this call.
        int start = host.Mark;
        host.Send("Page dtb.call('pickCadFile', {})");
        host.WaitFor("^Choose a file \\(CAD drawings");
        host.Send(path);
        // Rewinds before each read, so that both the page result line and the matching agent reply
        // are searched from the start of this call's output.
        host.Rewind(start);
        string id = JToken.Parse(host.WaitFor("^Page result: ").Substring("Page result: ".Length)).ToString();
        host.Rewind(start);
        string reply = host.WaitFor("PAGE __rhinoAgentReply .*\"" + id + "\"");
        // The reply's JSON starts at its first brace, and its result field is what pickCadFile
        // returned.
        return (JObject)JObject.Parse(reply.Substring(reply.IndexOf('{')))["result"];
    }

    /// <summary>
    /// Every CAD tool goes through executeTool with source cad; the result field is returned
    /// whether it holds ok data or an error code.
    /// </summary>
    public static JObject Tool(HostSession host, string name, JObject args) =>
        (JObject)host.Call("executeTool", new JObject { ["source"] = "cad", ["name"] = name, ["args"] = args }.ToString(Formatting.None))["result"];

    /// <summary>Picks and imports Data/plan.dxf; returns the import_id.</summary>
    public static string Import(HostSession host)
    {
        string token = (string)Pick(host, PlanPath)["cadFileToken"];
        var import = Tool(host, "rhino_cad_import", new JObject { ["file_token"] = token, ["target"] = "active" });
        Assert.True((bool)import["ok"], import.ToString());
        return (string)import["data"]["import_id"];
    }

    /// <summary>The host's List command: one line per document object.</summary>
    public static List<string> List(HostSession host)
    {
        int start = host.Mark;
        host.Send("List");
        host.WaitFor(@"^\d+ object\(s\)$");
        // Mark counts output lines, so skipping that many keeps only the object lines printed by
        // this List.
        return host.Output.Split('\n').Skip(start).Where(l => l.StartsWith("object ")).ToList();
    }
}
