/*
 * Exercises the panel's image calls through a host session: uploads, file picking and the local
 * image cache. It also unit-tests UploadCommitResult.Parse and LocalImageCache.KeyFor directly.
 * Uploaded and picked images are fetched back with Stored, which trusts only the certificate in
 * the service fixture's folder, so the bytes can be compared with the files in Data. Pick sends
 * one or more pickImages calls on a single page line, answers the host's file prompt, and then
 * finds each reply by its id. The cache tests use a second test host fixture whose CA bundle is
 * combined with the service's.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using RhinoAIRender.Agent;
using Xunit;

namespace RhinoAIRender.Tests;

/// <summary>Images: uploadImage, pickImages and the local image cache (localImage(s), cacheImage, stats, clear).</summary>
public class ImageTests : IClassFixture<ServiceFixture>, IClassFixture<TestHostFixture>
{
    /// <summary>
    /// The test images are read from this folder next to the test assembly.
    /// </summary>
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "Data");
    // The pickImages limit per file (10 MiB).
    private const long MaxPickedFileBytes = 10L * 1024 * 1024;
    private readonly ServiceFixture _service;
    private readonly TestHostFixture _testHost;

    public ImageTests(ServiceFixture service, TestHostFixture testHost)
    {
        _service = service;
        _testHost = testHost;
    }

    /// <summary>
    /// Opens the panel without signing in; tests either sign in themselves or expect the calls to
    /// be refused.
    /// </summary>
    private HostSession Start(string home = null, string caBundle = null) => HostSession.WithPanel(_service, false, caBundle, home);

    private static string B64(string file) => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Data, file)));

    /// <summary>GET of a stored object, trusting only the service stand-in's own certificate.</summary>
    private byte[] Stored(string url)
    {
        var root = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(_service.Dir, "cert.pem"));
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (req, cert, chain, errors) =>
            {
                using var c = new X509Chain();
                // The chain must build to the loaded certificate, with no revocation check. Other
                // policy errors give way to that chain, but a host name mismatch still fails.
                c.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                c.ChainPolicy.CustomTrustStore.Add(root);
                c.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return (errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0 && c.Build(cert);
            }
        };
        using var http = new HttpClient(handler);
        return http.GetByteArrayAsync(url).GetAwaiter().GetResult();
    }

    /// <summary>pickImages from the page (called <paramref name="calls"/> times at once), the file dialog's prompt
    /// answered with the given line; the results in call order.</summary>
    private static JToken[] Pick(HostSession host, string answer, int calls = 1)
    {
        int start = host.Mark;
        // Putting N calls in one JS array makes them start together. The page result is the array
        // of their call ids, in order.
        host.Send("Page [" + string.Join(", ", Enumerable.Repeat("dtb.call('pickImages', {})", calls)) + "]");
        var ids = JArray.Parse(host.WaitFor("^Page result: ").Substring("Page result: ".Length)).Select(t => (string)t).ToArray();
        // The file prompt is answered once for all the calls. The answer is a list of paths
        // separated by ";", or empty to cancel.
        host.WaitFor(@"^Choose file\(s\)");
        host.Send(answer);
        return ids.Select(id =>
        {
            // Each reply is searched from the mark again, because replies can arrive in any order
            // relative to each other and to the prompt.
            host.Rewind(start);
            string reply = host.WaitFor("PAGE __rhinoAgentReply .*\"" + Regex.Escape(id) + "\"");
            return JObject.Parse(reply.Substring(reply.IndexOf('{')))["result"];
        }).ToArray();
    }

    [Fact]
    public void UploadImageStoresPngJpegAndDataUrlBytesAsSent()
    {
        using var host = HostSession.WithPanel(_service);
        // The third entry sends the same JPEG as a data URL. The stored bytes must still equal the
        // file, so the tool removes the prefix before storing.
        foreach (var (file, data) in new[]
                 {
                     ("image-small.png", B64("image-small.png")),
                     ("image-small.jpg", B64("image-small.jpg")),
                     ("image-small.jpg", "data:image/jpeg;base64," + B64("image-small.jpg")),
                 })
        {
            var r = host.Call("uploadImage", "{data:'" + data + "'}")["result"];
            Assert.True((bool)r["success"], r.ToString());
            // url and displayUrl are the same, and canonicalUrl is url with its query string
            // removed.
            Assert.Equal((string)r["url"], (string)r["displayUrl"]);
            Assert.Equal(((string)r["url"]).Split('?')[0], (string)r["canonicalUrl"]);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Data, file)), Stored((string)r["url"]));
        }
    }

    [Fact]
    public void UploadImageRefusesEmptyNonImageAndOversizeData()
    {
        using var host = HostSession.WithPanel(_service);
        // The data argument is inserted as raw JS, so a test can send an expression such as a
        // repeat call.
        string Error(string data) => (string)host.Call("uploadImage", "{data:" + data + "}")["result"]["error"];
        Assert.Equal("no image data", Error("''"));
        Assert.Equal("empty image", Error("'data:image/png;base64,'"));
        Assert.Equal("unsupported image format", Error("'" + B64("image-not.png") + "'"));
        // 10 MiB + 1 byte decoded (the base64 text stays under its own 15 MiB bound), then text over that bound.
        Assert.Equal("image too large (>10MB)", Error("'AAAA'.repeat(3495254)"));
        // 4,000,000 × 4 gives 16,000,000 characters, which is above 15 MiB (15,728,640).
        Assert.Equal("image too large (>10MB)", Error("'AAAA'.repeat(4000000)"));
    }

    [Fact]
    public void UploadImageWithoutATokenTheServiceIssuedFails()
    {
        string home = HostSession.NewTempDir();
        Directory.CreateDirectory(Path.Combine(home, "rhinohost"));
        // Writes a settings file with a token the service never issued, so the host starts with
        // that token but without a real sign-in.
        File.WriteAllText(Path.Combine(home, "rhinohost/settings.json"),
            new JObject { ["RhinoAIRender.RhinoAIRenderPlugin"] = new JObject { ["UserToken"] = "not-issued-by-the-service" } }.ToString());
        using var host = Start(home);
        string png = "{data:'" + B64("image-small.png") + "'}";
        Assert.Equal("upload_failed", (string)host.Call("uploadImage", png)["result"]["code"]);
        // The upload ticket request is refused by the service, and the host prints that failure to
        // its output.
        Assert.Contains("apptools/upload_ticket failed: Not signed in.", host.Output);
        host.Call("logout");
        // After logout there is no token at all, and the result is the same.
        Assert.Equal("upload_failed", (string)host.Call("uploadImage", png)["result"]["code"]);
    }

    [Fact]
    public void PickImagesPreviewsPreparesUploadsAndCachesEachImage()
    {
        using var host = HostSession.WithPanel(_service);
        // Progress messages arrive during the pick, so they are checked afterwards by rewinding to
        // this mark.
        int mark = host.Mark;
        var r = Pick(host, Path.Combine(Data, "image-large.png") + ";" + Path.Combine(Data, "image-small.jpg"))[0];
        Assert.True((bool)r["success"], r.ToString());
        // None of the two files was rejected, oversize or failed.
        Assert.Equal(0, (int)r["rejected"] + (int)r["oversize"] + (int)r["failed"]);
        host.Rewind(mark);
        host.WaitFor("PAGE __rhinoAgentProgress .*\"stage\":\"picked\",\"count\":2");
        foreach (int i in new[] { 0, 1 })
        {
            host.Rewind(mark);
            // Every preview is a JPEG data URL, including the one for the PNG.
            host.WaitFor("PAGE __rhinoAgentProgress .*\"stage\":\"preview\",\"index\":" + i + ",\"preview\":\"data:image/jpeg;base64,");
        }

        var urls = r["urls"].Select(u => (string)u).ToArray();
        Assert.Equal(2, urls.Length);
        // The large PNG went as a JPEG at the long-edge limit; the small JPEG went as it is.
        using (var large = System.Drawing.Image.FromStream(new MemoryStream(Stored(urls[0]))))
        {
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, large.RawFormat);
            Assert.Equal((1204, 226), (large.Width, large.Height));
        }
        Assert.Equal(File.ReadAllBytes(Path.Combine(Data, "image-small.jpg")), Stored(urls[1]));

        var canonical = r["canonicalUrls"].ToString(Newtonsoft.Json.Formatting.None);
        // localImages maps each given URL to its cache URL.
        var cached = (JObject)host.Call("localImages", "{urls:" + canonical + "}")["result"]["urls"];
        // Each name is a 64-hex-digit key under dtb-cache.local; both picked images are cached
        // with a .jpg extension.
        Assert.All(r["canonicalUrls"], c => Assert.Matches("^https://dtb-cache.local/[0-9a-f]{64}\\.jpg$", (string)cached[(string)c]));
    }

    [Fact]
    public void PickImagesCancelledRejectedOversizeAndBusy()
    {
        using var host = Start();
        // Before sign-in, pickImages reports auth_required.
        Assert.Equal("auth_required", (string)host.Call("pickImages")["result"]["code"]);
        host.SignIn();

        // A second pickImages while the dialog of the first is open is busy; the first is then cancelled.
        var both = Pick(host, "", calls: 2);
        Assert.True((bool)both[0]["cancelled"]);
        Assert.Empty(both[0]["urls"]);
        Assert.Equal("busy", (string)both[1]["code"]);

        string huge = Path.Combine(HostSession.NewTempDir(), "huge.png");
        // SetLength makes a file one byte over the limit with no image content. It counts as
        // oversize, not rejected, so size is checked before format.
        using (var f = File.Create(huge)) f.SetLength(MaxPickedFileBytes + 1);
        var r = Pick(host, string.Join(";", Path.Combine(Data, "image-not.png"), huge, Path.Combine(Data, "image-small.png")))[0];
        Assert.Equal((1, 1, 0), ((int)r["rejected"], (int)r["oversize"], (int)r["failed"]));
        // Only the valid small PNG produces a URL.
        Assert.Single(r["urls"]);
    }

    [Fact]
    public void CacheImageDownloadsFromTheTestHostAndItsCacheUrlLoadsInThePage()
    {
        // This bundle trusts both the test host and the service.
        using var host = Start(caBundle: _testHost.CaBundleWith(_service));
        string url = _testHost.BaseUrl + "/files/image-small.png";
        var r = host.Call("cacheImage", "{url:'" + url + "'}")["result"];
        Assert.True((bool)r["success"], r.ToString());
        string cacheUrl = (string)r["url"];
        // The cache URL keeps the source's .png extension.
        Assert.Matches("^https://dtb-cache.local/[0-9a-f]{64}\\.png$", cacheUrl);

        // The page fetches the cache URL itself. It expects status 200 and a length equal to the
        // source file's size.
        host.Send("Page JSON.stringify(__standInFetch('" + cacheUrl + "'))");
        var fetched = JObject.Parse(JToken.Parse(host.WaitFor("^Page result: ").Substring("Page result: ".Length)).ToString());
        Assert.Equal(200, (int)fetched["status"]);
        Assert.Equal(new FileInfo(Path.Combine(Data, "image-small.png")).Length, (long)fetched["length"]);

        // The added query is ignored by the cache key, so the same cache URL comes back.
        Assert.Equal(cacheUrl, (string)host.Call("localImage", "{url:'" + url + "?v=2'}")["result"]["url"]);
        var both = (JObject)host.Call("localImages", "{urls:['" + url + "', '" + _testHost.BaseUrl + "/files/other.png']}")["result"]["urls"];
        Assert.Equal(cacheUrl, (string)both[url]);
        // A URL that was never cached maps to null.
        Assert.Equal(JTokenType.Null, both[_testHost.BaseUrl + "/files/other.png"].Type);
    }

    [Fact]
    public void CacheImageRefusesLoopbackAndOtherNonPublicAddresses()
    {
        using var host = Start();
        int port = new Uri(_service.BaseUrl).Port;
        foreach (var url in new[]
                 {
                     _service.BaseUrl + "/files/image-small.png",
                     "https://localhost:" + port + "/files/image-small.png",
                     "https://10.1.2.3/files/image-small.png",
                 })
        {
            // Each of these hosts is refused, with success false and a null url.
            var r = host.Call("cacheImage", "{url:'" + url + "'}")["result"];
            Assert.False((bool)r["success"], url);
            Assert.Equal(JTokenType.Null, r["url"].Type);
        }
        // None of the refused downloads reached the cache.
        Assert.Equal(0, (int)host.Call("imageCacheStats")["result"]["count"]);
    }

    [Fact]
    public void ImageCacheStatsCountsAndClearRemoves()
    {
        using var host = HostSession.WithPanel(_service);
        var png = host.Call("uploadImage", "{data:'" + B64("image-small.png") + "'}")["result"];
        var jpg = host.Call("uploadImage", "{data:'" + B64("image-small.jpg") + "'}")["result"];
        var stats = host.Call("imageCacheStats")["result"];
        Assert.Equal(2, (int)stats["count"]);
        // Uploads are cached as well, and the total bytes equal the two file sizes.
        Assert.Equal(new FileInfo(Path.Combine(Data, "image-small.png")).Length + new FileInfo(Path.Combine(Data, "image-small.jpg")).Length,
            (long)stats["bytes"]);
        // The signed URL and the canonical URL name the same cached file.
        Assert.Equal((string)host.Call("localImage", "{url:'" + (string)png["url"] + "'}")["result"]["url"],
            (string)host.Call("localImage", "{url:'" + (string)png["canonicalUrl"] + "'}")["result"]["url"]);

        // Clearing reports both entries removed.
        Assert.Equal(2, (int)host.Call("clearImageCache")["result"]["removed"]);
        Assert.Equal(0, (int)host.Call("imageCacheStats")["result"]["count"]);
        Assert.Equal(JTokenType.Null, host.Call("localImage", "{url:'" + (string)jpg["canonicalUrl"] + "'}")["result"]["url"].Type);
    }

    [Fact]
    public void CommitUrlsPreferTheSignedLinkToShowAndTheCanonicalOneToKeep()
    {
        // signed_url is used for Url, and canonical_url is used for CanonicalUrl.
        var all = UploadCommitResult.Parse(JObject.Parse("{signed_url:'https://b/k?sig=1', finalUrl:'https://b/final', canonical_url:'https://b/k'}"));
        Assert.Equal(("https://b/k?sig=1", "https://b/k"), (all.Url, all.CanonicalUrl));
        // A blank signed_url and a null canonical_url both fall back to finalUrl.
        var finalOnly = UploadCommitResult.Parse(JObject.Parse("{signed_url:'  ', finalUrl:'https://b/final', canonical_url:null}"));
        Assert.Equal(("https://b/final", "https://b/final"), (finalOnly.Url, finalOnly.CanonicalUrl));
        // With none of the URL fields present, Parse returns null.
        Assert.Null(UploadCommitResult.Parse(JObject.Parse("{object_key:'k'}")));
    }

    [Fact]
    public void CacheKeysIgnoreQueryFragmentAndHostCaseAndRefuseNonHttpUrls()
    {
        string key = LocalImageCache.KeyFor("https://cdn.example/a/b.png");
        Assert.Matches("^[0-9a-f]{64}$", key);
        // The scheme and host case, the query and the fragment do not change the key.
        Assert.Equal(key, LocalImageCache.KeyFor("HTTPS://CDN.Example/a/b.png?Expires=1&Signature=x#top"));
        // Path case does change the key.
        Assert.NotEqual(key, LocalImageCache.KeyFor("https://cdn.example/a/B.png"));
        // A non-http scheme and a relative path both give no key.
        Assert.Null(LocalImageCache.KeyFor("file:///tmp/b.png"));
        Assert.Null(LocalImageCache.KeyFor("/a/b.png"));
    }
}
