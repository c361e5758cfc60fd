using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Materials;

/// Validates and materialises a ticket's files: downloads each through its own code path (so its allowlist
/// check runs), gates the decoded pixel budget before decoding, verifies each file's own byte count and sha256,
/// and verifies byte-exact cache hits. The whole set downloads against one wall-clock budget.
public sealed class MaterialFileProvisioner
{
    // Seconds before the whole set's download budget runs out.
    public const int DownloadBudgetSeconds = 120;

    /// <summary>
    /// Cache root; null or empty makes ProvisionAsync report VARIANT_UNAVAILABLE before touching
    /// the disk.
    /// </summary>
    private readonly string _root;
    private readonly IMaterialFetcher _fetcher;
    private readonly INormalMapConverter _normals;
    private readonly Action<string> _log;
    private readonly Func<DateTimeOffset> _now;
    private readonly IOpacityMaskConverter _masks;
    // Fetch attempts allowed per ticket file - the retry cap. Per process.
    public const int MaxAttemptsPerTicketFile = 3;
    public const string NormalConverterVersion = "gflip-1";
    public const string MaskConverterVersion = "mask-0.5-2";
    /// <summary>
    /// Attempts is static, so the retry cap is shared by every provisioner in the process and
    /// guarded by this lock.
    /// </summary>
    private static readonly object AttemptGate = new();
    private static readonly System.Collections.Generic.Dictionary<string, int> Attempts = new(StringComparer.Ordinal);

    public MaterialFileProvisioner(string root, IMaterialFetcher fetcher, INormalMapConverter normals,
        Action<string>? log = null, Func<DateTimeOffset>? now = null, IOpacityMaskConverter? masks = null)
    {
        // Optional: only an opacity file applied with alpha mode "mask" needs it, and its absence
        // fails that file alone.
        _masks = masks;
    _root = root;
        _fetcher = fetcher ?? throw new ArgumentNullException(nameof(fetcher));
        // Not null-checked here; a null converter only fails when a file actually needs a green
        // flip.
        _normals = normals;
        _log = log ?? (_ => { });
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Counts one fetch per ticket and file sha; a null ticket id shares the "-" bucket. Returns
    /// false once MaxAttemptsPerTicketFile (3) fetches were made, so a fourth download of the same
    /// file never starts.
    /// </summary>
    internal static bool TryConsumeAttempt(string? ticketId, string sha)
    {
        var key = (ticketId ?? "-") + "|" + sha;
        lock (AttemptGate)
        {
            // Clearing resets every counter at once, so after more than 4096 keys a file may be
            // fetched another 3 times.
            if (Attempts.Count > 4096) Attempts.Clear();   // bounded across weeks of sessions
            Attempts.TryGetValue(key, out var used);
            if (used >= MaxAttemptsPerTicketFile) return false;
            Attempts[key] = used + 1;
            return true;
        }
    }

    internal static void ResetAttemptsForTests()
    {
        lock (AttemptGate) Attempts.Clear();
    }

    /// The per-user cache root, or null when LocalApplicationData is unavailable.
    public static string? DefaultRoot()
    {
        try
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return string.IsNullOrEmpty(local)
                ? null
                : Path.Combine(local, "DesignToolbox", "materials");
        }
        catch { return null; }
    }

    /// <remarks>A tampered ticket is the same threat boundary as a corrupt ticket, which does reach here:
    /// material id, version and profile become directory segments, so validate them here.</remarks>
    public string DirectoryFor(MaterialApplyRequest r)
    {
        foreach (var part in new[] { r.MaterialId, r.MaterialVersion, r.Profile })
        {
            // Each segment must be non-empty and free of separators and "..", so Path.Combine
            // cannot climb out of the root or be reset by a rooted segment.
            if (string.IsNullOrEmpty(part) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || part.Contains("..") || part.Contains("/") || part.Contains("\\"))
                throw new ArgumentException("unsafe cache path segment");
        }
        return Path.Combine(_root!, r.MaterialId!, r.MaterialVersion!, r.Profile!);
    }

