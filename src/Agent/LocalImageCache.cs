using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Disk cache of preview images under Root, one flat file per canonical URL named "&lt;64 lower
    /// hex&gt;&lt;ext&gt;". All public members swallow failures and report them as false, null or
    /// zero rather than throwing.
    /// </summary>
    public static class LocalImageCache
    {
        /// <summary>
        /// Budget for the whole store is 500 MiB (524,288,000 bytes); eviction trims to 90% of it,
        /// 471,859,200 bytes.
        /// </summary>
        public const long MaxTotalBytes = 500L * 1024L * 1024L;
        /// <summary>
        /// Per-image ceiling of 20 MiB, enforced both while streaming a download and again in Put.
        /// </summary>
        public const long MaxItemBytes = 20L * 1024L * 1024L;

        const double EvictTargetRatio = 0.9;
        const int EvictThrottleMs = 60000;
        const int DownloadBudgetSeconds = 60;
        const int ConnectTimeoutSeconds = 15;
        const int MaxRedirects = 5;
        const int KeyLength = 64;

        /// <summary>
        /// Environment.TickCount64 of the last eviction pass; 0 means no pass has run yet in this
        /// process.
        /// </summary>
        static long _lastEvictTicks;
        static readonly object EvictLock = new object();
        static readonly Lazy<HttpClient> Http = new Lazy<HttpClient>(CreateHttpClient);

        static string _rootOverride;
        static string _legacyRootOverride;
        /// <summary>
        /// Set to 1 by the first SweepLegacyInBackground call; Interlocked.Exchange makes the sweep
        /// run at most once.
        /// </summary>
        static int _legacySwept;

        // Version segment under the LocalAppData cache root; a new version starts with an empty store.
        const string CacheVersionSegment = "v2";

        public static string Root
        {
            get
            {
                // Test override wins.
                var over = Volatile.Read(ref _rootOverride);
                // Any non-null override replaces the LocalAppData path, including for Stats, Clear
                // and eviction.
                if (over != null) return over;
                try
                {
                    // LocalApplicationData (%LOCALAPPDATA%) is user-scoped and stable across sessions.
                    var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // Null Root disables every cache operation instead of writing into a relative
                    // directory.
                    if (string.IsNullOrEmpty(lad)) return null;
                    return Path.Combine(lad, "DesignToolbox", "cache", "images", CacheVersionSegment);
                }
                catch { return null; }
            }
        }

        // Unversioned legacy cache directory whose flat cache-named files are swept by SweepLegacy().
        // Returns null when a root-only test override is active.
        internal static string LegacyRoot
        {
            get
            {
                var over = Volatile.Read(ref _legacyRootOverride);
                if (over != null) return over;
                // The root-only test override means the env points at a temp root; the real legacy
                // store must not bleed into it, so the legacy path is gated on the same override.
                if (Volatile.Read(ref _rootOverride) != null) return null;
                try
                {
                    var ad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (string.IsNullOrEmpty(ad)) return null;
                    return Path.Combine(ad, "DesignToolbox", "cache", "images");
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Clears the legacy override as well, so a prior SetRootsForTests cannot leak a legacy
        /// path into the next test.
        /// </summary>
        internal static void SetRootForTests(string path)
        {
            Volatile.Write(ref _rootOverride, path);
            // A null legacy override hides the real legacy store during the root-only test window;
            // only SetRootsForTests simulates a populated legacy cache.
            Volatile.Write(ref _legacyRootOverride, null);
        }

        internal static void SetRootsForTests(string root, string legacy)
        {
            Volatile.Write(ref _rootOverride, root);
            Volatile.Write(ref _legacyRootOverride, legacy);
        }

        // scheme/host lowercased by Uri parsing; KeyFor hashes only this form.
        public static string CanonicalizeUrl(string url)
        {
            // Null for blank, relative or non-http(s) input; KeyFor and Put then refuse the URL.
            if (string.IsNullOrWhiteSpace(url)) return null;
            Uri u;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
            try { return u.GetLeftPart(UriPartial.Path); } catch { return null; }
        }

        // Lower-case SHA256 of the canonical URL bytes (UTF-8). Null when
        // CanonicalizeUrl can't accept the input.
        public static string KeyFor(string url)
        {
            var canon = CanonicalizeUrl(url);
            if (canon == null) return null;
            try
            {
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canon));
                    // 32 hash bytes at two hex characters each give exactly KeyLength (64)
                    // characters, matching IsCacheFileName.
                    var sb = new StringBuilder(KeyLength);
                    foreach (var b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return null; }
        }

        // ".jpg" | ".png" | ".webp" | null, decided by the sniffed bytes only.
        public static string ExtensionFromSniff(byte[] bytes)
        {
            switch (SniffImageContentType(bytes))
            {
                case "image/jpeg": return ".jpg";
                case "image/png":  return ".png";
                case "image/webp": return ".webp";
                default:           return null;
            }
        }

        // Sniff wins, then the normalized content type, then the canonical URL extension, else null.
        public static string ExtensionFor(byte[] bytes, string contentType, string url)
        {
            // Declared content type is consulted only when the bytes match none of the three
            // signatures.
            var sniffed = SniffImageContentType(bytes) ?? NormalizeContentType(contentType);
            if (sniffed == "image/jpeg") return ".jpg";
            if (sniffed == "image/png") return ".png";
            if (sniffed == "image/webp") return ".webp";
            // URL extension is the last fallback; ".jpeg" is folded into ".jpg" so only the three
            // known extensions can come back.
            var canon = CanonicalizeUrl(url);
            if (canon != null)
            {
                string uext = null;
                try { uext = Path.GetExtension(canon)?.ToLowerInvariant(); } catch { }
                if (uext == ".jpg" || uext == ".jpeg") return ".jpg";
                if (uext == ".png") return ".png";
                if (uext == ".webp") return ".webp";
            }
            return null;
        }

        // Keep only the MIME type, drop any "; charset=..." suffix and the
        // non-standard image/jpg alias so the result is comparable against
        // the small set of formats we accept.
        static string NormalizeContentType(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType)) return null;
            var ct = contentType.Trim();
            var semi = ct.IndexOf(';');
            if (semi >= 0) ct = ct.Substring(0, semi);
            ct = ct.Trim().ToLowerInvariant();
            if (ct == "image/jpg") return "image/jpeg";
            return ct;
        }

        // PNG: 89 50 4E 47 0D 0A 1A 0A; JPEG: FF D8 FF; WebP: "RIFF"+size+"WEBP".
        public static string SniffImageContentType(byte[] b)
        {
            if (b == null) return null;
            if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
                && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A) return "image/png";
            if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
            // WebP check skips bytes 4-7, the RIFF chunk size, and needs "RIFF" at 0 and "WEBP" at
            // 8.
            if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
                && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
            return null;
        }

        // <64-lower-hex><known extension> and nothing else.
        public static bool IsCacheFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var ext in KnownExtensions)
            {
                // The length equality forces exactly 64 characters before the extension, so names
                // such as "<key>.<guid>.tmp" never match.
                if (name.Length == KeyLength + ext.Length
                    && string.CompareOrdinal(name, KeyLength, ext, 0, ext.Length) == 0)
                    return IsLowerHex(name, 0, KeyLength);
            }
            return false;
        }

        static readonly string[] KnownExtensions = new[] { ".jpg", ".png", ".webp" };

        static bool IsLowerHex(string s, int start, int count)
        {
            for (int i = start; i < start + count; i++)
            {
                char c = s[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }

        // O(1) probe across the known extensions.
        public static bool TryGetPath(string url, out string path)
        {
            path = null;
            try
            {
                var root = Root;
                var key = KeyFor(url);
                if (root == null || key == null) return false;
                // Probes in KnownExtensions order; the first existing file wins when one key
                // exists with several extensions.
                foreach (var ext in KnownExtensions)
                {
                    var candidate = Path.Combine(root, key + ext);
                    if (File.Exists(candidate))
                    {
                        path = candidate;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // Bare "<64-hex><ext>" name (never a path) of the cached image, or null on a miss.
        public static string TryGetFileName(string url)
        {
            string path;
            if (!TryGetPath(url, out path)) return null;
            try { return Path.GetFileName(path); } catch { return null; }
        }

        // Atomic finalize: write to a unique sibling temp file, File.Move into
        // the final name so concurrent readers never see a partial file.
        // Refuses blank, oversize, or unsniffable bytes and never touches an existing final file.
        public static bool Put(string url, byte[] bytes, string contentType = null)
        {
            string temp = null;
            try
            {
                var root = Root;
                var key = KeyFor(url);
                if (root == null || key == null) return false;
                if (bytes == null || bytes.Length == 0 || bytes.Length > MaxItemBytes) return false;
                // Extension comes only from the sniffed bytes, so a non-image body is refused
                // whatever contentType says.
                var ext = ExtensionFromSniff(bytes);
                if (ext == null) return false;
                var final = Path.Combine(root, key + ext);
                // An existing final file counts as success and is never rewritten; eviction is
                // also skipped on this path.
                if (File.Exists(final)) return true;
                Directory.CreateDirectory(root);
                // The random GUID keeps concurrent writers of the same key off each other's temp
                // file, and the ".tmp" name falls outside IsCacheFileName, so enumeration never
                // sees it.
                temp = Path.Combine(root, key + "." + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(temp, bytes);
                try
                {
                    // Rename publishes the whole file at once; temp is cleared only after success
                    // so finally deletes leftovers.
                    File.Move(temp, final, overwrite: true);
                    temp = null;
                }
                catch (IOException) when (File.Exists(final))
                {
                    // Lost the race to another writer; same key holds the same bytes, drop ours.
                }
                catch (UnauthorizedAccessException) when (File.Exists(final))
                {
                    // Windows can surface a lost rename race as an access denial. The final file now exists, so drop ours.
                }
                // Eviction runs only after a new file is stored and is throttled inside
                // MaybeEvict.
                MaybeEvict();
                return true;
            }
            catch { return false; }
            finally
            {
                if (temp != null) { try { File.Delete(temp); } catch { } }
            }
        }

        public static void PutInBackground(string url, byte[] bytes, string contentType = null)
        {
            if (bytes == null || bytes.Length == 0) return;
            // Fire-and-forget: the Put result and any failure are dropped.
            try { Task.Run(() => Put(url, bytes, contentType)); } catch { }
        }

        // Idempotent on disk hit; downloads and banks on miss through the shared SSRF-guarded client.
        public static async Task<bool> EnsureFromUrlAsync(string url)
        {
            try
            {
                if (Root == null || KeyFor(url) == null) return false;
                if (TryGetPath(url, out _)) return true;
                // Network access needs ImportModelGuard.TryParseModelUrl to accept the URL, beyond
                // the http(s) check in KeyFor.
                if (!ImportModelGuard.TryParseModelUrl(url, out var uri)) return false;

                byte[] buffered;
                string contentType;
                // A single 60 s budget covers headers and the whole body; the HttpClient itself
                // has an infinite Timeout.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(DownloadBudgetSeconds)))
                using (var req = new HttpRequestMessage(HttpMethod.Get, uri))
                using (var resp = await Http.Value.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return false;
                    // A declared length over the limit is refused before reading; a missing or
                    // false length is still capped by the read loop below.
                    if (resp.Content.Headers.ContentLength is long declared && declared > MaxItemBytes) return false;
                    contentType = resp.Content.Headers.ContentType?.MediaType;
                    using (var src = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false))
                    using (var buffer = new MemoryStream())
                    {
                        var chunk = new byte[81920];
                        while (true)
                        {
                            var n = await src.ReadAsync(chunk, 0, chunk.Length, cts.Token).ConfigureAwait(false);
                            if (n <= 0) break;
                            // Checked before writing, so the buffer never grows past MaxItemBytes
                            // even when the server sends more than declared.
                            if (buffer.Length + n > MaxItemBytes) return false;
                            buffer.Write(chunk, 0, n);
                        }
                        buffered = buffer.ToArray();
                    }
                }

                // contentType is passed on, but Put still decides the extension from the bytes
                // alone.
                return Put(url, buffered, contentType);
            }
            catch { return false; }
        }

        public struct CacheStats
        {
            public int Count;
            public long Bytes;
        }

        public static CacheStats Stats()
        {
            var stats = new CacheStats();
            try
            {
                foreach (var fi in EnumerateCacheFiles())
                {
                    stats.Count++;
                    try { stats.Bytes += fi.Length; } catch { }
                }
            }
            catch { }
            return stats;
        }

        public static int Clear()
        {
            int removed = 0;
            try
            {
                foreach (var fi in EnumerateCacheFiles())
                {
                    try { fi.Delete(); removed++; } catch { }
                }
            }
            catch { }
            return removed;
        }

        // Removes cache-shaped flat files (IsCacheFileName) directly under LegacyRoot. Returns the
        // count of deleted files. No-op when there is no legacy root, and when the legacy root IS the
        // cache root (it would otherwise sweep the live store). Never throws.
        internal static int SweepLegacy()
        {
            int removed = 0;
            try
            {
                var legacy = LegacyRoot;
                if (string.IsNullOrEmpty(legacy)) return 0;
                var root = Root;
                // Guards against the legacy path resolving to the live store, which would delete
                // current cache files.
                if (root != null && SamePath(root, legacy)) return 0;
                DirectoryInfo dir;
                try { dir = new DirectoryInfo(legacy); if (!dir.Exists) return 0; }
                catch { return 0; }
                var files = dir.EnumerateFiles("*", SearchOption.TopDirectoryOnly);
                foreach (var fi in files)
                {
                    try
                    {
                        if (!IsCacheFileName(fi.Name)) continue;
                        // Directories and reparse points with cache-shaped names are skipped so
                        // links are never followed into other data.
                        if ((fi.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) continue;
                        fi.Delete();
                        removed++;
                    }
                    catch { }
                }
            }
            catch { }
            return removed;
        }

        // One sweep per process.
        public static void SweepLegacyInBackground()
        {
            if (Interlocked.Exchange(ref _legacySwept, 1) != 0) return;
            try { Task.Run(() => SweepLegacy()); } catch { }
        }

        // Compare full paths case-insensitively, ignoring trailing separators.
        static bool SamePath(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // Shared cache-file enumerator: every cache-shaped (IsCacheFileName) regular file directly under
        // Root, with directories and reparse points excluded. Yields only when Root exists; failures
        // mid-enumeration are swallowed and stop the walk.
        static IEnumerable<FileInfo> EnumerateCacheFiles()
        {
            var root = Root;
            if (root == null) yield break;
            DirectoryInfo dir;
            try { dir = new DirectoryInfo(root); if (!dir.Exists) yield break; }
            catch { yield break; }
            IEnumerator<FileInfo> it;
            // Enumeration is driven by hand because yield return cannot sit inside a try with a
            // catch; each MoveNext is wrapped on its own instead.
            try { it = dir.EnumerateFiles("*", SearchOption.TopDirectoryOnly).GetEnumerator(); }
            catch { yield break; }
            using (it)
            {
                while (true)
                {
                    FileInfo fi;
                    try { if (!it.MoveNext()) break; fi = it.Current; }
                    catch { break; }
                    if (fi == null) continue;
                    bool ok;
                    try { ok = IsCacheFileName(fi.Name) && (fi.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0; }
                    catch { ok = false; }
                    if (ok) yield return fi;
                }
            }
        }

        static void MaybeEvict()
        {
            try
            {
                var now = Environment.TickCount64;
                var last = Interlocked.Read(ref _lastEvictTicks);
                // unchecked subtraction keeps the elapsed time right across tick wraparound; one
                // pass at most per 60 s.
                if (last != 0 && unchecked(now - last) < EvictThrottleMs) return;
                // Only the thread that wins the CAS evicts; the others return without waiting.
                if (Interlocked.CompareExchange(ref _lastEvictTicks, now, last) != last) return;
                EvictIfOverBudget();
            }
            catch { }
        }

        internal static void EvictIfOverBudget()
        {
            lock (EvictLock)
            {
                try
                {
                    var files = new List<FileInfo>();
                    long total = 0;
                    foreach (var fi in EnumerateCacheFiles())
                    {
                        files.Add(fi);
                        try { total += fi.Length; } catch { }
                    }
                    // At or under budget nothing is deleted.
                    if (total <= MaxTotalBytes) return;

                    files.Sort((a, b) =>
                    {
                        // Files whose time cannot be read sort as oldest and are deleted first.
                        DateTime ta; try { ta = a.LastWriteTimeUtc; } catch { ta = DateTime.MinValue; }
                        DateTime tb; try { tb = b.LastWriteTimeUtc; } catch { tb = DateTime.MinValue; }
                        return ta.CompareTo(tb);
                    });

                    // Evict oldest first down to 90% of budget so the next Put doesn't immediately evict again.
                    long target = (long)(MaxTotalBytes * EvictTargetRatio);
                    foreach (var fi in files)
                    {
                        if (total <= target) break;
                        long size;
                        try { size = fi.Length; } catch { size = 0; }
                        // total drops only on a successful delete, so a locked file is passed over
                        // and the loop goes on to newer files.
                        try { fi.Delete(); total -= size; } catch { }
                    }
                }
                catch { }
            }
        }

        static HttpClient CreateHttpClient()
        {
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = MaxRedirects,
                ConnectTimeout = TimeSpan.FromSeconds(ConnectTimeoutSeconds)
            };
            // Every connection, redirects included, goes through the address check, because the
            // handler follows up to 5 redirects itself.
            handler.ConnectCallback = (context, ct) => GuardedConnectAsync(context, ct);
            ImportModelGuard.ApplyDirectConnectionPolicy(handler);
            return new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        // SSRF guard: every resolved address (or the parsed literal) is checked and only the validated
        // address set is connected, closing DNS rebinding on this download path.
        static async ValueTask<Stream> GuardedConnectAsync(SocketsHttpConnectionContext context, CancellationToken ct)
        {
            var host = context.DnsEndPoint.Host;
            var port = context.DnsEndPoint.Port;

            IPAddress[] addrs;
            if (IPAddress.TryParse(host, out var literal))
            {
                addrs = new[] { literal };
            }
            else
            {
                addrs = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            }
            // An empty resolution is treated as blocked, not as a connection failure.
            if (addrs == null || addrs.Length == 0) throw new IOException("address not allowed");
            // All addresses are vetted before any connect, so one blocked address rejects the
            // whole host.
            foreach (var ip in addrs)
                if (ImportModelGuard.IsBlockedAddress(ip)) throw new IOException("address not allowed");

            Exception last = null;
            foreach (var addr in addrs)
            {
                var socket = new System.Net.Sockets.Socket(addr.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    // Connects to the vetted IP directly, so no second DNS lookup can swap in
                    // another address.
                    await socket.ConnectAsync(new IPEndPoint(addr, port), ct).ConfigureAwait(false);
                    return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                }
                catch (OperationCanceledException) { socket.Dispose(); throw; }
                catch (Exception ex) { socket.Dispose(); last = ex; }
            }
            throw last ?? new IOException("could not connect");
        }
    }
}
