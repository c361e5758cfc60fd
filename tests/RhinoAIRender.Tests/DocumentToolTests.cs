/*
 * Runs document tools through the agent page in a host session and checks what lands in the
 * document: boxes, viewport captures, imported models, selection pushes and the package manager.
 * Sessions get a CA bundle from the test host that includes the service, and sign-in can be
 * skipped to reach auth_required. The last three tests use OperationLedger, ToolResultBudgeter and
 * ErrorSanitizer directly. They pin idempotent runs by operation id and how a failure is trimmed
 * for the page.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using RhinoAIRender.Agent;
using Xunit;

namespace RhinoAIRender.Tests;

/// <summary>executeTool on the document: the native box, viewport capture, model import; the selection push and the
/// package manager.</summary>
public class DocumentToolTests : IClassFixture<ServiceFixture>, IClassFixture<TestHostFixture>
{
    private readonly ServiceFixture _service;
    private readonly TestHostFixture _testHost;

    public DocumentToolTests(ServiceFixture service, TestHostFixture testHost)
    {
        _service = service;
        _testHost = testHost;
    }

    private HostSession Start(bool signIn = true) => HostSession.WithPanel(_service, signIn, _testHost.CaBundleWith(_service));

    /// <summary>
    /// Builds the executeTool argument as an object-literal string, with more spliced in after args
    /// to add name or operation_id.
    /// </summary>
    private static JObject Tool(HostSession host, string source, string args, string more = "") =>
        (JObject)host.Call("executeTool", "{source:'" + source + "', args:" + args + more + "}")["result"];

    /// <summary>The host's List: the object lines, then the count line.</summary>
    private static List<string> List(HostSession host)
    {
        host.Send("List");
        var lines = new List<string>();
        string line;
        // Collects object lines until the count line, which stays as the last entry; an empty
        // document yields only that line.
        do lines.Add(line = host.WaitFor(@"^(object |\d+ object\(s\)$)"));
        while (!Regex.IsMatch(line, @"^\d+ object"));
        return lines;
    }

    [Fact]
    public void NativeBoxIsCentredUndoableAndRunsOncePerOperation()
    {
        using var host = Start();
        var box = Tool(host, "native", "{size:5}", ", name:'rhino_create_box', operation_id:'op-1'");
        Assert.Equal("Created a 5-unit box.", (string)box["summary"]);
        string id = (string)box["objectIds"][0];
        // A repeat with the same operation_id returns the first box's id instead of adding
        // another, so the list holds one object.
        var again = Tool(host, "native", "{size:5}", ", name:'rhino_create_box', operation_id:'op-1'");
        Assert.Equal(id, (string)again["objectIds"][0]);
        Assert.Equal(new[] { $"object {id} Brep layer=Default name= min=-2.5,-2.5,-2.5 max=2.5,2.5,2.5", "1 object(s)" }, List(host));
        host.Send("Undo");
        Assert.Equal(new[] { "0 object(s)" }, List(host));
        // Size 0 falls back to a 10-unit box.
        Assert.Equal("Created a 10-unit box.", (string)Tool(host, "native", "{size:0}", ", name:'rhino_create_box'")["summary"]);
    }

    [Fact]
    public void NativeBoxIsRefusedWithoutTokenWhileAnotherRunsAndWithoutDocument()
    {
        using var host = Start(signIn: false);
        Assert.Equal("auth_required", (string)Tool(host, "native", "{size:5}", ", name:'rhino_create_box'")["code"]);
        host.SignIn();
        int mark = host.Mark;
        // Two calls go in one page line: the second is refused busy while the first runs, and only
        // the first box is made.
        host.Send("Page dtb.call('executeTool', {source:'native', name:'rhino_create_box', args:{size:2}}); "
            + "dtb.call('executeTool', {source:'native', name:'rhino_create_box', args:{size:3}})");
        host.WaitFor("__rhinoAgentReply .*\"code\":\"busy\"");
        host.Rewind(mark);
        host.WaitFor("__rhinoAgentReply .*Created a 2-unit box");
        Assert.Equal("1 object(s)", List(host).Last());
        host.Send("Close");
        Assert.Equal("no_active_doc", (string)Tool(host, "native", "{size:5}", ", name:'rhino_create_box'")["code"]);
    }

    [Fact]
    public void CaptureFramesAnOutOfViewSceneUploadsAndPutsTheCameraBack()
    {
        using var host = Start(signIn: false);
        Assert.Equal("auth_required", (string)Tool(host, "capture", "{viewport:'Top'}")["code"]);
        host.SignIn();
        Assert.True((bool)Tool(host, "import", $"{{model_url:'{_testHost.BaseUrl}/files/cubes.glb'}}")["ok"]);   // 5 m along x

        int mark = host.Mark;
        // The imported cubes lie outside the Top view, so the capture frames the whole scene,
        // uploads a jpg and streams a preview as progress.
        var shot = Tool(host, "capture", "{viewport:'Top'}");
        Assert.True((bool)shot["auto_framed"]);
        Assert.StartsWith("Captured the 'Top' viewport (800x600) and uploaded it", (string)shot["summary"]);
        Assert.Contains("auto-framed to the whole scene", (string)shot["summary"]);
        Assert.StartsWith(_service.BaseUrl + "/uploads/", (string)shot["image_url"]);
        Assert.Matches(@"\.jpg$", (string)shot["image_canonical_url"]);
        host.Rewind(mark);
        host.WaitFor("__rhinoAgentProgress .*\"stage\":\"preview\",\"index\":0,\"preview\":\"data:image/jpeg;base64,");

        // The camera was put back: the scene is still out of view, so a capture that may not frame comes out empty.
        var kept = Tool(host, "capture", "{viewport:'top', fit_to_scene:false}");
        Assert.False((bool)kept["auto_framed"]);
        Assert.True((bool)kept["frame_empty"]);

        var fallback = Tool(host, "capture", "{viewport:'Nowhere'}");
        Assert.StartsWith("Requested viewport 'Nowhere' was not found; captured the active 'Perspective' viewport", (string)fallback["summary"]);
    }

    [Fact]
    public void ImportAddsTheMeshesOfGlbAndEmbeddedGltfAndRefusesBadFilesAndAddresses()
    {
        using var host = Start();
        var glb = Tool(host, "import", $"{{model_url:'{_testHost.BaseUrl}/files/cubes.glb'}}");
        Assert.StartsWith("Imported 2 object(s) (2 mesh)", (string)glb["summary"]);
        var gltf = Tool(host, "import", $"{{model_url:'{_testHost.BaseUrl}/files/cube-embedded.gltf'}}");
        Assert.StartsWith("Imported 1 object(s) (1 mesh)", (string)gltf["summary"]);
        var listing = List(host);
        // Three meshes named cube come in, two from the glb and one from the embedded gltf, and
        // each import adds its own render material.
        Assert.Equal(3, listing.Count(l => l.Contains(" Mesh layer=Default name=cube ")));
        Assert.Contains(listing, l => l.EndsWith("min=-10,-10,-10 max=10,10,10"));   // 2 cm in mm
        host.WaitFor("^render material Imported model$");
        host.WaitFor("^render material Imported model 2$");

        Assert.Equal("import_bad_file", (string)Tool(host, "import", $"{{model_url:'{_testHost.BaseUrl}/files/not-a-model.glb'}}")["code"]);
        Assert.Equal("import_bad_url", (string)Tool(host, "import", "{model_url:'ftp://203.0.113.9/cubes.glb'}")["code"]);
        // The service on loopback serves the same file; the guard refuses it by address and by a name that resolves there.
        string port = new Uri(_service.BaseUrl).Port.ToString();
        // Both the loopback address and localhost fail as download errors, and the block is logged
        // with the resolved address.
        foreach (string url in new[] { _service.BaseUrl + "/files/cubes.glb", "https://localhost:" + port + "/files/cubes.glb" })
        {
            int mark = host.Mark;
            Assert.Equal("import_download_failed", (string)Tool(host, "import", $"{{model_url:'{url}'}}")["code"]);
            host.Rewind(mark);
            host.WaitFor(@"model download blocked: host resolves to a non-public address \((127\.0\.0\.1|::1)\)");
        }
        Assert.Equal("3 object(s)", List(host).Last());
    }

    [Fact]
    public void SelectingInTheHostPushesCountAndSummary()
    {
        using var host = Start();
        Tool(host, "native", "{size:2}", ", name:'rhino_create_box'");
        Tool(host, "native", "{size:4}", ", name:'rhino_create_box'");
        // SelAll pushes count, summary and one key per object to the page; SelNone pushes a count
        // of 0.
        host.Send("SelAll");
        string all = host.WaitFor("PAGE __rhinoSelection ");
        var selection = JObject.Parse(all.Substring(all.IndexOf('{')));
        Assert.Equal(2, (int)selection["count"]);
        Assert.Equal("2 surfaces", (string)selection["summary"]);
        Assert.Equal(2, selection["keys"].Count());
        host.Send("SelNone");
        host.WaitFor("PAGE __rhinoSelection \\{\"count\":0,");
    }

    [Fact]
    public void PackageManagerOpensAfterTheReplyOnlyWhenNoCommandRuns()
    {
        using var host = Start(signIn: false);
        int mark = host.Mark;
        // With no command running, the call replies first and the package manager search runs
        // after it.
        var open = (JObject)host.Call("openPackageManager")["result"];
        Assert.True((bool)open["ok"]);
        Assert.True((bool)open["located"]);
        host.Rewind(mark);
        host.WaitFor("^Package manager: _Search designtoolbox$");

        host.Send("DesignToolboxChannel");
        host.WaitFor("^DesignToolbox UI channel .*:$");
        mark = host.Mark;
        // While DesignToolboxChannel waits for input the call is refused rhino_busy, and ending
        // that command with an empty line does not open the package manager late.
        Assert.Equal("rhino_busy", (string)host.Call("openPackageManager")["result"]["code"]);
        host.Send("");
        host.WaitFor("DesignToolboxChannel ended: Success");
        host.Rewind(mark);
        Assert.False(host.Seen("^Package manager:"));
    }

    [Fact]
    public void LedgerKeepsSuccessesAndRollbackFailuresButRunsOtherFailuresAgain()
    {
        var ledger = new OperationLedger();
        int runs = 0;
        // Worked: the busy failure is not kept, so the second call runs and its success is stored;
        // the third call's function never runs, leaving runs at 2.
        Assert.Equal("busy", ledger.GetOrStart("a", () => { runs++; return ToolResult.Fail("x", "busy"); }).code);
        Assert.True(ledger.GetOrStart("a", () => { runs++; return new ToolResult { ok = true }; }).ok);
        Assert.True(ledger.GetOrStart("a", () => { runs++; return ToolResult.Fail("x", "busy"); }).ok);
        Assert.Equal(2, runs);
        // A rollback_failed result is kept as completed, but an empty id never is.
        ledger.GetOrStart("b", () => ToolResult.Fail("x", "rollback_failed"));
        Assert.True(ledger.TryGetCompleted("b", out var kept));
        Assert.Equal("rollback_failed", kept.code);
        Assert.False(ledger.TryGetCompleted("", out _));
    }

    [Fact]
    public async Task LedgerDuplicateInFlightWaitsForTheFirstRun()
    {
        var ledger = new OperationLedger();
        var entered = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        int runs = 0;
        var first = Task.Run(() => ledger.GetOrStart("op", () =>
        {
            Interlocked.Increment(ref runs);
            entered.Set();
            release.Wait();
            return new ToolResult { ok = true, summary = "first" };
        }));
        // The first run is held inside its function, so the second call arrives while it is in
        // flight.
        Assert.True(entered.Wait(10000));
        var second = Task.Run(() => ledger.GetOrStart("op", () => { Interlocked.Increment(ref runs); return new ToolResult { ok = true }; }));
        // After 200 ms the second call is still waiting; once released, both get the same result
        // object and the function has run once.
        await Task.Delay(200);
        Assert.False(second.IsCompleted);
        release.Set();
        Assert.Same(await first, await second);
        Assert.Equal(1, runs);
    }

    [Fact]
    public void TrimmedRollbackFailureKeepsItsDiagnosticsForThePage()
    {
        var failed = ToolResult.Fail("raw exception text", "rollback_failed");
        failed.data = new JObject { ["rollback"] = new JObject { ["needed"] = true, ["succeeded"] = false }, ["bulk"] = new string('x', 70000) };
        // The clone is scrubbed to a fixed user message and fitted to 65,536, dropping the
        // 70,000-character bulk field but keeping the rollback status; the original keeps its raw
        // error.
        var sent = ToolResultBudgeter.Fit(ErrorSanitizer.Scrub(failed.CloneSafe(), false), 65536);
        Assert.StartsWith("The tool failed and its changes could not be rolled back", sent.error);
        Assert.Null(sent.data["bulk"]);
        Assert.False((bool)sent.data["rollback"]["succeeded"]);
        Assert.Equal("raw exception text", failed.error);
    }
}