    /// Cache file stem: material, version, role, and the first 16 of the sha.
    public static string FileStem(MaterialApplyRequest r, MaterialFileSpec f)
    {
        // Every part of the name is validated here, so the file always stays inside its cache directory.
        if (!MaterialApplyContract.IsMaterialId(r.MaterialId)
            || !MaterialApplyContract.IsSemver(r.MaterialVersion)
            || Array.IndexOf(MaterialApplyContract.Roles, f.Role) < 0
            || !MaterialApplyContract.IsSha256(f.Sha256))
            throw new ArgumentException("unsafe cache file name part");
        // Example: material "oak", version "1.2.0", role "normal" gives "oak_v1.2.0_normal_" plus
        // the first 16 hex digits of the sha; the extension is added by the caller.
        return r.MaterialId + "_v" + r.MaterialVersion + "_" + f.Role + "_" + f.Sha256.Substring(0, 16);
    }

    /// File extension for a byte header: PNG or JPEG only.
    public static string? ExtensionForMagic(byte[] head, int len)
    {
        if (head == null) return null;
        // The full 8-byte PNG signature is required; a shorter read never matches.
        if (len >= 8 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47
            && head[4] == 0x0D && head[5] == 0x0A && head[6] == 0x1A && head[7] == 0x0A) return ".png";
        if (len >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF) return ".jpg";
        return null;
    }

