/*
 * Drives the panel's Grasshopper tools through a host session opened against the shared service
 * fixture. Each test starts its own signed-in host with the panel, calls executeTool with a source
 * of gh_py or gh_tpl, and checks the reply's ok flag, summary or error code. Canvas adds a Python
 * probe component whose out value lists the canvas objects, so tests can check nickname, pivot and
 * solved data after adding scripts or merging presets. Every test gets a fresh host process and
 * canvas, so no canvas state carries from one test to the next.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RhinoAIRender.Tests;

/// <summary>Grasshopper from the panel: ghActive, script components (gh_py) and .ghx presets (gh_tpl).</summary>
public class GrasshopperTests : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// The preset .ghx is read from the Data folder next to the test assembly. Tests send it as
    /// bytes in definition_b64 or pass its path, and one test alters its text.
    /// </summary>
    private static readonly string Preset = Path.Combine(AppContext.BaseDirectory, "Data", "preset.ghx");

    // A Python 3 Script component that lists the canvas: "nickname@x,y=data" for each object, the probe itself last.
    private const string CanvasProbe =
        "import clr\nclr.AddReference('Grasshopper')\nfrom Grasshopper import Instances\n" +
        "def data(o):\n    return ','.join(str(g) for g in o.VolatileData.AllData(True)) if hasattr(o, 'VolatileData') else ''\n" +
        "out = ['%s@%g,%g=%s' % (o.NickName, o.Attributes.Pivot.X, o.Attributes.Pivot.Y, data(o)) for o in Instances.ActiveCanvas.Document.Objects]";

    private readonly ServiceFixture _service;

    public GrasshopperTests(ServiceFixture service) => _service = service;

    /// <summary>
    /// Serialises source, name and args into the single JSON argument of executeTool and returns
    /// only the reply's result object. The anonymous-type property names become the JSON keys, so
    /// the args field names must match what the tool reads.
    /// </summary>
    private static JObject Tool(HostSession host, string source, string name, object args) =>
        (JObject)host.Call("executeTool", JsonConvert.SerializeObject(new { source, name, args }))["result"];

    /// <summary>The canvas objects before the probe, as "nickname@x,y=data".</summary>
    private static string[] Canvas(HostSession host)
    {
        // The probe goes at 0,0 and is itself added to the canvas, so later Canvas calls also list
        // earlier probes.
        var r = Tool(host, "gh_py", "gh_python3", new { code = CanvasProbe, position = new[] { 0, 0 } });
        Assert.True((bool)r["ok"], r.ToString());
        // Everything after the first "; stdout: " is kept. As the script test's summary shows, the
        // out value follows any printed lines, and here that is the probe's list, one item per
        // line.
        string stdout = ((string)r["summary"]).Split("; stdout: ", 2)[1];
        // The probe is the last object in the document, so SkipLast(1) drops its own entry. A
        // canvas holding nothing else gives an empty array.
        return stdout.Split('\n').SkipLast(1).ToArray();
    }

    /// <summary>
    /// Encodes inline text as UTF-8 and then base64, the form definition_b64 expects.
    /// </summary>
    private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void GhActiveTurnsTrueOnceTheEditorHasADocument()
    {
        using var host = HostSession.WithPanel(_service);
        // Before the Grasshopper command is sent, the test expects ghActive to be false. The
        // command is then typed on the host's command line, and ghActive must turn true.
        Assert.False((bool)host.Call("ghActive")["result"]["active"]);
        host.Send("_Grasshopper");
        Assert.True((bool)host.Call("ghActive")["result"]["active"]);
    }

    [Fact]
    public void ScriptComponentsRunTheirCodeAndStayOnTheCanvas()
    {
        using var host = HostSession.WithPanel(_service);
        // The nickname "Hi" and the position 300,120 are checked later in the canvas listing.
        var py = Tool(host, "gh_py", "gh_python3",
            new { code = "print('printed')\nout = 'hello ' + str(6*7)", position = new[] { 300, 120 }, nickname = "Hi" });
        Assert.True((bool)py["ok"], py.ToString());
        // The summary gives the output count, then the printed text, then the out value on its own
        // line: 6*7 gives "hello 42".
        Assert.Equal("Python 3 Script component added (2 outputs); stdout: printed\nhello 42", (string)py["summary"]);
        // With no position or nickname given, the canvas listing expects the default pivot 200,200
        // and the nickname "C#".
        var cs = Tool(host, "gh_py", "gh_csharp_script", new { code = "Console.WriteLine(\"cs \" + 6 * 7);" });
        Assert.True((bool)cs["ok"], cs.ToString());
        Assert.Equal("C# Script component added (1 outputs); stdout: cs 42", (string)cs["summary"]);
        // Both script components are still on the canvas after running, and the probe shows no
        // data after '=' for either of them.
        Assert.Equal(new[] { "Hi@300,120=", "C#@200,200=" }, Canvas(host));
        // Adding a script component alone leaves the editor active, without the Grasshopper
        // command being sent.
        Assert.True((bool)host.Call("ghActive")["result"]["active"]);
    }

    [Fact]
    public void FailingScriptsAreTakenOffTheCanvas()
    {
        using var host = HostSession.WithPanel(_service);
        // A Python exception reports script_error even after earlier printed output. C# runtime
        // and compile errors both report csharp_error, and whitespace-only code reports
        // empty_script.
        Assert.Equal("script_error", (string)Tool(host, "gh_py", "gh_python3", new { code = "print('so far')\nraise ValueError('boom')" })["code"]);
        Assert.Equal("csharp_error", (string)Tool(host, "gh_py", "gh_csharp_script", new { code = "throw new Exception(\"bad\");" })["code"]);
        Assert.Equal("csharp_error", (string)Tool(host, "gh_py", "gh_csharp_script", new { code = "int x = ;" })["code"]);
        Assert.Equal("empty_script", (string)Tool(host, "gh_py", "gh_python3", new { code = " " })["code"]);
        // "script" stands in for "code"; any other name runs Python.
        Assert.True((bool)Tool(host, "gh_py", "gh_other", new { script = "out = 1", nickname = "Kept" })["ok"]);
        // Only the component from the successful call remains; the four failed calls left nothing.
        // The unknown tool name gh_other still produced a component at the default pivot.
        Assert.Equal(new[] { "Kept@200,200=" }, Canvas(host));
    }

    [Fact]
    public void PresetMergesAtThePositionWithNewIdsAndSolves()
    {
        using var host = HostSession.WithPanel(_service);
        // The first copy is sent as base64 bytes with a preset_id, and the summary quotes that id.
        var first = Tool(host, "gh_tpl", "gh_tpl",
            new { definition_b64 = Convert.ToBase64String(File.ReadAllBytes(Preset)), position = new[] { 500, 400 }, preset_id = "slider-panel" });
        Assert.True((bool)first["ok"], first.ToString());
        Assert.StartsWith("Inserted preset 'slider-panel' (2 object(s)) onto the Grasshopper canvas.", (string)first["summary"]);
        // The second copy is sent by file path at 0,100 with no preset_id.
        var second = Tool(host, "gh_tpl", "gh_tpl", new { path = Preset, position = new[] { 0, 100 } });
        Assert.True((bool)second["ok"], second.ToString());
        var ids = first["objectIds"].Concat(second["objectIds"]).Select(t => (string)t).ToList();
        // Two inserts of two objects each give four distinct ids, so the merged objects do not
        // share ids.
        Assert.Equal(4, ids.Distinct().Count());
        // This id must not be among the inserted ones, so ids are not carried over from the
        // source.
        Assert.DoesNotContain("a1c3e5f7-0b2d-4f6a-8c9e-1d3f5a7b9c01", ids);
        // The slider (4) feeds the panel in each copy; the group keeps its layout, its top-left pivot on the position.
        Assert.Equal(new[] { "Count@500,415=4", "Shown@650,400=4", "Count@0,115=4", "Shown@150,100=4" }, Canvas(host));
    }

    [Fact]
    public void PresetSourceRulesAndFailuresLeaveTheCanvasAlone()
    {
        using var host = HostSession.WithPanel(_service);
        // A well-formed archive whose DefinitionObjects declares zero objects. The tool reports it
        // as gh_preset_empty rather than as a load failure.
        string empty = "<Archive name='Root'><chunks count='1'><chunk name='Definition'><chunks count='1'><chunk name='DefinitionObjects'>"
                       + "<items count='1'><item name='ObjectCount' type_name='gh_int32'>0</item></items></chunk></chunks></chunk></chunks></Archive>";
        // Replaces one GUID in the preset text with another, giving a definition the tool must
        // refuse to load.
        string unknownKind = File.ReadAllText(Preset).Replace("b0ba2e4e-8b9a-4008-ab97-70ea866132db", "00000000-0000-0000-0000-000000000001");
        // An empty tool name still works, because routing goes by the source gh_tpl.
        Assert.Equal("gh_preset_empty", (string)Tool(host, "gh_tpl", "", new { definition_b64 = B64(empty) })["code"]);
        // Text that is not XML, a different root element, an Archive with no chunks, the altered
        // GUID, a missing file and no source at all each report gh_preset_load_failed.
        Assert.Equal("gh_preset_load_failed", (string)Tool(host, "gh_tpl", "", new { definition_b64 = B64("not xml") })["code"]);
        Assert.Equal("gh_preset_load_failed", (string)Tool(host, "gh_tpl", "", new { definition_b64 = B64("<Other/>") })["code"]);
        Assert.Equal("gh_preset_load_failed", (string)Tool(host, "gh_tpl", "", new { definition_b64 = B64("<Archive name='Root'/>") })["code"]);
        Assert.Equal("gh_preset_load_failed", (string)Tool(host, "gh_tpl", "", new { definition_b64 = B64(unknownKind) })["code"]);
        Assert.Equal("gh_preset_load_failed", (string)Tool(host, "gh_tpl", "", new { path = Preset + ".missing" })["code"]);
        Assert.Equal("gh_preset_load_failed", (string)Tool(host, "gh_tpl", "", new { })["code"]);
        // None of the failed calls left anything on the canvas.
        Assert.Empty(Canvas(host));

        // definition_b64 wins over path; a null one counts as missing. A position that is not two numbers places the
        // preset right of the canvas's pivots by 240 and level with the top one, keeping its own layout.
        var b64 = Convert.ToBase64String(File.ReadAllBytes(Preset));
        // The path "/nope" would fail on its own, so success here shows that definition_b64 was
        // used.
        Assert.True((bool)Tool(host, "gh_tpl", "", new { definition_b64 = b64, path = "/nope", position = new[] { 10, 20 } })["ok"]);
        // Three numbers do not make a valid position, so this copy is placed automatically.
        Assert.True((bool)Tool(host, "gh_tpl", "", new { definition_b64 = (string)null, path = Preset, position = new[] { 1, 2, 3 } })["ok"]);
        var canvas = Canvas(host);
        // The probe from the earlier Canvas call is listed at 0,0 as "Py3". The positioned copy
        // has its group top-left at 10,20, so the slider is at 10,35 and the panel at 160,20, the
        // same offsets as 500,400 giving 515 and 650.
        Assert.Equal(new[] { "Py3@0,0=", "Count@10,35=4", "Shown@160,20=4" }, canvas.Take(3));
        // Turns "nick@x,y=data" into [x, y] floats for the two automatically placed objects.
        var auto = canvas.Skip(3).Select(s => s.Split('@', '=')[1].Split(',').Select(float.Parse).ToArray()).ToList();
        Assert.Equal(2, auto.Count);
        // The rightmost earlier pivot is 160, and 160 + 240 = 400, so the automatic copy must
        // start at x of at least 400.
        Assert.True(auto[0][0] >= 400, string.Join(" ", canvas));
        // The topmost earlier pivot has y 0, the probe's, so the copy's top edge lines up at 0.
        Assert.Equal(0, auto.Min(p => p[1]));
        // The slider-to-panel offset of 150,-15 matches the positioned copies, such as 10,35 to
        // 160,20.
        Assert.Equal(new[] { 150f, -15f }, new[] { auto[1][0] - auto[0][0], auto[1][1] - auto[0][1] });
    }
}
