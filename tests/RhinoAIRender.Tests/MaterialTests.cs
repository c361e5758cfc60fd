/*
 * Drives the apply_material tool of the rhino_mcp lane end to end through a Rhino host session,
 * then checks its parts one by one. The host tests make two boxes and apply either a parametric or
 * a texture material. They read each object's render material and texture files back with a C#
 * script run through the csharp lane. The texture files are served by TestHostFixture at its
 * BaseUrl and checked against SHA-256 digests and sizes computed here from the same Data/materials
 * copies. The unit tests build MaterialApplyService and MaterialFileProvisioner around FakeHost
 * and FakeFetcher, so the idempotency ledger, preflight codes, download checks, argument parsing
 * and pixel conversions can each be driven case by case.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RhinoAIRender.Agent;
using RhinoAIRender.Agent.Materials;
using Xunit;

namespace RhinoAIRender.Tests;

/// <summary>rhino_mcp apply_material: parametric PBR and texture materials on two boxes, the files coming from the test
/// host; then the ledger, preflight, provisioning and pixel rules the tool rests on.</summary>
public class MaterialTests : IClassFixture<ServiceFixture>, IClassFixture<TestHostFixture>
{
    /// <summary>
    /// These are the three texture fixtures under Data/materials. TextureArgs maps each name to its
    /// role, and the host test sums their sizes on disk to check downloaded_bytes.
    /// </summary>
    private static readonly string[] TextureFiles = { "oak_base.png", "oak_normal_dx.png", "oak_opacity.png" };

    /// <summary>
    /// This is a complete parametric PBR block in relaxed JSON, with single quotes and unquoted
    /// keys, which Newtonsoft accepts. ParametricJson swaps the roughness by replacing the text
    /// 0.6, which works because 0.6 occurs only once in this string.
    /// </summary>
    private const string Clay = "{model:'pbr', base_color:[0.8,0.2,0.1], metallic:0, roughness:0.6, opacity:1, ior:1.5, opacity_roughness:0}";

    private readonly ServiceFixture _service;
    private readonly TestHostFixture _files;

    public MaterialTests(ServiceFixture service, TestHostFixture files)
    {
        _service = service;
        _files = files;
    }

    // ----- through the host: panel open, signed in, two boxes in the document

    private HostSession StartWithTwoBoxes(out string a, out string b)
    {
        var host = HostSession.WithPanel(_service, caBundle: _files.CaBundleWith(_service));
        // Both boxes are made through the native lane, and the first objectIds entry of each
        // result is taken as its id. So a and b are in creation order, which is the order later
        // expected in affected_targets.
        a = (string)host.Call("executeTool", "{source:'native', name:'rhino_create_box', args:{size:10}}")["result"]["objectIds"][0];
        b = (string)host.Call("executeTool", "{source:'native', name:'rhino_create_box', args:{size:4}}")["result"]["objectIds"][0];
        return host;
    }

    /// <summary>
    /// Wraps args in the executeTool envelope for the rhino_mcp lane and returns only the result
    /// object, so callers read ok, code, summary and data directly.
    /// </summary>
    private static JObject Apply(HostSession host, JObject args) =>
        (JObject)host.Call("executeTool", "{source:'rhino_mcp', name:'apply_material', args:" + args.ToString(Formatting.None) + "}")["result"];

    /// <summary>Each object's render material, its mapping on channel 1 and its textures, read by a C# script as a user would.</summary>
    private static string[] Bindings(HostSession host)
    {
        // The script prints one line per document object: "bound", the id, the render material
        // name, the material source, the mapping type on channel 1, then TextureType=file name
        // pairs from the simulated PBR material. A null material or mapping prints as an empty
        // field, and no textures print as an empty list.
        const string code = "foreach (var o in Rhino.RhinoDoc.ActiveDoc.Objects) { var m = o.RenderMaterial; "
            + "var sm = m?.SimulatedMaterial(Rhino.Render.RenderTexture.TextureGeneration.Skip); "
            + "Rhino.RhinoApp.WriteLine(\"bound \" + o.Id + \" \" + m?.Name + \" \" + o.Attributes.MaterialSource + \" \" "
            + "+ o.Attributes.GetTextureMapping(1)?.MappingType + \" \" + string.Join(\",\", (sm?.PhysicallyBased?.GetTextures() ?? new Rhino.DocObjects.Texture[0])"
            + ".Select(t => t.TextureType + \"=\" + System.IO.Path.GetFileName(t.FileReference.FullPath)))); }";
        // The request is built as a JObject and serialised, rather than concatenated, so the
        // quotes and backslashes in the script are escaped as JSON.
        var r = (JObject)host.Call("executeTool", new JObject { ["source"] = "csharp", ["args"] = new JObject { ["code"] = code } }.ToString(Formatting.None))["result"];
        Assert.True((bool)r["ok"], r.ToString());
        // Only lines starting with "bound " are kept, so any other output in the summary is
        // ignored and the array length equals the number of objects in the document.
        return ((string)r["summary"]).Split('\n').Where(l => l.StartsWith("bound ")).ToArray();
    }

    [Fact]
    public void ParametricPbrBindsBothBoxesOnceAndReplaysTheSameKey()
    {
        // One apply on two boxes must commit and create the material. Repeating the same arguments
        // and key must replay the stored operation. A new key that names an absent object must be
        // rejected.
        using var host = StartWithTwoBoxes(out string a, out string b);
        var args = JObject.Parse("{material:'material_red_clay_0001@1.0.0', representation:'parametric', parametric:" + Clay
            + ", idempotency_key:'clay-apply-000001'}");
        // The targets are added after parsing because the box ids exist only at run time.
        args["targets"] = new JArray(a, b);

        var first = Apply(host, args);
        Assert.True((bool)first["ok"], first.ToString());
        Assert.Equal("committed", (string)first["data"]["status"]);
        Assert.Equal("created", (string)first["data"]["created_or_reused"]);
        // affected_targets keeps the order of the targets argument.
        Assert.Equal(new[] { a, b }, first["data"]["affected_targets"].Select(x => (string)x));
        var bound = Bindings(host);
        Assert.Equal(2, bound.Length);
        // The Rhino material name carries the material id and version in brackets.
        // MaterialFromObject shows the material is assigned per object, not taken from the layer.
        Assert.All(bound, l => Assert.Contains("DTB red clay [material_red_clay_0001@1.0.0] MaterialFromObject", l));

        // Same arguments and same key: the ledger answers with the first operation_id, sets
        // idempotent_replay and prefixes the summary.
        var again = Apply(host, args);
        Assert.True((bool)again["data"]["idempotent_replay"]);
        Assert.Equal((string)first["data"]["operation_id"], (string)again["data"]["operation_id"]);
        Assert.StartsWith("Idempotent replay: ", (string)again["summary"]);

        // A new key is needed here, because reusing the first key with other targets gives
        // IDEMPOTENCY_CONFLICT (see the ledger test) instead of reaching preflight. One unknown
        // target rejects the whole call.
        args["targets"] = new JArray(a, "11111111-2222-3333-4444-555555555555");
        args["idempotency_key"] = "clay-apply-000002";
        var missing = Apply(host, args);
        Assert.False((bool)missing["ok"]);
        Assert.Equal("TARGET_NOT_FOUND", (string)missing["code"]);
        Assert.Equal("rejected", (string)missing["data"]["status"]);
    }

    /// <summary>
    /// Builds a texture apply request. Each fixture file gets its role, its URL on the file host,
    /// its real SHA-256 as lowercase hex and its byte size. When baseSha is given, it replaces only
    /// the base color digest. The normal map is declared DirectX, with mask alpha and box mapping
    /// at 600 mm. The expiry format writes a literal Z, which is correct because callers pass
    /// values derived from UtcNow.
    /// </summary>
    private JObject TextureArgs(string material, string a, string b, DateTimeOffset expires, string baseSha = null)
    {
        var files = new JArray();
        foreach (var name in TextureFiles)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data/materials", name));
            var f = new JObject
            {
                ["role"] = name == "oak_base.png" ? "base_color" : name == "oak_normal_dx.png" ? "normal" : "opacity",
                ["url"] = _files.BaseUrl + "/files/materials/" + name,
                ["sha256"] = name == "oak_base.png" && baseSha != null ? baseSha : Convert.ToHexStringLower(SHA256.HashData(bytes)),
                ["byte_size"] = bytes.Length,
            };
            if (name == "oak_normal_dx.png") f["normal_convention"] = "directx";
            files.Add(f);
        }
        return new JObject
        {
            ["material"] = material, ["files"] = files, ["alpha_mode"] = "mask",
            ["mapping"] = new JObject { ["mode"] = "box", ["real_world_scale_mm"] = 600 },
            ["targets"] = new JArray(a, b), ["ticket_id"] = "ticket-oak",
            ["ticket_expires_at"] = expires.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        };
    }

    [Fact]
    public void TextureFilesAreVerifiedConvertedBoundAndReused()
    {
        // The first apply downloads, verifies, converts and binds the three files to both boxes. A
        // wrong digest and a past expiry must then fail, and repeating the first request must be
        // served from the cache with no download.
        using var host = StartWithTwoBoxes(out string a, out string b);
        var later = DateTimeOffset.UtcNow.AddHours(1);

        var applied = Apply(host, TextureArgs("material_oak_0002@1.0.0", a, b, later));
        Assert.True((bool)applied["ok"], applied.ToString());
        var data = applied["data"];
        // The bound channels are reported in the order base_color, normal, opacity.
        Assert.Equal(new[] { "base_color", "normal", "opacity" }, data["bound_channels"].Select(x => (string)x));
        // The DirectX normal map is converted, and the opacity map is binarized at 0.5 because
        // alpha_mode is mask.
        Assert.Equal("directx", (string)data["normal_converted_from"]);
        Assert.Equal("mask_binarized_0.5", (string)data["opacity_mode"]);
        Assert.Equal("box", (string)data["mapping"]["mode"]);
        // All three bitmaps are embedded. A first apply downloads each file in full, so
        // downloaded_bytes equals the summed fixture sizes.
        Assert.Equal(3, (int)data["embedded_bitmaps"]);
        Assert.Equal(TextureFiles.Sum(n => new FileInfo(Path.Combine(AppContext.BaseDirectory, "Data/materials", n)).Length),
            (long)data["downloaded_bytes"]);

        // The converted files in the cache: green flipped (200 -> 55); the opacity map cut at 0.5 into white and clear.
        string cache = Path.Combine(host.Home, ".local/share/DesignToolbox/materials/material_oak_0002/1.0.0/compact512");
        // The cache path is the session home, then material id, version and the compact512
        // profile. The .ogl and .mask suffixes mark the converted copies, and Single requires
        // exactly one of each.
        using (var normal = new System.Drawing.Bitmap(Directory.GetFiles(cache, "*_normal_*.ogl.png").Single()))
            Assert.Equal(55, normal.GetPixel(3, 3).G);
        using (var mask = new System.Drawing.Bitmap(Directory.GetFiles(cache, "*_opacity_*.mask.png").Single()))
        {
            Assert.Equal(System.Drawing.Color.FromArgb(255, 255, 255, 255).ToArgb(), mask.GetPixel(0, 0).ToArgb());
            Assert.Equal(0, mask.GetPixel(7, 0).A);
        }
        var bound = Bindings(host);
        Assert.Equal(2, bound.Length);
        // Each line must show box mapping on channel 1 and exactly three slots in this order,
        // named from the cached files: base color, the converted normal bound as Bump, and the
        // binarized mask as PBR_Alpha.
        Assert.All(bound, l => Assert.Matches(@"DTB oak \[material_oak_0002@1\.0\.0\] MaterialFromObject BoxMapping "
            + @"PBR_BaseColor=\S+_base_color_\w+\.png,Bump=\S+_normal_\w+\.ogl\.png,PBR_Alpha=\S+_opacity_\w+\.mask\.png$", l));

        // Only the base color digest is replaced, and the call must stop with DIGEST_MISMATCH.
        var wrong = Apply(host, TextureArgs("material_oak_0002@1.0.0", a, b, later, baseSha: new string('0', 64)));
        Assert.Equal("DIGEST_MISMATCH", (string)wrong["code"]);

        // This call uses material_oak_0003, which has not been applied before, with an expiry five
        // minutes in the past.
        var expired = Apply(host, TextureArgs("material_oak_0003@1.0.0", a, b, DateTimeOffset.UtcNow.AddMinutes(-5)));
        Assert.Equal("TICKET_EXPIRED", (string)expired["code"]);

        // The original request again: all three files are cache hits, nothing is downloaded and
        // the existing material is reused under the same name.
        var reused = Apply(host, TextureArgs("material_oak_0002@1.0.0", a, b, later));
        Assert.True((bool)reused["ok"], reused.ToString());
        Assert.Equal("reused", (string)reused["data"]["created_or_reused"]);
        Assert.Equal(3, (int)reused["data"]["cache_hits"]);
        Assert.Equal(0, (long)reused["data"]["downloaded_bytes"]);
        Assert.Equal((string)applied["data"]["material_name"], (string)reused["data"]["material_name"]);
    }

    // ----- the rules underneath

    private static MaterialApplyRequest Parse(string json)
    {
        // Fails the test if the contract refuses the arguments, so callers get a request they can
        // change and evaluate.
        var parsed = MaterialApplyContract.Parse(JObject.Parse(json));
        Assert.Null(parsed.BadArgs);
        return parsed.Request;
    }

    /// <summary>
    /// Stands in for Rhino. Pre sets the preflight facts, and by default every requested target is
    /// found. Status sets the outcome Apply reports. Applied counts how often the service reached
    /// the write step, which the ledger test uses to prove that replays and halts skip it.
    /// </summary>
    private sealed class FakeHost : IMaterialHost
    {
        public Func<MaterialApplyRequest, HostPreflight> Pre = r => new HostPreflight
        {
            Targets = r.Targets.Select(t => new HostTargetFact { ObjectId = t.ObjectId, Found = true }).ToList()
        };
        public string Status = "committed";
        public int Applied;

        public HostPreflight Preflight(uint docSerial, MaterialApplyRequest r) => Pre(r);

        public HostApplyOutcome Apply(uint docSerial, MaterialApplyRequest r, IReadOnlyList<ProvisionedFile> files, HostPreflight pre)
        {
            Applied++;
            var o = new HostApplyOutcome { Status = Status, NewRevision = 1, CreatedOrReused = "created" };
            // Only a committed outcome lists the affected objects; any other Status leaves
            // Affected empty.
            if (Status == "committed") o.Affected.AddRange(pre.Targets.Select(t => t.ObjectId));
            return o;
        }
    }

    /// <summary>
    /// Writes Body to the destination in one go whatever the URI or maxBytes, always reports Ok,
    /// and counts calls. So only the provisioner's own checks can reject a bad body.
    /// </summary>
    private sealed class FakeFetcher : IMaterialFetcher
    {
        public byte[] Body;
        public int Calls;

        public async Task<FetchStatus> FetchAsync(Uri uri, Stream dst, long maxBytes, CancellationToken token)
        {
            Calls++;
            await dst.WriteAsync(Body, token);
            return FetchStatus.Ok;
        }
    }

    /// <summary>
    /// Builds a one-target parametric request with the given key. Changing roughness changes the
    /// arguments but not the key, which is how the ledger test forces a conflict. The invariant
    /// culture keeps the decimal separator a dot.
    /// </summary>
    private static string ParametricJson(string key, string target, double roughness = 0.6) =>
        "{material:'material_red_clay_0001@1.0.0', representation:'parametric', parametric:" + Clay.Replace("0.6", roughness.ToString(System.Globalization.CultureInfo.InvariantCulture))
        + ", idempotency_key:'" + key + "', targets:['" + target + "']}";

    [Fact]
    public void LedgerReplaysOnlyCommittedResultsRefusesAReusedKeyAndHaltsAfterAFailedRollback()
    {
        var host = new FakeHost();
        // This provisioner gets a new temp directory and a fetcher with no body. The parametric
        // requests used here declare no files.
        var service = new MaterialApplyService(host, new MaterialFileProvisioner(HostSession.NewTempDir(), new FakeFetcher(), null));
        // The ledger separates operations by document serial as well as key (see doc + 1 below). A
        // random serial up to int.MaxValue leaves room for doc + 1 in a uint.
        uint doc = (uint)Random.Shared.Next(1000, int.MaxValue);
        string key = "ledger-" + Guid.NewGuid().ToString("N"), id = Guid.NewGuid().ToString();

        // A rejected call is not remembered: the same key runs again once the target exists.
        var preFound = host.Pre;
        // The preflight reports the target missing, so the first call is rejected before any
        // write.
        host.Pre = r => new HostPreflight { Targets = { new HostTargetFact { ObjectId = id, Found = false } } };
        Assert.Equal("TARGET_NOT_FOUND", service.Execute(JObject.Parse(ParametricJson(key, id)), doc).code);
        host.Pre = preFound;
        // Same key, and the target is now found: the call runs instead of replaying the rejection,
        // and the write step runs once.
        Assert.True(service.Execute(JObject.Parse(ParametricJson(key, id)), doc).ok);
        Assert.Equal(1, host.Applied);

        // A third identical call replays from the ledger, and Applied stays at 1.
        var replay = service.Execute(JObject.Parse(ParametricJson(key, id)), doc);
        Assert.True((bool)replay.data["idempotent_replay"]);
        Assert.Equal(1, host.Applied);
        // The stored result is not changed by a replay.
        Assert.DoesNotContain("replay: Idempotent", service.Execute(JObject.Parse(ParametricJson(key, id)), doc).summary);
        // Same key with roughness 0.7: the arguments differ, so the key is refused.
        Assert.Equal("IDEMPOTENCY_CONFLICT", service.Execute(JObject.Parse(ParametricJson(key, id, roughness: 0.7)), doc).code);
        // The same key in another document is another operation.
        Assert.True(service.Execute(JObject.Parse(ParametricJson(key, id, roughness: 0.7)), doc + 1).ok);

        // A host outcome of rollback_failed, under a new key, becomes ROLLBACK_FAILED with
        // model_writes_halted set.
        host.Status = "rollback_failed";
        var failed = service.Execute(JObject.Parse(ParametricJson("halt-" + Guid.NewGuid().ToString("N"), id)), doc);
        Assert.Equal("ROLLBACK_FAILED", failed.code);
        Assert.True((bool)failed.data["model_writes_halted"]);
        host.Status = "committed";
        int applied = host.Applied;
        // The host is healthy again, yet even the committed, replayable key returns
        // ROLLBACK_FAILED without calling the host. So the halt is checked before the replay
        // lookup and persists in this service instance.
        var halted = service.Execute(JObject.Parse(ParametricJson(key, id)), doc);
        Assert.Equal("ROLLBACK_FAILED", halted.code);
        Assert.Equal(applied, host.Applied);
    }

    [Fact]
    public void PreflightReportsMissingTargetsFirstThenScopeRevisionAndReplacePolicy()
    {
        string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString();
        var r = Parse("{material:'material_oak_0002@1.0.0', representation:'parametric', parametric:" + Clay
            + ", targets:['" + a + "','" + b + "'], expected_revision:7, replace_policy:'skip_if_assigned'}");
        // Builds the preflight facts: rev is the reported document revision, a may be absent, and
        // either target may already have an object material.
        HostPreflight Pre(long rev, bool aFound = true, bool aAssigned = false, bool bAssigned = false) => new HostPreflight
        {
            Revision = rev,
            Targets =
            {
                new HostTargetFact { ObjectId = a, Found = aFound, HasObjectMaterial = aAssigned },
                new HostTargetFact { ObjectId = b, Found = true, HasObjectMaterial = bAssigned },
            }
        };

        // The missing target is reported although revision 8 also differs from expected_revision
        // 7.
        Assert.Equal("TARGET_NOT_FOUND", MaterialApplyService.EvaluatePreflight(r, Pre(8, aFound: false), out _));
        Assert.Equal("STALE_TARGET", MaterialApplyService.EvaluatePreflight(r, Pre(8), out var diag));
        Assert.Equal("document revision changed", diag);
        // Under skip_if_assigned, one assigned target still passes, but with every target assigned
        // the call returns STALE_TARGET.
        Assert.Null(MaterialApplyService.EvaluatePreflight(r, Pre(7, aAssigned: true), out _));
        Assert.Equal("STALE_TARGET", MaterialApplyService.EvaluatePreflight(r, Pre(7, aAssigned: true, bAssigned: true), out _));
        r.ReplacePolicy = "fail_if_assigned";
        Assert.Equal("TARGET_ALREADY_ASSIGNED", MaterialApplyService.EvaluatePreflight(r, Pre(7, aAssigned: true), out _));

        // Block definition geometry needs explicit shared impact that names every instance (any case).
        var shared = Pre(7);
        // Target a becomes definition geometry shared by two instance ids, which the default scope
        // refuses.
        shared.Targets[0].IsDefinitionGeometry = true;
        shared.Targets[0].SharedReferenceIds.AddRange(new[] { "ABC", "def" });
        Assert.Equal("SHARED_INSTANCE_SCOPE", MaterialApplyService.EvaluatePreflight(r, shared, out _));
        // explicit_shared_impact must list every shared id, compared without case. "abc" alone
        // leaves "def" uncovered; adding "DEF" completes the list.
        r.Scope = "explicit_shared_impact";
        r.SharedImpact.AddRange(new[] { "abc" });
        Assert.Equal("SHARED_INSTANCE_SCOPE", MaterialApplyService.EvaluatePreflight(r, shared, out _));
        r.SharedImpact.Add("DEF");
        Assert.Null(MaterialApplyService.EvaluatePreflight(r, shared, out _));
        // A scope digest computed over a alone is refused for this request, which targets both a
        // and b.
        r.ScopeDigest = MaterialApplyContract.ComputeScopeDigest(new[] { a });
        Assert.Equal("SCOPE_DIGEST_MISMATCH", MaterialApplyService.EvaluatePreflight(r, shared, out _));
    }

    [Fact]
    public async Task ProvisionerVerifiesSizeHashAndTypeServesTheCacheAfterExpiryAndCapsRetries()
    {
        byte[] png = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data/materials/oak_base.png"));
        var now = DateTimeOffset.UtcNow;
        var fetcher = new FakeFetcher { Body = png };
        // The clock is injected through now, so the test can move past the expiry without waiting.
        var provisioner = new MaterialFileProvisioner(HostSession.NewTempDir(), fetcher, null, now: () => now);
        // Builds a one-file request whose declared digest is the hash of declared and whose
        // byte_size is size, expiring a minute after now. A new ticket_id per built request gives
        // each one its own fetch count.
        MaterialApplyRequest Request(byte[] declared, long size) => Parse("{material:'material_oak_0002@1.0.0', ticket_id:'t-"
            + Guid.NewGuid().ToString("N") + "', ticket_expires_at:'" + now.AddMinutes(1).ToString("o") + "', targets:['" + Guid.NewGuid()
            + "'], files:[{role:'base_color', url:'https://203.0.113.9/a.png', sha256:'" + Convert.ToHexStringLower(SHA256.HashData(declared))
            + "', byte_size:" + size + "}]}");

        // Fewer bytes than declared, other bytes than declared, and declared bytes that are no image.
        var shorter = await provisioner.ProvisionAsync(Request(png.Concat(new byte[] { 0 }).ToArray(), png.Length + 1));
        Assert.Equal("DIGEST_MISMATCH", shorter.ErrorCode);
        var other = await provisioner.ProvisionAsync(Request(png.Reverse().ToArray(), png.Length));
        Assert.Equal("DIGEST_MISMATCH", other.ErrorCode);
        // A zero-filled body of the declared length matches its declared hash but is no image, so
        // it gives VARIANT_UNAVAILABLE.
        fetcher.Body = new byte[png.Length];
        var notImage = await provisioner.ProvisionAsync(Request(fetcher.Body, png.Length));
        Assert.Equal("VARIANT_UNAVAILABLE", notImage.ErrorCode);

        fetcher.Body = png;
        var good = Request(png, png.Length);
        var first = await provisioner.ProvisionAsync(good);
        Assert.Null(first.ErrorCode);
        // The fixture image is 8 by 8 pixels.
        Assert.Equal((8, 8), (first.Files[0].Width, first.Files[0].Height));
        // Five minutes later the one-minute expiry has passed, yet the verified file comes from
        // the cache: one hit and no new fetch.
        now = now.AddMinutes(5);
        int calls = fetcher.Calls;
        var cached = await provisioner.ProvisionAsync(good);
        Assert.Null(cached.ErrorCode);
        Assert.Equal(1, cached.CacheHits);
        Assert.Equal(calls, fetcher.Calls);

        // Three fetches per ticket file, failed ones included; then no more downloads.
        var fresh = new MaterialFileProvisioner(HostSession.NewTempDir(), fetcher, null);
        fetcher.Body = new byte[3];
        var retry = Request(png, png.Length);
        // The same request three times uses up its three fetches. The fourth call fetches nothing
        // and returns VARIANT_UNAVAILABLE, although the fetcher now serves the right bytes.
        for (int i = 0; i < 3; i++) Assert.Equal("DIGEST_MISMATCH", (await fresh.ProvisionAsync(retry)).ErrorCode);
        calls = fetcher.Calls;
        fetcher.Body = png;
        var capped = await fresh.ProvisionAsync(retry);
        Assert.Equal("VARIANT_UNAVAILABLE", capped.ErrorCode);
        Assert.Equal(calls, fetcher.Calls);
    }

    [Fact]
    public void ParseRefusesUnsafeOrInconsistentRequestsAndDefersTheBudget()
    {
        string target = ", targets:['" + Guid.NewGuid() + "']";
        string FileJson(string url, long size = 10) => "{role:'base_color', url:'" + url + "', sha256:'" + new string('a', 64) + "', byte_size:" + size + "}";
        // Each request must be refused at parse time: a plain http URL, a material_id that
        // disagrees with material, two files for one role, files beside a parametric
        // representation, an empty target list, and a parametric block with an extra sheen key.
        foreach (var bad in new[]
                 {
                     "{material:'material_oak_0002@1.0.0', files:[" + FileJson("http://203.0.113.9/a.png") + "]" + target + "}",
                     "{material:'material_oak_0002@1.0.0', material_id:'material_oak_0003', files:[" + FileJson("https://h/a.png") + "]" + target + "}",
                     "{material:'material_oak_0002@1.0.0', files:[" + FileJson("https://h/a.png") + "," + FileJson("https://h/b.png") + "]" + target + "}",
                     "{material:'material_oak_0002@1.0.0', representation:'parametric', parametric:" + Clay + ", files:[" + FileJson("https://h/a.png") + "]" + target + "}",
                     "{material:'material_oak_0002@1.0.0', files:[" + FileJson("https://h/a.png") + "], targets:[]}",
                     "{material:'material_oak_0002@1.0.0', representation:'parametric', parametric:{model:'pbr', base_color:[1,1,1], metallic:0, roughness:0.5, opacity:1, ior:1.5, opacity_roughness:0, sheen:1}" + target + "}",
                 })
            Assert.NotNull(MaterialApplyContract.Parse(JObject.Parse(bad)).BadArgs);

        // A file of 3000001 bytes passes parsing, but the default profile marks it BUDGET_EXCEEDED
        // for later. Declaring standard1k leaves it unmarked.
        var big = Parse("{material:'material_oak_0002@1.0.0', files:[" + FileJson("https://h/a.png", 3000001) + "]" + target + "}");
        Assert.Equal("BUDGET_EXCEEDED", big.PendingRejection);
        var standard = Parse("{material:'material_oak_0002@1.0.0', resolution_profile:'standard1k', files:[" + FileJson("https://h/a.png", 3000001) + "]" + target + "}");
        Assert.Null(standard.PendingRejection);
    }

    [Fact]
    public void PixelRulesFlipGreenAndCutTheMaskOnAlphaOrOnTheColourMean()
    {
        // Two BGRA pixels, width 2, height 1, stride 8. Green becomes 255 - G, so 200 gives 55 and
        // 128 gives 127, while B, R and A stay unchanged.
        byte[] px = { 10, 200, 30, 255, 10, 128, 30, 255 };
        MaterialApplyContract.FlipGreenBgra32(px, 2, 1, 8);
        Assert.Equal(new byte[] { 10, 55, 30, 255, 10, 127, 30, 255 }, px);

        // Opaque image: the mean of B, G, R decides (130 kept, 127 dropped).
        byte[] opaque = { 90, 100, 200, 255, 127, 127, 127, 255 };
        // The first pixel's mean is (90+100+200)/3 = 130 and becomes opaque white. The second
        // pixel's mean is 127, so all four of its bytes become zero.
        MaterialApplyContract.BinarizeOpacityBgra32(opaque, 2, 1, 8);
        Assert.Equal(new byte[] { 255, 255, 255, 255, 0, 0, 0, 0 }, opaque);
        // Any translucent pixel: alpha decides, whatever the colour.
        byte[] alpha = { 0, 0, 0, 200, 255, 255, 255, 100 };
        // Alpha 200 becomes opaque white although the colour is black; alpha 100 becomes fully
        // clear although the colour is white.
        MaterialApplyContract.BinarizeOpacityBgra32(alpha, 2, 1, 8);
        Assert.Equal(new byte[] { 255, 255, 255, 255, 0, 0, 0, 0 }, alpha);
    }
}
