/*
 * Runs Python and C# scripts through the host's executeTool call and checks the result JSON and
 * the object list, then tests the staged-write classes directly against an in-memory document. A
 * script adds geometry either through dtb, which queues intents that a StagedWriteSession holds
 * and StagedWriteCommitter writes after StagedWriteValidator judges them, or straight into the
 * document. The result's write_mode and staged report show which path was taken. A failing script
 * loses its queued intents and has its direct writes undone.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RhinoAIRender.Agent.Staged;
using Xunit;

namespace RhinoAIRender.Tests;

/// <summary>The script tools (executeTool source script / csharp) and the staged writer they write through.</summary>
public class ScriptToolTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _service;

    public ScriptToolTests(ServiceFixture service) => _service = service;

    /// <summary>
    /// Sends source script under the tool name rule; args defaults to an empty object so the script
    /// can always index it. Only the result member of the reply is returned.
    /// </summary>
    private static JObject Python(HostSession host, string script, object args = null) =>
        (JObject)host.Call("executeTool", JsonConvert.SerializeObject(new { source = "script", name = "rule", script, args = args ?? new { } }))["result"];

    /// <summary>
    /// Unlike Python, the C# code travels inside args rather than as its own member.
    /// </summary>
    private static JObject CSharp(HostSession host, string code) =>
        (JObject)host.Call("executeTool", JsonConvert.SerializeObject(new { source = "csharp", name = "cs", args = new { code } }))["result"];

    /// <summary>
    /// Relies on List printing a count line such as 2 object(s) at the start of a line.
    /// </summary>
    private static void AssertObjectCount(HostSession host, int count)
    {
        host.Send("List");
        host.WaitFor($"^{count} object\\(s\\)");
    }

    [Fact]
    public void PythonScriptCommitsStagedAddsOnNewLayersAndDirectWritesStayDirect()
    {
        using var host = HostSession.WithPanel(_service);
        var staged = Python(host,
            "import Rhino.Geometry as G\n" +
            "dtb.add(G.Sphere(G.Point3d(0, 0, 0), args['r']), 'A::B', 'ball', {'room': 'A1'})\n" +
            "dtb.add(G.Line(G.Point3d(0, 0, 0), G.Point3d(5, 0, 0)), 'A::B')\n" +
            "__summary__ = 'two'", new { r = 2 });
        Assert.True((bool)staged["ok"], staged.ToString());
        Assert.Equal("staged", (string)staged["write_mode"]);
        // The script's __summary__ comes first, then the committer's own summary.
        Assert.StartsWith("two | Staged write (staged): 2 object(s) written", (string)staged["summary"]);
        var ids = staged["objectIds"].Values<string>().ToList();
        Assert.Equal(2, ids.Count);
        Assert.Equal(2, (int)staged["data"]["staged"]["by_layer"]["A::B"]);
        host.Send("List");
        // A sphere of radius 2 at the origin is stored as a Brep with box -2 to 2; the line
        // without a name gets an empty name.
        host.WaitFor($"^object {ids[0]} Brep layer=A::B name=ball min=-2,-2,-2 max=2,2,2");
        host.WaitFor($"^object {ids[1]} Curve layer=A::B name= min=0,0,0 max=5,0,0");

        var direct = Python(host,
            "import scriptcontext, Rhino, System\n" +
            "ball = scriptcontext.doc.Objects.FindId(System.Guid(args['ball']))\n" +
            "print('room=' + ball.Attributes.GetUserString('room'))\n" +
            "__ids__ = str(scriptcontext.doc.Objects.AddPoint(Rhino.Geometry.Point3d(1, 2, 3)))", new { ball = ids[0] });
        Assert.True((bool)direct["ok"], direct.ToString());
        // Without any dtb.add the mode is direct, and __ids__ supplies the returned id.
        Assert.Equal("direct", (string)direct["write_mode"]);
        string pointId = (string)Assert.Single(direct["objectIds"]);
        Assert.Contains("room=A1", host.Output);
        host.Send("List");
        host.WaitFor($"^object {pointId} Point layer=Default name= min=1,2,3 max=1,2,3");
    }

    [Fact]
    public void PythonScriptErrorsRollBackAndInvalidStagedGeometryIsRejectedInTheReport()
    {
        using var host = HostSession.WithPanel(_service);
        // A syntax error and an empty script are told apart by their codes.
        Assert.Equal("script_error", (string)Python(host, "def f(:\n    pass")["code"]);
        Assert.Equal("empty_script", (string)Python(host, "")["code"]);

        // A failing script loses its staged calls and its direct writes are undone.
        var failed = Python(host,
            "import Rhino\n" +
            "scriptcontext.doc.Objects.AddPoint(Rhino.Geometry.Point3d(9, 9, 9))\n" +
            "dtb.add(Rhino.Geometry.Point3d(1, 1, 1))\n" +
            "raise ValueError('bad')");
        Assert.Equal("script_error", (string)failed["code"]);
        // The point went in directly and the dtb.add was staged, so the mode is mixed.
        Assert.Equal("mixed", (string)failed["write_mode"]);
        Assert.Equal(1, (int)failed["data"]["staged"]["discarded"]);
        // Zero objects shows the direct AddPoint was undone, not only the staged call dropped.
        AssertObjectCount(host, 0);

        var partly = Python(host,
            "import Rhino.Geometry as G\n" +
            "dtb.add(G.Circle(3), 'C')\n" +
            "dtb.add(G.Sphere(G.Point3d(0, 0, 0), 0))\n" +
            "dtb.add(G.Mesh())\n" +
            "flat = G.Mesh()\n" +
            "for x in (0, 1, 2): flat.Vertices.Add(x, 0, 0)\n" +
            "flat.Faces.AddFace(0, 1, 2)\n" +
            "dtb.add(flat)");
        Assert.True((bool)partly["ok"], partly.ToString());
        var report = partly["data"]["staged"];
        Assert.Equal(1, (int)report["written"]);
        // Indexes are zero-based: the circle at 0 is the one written, the zero-radius sphere is
        // unsupported_type, the empty mesh invalid and the flat three-vertex mesh degenerate.
        Assert.Equal(new[] { "1:unsupported_type", "2:invalid", "3:degenerate" },
            report["rejected"].Select(r => (int)r["index"] + ":" + (string)r["reason"]));
        AssertObjectCount(host, 1);
    }

    [Fact]
    public void FailingScriptThatMovesAnExistingObjectLeavesItWhereItWas()
    {
        using var host = HostSession.WithPanel(_service);
        var line = Python(host, "import Rhino\n__ids__ = str(scriptcontext.doc.Objects.AddLine(Rhino.Geometry.Point3d(0, 0, 0), Rhino.Geometry.Point3d(3, 0, 0)))");
        string id = (string)Assert.Single(line["objectIds"]);
        var failed = Python(host,
            "import Rhino, System\n" +
            "g = scriptcontext.doc.Objects.FindId(System.Guid(args['id'])).Geometry.Duplicate()\n" +
            "g.Translate(Rhino.Geometry.Vector3d(100, 0, 0))\n" +
            "scriptcontext.doc.Objects.Replace(System.Guid(args['id']), g)\n" +
            "raise ValueError('after the move')", new { id });
        Assert.Equal("script_error", (string)failed["code"]);
        host.Send("List");
        host.WaitFor($"^object {id} Curve layer=Default name= min=0,0,0 max=3,0,0");
    }

    [Fact]
    public void CSharpScriptPrintsAndAddsThroughTheStagedWriterAndCompileErrorsAreNamed()
    {
        using var host = HostSession.WithPanel(_service);
        var ran = CSharp(host,
            "using Rhino.Geometry;\n" +
            "var dtb = (RhinoAIRender.Agent.Staged.StagedWriter)AppDomain.CurrentDomain.GetData(\"DesignToolbox.dtb\");\n" +
            "Console.WriteLine(\"hello from C#\");\n" +
            "dtb.Add(new Sphere(new Point3d(0, 0, 0), 3), \"CS\", \"ball\");");
        Assert.True((bool)ran["ok"], ran.ToString());
        // Console output takes the place of a Python __summary__ as the summary prefix.
        Assert.StartsWith("hello from C# | Staged write (staged): 1 object(s) written", (string)ran["summary"]);
        string id = (string)Assert.Single(ran["objectIds"]);
        host.Send("List");
        host.WaitFor($"^object {id} Brep layer=CS name=ball min=-3,-3,-3 max=3,3,3");

        // The compiler message is printed during the call, so the mark lets WaitFor search from
        // before it.
        int mark = host.Mark;
        var broken = CSharp(host, "int x = \"nope\";");
        Assert.Equal("csharp_error", (string)broken["code"]);
        host.Rewind(mark);
        host.WaitFor("^error CS0029: Cannot implicitly convert type 'string' to 'int'");
        // The failed compile added nothing; the sphere is still the only object.
        AssertObjectCount(host, 1);
    }

    // ---- the committer, the validator and the session, without Rhino ----

    /// <summary>A document stand-in for the committer: geometry values are their own facts.</summary>
    private sealed class FakeDoc : IStagedDocWriter
    {
        /// <summary>
        /// Ids of objects currently in this document; Exists, Delete and Replace all look here with
        /// exact string matches.
        /// </summary>
        public readonly List<string> Added = new();
        /// <summary>
        /// Returned by EnsureLayerPath for every path; tests set -2 to get staged_budget and -1 to
        /// get staged_commit_failed.
        /// </summary>
        public int LayerResult = 0;
        /// <summary>
        /// Add throws once Added holds this many ids; -1 never matches. With 1, the first add
        /// succeeds and the second throws.
        /// </summary>
        public int ThrowOnAdd = -1;

        public StagedGeometryFacts Inspect(object geometry, bool measure, out object coerced)
        {
            coerced = geometry;
            // Any value that is not already a facts object is reported as a String with default
            // facts, which the committer rejects as unsupported_type.
            return geometry as StagedGeometryFacts ?? new StagedGeometryFacts { TypeName = "String" };
        }

        public int EnsureLayerPath(string path, Func<bool> expired) => LayerResult;
        public bool Exists(string id) => Added.Contains(id);

        public string Add(object coerced, int layerIndex, string name, Dictionary<string, string> attrs)
        {
            if (Added.Count == ThrowOnAdd) throw new InvalidOperationException("doc refused");
            string id = Guid.NewGuid().ToString("D");
            Added.Add(id);
            return id;
        }

        public bool Delete(string id) => Added.Remove(id);
        public bool Replace(string id, object coerced) => Added.Contains(id);
        public StagedWrittenObject ReadBack(string id) => new() { Id = id, Layer = "L", BBox = new double[] { 0, 0, 0, 1, 1, 1 } };
    }

    /// <summary>
    /// Facts for a valid closed Brep at the origin with the given edge length; a measure of 0 or
    /// NaN is what makes it degenerate.
    /// </summary>
    private static StagedGeometryFacts Box(double size, double measure = 1) => new()
    {
        TypeName = "Brep", Supported = true, IsValid = true, Closed = true, BBoxValid = true,
        BBox = new[] { 0, 0, 0, size, size, size }, MeasureChecked = true, MeasureKind = "volume", Measure = measure,
    };

    private static StagedWriteSession Session(params StagedIntent[] intents)
    {
        var s = new StagedWriteSession();
        // Stage's return value is ignored, so staging past capacity here goes unnoticed.
        foreach (var i in intents) s.Stage(i);
        return s;
    }

    private static StagedIntent Add(object g, string layer = null) => new() { Kind = StagedIntentKind.Add, Geometry = g, Layer = layer };

    private static StagedWriteOutcome Commit(StagedWriteSession s, FakeDoc doc, StagedValidationContext ctx = null) =>
        StagedWriteCommitter.Run(s, doc, ctx ?? new StagedValidationContext(), 15000, 5000, 3000, () => 0);

    [Fact]
    public void CommitterWritesNothingWhenAllAreRejectedAndReportsNothingWhenTheWritePhaseFails()
    {
        var none = Commit(Session(Add("text"), Add(Box(1, measure: 0)),
            new StagedIntent { Kind = StagedIntentKind.Delete, TargetId = "not-a-guid" }), new FakeDoc());
        Assert.Equal("staged_all_rejected", none.Code);
        Assert.Contains("none of the 3 staged item(s)", none.Error);
        Assert.Equal(new[] { "unsupported_type", "degenerate", "bad_id" }, none.Rejected.Select(r => r.Reason));

        var throwing = new FakeDoc { ThrowOnAdd = 1 };
        // The second add throws; the outcome reports nothing written and no ids, although the
        // first add already reached doc.Added. The error numbers the item from zero.
        var failed = Commit(Session(Add(Box(1)), Add(Box(2))), throwing);
        Assert.Equal("staged_commit_failed", failed.Code);
        Assert.Contains("item #1 threw InvalidOperationException", failed.Error);
        Assert.Equal(0, failed.Written);
        Assert.Empty(failed.Ids);

        Assert.Equal("staged_budget", Commit(Session(Add(Box(1), "A::B")), new FakeDoc { LayerResult = -2 }).Code);
        Assert.Equal("staged_commit_failed", Commit(Session(Add(Box(1), "A::B")), new FakeDoc { LayerResult = -1 }).Code);
    }

    [Fact]
    public void CommitterDeletesOnlyExistingTargetsAndCountsCallsPastCapacity()
    {
        var doc = new FakeDoc();
        var first = Commit(Session(Add(Box(1))), doc);
        string id = first.Ids.Single();

        // The braced, uppercase form still deletes, and FakeDoc compares exact strings, so the
        // committer must pass the id in the lowercase form Add returned.
        var session = Session(
            new StagedIntent { Kind = StagedIntentKind.Delete, TargetId = "{" + id.ToUpperInvariant() + "}" },
            new StagedIntent { Kind = StagedIntentKind.Delete, TargetId = Guid.NewGuid().ToString() });
        var deleted = Commit(session, doc);
        Assert.True(deleted.Ok, deleted.Error);
        Assert.Equal(1, deleted.Deleted);
        // A well-formed GUID that was never added is rejected as not_found at index 1.
        Assert.Equal("1:not_found", deleted.Rejected.Select(r => r.Index + ":" + r.Reason).Single());

        var full = new StagedWriteSession();
        for (int i = 0; i < StagedWriteSession.MaxIntents; i++) full.Stage(Add(Box(1)));
        // One more call than MaxIntents is refused with -1, yet the commit still counts it in
        // OverCap and reports it as rejected.
        Assert.Equal(-1, full.Stage(Add(Box(1))));
        var capped = Commit(full, new FakeDoc());
        Assert.Equal(StagedWriteSession.MaxIntents, capped.Written);
        // At this many items the measure check is not done.
        Assert.False(capped.MeasureChecked);
        Assert.Equal(1, capped.OverCap);
        Assert.Equal("5000:over_cap", capped.Rejected.Select(r => r.Index + ":" + r.Reason).Single());
    }

    [Fact]
    public void ValidatorScalesItsCeilingsWithTheDocumentUnitAndTheExistingModel()
    {
        var metres = new StagedValidationContext { MetersPerUnit = 1 };
        var millimetres = new StagedValidationContext { MetersPerUnit = 0.001 };
        // A 2e6 edge is 2e6 m in a metre document and too large; the same number in millimetres is
        // 2000 m and passes.
        Assert.Equal("too_large_abs", StagedWriteValidator.Judge(Box(2e6), metres));
        Assert.Null(StagedWriteValidator.Judge(Box(2e6), millimetres));

        var model = new StagedValidationContext { DocBoxValid = true, DocBox = new double[] { 0, 0, 0, 1, 1, 1 } };
        // Against a unit-cube model, a 1001 box is too large relative to it, and a unit box 2e4
        // away is too far.
        Assert.Equal("too_large_rel", StagedWriteValidator.Judge(Box(1001), model));
        var far = Box(1);
        far.BBox = new double[] { 2e4, 0, 0, 2e4 + 1, 1, 1 };
        Assert.Equal("too_far_rel", StagedWriteValidator.Judge(far, model));

        // A point has zero extent, which counts as degenerate unless ZeroExtentOk is set.
        var point = new StagedGeometryFacts { TypeName = "Point", Supported = true, IsValid = true, BBoxValid = true,
            BBox = new double[] { 1, 1, 1, 1, 1, 1 } };
        Assert.Equal("degenerate", StagedWriteValidator.Judge(point, metres));
        point.ZeroExtentOk = true;
        Assert.Null(StagedWriteValidator.Judge(point, metres));
        Assert.Equal("degenerate", StagedWriteValidator.Judge(Box(1, double.NaN), metres));
    }

    [Fact]
    public void SessionClipsNamesIdsAndAttributesToTheirBounds()
    {
        // The 70-character key and the empty key are dropped; the 64-character key with a null
        // value is kept with an empty value.
        var norm = StagedWriteSession.NormalizeAttrs(new[]
        {
            new KeyValuePair<string, string>(new string('x', 70), "a"),
            new KeyValuePair<string, string>(new string('x', 64), null),
            new KeyValuePair<string, string>("", "b"),
        });
        Assert.Equal("", Assert.Single(norm).Value);
        // When every pair is dropped the result is null, not an empty dictionary.
        Assert.Null(StagedWriteSession.NormalizeAttrs(new[] { new KeyValuePair<string, string>("", "b") }));

        var session = new StagedWriteSession();
        var it = new StagedIntent { Kind = StagedIntentKind.Add, Name = new string('n', 300), TargetId = new string('i', 80),
            Attrs = Enumerable.Range(0, 40).ToDictionary(i => "k" + i, i => new string('v', 600)) };
        // Stage clips the intent it is given in place, so the same object is checked afterwards.
        session.Stage(it);
        Assert.Equal(StagedWriteSession.MaxNameChars, it.Name.Length);
        Assert.Equal(StagedWriteSession.MaxIdChars, it.TargetId.Length);
        Assert.Equal(StagedWriteSession.MaxAttrsPerItem, it.Attrs.Count);
        Assert.All(it.Attrs.Values, v => Assert.Equal(StagedWriteSession.MaxAttrValueChars, v.Length));
    }
}
