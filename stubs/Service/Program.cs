// Stand-in for the project's web service (Config.BaseUrl / Config.AppUrl): sign-in, upload ticket, OSS-style storage PUT
// and GET, upload commit, the agent page, and a folder of files served as the project's own test host. HTTPS only, with a
// self-signed certificate made at start; written from this project's callers (AuthService, ViewportUploader,
// UploadCommitResult, AgentWebPanel, the download code).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.StaticFiles;
using ServiceStandIn;

Options opt;
try { opt = Options.Parse(args); }
catch (ArgumentException ex)
{
    Console.Error.WriteLine(ex.Message);
    Console.Error.WriteLine(Options.Usage);
    return 2;
}

// Storage host named by the ticket: this service's own address (its port is known after start); the bucket is its first label.
string bucket = opt.ListenHost.Split('.')[0];

var names = new List<string> { "127.0.0.1", "localhost", opt.ListenHost };
var cert = SelfSignedCert.Create(names);
SelfSignedCert.Write(cert, opt.CertOut, opt.CaBundleOut);

var store = new Store(opt.Accounts);
var contentTypes = new FileExtensionContentTypeProvider();
contentTypes.Mappings[".glb"] = "model/gltf-binary";
contentTypes.Mappings[".gltf"] = "model/gltf+json";
contentTypes.Mappings[".webp"] = "image/webp";

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(opt.ListenIp, opt.Port, l => l.UseHttps(cert));
    k.Limits.MaxRequestBodySize = 64L * 1024 * 1024;
});
var app = builder.Build();

string storageEndpoint = null; // host[:port] given in tickets
string objectBase = null;      // https://<storage host>/ (its first label is the bucket)

// One line per request on stderr (no query strings: they carry signatures).
app.Use(async (ctx, next) =>
{
    await next();
    Console.Error.WriteLine($"{ctx.Request.Method} {ctx.Request.Path} {ctx.Response.StatusCode}");
});

// --- sign-in: form account, password -> {code:1, msg:{token, nickname}} | {code:0, msg:"..."}
app.MapPost("/api/exehandler/login", async (HttpContext ctx) =>
{
    var form = await ReadForm(ctx);
    string account = form?["account"].ToString();
    string password = form?["password"].ToString();
    if (string.IsNullOrWhiteSpace(account) || string.IsNullOrEmpty(password))
        return Fail("Account and password are required.");
    var a = store.Login(account, password);
    if (a == null) return Fail("Wrong account or password.");
    return Success(new { token = store.IssueToken(a), nickname = a.Nickname });
});