    public static string Sha256OfFile(string path)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var h = sha.ComputeHash(fs);
        var sb = new System.Text.StringBuilder(64);
        // Lower-case hex, 64 characters, so comparisons with declared shas are exact and ordinal.
        foreach (var b in h) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// True iff the file has the declared byte count and sha256. A mismatch, a wrong extension for its
    /// header, a reparse point, or an unreadable file all fail the same way: the file is not usable.
    public static bool VerifyFile(string path, MaterialFileSpec f)
    {
        try
        {
            var fi = new FileInfo(path);
            // A reparse point is rejected before any byte is read, so a link never passes as a
            // cache file.
            if (!fi.Exists || (fi.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            if (fi.Length != f.Bytes) return false;
            byte[] head = new byte[16];
            int len;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                len = fs.Read(head, 0, head.Length);
            var ext = ExtensionForMagic(head, len);
            // The name's extension must agree with the header, so a JPEG saved as .png fails
            // verification.
            if (ext == null || !path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return false;
            return Sha256OfFile(path) == f.Sha256;
        }
        catch { return false; }
    }

    /// A cache hit verifies byte count, sha256 and the extension its header implies. A file failing
    /// verification is deleted and re-downloaded rather than fed to Rhino.
    public string? TryCacheHit(string dir, MaterialApplyRequest r, MaterialFileSpec f)
    {
        foreach (var ext in new[] { ".png", ".jpg" })
        {
            var p = Path.Combine(dir, FileStem(r, f) + ext);
            try
            {
                var fi = new FileInfo(p);
                // Never delete a path we did not create: a reparse point named like a cache file could point anywhere.
                if (!fi.Exists) continue;
                if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (VerifyFile(p, f)) return p;
                // Only a regular file that failed verification reaches this delete; a delete
                // failure is ignored and the file is fetched again.
                try { fi.Delete(); } catch { }
            }
            catch { }
        }
        return null;
    }

    /// Runs the whole budgeted download-and-verify pass. Expected failures, including a timed-out
    /// download, are reported through the returned <see cref="ProvisionOutcome"/>.
    public async Task<ProvisionOutcome> ProvisionAsync(MaterialApplyRequest r, System.Threading.CancellationToken outer = default)
    {
        var outcome = new ProvisionOutcome();
        if (string.IsNullOrEmpty(_root))
        {
            outcome.ErrorCode = "VARIANT_UNAVAILABLE";
            outcome.Diagnostic = "no local cache directory";
            return outcome;
        }
        // Rejects the declared total up front; the per-file check further down still guards
        // against a lying total.
        if (r.DeclaredBytes > MaterialApplyContract.ProfileDownloadLimit[r.Profile])
        {
            outcome.ErrorCode = "BUDGET_EXCEEDED";
            return outcome;
        }
        var dir = DirectoryFor(r);
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex)
        {
            outcome.ErrorCode = "VARIANT_UNAVAILABLE";
            outcome.Diagnostic = "cache dir: " + ex.Message;
            return outcome;
        }

        // Linked to the caller's token, so either the caller or the 120-second budget cancels the
        // downloads in flight.
        using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(outer);
        cts.CancelAfter(TimeSpan.FromSeconds(DownloadBudgetSeconds));

        // Cache hits do not spend the download budget; only downloaded bytes are subtracted.
        long budgetLeft = MaterialApplyContract.ProfileDownloadLimit[r.Profile];
        long decodedTotal = 0;
        foreach (var f in r.Files)
        {
            var hit = TryCacheHit(dir, r, f);
            var cached = hit != null;
            if (!cached)
            {
                if (f.Bytes > budgetLeft) { outcome.ErrorCode = "BUDGET_EXCEEDED"; return outcome; }
                // Expiry is checked only before a download; a set served entirely from cache
                // succeeds after expiry.
                if (r.TicketExpiresAt.HasValue && r.TicketExpiresAt.Value <= _now())
                {
                    outcome.ErrorCode = "TICKET_EXPIRED";
                    outcome.Diagnostic = "resolve ticket expired";
                    return outcome;
                }
                // Consumed before the download runs, so a failed or timed-out fetch still uses up
                // one of the three attempts.
                if (!TryConsumeAttempt(r.TicketId, f.Sha256))
                {
                    outcome.ErrorCode = "VARIANT_UNAVAILABLE";
                    outcome.Diagnostic = "fetch attempt limit reached for this ticket";
                    return outcome;
                }
                var (path, err, diagnostic) = await DownloadOneAsync(dir, FileStem(r, f), f, cts.Token)
                    .ConfigureAwait(false);
                if (err != null) { outcome.ErrorCode = err; outcome.Diagnostic = diagnostic; return outcome; }
                hit = path;
                budgetLeft -= f.Bytes;
                outcome.DownloadedBytes += f.Bytes;
            }
            else outcome.CacheHits++;

            // Runs for cache hits too, so every file counts toward the decoded budget whether or
            // not it was downloaded.
            var (w, h, pixErr, pixDiag) = CheckPixels(hit!, f, r, ref decodedTotal);
            if (pixErr != null) { outcome.ErrorCode = pixErr; outcome.Diagnostic = pixDiag; return outcome; }

            var prov = new ProvisionedFile { Spec = f, Path = hit!, FromCache = cached, Width = w, Height = h };
            if (MaterialApplyContract.NeedsGreenFlip(f))
            {
                var derived = Path.Combine(dir, FileStem(r, f) + ".ogl.png");
                try
                {
                    if (_normals == null) throw new InvalidOperationException("no normal-map converter");
                    // Conversion decodes the image a second time, so its pixels are charged again:
                    // a 2048x2048 source adds 16 MiB twice.
                    if (!AddDecoded(ref decodedTotal, prov, r))
                    {
                        outcome.ErrorCode = "BUDGET_EXCEEDED";
                        outcome.Diagnostic = "decoded pixel budget exceeded";
                        return outcome;
                    }
                    // The derived name keeps the source stem, so a new source sha gets a new
                    // derived file instead of overwriting the old one.
                    EnsureDerived(hit!, f.Sha256!, derived, NormalConverterVersion, _normals.ConvertDirectXToOpenGl);
                    prov.Path = derived;
                    prov.GreenFlipped = true;
                }
                catch (Exception ex)
                {
                    outcome.ErrorCode = "VARIANT_UNAVAILABLE";
                    outcome.Diagnostic = "normal map conversion failed: " + ex.Message;
                    return outcome;
                }
            }
            // Runs after the green flip, so a file needing both would take the mask from the
            // original path, not the flipped one.
            if (f.Role == "opacity" && r.AlphaMode == "mask")
            {
                var maskPath = Path.Combine(dir, FileStem(r, f) + ".mask.png");
                try
                {
                    if (_masks == null) throw new InvalidOperationException("no opacity-mask converter");
                    if (!AddDecoded(ref decodedTotal, prov, r))
                    {
                        outcome.ErrorCode = "BUDGET_EXCEEDED";
                        outcome.Diagnostic = "decoded pixel budget exceeded";
                        return outcome;
                    }
                    // A derived mask that still verifies against its sidecar is reused, not converted again.
                    EnsureDerived(hit!, f.Sha256!, maskPath, MaskConverterVersion, _masks.ConvertToMask);
                    prov.Path = maskPath;
                    prov.MaskBinarized = true;
                }
                catch (Exception ex)
                {
                    outcome.ErrorCode = "VARIANT_UNAVAILABLE";
                    outcome.Diagnostic = "opacity mask conversion failed: " + ex.Message;
                    return outcome;
                }
            }
            outcome.Files.Add(prov);
        }
        return outcome;
    }

    /// Reads the image header from a prefix of the file and enforces type, edge and total-pixel limits.
    /// Only the size is taken from the payload; the type comes from the header, and "unknown" is rejected.
    public static (int width, int height, string? error, string? diagnostic) CheckPixels(
        string path, MaterialFileSpec f, MaterialApplyRequest r, ref long decodedTotal)
    {
        byte[] buf;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Reads at most 1 MiB; a header beyond that prefix makes the size unreadable and the
            // file is rejected.
            int want = (int)Math.Min(fs.Length, 1048576L);
            buf = new byte[want];
            int got = 0;
            while (got < want)
            {
                int n = fs.Read(buf, got, want - got);
                if (n <= 0) break;
                got += n;
            }
            if (got < want) Array.Resize(ref buf, got);
        }
        catch (Exception ex)
        {
            return (0, 0, "VARIANT_UNAVAILABLE", "image header unreadable: " + ex.Message);
        }
        int width, height;
        ImageHeaderFormat format;
        if (!ImageHeaderProbe.TryReadSize(buf, out width, out height, out format)
            || (format != ImageHeaderFormat.Png && format != ImageHeaderFormat.Jpeg))
            return (0, 0, "VARIANT_UNAVAILABLE", "image size could not be read from the header");
        int maxEdge = MaterialApplyContract.ProfileMaxEdge[r.Profile!];
        if (width > maxEdge || height > maxEdge)
            return (0, 0, "VARIANT_UNAVAILABLE",
                "image " + width + "x" + height + " exceeds the " + r.Profile + " edge limit " + maxEdge);
        // 4194304 pixels is 2048x2048; the per-image cap applies whatever the profile edge limit.
        if ((long)width * height > MaterialApplyContract.MaxPixelsPerImage)
            return (0, 0, "VARIANT_UNAVAILABLE", "image exceeds the per-image pixel limit");
        // Declared sizes are optional; each one present must match the header exactly.
        if (f.Width.HasValue && f.Width.Value != width
            || f.Height.HasValue && f.Height.Value != height)
            return (0, 0, "VARIANT_UNAVAILABLE", "image header size does not match the ticket");
        // Four bytes per pixel: a 1024x1024 image adds 4194304 to the running total.
        decodedTotal += (long)width * height * 4L;
        if (decodedTotal > MaterialApplyContract.ProfileDecodedLimit[r.Profile!])
            return (0, 0, "BUDGET_EXCEEDED", "decoded pixel budget exceeded");
        return (width, height, null, null);
    }

    private static bool AddDecoded(ref long decodedTotal, ProvisionedFile pf, MaterialApplyRequest r)
    {
        decodedTotal += (long)pf.Width * pf.Height * 4L;
        return decodedTotal <= MaterialApplyContract.ProfileDecodedLimit[r.Profile!];
    }

    /// Converts `srcPath` once into `derivedPath`, with a sidecar that routes every later cache hit
    /// back to the converted file. The sidecar holds the ORIGINAL source sha and the sha of the
    /// converted file; the converter writes a temp name that is hashed and then moved into place,
    /// so a crash never leaves a half-converted file behind.
    private static void EnsureDerived(string srcPath, string sourceSha, string derivedPath, string version,
        Action<string, string> convert)
    {
        // A valid sidecar for this source sha and converter version skips conversion; changing the
        // version constant forces reconversion.
        if (IsDerivedValid(derivedPath, sourceSha, version)) return;
        var part = derivedPath + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            convert(srcPath, part);
            var sha = Sha256OfFile(part);
            // The converted file is moved into place before its sidecar is written; if the move or
            // write fails, the validity check fails and the next run converts again.
            File.Move(part, derivedPath, true);
            WriteSidecar(derivedPath, sourceSha, sha, version);
        }
        finally { try { if (File.Exists(part)) File.Delete(part); } catch { } }
        // Re-checked from disk, so a concurrent writer or a failed sidecar surfaces here as an
        // IOException.
        if (!IsDerivedValid(derivedPath, sourceSha, version))
            throw new IOException("derived file failed verification");
    }

