/*
 * Drives the CAD build tool end to end through a host session and the agent page, and unit-tests
 * the cut check and the build-and-write orchestration with fakes. Each page test imports and
 * digests the sample plan. It then sends an op plan in which named outputs feed later ops, and
 * reads per-stage metrics back from the result. The import holds 49 objects, so a count that stays
 * at 49 shows a run wrote nothing. The last tests call CadCutVerify and CadWriteOrchestrator
 * directly, using FakeFactory and FakeWriter, so budgets, refusals and counting can be set case by
 * case.
 */
using Newtonsoft.Json.Linq;
using RhinoAIRender.Agent.Cad;
using Xunit;

namespace RhinoAIRender.Tests;

/// <summary>rhino_cad_build on the imported Data/plan.dxf: the wall plan (bands, openings, cuts), dry runs, replacing a
/// build, refused plans, and the region, slab, label, evidence and block ops.</summary>
public class CadBuildTests : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// Shared service from xUnit's class fixture; each test opens its own host session against it.
    /// </summary>
    private readonly ServiceFixture _service;

    public CadBuildTests(ServiceFixture service) => _service = service;

    /// <summary>hygiene → bands → gap_bridge → classify_openings → wall_from_bands → cut_openings → write → check, with
    /// the walls and the window layer given by their digest ids.</summary>
    private static JObject WallPlan(string importId) => JObject.Parse(@"{
        import_id: '" + importId + @"', layer_roles: {walls: ['L0'], windows: ['L2']},
        ops: [
          {id: 'h', op: 'hygiene', layers: ['@walls'], out: 'segs'},
          {id: 'b', op: 'bands', in: 'segs', out: 'bands'},
          {id: 'g', op: 'gap_bridge', in: ['segs', 'bands'], out: ['closed', 'gaps']},
          {id: 'hw', op: 'hygiene', layers: ['@windows'], out: 'wsegs'},
          {id: 'c', op: 'classify_openings', in: ['gaps', 'wsegs'], out: 'open',
           classes: [{name: 'window', min_evidence_lines: 1, sill: 900, head: 2400}, {name: 'door'}]},
          {id: 'w', op: 'wall_from_bands', in: ['bands'], height: 3000, out: 'walls'},
          {id: 'k', op: 'cut_openings', in: ['walls', 'open'], out: 'cut'},
          {id: 'wr', op: 'write', in: ['cut'], layers: {cut: 'Walls'}},
          {id: 'ck', op: 'check', in: ['cut', 'bands', 'open']}]}");

    /// <summary>
    /// Imports the sample plan and digests it, failing the test unless the digest reports ok; every
    /// page test here starts from this and names the returned import id in its plan.
    /// </summary>
    private static string Digested(HostSession host)
    {
        string importId = CadHost.Import(host);
        Assert.True((bool)CadHost.Tool(host, "rhino_cad_digest", new JObject { ["import_id"] = importId })["ok"]);
        return importId;
    }

    /// <summary>
    /// Finds the stage whose id matches an op id in the plan and returns its metrics; First throws
    /// if the build reported no such stage, which fails the test.
    /// </summary>
    private static JObject Stage(JObject result, string id) =>
        (JObject)result["data"]["stages"].First(s => (string)s["id"] == id)["metrics"];

    [Fact]
    public void WallPlanBuildsTheWallsWithTheOpeningsCutAndReportsEachStage()
    {
        using var host = HostSession.WithPanel(_service);
        string importId = Digested(host);
        // The mark taken before the build lets the progress checks below search only output
        // written during this run.
        int mark = host.Mark;
        var built = CadHost.Tool(host, "rhino_cad_build", WallPlan(importId));
        Assert.True((bool)built["ok"], built.ToString());
        // Rewinding to the mark after the reply was read makes the waits search from the start of
        // the build; each of the nine op ids must show a done state.
        host.Rewind(mark);
        foreach (string op in new[] { "h", "b", "g", "hw", "c", "w", "k", "wr", "ck" })
            host.WaitFor("PAGE __rhinoAgentProgress .*\"stage_id\":\"" + op + "\".*\"state\":\"done\"");

        var d = built["data"];
        // Six solids land on the Walls layer, against the three the region extrude tests get from
        // the same wall layer.
        Assert.Equal(6, (int)d["objects"]);
        Assert.Equal(5, (int)Stage(built, "g")["openings"]);
        // Of the five bridged gaps, two are windows, since that class asks for at least one
        // evidence line from the window layer; the door class, with no rules of its own, holds the
        // other three.
        Assert.True(JToken.DeepEquals(JObject.Parse("{door: 3, window: 2}"), Stage(built, "c")["by_kind"]));
        Assert.Equal(5, (int)d["openings"]["cuts_planned"]);
        Assert.Equal(5, (int)d["openings"]["cut_ok"]);
        // 3 doors 900×200×2100 and 2 windows 900×200×1500.
        Assert.Equal(1674000000, (double)Stage(built, "k")["expected_cut_volume"]);
        // The drawing's walls (7,980,000) with the five 900×200 openings filled in, each corner once.
        Assert.Equal(8880000, (double)d["expected"]["footprint_area_drawing_units"]);
        Assert.Equal(0, (int)d["checks"]["solid_overlaps"]);
        // Solids go under the import's parent layer in a 3D child, and the write op's layer map
        // adds the Walls sublayer.
        Assert.Equal("CAD::plan::3D", (string)d["target_root"]);
        var walls = CadHost.List(host).Where(l => l.Contains(" Brep layer=CAD::plan::3D::Walls ")).ToList();
        Assert.Equal(6, walls.Count);
        // One wall runs the full 10,000 width of the drawing, 200 thick, from z 0 up to the plan's
        // height of 3000.
        Assert.Contains(walls, l => l.EndsWith("min=0,0,0 max=10000,200,3000"));
    }

    [Fact]
    public void DryRunWritesNothingAndReplacePreviousSwapsTheEarlierBuild()
    {
        using var host = HostSession.WithPanel(_service);
        string importId = Digested(host);
        var plan = WallPlan(importId);
        // A dry run still runs every stage and reports expected counts, but returns no object ids
        // and leaves the document at the 49 imported objects.
        plan["dry_run"] = true;
        var dry = CadHost.Tool(host, "rhino_cad_build", plan);
        Assert.True((bool)dry["ok"], dry.ToString());
        Assert.Empty(dry["objectIds"]);
        Assert.Equal(6, (int)dry["data"]["expected"]["objects"]);
        Assert.Equal(8880000, (double)dry["data"]["expected"]["footprint_area_drawing_units"]);
        Assert.Equal(49, CadHost.List(host).Count);

        plan["dry_run"] = false;
        var first = CadHost.Tool(host, "rhino_cad_build", plan);
        // With replace_previous set, the second build removes the first build's six solids, and
        // replaced_previous reports that count.
        plan["replace_previous"] = true;
        var second = CadHost.Tool(host, "rhino_cad_build", plan);
        Assert.True((bool)second["ok"], second.ToString());
        Assert.Equal(6, (int)second["data"]["replaced_previous"]);
        Assert.NotEqual((string)first["data"]["build_id"], (string)second["data"]["build_id"]);
        var objects = CadHost.List(host);
        // 49 imported objects plus only the second build's 6 shows the first build's solids are
        // gone.
        Assert.Equal(49 + 6, objects.Count);
        Assert.All(second["objectIds"], id => Assert.Contains(objects, l => l.StartsWith("object " + (string)id + " Brep")));
    }

    [Fact]
    public void PlansWithAnUnknownOpOrAWrongInputKindAreRefused()
    {
        using var host = HostSession.WithPanel(_service);
        string importId = Digested(host);
        // The plan is refused as a whole: both errors come back together in data.errors, ops are
        // indexed from zero, and the object count stays at 49.
        var refused = CadHost.Tool(host, "rhino_cad_build", JObject.Parse(@"{import_id: '" + importId + @"', ops: [
            {id: 'h', op: 'hygiene', layers: ['L0'], out: 'segs'},
            {id: 'w', op: 'wall_from_bands', in: ['segs'], height: 3000, out: 'walls'},
            {id: 'x', op: 'extrude_walls', in: ['walls']}]}"));
        Assert.Equal("cad_bad_plan", (string)refused["code"]);
        var errors = refused["data"]["errors"].ToObject<string[]>();
        // hygiene outputs segments while wall_from_bands takes bands, so the input check names the
        // input and both kinds.
        Assert.Contains("op[1] wall_from_bands: input[0] \"segs\" is segments, but this op needs bands", errors);
        Assert.Contains(errors, e => e.StartsWith("op[2] extrude_walls: unknown op; supported: hygiene, regions, extrude"));
        Assert.Equal(49, CadHost.List(host).Count);
    }

    [Fact]
    public void RegionsExtrudeAndSlabFromBoundaryWriteWallsAndASlab()
    {
        using var host = HostSession.WithPanel(_service);
        string importId = Digested(host);
        // Two hygiene-to-regions chains run side by side: L0 gives the wall rings extruded to
        // 3000, and L4, read with drop_sheet_border off, gives the outline for a slab 200 thick.
        var built = CadHost.Tool(host, "rhino_cad_build", JObject.Parse(@"{import_id: '" + importId + @"', ops: [
            {id: 'h', op: 'hygiene', layers: ['L0'], out: 'segs'},
            {id: 'r', op: 'regions', in: 'segs', out: 'rings'},
            {id: 'e', op: 'extrude', in: 'rings', height: 3000, out: 'walls'},
            {id: 'hb', op: 'hygiene', layers: ['L4'], drop_sheet_border: false, out: 'edge'},
            {id: 'rb', op: 'regions', in: 'edge', out: 'outline'},
            {id: 's', op: 'slab_from_boundary', in: 'outline', thickness: 200, out: 'slab'},
            {id: 'wr', op: 'write', in: ['walls', 'slab'], layers: {walls: 'Walls', slab: 'Slab'}}]}"));
        Assert.True((bool)built["ok"], built.ToString());
        // The kept area equals the region extrude tool's footprint for the same layer.
        Assert.Equal(7980000, (double)Stage(built, "r")["kept_area"]);
        Assert.Equal(3, (int)Stage(built, "e")["solids"]);
        Assert.Equal(1, (int)Stage(built, "s")["slabs"]);
        Assert.True(JToken.DeepEquals(JObject.Parse("{'CAD::plan::3D::Walls': 3, 'CAD::plan::3D::Slab': 1}"), built["data"]["objects_by_layer"]));
        // Worked: walls 7,980,000 plus a slab of 10,000 × 7,000 = 70,000,000.
        Assert.Equal(7980000 + 70000000, (double)built["data"]["expected"]["footprint_area_drawing_units"]);
        // The slab lies below the floor, from z −200 up to 0.
        Assert.Contains(CadHost.List(host), l => l.Contains(" Brep layer=CAD::plan::3D::Slab ") && l.EndsWith("min=0,0,-200 max=10000,7000,0"));
    }

    [Fact]
    public void LabelsEvidenceAndWindowBlocksRunOnceAndTheWindowsAreWritten()
    {
        using var host = HostSession.WithPanel(_service);
        string importId = Digested(host);
        // Only the block solids are written; rooms, names and evidence feed the final check alone.
        var built = CadHost.Tool(host, "rhino_cad_build", JObject.Parse(@"{import_id: '" + importId + @"', ops: [
            {id: 'h', op: 'hygiene', layers: ['L0', 'L1', 'L2'], out: 'segs'},
            {id: 'r', op: 'regions', in: 'segs', filter: {shape: 'room'}, out: 'rooms'},
            {id: 'l', op: 'label_regions', in: 'rooms', layers: ['L3'], out: 'names'},
            {id: 'ev', op: 'collect_evidence', layers: ['L1', 'L2'], include_blocks: true, out: 'ev'},
            {id: 'bs', op: 'blocks_to_solids', classes: [{name: 'door', layers: ['L1'], height: 2100}, {name: 'window', patterns: ['^WIN'], layers: ['L2'], height: 1500, base_z: 900}], out: 'wins'},
            {id: 'wr', op: 'write', in: ['wins'], layers: {wins: 'Windows'}},
            {id: 'ck', op: 'check', in: ['rooms', 'names', 'ev', 'wins']}]}"));
        Assert.True((bool)built["ok"], built.ToString());
        var labels = Stage(built, "l");
        Assert.Equal(3, (int)labels["texts_placed"]);
        Assert.Equal(3, (int)labels["named"]);
        // Evidence covers the two listed layers with blocks included; its three arcs match the arc
        // count the digest reports on the doors layer.
        Assert.Equal(2, (int)Stage(built, "ev")["layers"]);
        Assert.Equal(3, (int)Stage(built, "ev")["arcs"]);
        Assert.Equal(2, (int)Stage(built, "ev")["boxes"]);
        // Only the window class matches, with its pattern catching both inserts of the WIN900
        // block; nothing on L1 becomes a door solid.
        Assert.True(JToken.DeepEquals(JObject.Parse("{window: 2}"), Stage(built, "bs")["by_class"]));
        Assert.Equal(2, (int)built["data"]["objects"]);
        var windows = CadHost.List(host).Where(l => l.Contains(" Brep layer=CAD::plan::3D::Windows ")).ToList();
        // Each window is 900 along its wall and 200 through it, raised by base_z 900 to 900 + 1500
        // = 2400: one sits in the top wall and one in the right wall.
        Assert.Contains(windows, l => l.EndsWith("min=2000,6800,900 max=2900,7000,2400"));
        Assert.Contains(windows, l => l.EndsWith("min=9800,4500,900 max=10000,5400,2400"));
    }

    [Fact]
    public void CutVolumesAreAcceptedOnlyWithinOnePercentOfTheUnionOfTheCutters()
    {
        string why;
        // Worked: a volume of 1000 less a 100 cut should leave 900; 900.5 is 0.5 off, within 1% of
        // the 100 cut, but 895 is 5 off.
        Assert.True(CadCutVerify.Accept(1000, 100, 1, true, 900.5, 0.01, out why));
        Assert.False(CadCutVerify.Accept(1000, 100, 1, true, 895, 0.01, out why));
        Assert.Equal("volume_mismatch", why);
        // Two pieces after the cut are refused as a split even though the volume is exact, and a
        // cut as large as the wall is refused on its own.
        Assert.False(CadCutVerify.Accept(1000, 100, 2, true, 900, 0.01, out why));
        Assert.Equal("boolean_split", why);
        Assert.False(CadCutVerify.Accept(1000, 1000, 1, true, 1, 0.01, out why));
        Assert.Equal("cut_exceeds_wall", why);

        // Two overlapping openings on one wall line count their shared part once; one on another line adds its own.
        var cuts = new List<CadCutBox>
        {
            new() { Cx = 1000, Cy = 100, Dx = 1, Dy = 0, HalfLength = 450, Thickness = 200, Z0 = 0, Z1 = 2100 },
            new() { Cx = 1300, Cy = 100, Dx = -1, Dy = 0, HalfLength = 450, Thickness = 200, Z0 = 900, Z1 = 2400 },
            new() { Cx = 100, Cy = 3000, Dx = 0, Dy = 1, HalfLength = 450, Thickness = 200, Z0 = 0, Z1 = 2100 },
        };
        // Worked: the first two boxes lie on y = 100, spanning x 550–1450, z 0–2100 and x
        // 850–1750, z 900–2400, so they share 600 × 1200. (1,890,000 + 1,350,000 − 720,000) × 200
        // = 504,000,000, and the third box adds 378,000,000, giving 882,000,000.
        Assert.Equal((900 * 2100 + 900 * 1500 - 600 * 1200) * 200.0 + 900 * 2100 * 200.0, CadCutVerify.ExpectedRemoved(cuts), 3);
    }

    /// <summary>
    /// Writer double: each layer request returns Layer, each delete of an earlier build returns
    /// Delete, and AddSolid records name@layer unless Refuse says no.
    /// </summary>
    private sealed class FakeWriter : ICadDocWriter
    {
        public CadDeleteOutcome Delete = CadDeleteOutcome.Of(CadDeleteResult.Ok, 4);
        public int Layer = 3;
        /// <summary>
        /// −1 refuses no add, 0 refuses every add, and n refuses only the nth add; for example, 2
        /// lets the first solid in and refuses the second.
        /// </summary>
        public int Refuse = -1;
        public List<string> Added = new();

        public int EnsureLayerPath(string path, Func<bool> expired) => Layer;

        public CadDeleteOutcome DeletePrevious(string importId, Func<bool> expired) => Delete;

        public string AddSolid(object handle, int layerIndex, string name, string importId, string buildId, out double[] bbox)
        {
            bbox = new double[] { 0, 0, 0, 1, 1, 1 };
            if (Added.Count + 1 == Refuse || Refuse == 0) return null;
            Added.Add(name + "@" + layerIndex);
            // Ids count up from id1 in add order; a refused add returns null instead.
            return "id" + Added.Count;
        }
    }

    /// <summary>
    /// Factory double: a spec tagged bad fails to build; any other spec returns its tag as the
    /// handle and reports every planned cut applied.
    /// </summary>
    private sealed class FakeFactory : ICadSolidFactory
    {
        public object Build(CadSolidSpec s, double ox, double oy)
        {
            if (s.Tag == "bad") return null;
            s.CutOutcome = "ok";
            s.CutsApplied = s.Cuts.Count;
            return s.Tag;
        }
    }

    /// <summary>
    /// A triangle outline with footprint 10 and the given number of empty cut boxes; the written
    /// footprint below is the sum of these.
    /// </summary>
    private static CadSolidSpec Spec(string tag, int cuts) => new()
    {
        Tag = tag, OuterX = new double[] { 0, 1, 1 }, OuterY = new double[] { 0, 0, 1 }, FootprintArea = 10, Perimeter = 4,
        Cuts = Enumerable.Range(0, cuts).Select(_ => new CadCutBox()).ToList(),
    };

    [Fact]
    public void BuildAndWriteCountWhatWasMadeAndStopOnBudgetsAndLayerFailures()
    {
        var writes = new List<CadPendingWrite>
        {
            new() { LayerPath = "CAD::plan::3D::Walls", Solids = { Spec("a", 2), Spec("bad", 3) } },
            new() { LayerPath = "CAD::plan::3D::Slab", Solids = { Spec("s", 0) } },
        };
        // Origin 0,0, a budget of 1000 and a clock stuck at 0, so the budget never runs out.
        var built = CadWriteOrchestrator.BuildSolids(writes, new FakeFactory(), 0, 0, 1000, () => 0, null);
        Assert.Null(built.Code);
        // Worked: a and s build and bad fails; cuts planned are 2 + 3 + 0 = 5, with 2 applied from
        // a, while bad's 3 never run and count once under build_failed.
        Assert.Equal((2, 1), (built.Made, built.Failed));
        Assert.Equal((5, 2, 3), (built.CutPlanned, built.CutOk, built.CutNotRun));
        Assert.Equal(1, built.CutReasons["build_failed"]);
        Assert.True(built.CutCountsConsistent);

        long clock = 0;
        // Each clock read adds 600, so the 1000 budget is passed partway and the build stops with
        // cad_budget, yet the cut counts still add up.
        var late = CadWriteOrchestrator.BuildSolids(writes, new FakeFactory(), 0, 0, 1000, () => clock += 600, null);
        Assert.Equal("cad_budget", late.Code);
        Assert.True(late.CutCountsConsistent);

        var writer = new FakeWriter();
        // replace_previous is on, so the fake's four deleted solids are reported; both made solids
        // go to layer 3, and the footprint is 10 + 10 = 20.
        var written = CadWriteOrchestrator.WriteAll(built, writer, "cad_1", "bld_1", true, 5000, () => 0);
        Assert.True(written.Ok, written.Error);
        Assert.Equal(4, written.ReplacedPrevious);
        Assert.Equal(new[] { "a@3", "s@3" }, writer.Added);
        Assert.Equal(20, written.FootprintArea);

        // A timed-out delete of the earlier build and a layer lookup returning −2 are both budget
        // failures; −1 is a layer failure.
        Assert.Equal("cad_budget", CadWriteOrchestrator.WriteAll(built, new FakeWriter { Delete = CadDeleteOutcome.Of(CadDeleteResult.TimedOut) },
            "cad_1", "bld_1", true, 5000, () => 0).Code);
        Assert.Equal("cad_layer_failed", CadWriteOrchestrator.WriteAll(built, new FakeWriter { Layer = -1 }, "cad_1", "bld_1", false, 5000, () => 0).Code);
        Assert.Equal("cad_budget", CadWriteOrchestrator.WriteAll(built, new FakeWriter { Layer = -2 }, "cad_1", "bld_1", false, 5000, () => 0).Code);
        // If every add is refused the write fails as a whole; if only the second is refused, one
        // made and one failed still count as ok.
        var none = CadWriteOrchestrator.WriteAll(built, new FakeWriter { Refuse = 0 }, "cad_1", "bld_1", false, 5000, () => 0);
        Assert.Equal("cad_build_failed", none.Code);
        var one = CadWriteOrchestrator.WriteAll(built, new FakeWriter { Refuse = 2 }, "cad_1", "bld_1", false, 5000, () => 0);
        Assert.Equal((1, 1), (one.Made, one.Failed));
        Assert.True(one.Ok);
    }
}