// --- upload ticket: header AppToken; form source, size_bytes, content_type -> STS keys, bucket, endpoint, key, reservation
app.MapPost("/api/apptools/upload_ticket", async (HttpContext ctx) =>
{
    string token = ctx.Request.Headers["AppToken"].ToString();
    if (!store.IsToken(token)) return Fail("Not signed in.", StatusCodes.Status401Unauthorized);
    var form = await ReadForm(ctx);
    if (form == null) return Fail("Form body expected.", StatusCodes.Status400BadRequest);
    if (!long.TryParse(form["size_bytes"].ToString(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out long size) || size <= 0)
        return Fail("size_bytes must be a positive integer.", StatusCodes.Status400BadRequest);
    string contentType = form["content_type"].ToString();
    if (string.IsNullOrWhiteSpace(contentType)) return Fail("content_type is required.", StatusCodes.Status400BadRequest);
    var r = store.Reserve(token, size, contentType.Trim());
    return Success("ok", new
    {
        accessKeyId = r.AccessKeyId,
        accessKeySecret = r.AccessKeySecret,
        securityToken = r.SecurityToken,
        bucket,
        endpoint = "https://" + storageEndpoint,
        tmpObjectKey = r.TmpKey,
        reservationId = r.Id
    });
});

// --- upload commit: header AppToken; form reservation_id -> {signed_url, finalUrl, canonical_url, object_key}
app.MapPost("/api/apptools/upload_commit", async (HttpContext ctx) =>
{
    string token = ctx.Request.Headers["AppToken"].ToString();
    if (!store.IsToken(token)) return Fail("Not signed in.", StatusCodes.Status401Unauthorized);
    var form = await ReadForm(ctx);
    var r = store.FindReservation(form?["reservation_id"].ToString());
    if (r == null || r.Token != token) return Fail("Unknown reservation.", StatusCodes.Status400BadRequest);
    lock (r)
    {
        if (r.Committed) return Fail("Reservation already committed.", StatusCodes.Status409Conflict);
        if (!store.Objects.TryGetValue(r.TmpKey, out var obj)) return Fail("Nothing was uploaded for this reservation.", StatusCodes.Status400BadRequest);
        if (obj.Bytes.LongLength != r.SizeBytes)
            return Fail($"Uploaded size {obj.Bytes.LongLength} does not match the ticket's {r.SizeBytes}.", StatusCodes.Status400BadRequest);
        string finalKey = "uploads/" + DateTime.UtcNow.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture) + "/" + r.Id + "." + r.Ext;
        store.Objects[finalKey] = obj;
        store.Objects.TryRemove(r.TmpKey, out _);
        r.Committed = true;
        string canonical = objectBase + finalKey;
        long expires = DateTimeOffset.UtcNow.Add(Store.SignedUrlLifetime).ToUnixTimeSeconds();
        string sig = OssSignature.Sign(store.ServiceAccessKeySecret, OssSignature.UrlStringToSign(expires, bucket, finalKey));
        string signed = canonical + "?OSSAccessKeyId=" + Uri.EscapeDataString(store.ServiceAccessKeyId)
            + "&Expires=" + expires + "&Signature=" + Uri.EscapeDataString(sig);
        return Success("ok", new { signed_url = signed, finalUrl = canonical, canonical_url = canonical, object_key = finalKey });
    }
});

// --- agent page
foreach (var path in opt.AgentPaths.Distinct())
    app.MapGet(path, () => Results.Content(AgentPage.Html, "text/html; charset=utf-8"));

// --- files from --files DIR under /files/<name>
app.MapGet("/files/{**name}", (string name) =>
{
    if (opt.FilesDir == null || string.IsNullOrEmpty(name)) return Results.NotFound();
    string root = opt.FilesDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    string full = Path.GetFullPath(Path.Combine(root, name));
    if (!full.StartsWith(root, StringComparison.Ordinal) || !File.Exists(full)) return Results.NotFound();
    if (!contentTypes.TryGetContentType(full, out var ct)) ct = "application/octet-stream";
    return Results.File(full, ct);
});

// --- storage PUT (OSS V1 header signature with the ticket's STS keys, limited to the ticket's key)
app.MapPut("/{**key}", async (HttpContext ctx, string key) =>
{
    key ??= "";
    string auth = ctx.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("OSS ", StringComparison.Ordinal) || auth.IndexOf(':') < 0)
        return OssError(403, "AccessDenied", "Authorization header missing or not OSS.");
    string cred = auth.Substring(4);
    int colon = cred.LastIndexOf(':');
    string ak = cred.Substring(0, colon), sig = cred.Substring(colon + 1);
    var r = store.FindByAccessKey(ak);
    if (r == null) return OssError(403, "InvalidAccessKeyId", "The access key id does not exist.");
    if (DateTimeOffset.UtcNow > r.Expires) return OssError(403, "SecurityTokenExpired", "The security token has expired.");
    if (!Store.FixedEquals(ctx.Request.Headers["x-oss-security-token"].ToString(), r.SecurityToken))
        return OssError(403, "InvalidSecurityToken", "The security token does not match the access key.");
    string date = ctx.Request.Headers.Date.ToString();
    if (!DateTimeOffset.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var when))
        return OssError(403, "AccessDenied", "Date header missing or invalid.");
    if ((DateTimeOffset.UtcNow - when).Duration() > TimeSpan.FromMinutes(15))
        return OssError(403, "RequestTimeTooSkewed", "The difference between the request time and the server's time is too large.");
    string contentType = ctx.Request.Headers.ContentType.ToString();
    string contentMd5 = ctx.Request.Headers["Content-MD5"].ToString();
    var ossHeaders = ctx.Request.Headers.Select(h => new KeyValuePair<string, string>(h.Key, h.Value.ToString()));
    string expected = OssSignature.Sign(r.AccessKeySecret,
        OssSignature.HeaderStringToSign("PUT", contentMd5, contentType, date, ossHeaders, bucket, key));
    if (!Store.FixedEquals(expected, sig))
        return OssError(403, "SignatureDoesNotMatch", "The request signature we calculated does not match the signature you provided.");
    if (key != r.TmpKey || r.Committed) return OssError(403, "AccessDenied", "The credentials do not allow writing this object.");

    using var ms = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(ms);
    byte[] bytes = ms.ToArray();
    byte[] md5 = MD5.HashData(bytes);
    if (contentMd5.Length > 0 && contentMd5 != Convert.ToBase64String(md5))
        return OssError(400, "InvalidDigest", "The Content-MD5 you specified did not match what was received.");
    string etag = "\"" + Convert.ToHexString(md5) + "\"";
    store.Objects[key] = new StoredObject { Bytes = bytes, ContentType = contentType.Length > 0 ? contentType : "application/octet-stream", ETag = etag };
    ctx.Response.Headers.ETag = etag;
    return Results.Ok();
});