    /// True when the derived file and its sidecar match the source sha and the converter version.
    public static bool IsDerivedValid(string derivedPath, string sourceSha, string version = NormalConverterVersion)
    {
        try
        {
            var sidecar = derivedPath + ".json";
            if (!File.Exists(derivedPath) || !File.Exists(sidecar)) return false;
            var o = JObject.Parse(File.ReadAllText(sidecar));
            // Every field must match and the derived file is re-hashed, so a stale or edited
            // derived file is never reused.
            return o.Value<string>("source_sha256") == sourceSha
                && o.Value<string>("converter_version") == version
                && MaterialApplyContract.IsSha256(o.Value<string>("derived_sha256"))
                && Sha256OfFile(derivedPath) == o.Value<string>("derived_sha256");
        }
        catch { return false; }
    }

    /// Same atomic-rename discipline as the converter: a torn sidecar would strand the cache line
    /// (file present, sidecar unreadable) until the sidecar is deleted by hand.
    private static void WriteSidecar(string derivedPath, string sourceSha, string derivedSha, string version)
    {
        var o = new JObject
        {
            ["source_sha256"] = sourceSha,
            ["converter_version"] = version,
            ["derived_sha256"] = derivedSha,
        };
        var part = derivedPath + ".json." + Guid.NewGuid().ToString("N") + ".part";
        File.WriteAllText(part, o.ToString(Newtonsoft.Json.Formatting.None));
        File.Move(part, derivedPath + ".json", true);
    }

