/*
 * Downloads a glTF/GLB model from an http(s) URL into a temp file and imports it into a Rhino
 * document inside an undo record. Execute validates the URL and starts a background sweep of old
 * temp files. It then blocks on DownloadAsync, which runs on the thread pool. Next it runs the
 * import on Rhino's main thread and schedules deferred deletion of the temp file. The download
 * goes through one shared HttpClient whose connect callback refuses hosts that resolve to
 * non-public addresses, and it enforces a time budget, a size cap, a format sniff and an
 * embedded-resources check. The import diffs object ids before and after, rolls back through
 * UndoGuard unless it commits, and renames newly added render content that is unnamed or
 * colliding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RhinoAIRender.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Render;

namespace RhinoAIRender.Agent
{
    public class ImportToolExecutor {
        /// <summary>
        /// Covers headers and body together through a CancellationTokenSource in DownloadAsync,
        /// because the client's own Timeout is set to infinite.
        /// </summary>
        private const int DownloadBudgetSeconds = 120;
        /// <summary>
        /// 200 MiB, that is 209,715,200 bytes, checked against the declared Content-Length and
        /// again by the copy pump while bytes arrive.
        /// </summary>
        private const long MaxDownloadBytes = 200L * 1024 * 1024;
        private const int ConnectTimeoutSeconds = 20;
        /// <summary>
        /// A redirect to another host opens a new connection, which again passes through
        /// GuardedConnectAsync, so redirected targets are vetted too.
        /// </summary>
        private const int MaxRedirects = 5;
        /// <summary>
        /// Shared by the .part files and the final model files; the stale sweep matches on this
        /// prefix.
        /// </summary>
        private const string TempFilePrefix = "rhino_ai_import_";
        /// <summary>
        /// Entries matching the prefix beyond the 300th are left for a later sweep.
        /// </summary>
        private const int MaxSweptTempEntries = 300;
        // Name given to materials/textures that arrive without a usable name.
        private const string ImporterPlaceholderName = "Unnamed";
        /// <summary>
        /// Stem for renamed top-level materials; collisions get numeric suffixes such as "Imported
        /// model 2".
        /// </summary>
        private const string ImportedMaterialStem = "Imported model";
        /// <summary>
        /// Used for top-level textures and for every child content, whatever its root.
        /// </summary>
        private const string ImportedTextureStem = "Imported texture";
        // Cap on per-item failure detail lines so a document with many failing
        // renames cannot flood the log.
        private const int MaxReportedRenameFailures = 8;

        /// <summary>
        /// Builds the single client behind Http; every connection it opens goes through
        /// GuardedConnectAsync.
        /// </summary>
        private static HttpClient CreateHttpClient() {
            var handler = new SocketsHttpHandler {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = MaxRedirects,
                ConnectTimeout = TimeSpan.FromSeconds(ConnectTimeoutSeconds),
            };
            // connect-time enforcement
            handler.ConnectCallback = GuardedConnectAsync;
            ImportModelGuard.ApplyDirectConnectionPolicy(handler);
            // budget enforced via CancellationToken across the response read
            return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Private marker type so IsBlockedAddressFailure can recognise the refusal after
        /// HttpClient wraps it.
        /// </summary>
        private sealed class BlockedAddressException : Exception {
            public BlockedAddressException() : base("address not allowed") { }
        }

        // Resolve the host, refuse if any resolved address is non-public, and connect directly to a vetted IP with the original
        // port so the hostname is never looked up again.
        private static async ValueTask<Stream> GuardedConnectAsync(SocketsHttpConnectionContext context, CancellationToken ct) {
            // The host and port of the connection being opened, which after a redirect are those
            // of the new target.
            string host = context.DnsEndPoint.Host;
            int port = context.DnsEndPoint.Port;

            IPAddress[] addrs;
            // An IP literal skips DNS but still faces the blocked-address check below.
            if (IPAddress.TryParse(host, out var literal)) {
                addrs = new[] { literal };
            } else {
                addrs = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            }
            // An empty resolution is refused like a blocked one instead of falling through to a
            // generic connect error.
            if (addrs == null || addrs.Length == 0) {
                throw new BlockedAddressException();
            }
            // Every address is vetted before any connect attempt, so a host mixing public and
            // non-public addresses is refused outright rather than connected on its public one.
            foreach (var address in addrs) {
                if (ImportModelGuard.IsBlockedAddress(address)) {
                    RhinoApp.WriteLine($"[DesignToolbox] model download blocked: host resolves to a non-public address ({address})");
                    throw new BlockedAddressException();
                }
            }

            Exception last = null;
            // Tries the vetted addresses in resolver order; the first that connects wins, and the
            // returned stream owns the socket, so disposing the stream closes it.
            foreach (var address in addrs) {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try {
                    await socket.ConnectAsync(new IPEndPoint(address, port), ct).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                } catch (OperationCanceledException) {
                    socket.Dispose();
                    throw;
                } catch (Exception ex) {
                    socket.Dispose();
                    last = ex;
                    continue;
                }
            }
            // addrs is non-empty here, so last holds the failure of the final address tried.
            throw last ?? new IOException("could not connect");
        }

        // The guard's exception may arrive wrapped by HttpClient; walk the chain
        // so a blocked target is reported as the generic download failure.
        private static bool IsBlockedAddressFailure(Exception ex) {
            // Follows InnerException only, which is how HttpClient nests the callback's exception.
            for (var cur = ex; cur != null; cur = cur.InnerException) {
                if (cur is BlockedAddressException) return true;
            }
            return false;
        }

        /// <summary>
        /// Four attempts with cumulative waits of 15, 30, 60 and 120 seconds after scheduling.
        /// </summary>
        private static readonly int[] TempFileDeleteBackoffMs = new[] { 15000, 15000, 30000, 60000 };
        /// <summary>
        /// Only files last written over two hours ago are swept, so a download or import still in
        /// progress keeps its file.
        /// </summary>
        private static readonly TimeSpan StaleTempFileAge = TimeSpan.FromHours(2);

        /// <summary>
        /// One static client for all calls, so connection pooling and the guarded handler are
        /// shared.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();

        /// <summary>
        /// Blocks the caller until download and import finish; targetDocSerial is handed to DocPin
        /// to find the document.
        /// </summary>
        public ToolResult Execute(string modelUrl, uint targetDocSerial) {
            if (!ImportModelGuard.TryParseModelUrl(modelUrl, out var uri)) {
                return ToolResult.Fail("model_url must be an absolute http(s) url", "import_bad_url");
            }

            // Fire-and-forget and not awaited; the age cutoff keeps it away from the file this
            // call is about to create.
            SweepStaleTempModels();

            // Task.Run keeps the async continuations off the caller's synchronization context, so
            // blocking on GetResult cannot deadlock waiting for them.
            var download = Task.Run(() => DownloadAsync(uri)).GetAwaiter().GetResult();
            // No temp file survives an error: DownloadAsync deletes its .part in its finally
            // block.
            if (download.Error != null) return download.Error;
            var tempPath = download.Path;

            try {
                // Document changes run on Rhino's main thread; the Invoke returns
                // ImportOnMainThread's ToolResult.
                return RhinoMainThread.Invoke(() => ImportOnMainThread(tempPath, targetDocSerial));
            } finally {
                // Scheduled whether the import succeeded, failed or threw, and deferred rather
                // than deleted immediately.
                ScheduleTempFileDeletion(tempPath);
            }
        }

        // Deferred temp-file deletion on a pooled thread, retried with backoff; on
        // exhaustion it writes one line and stops, and the stale sweep picks it up later.
        private static void ScheduleTempFileDeletion(string path) {
            if (string.IsNullOrEmpty(path)) return;
            // Runs detached; nothing awaits this task or observes its result.
            Task.Run(async () => {
                for (int i = 0; i < TempFileDeleteBackoffMs.Length; i++) {
                    await Task.Delay(TempFileDeleteBackoffMs[i]).ConfigureAwait(false);
                    try {
                        // An already missing file, for example one removed by the sweep, ends the
                        // retries as success.
                        if (!File.Exists(path)) break;
                        File.Delete(path);
                        break;
                    } catch (Exception ex) {
                        // Only the final attempt's failure is logged, and a failure while logging
                        // is swallowed so the background task ends quietly.
                        if (i == TempFileDeleteBackoffMs.Length - 1) {
                            try {
                                RhinoApp.WriteLine(
                                    $"[DesignToolbox] temporary model file could not be deleted " +
                                    $"after {TempFileDeleteBackoffMs.Length} attempts " +
                                    $"({ex.Message}): {path}");
                            } catch {
                            }
                        }
                    }
                }
            });
        }

        // Removes leftover temp model files older than the stale age, in the background.
        private static void SweepStaleTempModels() {
            Task.Run(() => {
                try {
                    var cutoff = DateTime.UtcNow - StaleTempFileAge;
                    var root = new DirectoryInfo(Path.GetTempPath());
                    var scanned = 0;
                    // Top directory only; the wildcard is a first filter and
                    // IsSweepableTempFileName is a second name check.
                    foreach (var file in root.EnumerateFiles($"{TempFilePrefix}*", SearchOption.TopDirectoryOnly)) {
                        // Counts every prefix match, including skipped ones, so enumeration stops
                        // at the 301st entry.
                        if (++scanned > MaxSweptTempEntries) break;
                        try {
                            if (!ImportModelGuard.IsSweepableTempFileName(file.Name)) continue;
                            // Directories and reparse points are skipped, so only plain files are
                            // deleted and no link is followed.
                            if ((file.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) continue;
                            if (file.LastWriteTimeUtc > cutoff) continue;
                            file.Delete();
                        } catch {
                            // skip attribute races and sharing violations silently
                        }
                    }
                } catch {
                    // a sweep that cannot enumerate the temp directory is simply a no-op
                }
            });
        }

        private static ToolResult DownloadFailed() => ToolResult.Fail("model download failed", "import_download_failed");

        // Runs the whole download on the thread-pool under one CancellationToken budget.
        private static async Task<DownloadOutcome> DownloadAsync(Uri uri) {
            // A random 32-hex-digit GUID name keeps concurrent downloads apart; the real extension
            // is assigned only after the format check.
            string part = Path.Combine(Path.GetTempPath(), TempFilePrefix + Guid.NewGuid().ToString("N") + ".part");
            long length = 0;
            // The pump fills this with the first bytes it copies; headLen is smaller when the file
            // is shorter than 32 bytes.
            var head = new byte[32];
            int headLen = 0;
            try {
                // One token spans sending, headers and the body copy; its expiry surfaces as
                // OperationCanceledException, reported below as a timeout.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(DownloadBudgetSeconds)))
                using (var req = new HttpRequestMessage(HttpMethod.Get, uri))
                using (var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false)) {
                    if (!resp.IsSuccessStatusCode) {
                        RhinoApp.WriteLine("[DesignToolbox] model download HTTP " + (int)resp.StatusCode + " — " + uri);
                        return new DownloadOutcome { Error = DownloadFailed() };
                    }
                    var declared = resp.Content.Headers.ContentLength;
                    // A missing or understated Content-Length passes here; the pump's own limit
                    // catches the actual byte count.
                    if (declared.HasValue && declared.Value > MaxDownloadBytes) {
                        return new DownloadOutcome { Error = ToolResult.Fail("model file exceeds the size limit", "import_too_large") };
                    }
                    using (var src = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false))
                    using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true)) {
                        var pump = await ImportDownloadPump.CopyAsync(src, dst, head, MaxDownloadBytes, cts.Token).ConfigureAwait(false);
                        if (pump.TooLarge) {
                            // part is still set here, so the finally block deletes the partial
                            // file.
                            return new DownloadOutcome { Error = ToolResult.Fail("model file exceeds the size limit", "import_too_large") };
                        }
                        length = pump.Total;
                        headLen = pump.HeadLen;
                    }
                }

                // A successful response with no body bytes is rejected before format detection.
                if (length == 0) return new DownloadOutcome { Error = ToolResult.Fail("model download produced an empty file", "import_bad_file") };

                // Trim passes only the bytes read; for example a 10-byte file gives a 10-byte
                // array, not 32 with trailing zeros.
                var format = ImportModelGuard.DetectFormat(Trim(head, headLen));
                var ext = ImportModelGuard.ExtensionFor(format);
                // A format without a known extension is rejected as well as one the import lane
                // does not accept.
                if (!ImportModelGuard.IsAcceptedByImportLane(format) || ext == null) {
                    return new DownloadOutcome { Error = ToolResult.Fail("the downloaded file is not a glTF/GLB model", "import_bad_file") };
                }
                // Reject GLB files that reference external buffers/images instead of embedding them.
                using (var ins = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    var verdict = ImportModelGuard.InspectGlbResources(ins);
                    if (verdict != ImportModelGuard.GlbResourceVerdict.Valid) {
                        RhinoApp.WriteLine("[DesignToolbox] model rejected: GLB " +
                            (verdict == ImportModelGuard.GlbResourceVerdict.ExternalReference
                                ? "references external buffers/images instead of embedding them"
                                : "container or JSON chunk could not be parsed"));
                        return new DownloadOutcome { Error = ToolResult.Fail("the downloaded file is not a glTF/GLB model", "import_bad_file") };
                    }
                }

                // A fresh GUID name carries the extension of the detected format, so doc.Import
                // gets a path matching the content.
                string finalPath = Path.Combine(Path.GetTempPath(), TempFilePrefix + Guid.NewGuid().ToString("N") + ext);
                File.Move(part, finalPath);
                // Clearing part tells the finally block the file now lives at finalPath and must
                // not be deleted.
                part = null;
                return new DownloadOutcome { Path = finalPath };
            } catch (Exception ex) when (IsBlockedAddressFailure(ex)) {
                return new DownloadOutcome { Error = DownloadFailed() };
            } catch (OperationCanceledException ex) {
                if (ex.InnerException != null) {
                    RhinoApp.WriteLine("[DesignToolbox] model download aborted; last stream fault: " + ex.InnerException.Message);
                }
                return new DownloadOutcome { Error = ToolResult.Fail("model download timed out", "import_download_timeout") };
            } catch (Exception ex) {
                RhinoApp.WriteLine("[DesignToolbox] model download failed: " + ex.Message);
                return new DownloadOutcome { Error = DownloadFailed() };
            } finally {
                if (part != null) { try { File.Delete(part); } catch { /* best effort cleanup */ } }
            }
        }

        /// <summary>
        /// Exactly one field is set: Path on success, Error on failure.
        /// </summary>
        private struct DownloadOutcome {
            public string Path;
            public ToolResult Error;
        }

        /// <summary>
        /// The core reports rollback and record-close outcomes through ref parameters set in its
        /// finally block; rollback is applied to the result first, then record-close. If DocPin
        /// fails, the defaults leave the result unchanged.
        /// </summary>
        private static ToolResult ImportOnMainThread(string path, uint targetDocSerial) {
            var rollback = default(UndoGuard.RollbackResult);
            var recordClosed = true;
            return UndoGuard.ApplyRecordCloseFailure(
                UndoGuard.ApplyRollbackFailure(
                    ImportOnMainThreadCore(path, targetDocSerial, ref rollback, ref recordClosed),
                    rollback),
                recordClosed);
        }

        private static ToolResult ImportOnMainThreadCore(string path, uint targetDocSerial, ref UndoGuard.RollbackResult rollback, ref bool recordClosed) {
            RhinoDoc doc;
            // Returns before any undo record exists, so nothing needs closing or rolling back.
            if (!DocPin.TryEnter(targetDocSerial, out doc, out var pinFailure)) return pinFailure;

            // Taken before the import; the diff afterwards is the only test of which objects the
            // import created.
            var beforeIds = SnapshotObjectIds(doc);
            uint undoSerial = UndoGuard.BeginUndoRecordWithRecovery(doc, "AI: import model", out var undoError);
            // Refuses to touch the document without an undo record, because rollback on failure
            // depends on one.
            if (!UndoGuard.CanMutate(undoSerial)) {
                RhinoApp.WriteLine("[DesignToolbox] refused to import the model: Rhino did not open an undo record, so the import could not be rolled back on failure. Check that undo is enabled in Rhino options. " + undoError);
                return UndoGuard.UndoUnavailable();
            }
            bool committed = false;
            // Used by RollbackIfChanged only when the import does not commit.
            var preState = UndoGuard.Snapshot(doc);
            try {
                var preContent = TrySnapshotRenderContent(doc);
                // The boolean is not trusted alone; the object diff below decides the outcome.
                bool ok = doc.Import(path);
                var created = new List<string>();
                int meshCount = 0;
                foreach (var obj in EnumerateObjects(doc)) {
                    if (obj == null || beforeIds.Contains(obj.Id)) continue;
                    created.Add(obj.Id.ToString());
                    if (obj.ObjectType == ObjectType.Mesh) meshCount++;
                }
                // With nothing created, ok only chooses which failure is reported:
                // imported-but-empty versus import-failed.
                if (created.Count == 0) {
                    return ok
                        ? ToolResult.Fail("the model file imported no geometry", "import_nothing_created")
                        : ToolResult.Fail("the model file could not be imported", "import_failed");
                }
                if (!ok) {
                    RhinoApp.WriteLine($"[DesignToolbox] model import reported failure but {created.Count} object(s) appeared; treating the object diff as authoritative.");
                }
                // Runs inside the same undo record, so the renames are undone together with the
                // import.
                DeduplicateImportedContentNames(doc, preContent);
                doc.Views.Redraw();
                // Set only after every step; any throw or early return before this line leads to a
                // rollback in finally.
                committed = true;
                return new ToolResult {
                    ok = true,
                    objectIds = created,
                    summary = $"Imported {created.Count} object(s) ({meshCount} mesh) into the document; imported model geometry is mesh, not NURBS surfaces.",
                };
            } catch (Exception ex) {
                RhinoApp.WriteLine("[DesignToolbox] model import failed: " + ex.Message);
                return ToolResult.Fail("model import failed", "import_failed");
            } finally {
                // The record is closed on success too; whether it closed is passed to the rollback
                // and reported through recordClosed.
                bool closed = UndoGuard.EndUndoRecordChecked(doc, undoSerial);
                recordClosed = closed;
                if (!committed) {
                    rollback = UndoGuard.RollbackIfChanged(doc, preState, undoSerial, closed);
                }
            }
        }

        // Records the render content present before the import so only newly added
        // content is renamed. A failed snapshot means nothing is renamed.
        private static RenderContentSnapshot TrySnapshotRenderContent(RhinoDoc doc) {
            // The returned null is what DeduplicateImportedContentNames reads as "rename nothing".
            try {
                var snapshot = new RenderContentSnapshot();
                // Shared across materials and textures so content reachable from several roots is
                // recorded once and recursion stops on revisits.
                var visited = new HashSet<Guid>();
                foreach (var material in doc.RenderMaterials) CollectContent(material, visited, snapshot);
                foreach (var texture in doc.RenderTextures) CollectContent(texture, visited, snapshot);
                return snapshot;
            }
            catch (Exception ex) {
                RhinoApp.WriteLine(
                    "[DesignToolbox] imported render content will not be renamed: the pre-import snapshot failed (" +
                    ex.Message + ").");
                return null;
            }
        }

        private sealed class RenderContentSnapshot {
            public readonly HashSet<Guid> Ids = new HashSet<Guid>();
            /// <summary>
            /// Case-insensitive, so "Wood" and "wood" count as the same name.
            /// </summary>
            public readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        private static void CollectContent(RenderContent content, HashSet<Guid> visited, RenderContentSnapshot snapshot) {
            if (content == null || !visited.Add(content.Id)) return;
            snapshot.Ids.Add(content.Id);
            if (!string.IsNullOrWhiteSpace(content.Name)) snapshot.Names.Add(content.Name);
            for (var child = content.FirstChild; child != null; child = child.NextSibling) {
                CollectContent(child, visited, snapshot);
            }
        }

        private readonly struct PlannedRename {
            public readonly RenderContent Content;
            public readonly string NewName;
            public PlannedRename(RenderContent content, string newName) { Content = content; NewName = newName; }
        }

        // Planning is separated from committing so a planning throw can never follow a committed rename.
        private static void DeduplicateImportedContentNames(RhinoDoc doc, RenderContentSnapshot before) {
            // Without a snapshot, new and old content cannot be told apart, so nothing is renamed.
            if (before == null) return;
            List<PlannedRename> plan;
            try {
                plan = PlanImportedRenames(doc, before);
            } catch (Exception ex) {
                RhinoApp.WriteLine("[DesignToolbox] imported render content was left as-is: rename planning failed (" +
                    ex.Message + "); nothing was renamed.");
                return;
            }
            if (plan.Count == 0) return;
            int renamed = 0;
            int committed = 0;
            var commitFailures = new List<string>();
            foreach (var item in plan) {
                // Each commit is isolated so one failing item never skips the remaining plans.
                bool began = false;
                bool changed = false;
                try {
                    // EndChange is called only when BeginChange succeeded, keeping the pair
                    // balanced even when setting the name throws.
                    item.Content.BeginChange(RenderContent.ChangeContexts.Program);
                    began = true;
                    item.Content.Name = item.NewName;
                    changed = true;
                } catch (Exception ex) {
                    commitFailures.Add(DescribeRenameFailure(item.Content, ex));
                } finally {
                    if (began) {
                        try {
                            item.Content.EndChange();
                            // committed counts names set whose EndChange also succeeded; renamed
                            // counts names set regardless, so renamed is never below committed.
                            if (changed) committed++;
                        } catch (Exception ex) {
                            commitFailures.Add(DescribeRenameFailure(item.Content, ex));
                        }
                    }
                }
                if (changed) renamed++;
            }
            if (commitFailures.Count == 0) return;
            // With 11 failures, the first 8 are joined and "; +3 more" is appended.
            var shown = commitFailures.Count <= MaxReportedRenameFailures
                ? string.Join("; ", commitFailures)
                : string.Join("; ", commitFailures.GetRange(0, MaxReportedRenameFailures)) +
                    "; +" + (commitFailures.Count - MaxReportedRenameFailures) + " more";
            RhinoApp.WriteLine("[DesignToolbox] imported render content renaming had failures: " +
                plan.Count + " planned, " + renamed + " renamed, " + committed + " committed, " +
                commitFailures.Count + " failed [" + shown + "]; some imported content may still share a name.");
        }

        private static string DescribeRenameFailure(RenderContent content, Exception ex) {
            string id;
            // Reading Id can itself throw, so the description falls back rather than masking the
            // original failure.
            try { id = content == null ? "<null>" : content.Id.ToString(); } catch { id = "<unavailable>"; }
            return id + ": " + ex.Message;
        }

        // Walks the same roots as the pre-import snapshot and plans names for content not seen before.
        private static List<PlannedRename> PlanImportedRenames(RhinoDoc doc, RenderContentSnapshot before) {
            var plan = new List<PlannedRename>();
            // Starts with every pre-import name and grows with each name kept or planned, so
            // planned names never collide with each other.
            var taken = new HashSet<string>(before.Names, StringComparer.OrdinalIgnoreCase);
            var visited = new HashSet<Guid>();
            foreach (var material in doc.RenderMaterials) {
                PlanTree(material, ImportedMaterialStem, before, visited, taken, plan);
            }
            foreach (var texture in doc.RenderTextures) {
                PlanTree(texture, ImportedTextureStem, before, visited, taken, plan);
            }
            return plan;
        }

        private static void PlanTree(RenderContent content, string stem, RenderContentSnapshot before, HashSet<Guid> visited, HashSet<string> taken, List<PlannedRename> plan) {
            if (content == null || !visited.Add(content.Id)) return;
            // Pre-existing content keeps its name, but its children are still walked since an
            // import can add new children under it.
            if (!before.Ids.Contains(content.Id)) PlanOne(content, stem, taken, plan);
            for (var child = content.FirstChild; child != null; child = child.NextSibling) {
                // Children always take the texture stem, even under a material; an unnamed child
                // of a new material becomes "Imported texture" or a numbered variant.
                PlanTree(child, ImportedTextureStem, before, visited, taken, plan);
            }
        }

        // Renames only unnamed (null/blank/"Unnamed") or colliding names; other names are kept and reserved.
        private static void PlanOne(RenderContent content, string stem, HashSet<string> taken, List<PlannedRename> plan) {
            var name = content.Name;
            // A name that is non-blank, not the placeholder and not yet taken is kept and
            // reserved, so later imported content with that same name gets renamed instead.
            if (!(string.IsNullOrWhiteSpace(name) || string.Equals(name, ImporterPlaceholderName, StringComparison.OrdinalIgnoreCase) || taken.Contains(name))) {
                taken.Add(name);
                return;
            }
            var candidate = stem;
            // With "Imported model" and "Imported model 2" taken, the loop settles on "Imported
            // model 3".
            for (var suffix = 2; taken.Contains(candidate); suffix++) candidate = stem + " " + suffix;
            taken.Add(candidate);
            plan.Add(new PlannedRename(content, candidate));
        }

        private static HashSet<Guid> SnapshotObjectIds(RhinoDoc doc) {
            var ids = new HashSet<Guid>();
            foreach (var obj in EnumerateObjects(doc)) {
                if (obj != null) ids.Add(obj.Id);
            }
            return ids;
        }

        private static IEnumerable<RhinoObject> EnumerateObjects(RhinoDoc doc) {
            // Includes locked, hidden, reference and light objects so the before/after diff
            // catches everything the import adds; deleted objects and grips are excluded.
            var settings = new ObjectEnumeratorSettings {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true,
                ActiveObjects = true,
                ReferenceObjects = true,
                DeletedObjects = false,
                IncludeLights = true,
                IncludeGrips = false,
            };
            return doc.Objects.GetObjectList(settings);
        }

        private static byte[] Trim(byte[] buf, int len) {
            // A full head (32 bytes) is returned as is; a shorter one is copied to an array of
            // exactly len bytes.
            if (len >= buf.Length) return buf;
            var copy = new byte[len];
            Array.Copy(buf, copy, len);
            return copy;
        }
    }
}