// --- storage GET of committed objects (private bucket: the signed URL from commit)
app.MapGet("/{**key}", (HttpContext ctx, string key) =>
{
    key ??= "";
    if (!store.Objects.TryGetValue(key, out var obj)) return OssError(404, "NoSuchKey", "The specified key does not exist.");
    var q = ctx.Request.Query;
    if (!long.TryParse(q["Expires"].ToString(), out long expires) || q["OSSAccessKeyId"].ToString() != store.ServiceAccessKeyId)
        return OssError(403, "AccessDenied", "You have no right to access this object.");
    if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expires) return OssError(403, "AccessDenied", "Request has expired.");
    string expected = OssSignature.Sign(store.ServiceAccessKeySecret, OssSignature.UrlStringToSign(expires, bucket, key));
    if (!Store.FixedEquals(expected, q["Signature"].ToString()))
        return OssError(403, "SignatureDoesNotMatch", "The request signature we calculated does not match the signature you provided.");
    ctx.Response.Headers.ETag = obj.ETag;
    // The whole object is sent every time: Results.Bytes leaves range processing off here, so a
    // Range header is ignored and the reply is 200 with all the bytes, unlike OSS, which honours
    // Range on GetObject and answers 206 with the requested part.
    return Results.Bytes(obj.Bytes, obj.ContentType);
});

await app.StartAsync();
var addr = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
int port = new Uri(addr).Port;
storageEndpoint = HostPort(opt.ListenHost, port);
objectBase = "https://" + storageEndpoint + "/";
Console.WriteLine("listening https://" + (opt.ListenIp.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + opt.ListenHost + "]" : opt.ListenHost) + ":" + port);
await app.WaitForShutdownAsync();
return 0;

// The service's envelope: code 1 = success (payload in msg or data); code 0 = failure with a message in msg.
static JsonSerializerOptions JsonOptsMake() => new JsonSerializerOptions
{
    PropertyNamingPolicy = null,
    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
};

static IResult Success(object msg, object data = null) =>
    Results.Json(data == null ? new { code = 1, msg } : (object)new { code = 1, msg, data }, JsonOptsMake());

static IResult Fail(string msg, int status = 200) =>
    Results.Json(new { code = 0, msg }, JsonOptsMake(), statusCode: status);

// The error body holds only Code and Message, unlike OSS, whose error XML also carries RequestId
// and HostId elements.
static IResult OssError(int status, string code, string message) =>
    Results.Content("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Error><Code>" + code + "</Code><Message>" + WebUtility.HtmlEncode(message)
        + "</Message></Error>\n", "application/xml", Encoding.UTF8, status);

static async Task<IFormCollection> ReadForm(HttpContext ctx) => ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;

static string HostPort(string host, int port)
{
    string h = host.Contains(':') ? "[" + host + "]" : host;
    return port == 443 ? h : h + ":" + port;
}