    private async Task<(string? path, string? error, string? diagnostic)> DownloadOneAsync(
        string dir, string stem, MaterialFileSpec f, System.Threading.CancellationToken token)
    {
        // Own download code path: re-check here, never rely on an earlier check.
        if (!MaterialApplyContract.IsAllowedFileUrl(f.Url, out var uri))
            return (null, "VARIANT_UNAVAILABLE", "url not allowed");

        // A unique .part name keeps concurrent sessions from writing into the same temporary file.
        var part = Path.Combine(dir, stem + "." + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            FetchStatus st;
            using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                st = await _fetcher.FetchAsync(uri!, dst, f.Bytes, token).ConfigureAwait(false);
            if (st == FetchStatus.TooLarge)
                return (null, "DIGEST_MISMATCH", "more bytes than declared");
            if (st == FetchStatus.Timeout)
                return (null, "VARIANT_UNAVAILABLE", "download timed out");
            if (st != FetchStatus.Ok)
                return (null, "VARIANT_UNAVAILABLE", "download failed");

            var fi = new FileInfo(part);
            // Checked after fetch even though the fetcher was given the limit, since a short read
            // reports Ok too.
            if (fi.Length != f.Bytes)
                return (null, "DIGEST_MISMATCH", "byte count " + fi.Length + " != declared " + f.Bytes);
            if (Sha256OfFile(part) != f.Sha256)
                return (null, "DIGEST_MISMATCH", "sha256 mismatch");

            byte[] head = new byte[16];
            int len;
            using (var fs = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read))
                len = fs.Read(head, 0, head.Length);
            var ext = ExtensionForMagic(head, len);
            // Type is decided after the hash passes, so the final name always reflects verified
            // bytes.
            if (ext == null) return (null, "VARIANT_UNAVAILABLE", "not a PNG/JPEG image");

            var final = Path.Combine(dir, stem + ext);
            try
            {
                File.Move(part, final);
                // Clearing part stops the finally block from deleting the file that was just moved
                // into place.
                part = null;
            }
            catch (IOException) when (File.Exists(final))
            {
                // A concurrent session already wrote this digest-named file: use theirs if it verifies.
                // If it does not, replace it with what we just downloaded and verified - leaving the
                // corrupt file in place would make every later TryCacheHit fail verification, delete it,
                // and download the same bytes again, forever.
                if (!VerifyFile(final, f))
                {
                    try { File.Move(part, final, true); part = null; }
                    catch (Exception ex) { _log("material cache file could not be replaced: " + ex.Message); }
                    if (part != null || !VerifyFile(final, f))
                        return (null, "VARIANT_UNAVAILABLE", "cache file is corrupt and cannot be replaced");
                }
            }
            return (final, null, null);
        }
        catch (OperationCanceledException)
        {
            return (null, "VARIANT_UNAVAILABLE", "download timed out");
        }
        catch (Exception ex)
        {
            _log("material download failed: " + ex.Message);
            return (null, "VARIANT_UNAVAILABLE", "download failed");
        }
        finally
        {
            // Any .part left after a failure or cancellation is removed; a delete error is
            // ignored.
            if (part != null) { try { File.Delete(part); } catch { } }
        }
    }
}
