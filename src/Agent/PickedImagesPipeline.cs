using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Pure pipeline that converts a list of picked paths into uploaded URLs, in order,
    /// with bounded fan-out. Every I/O and per-file step is an injected delegate so the whole
    /// thing is testable without Rhino, a UI thread, or the network. A per-file error never
    /// aborts the run; it is only counted in the outcome.
    /// </summary>
    internal sealed class PickedImagesPipeline
    {
        internal const int PreviewConcurrency = 3;
        internal const int UploadConcurrency = 3;
        /// <summary>
        /// 10L keeps the product in long arithmetic; the cap is 10 × 1024 × 1024 = 10,485,760
        /// bytes, and a file of exactly that size still passes.
        /// </summary>
        internal const long MaxFileBytes = 10L * 1024 * 1024;
/// <summary>
/// Upload has no default, so leaving it unset turns every readable file into a Failed item rather
/// than an exception out of Run.
/// </summary>
internal Func<byte[], string, UploadCommitResult> Upload { get; set; }

        internal Func<string, PickedFile> ReadFile { get; set; } = ReadFromDisk;
        internal Func<byte[], string> MakePreview { get; set; } = AttachImageCodec.PreviewFromBytes;
        internal Func<byte[], string, PreparedImage> Prepare { get; set; }
            = (b, ct) => AttachImageCodec.PrepareForUpload(b, ct, AttachImageCodec.RecompressForUpload);
        internal Action<string, byte[], string> CachePut { get; set; }
        internal Action<string> Log { get; set; }
        /// <summary>Receives the picked count and each preview as it is made. Optional;
        /// when null no previews are produced.</summary>
        internal AttachProgressReporter Progress { get; set; }

        /// <summary>
        /// Returns counts plus URL arrays in picked order; null or empty paths give an empty
        /// outcome without calling Progress, ReadFile or Upload.
        /// </summary>
        internal PickedImagesOutcome Run(IReadOnlyList<string> paths)
        {
            var outcome = new PickedImagesOutcome();
            // A null list is treated as zero paths, so Run never throws on it.
            int n = paths?.Count ?? 0;
            if (n == 0) return outcome;

            AttachProgressReporter progress = Progress;
            if (progress != null) progress.Picked(n);

            // ---- Stage 1: preview (scheduled regardless of upload outcome). ----
            // Read each file and emit its preview with bounded concurrency BEFORE the upload
            // fan-out, so the thumbnails are on screen before any upload finishes. Per-file
            // failures are absorbed inside the map; the rest proceed.
            var early = new PickedFileStatus?[n];
            // Without a progress reporter the preview stage is skipped entirely and early stays
            // all-null, so every file is read once in the upload stage.
            if (progress != null)
            {
                early = OrderedParallel.Map(paths, PreviewConcurrency, (path, i) =>
                {
                    var file = SafeRead(path);
                    if (file.Status == PickedFileStatus.Ok && MakePreview != null)
                    {
                        // A throwing preview only loses that thumbnail; the file still goes on to
                        // upload.
                        string dataUrl = null; try { dataUrl = MakePreview(file.Bytes); } catch { dataUrl = null; }
                        if (dataUrl != null) progress.Preview(i, dataUrl);
                    }
                    // The read status is kept so the upload stage can skip files already known to
                    // be bad without reading them again.
                    return (PickedFileStatus?)file.Status;
                });
            }

            var results = OrderedParallel.Map(paths, UploadConcurrency, (path, i) =>
            {
                // Only a known non-Ok status short-circuits; Ok or null still rereads the file
                // here, because the preview stage does not keep the bytes.
                if (early[i] != null && early[i].Value != PickedFileStatus.Ok) return new ItemResult { Status = early[i].Value };
                var file = SafeRead(path);
                if (file.Status != PickedFileStatus.Ok)
                    return new ItemResult { Status = file.Status };

                // We already have the bytes -- downscale + recompress them in memory and
                // upload exactly those bytes. If Prepare fails or yields nothing, the original
                // bytes are uploaded instead.
                try
                {
                    PreparedImage prepared = null;
                    // A throwing Prepare is treated like one that returned nothing, so the
                    // original bytes are uploaded instead.
                    try { prepared = Prepare?.Invoke(file.Bytes, file.ContentType); } catch { prepared = null; }
                    if (prepared == null || prepared.Bytes == null || prepared.Bytes.Length == 0)
                        prepared = new PreparedImage(file.Bytes, file.ContentType, false);

                    if (Upload == null) throw new InvalidOperationException("no uploader");
UploadCommitResult commit = Upload(prepared.Bytes, prepared.ContentType);
// A null commit is thrown so it lands in the catch below and is counted as Failed, never as Ok
// with no URL.
if (commit == null) throw new InvalidOperationException("upload commit returned no url");
// The cache write uses the exact bytes that were uploaded; a cache failure does not undo a
// successful upload.
try { CachePut?.Invoke(commit.CanonicalUrl, prepared.Bytes, prepared.ContentType); } catch { }
return new ItemResult { Status = PickedFileStatus.Ok, Url = commit.Url, CanonicalUrl = commit.CanonicalUrl };
                }
                catch (Exception ex)
                {
                    SafeLog("[DesignToolbox] image upload failed: " + ex.Message);
                    return new ItemResult { Status = PickedFileStatus.Failed };
                }
            });

            // Results come back in path order, so the URLs keep picked order with failed items
            // dropped; urls and canonicals stay index-aligned.
            var urls = new List<string>(n);
            var canonicals = new List<string>(n);
            foreach (var r in results)
            {
                switch (r.Status)
                {
                    case PickedFileStatus.Ok: urls.Add(r.Url); canonicals.Add(r.CanonicalUrl); break;
                    case PickedFileStatus.Rejected: outcome.Rejected++; break;
                    case PickedFileStatus.Oversize: outcome.Oversize++; break;
                    // Failed and any other status are counted as failures.
                    default: outcome.Failed++; break;
                }
            }
            outcome.ImageUrls = urls.ToArray();
            outcome.CanonicalUrls = canonicals.ToArray();
            return outcome;
        }

        private PickedFile SafeRead(string path)
        {
            // A null ReadFile delegate, or one that returns null, reads as Failed, the same as a
            // throwing read.
            try { return ReadFile?.Invoke(path) ?? new PickedFile(PickedFileStatus.Failed, null, null); }
            catch (Exception ex)
            {
                SafeLog("[DesignToolbox] image upload failed: " + ex.Message);
                return new PickedFile(PickedFileStatus.Failed, null, null);
            }
        }

        /// <summary>Logging must never abort the pipeline either (a throwing log sink would
        /// otherwise re-throw inside an item's error path).</summary>
        private void SafeLog(string line) { try { Log?.Invoke(line); } catch { } }

        private struct ItemResult { internal PickedFileStatus Status; internal string Url; internal string CanonicalUrl; }

        /// <summary>
        /// Size gate, separated from the read itself so it is testable without touching a
        /// file. Returns null when the file is worth reading fully.
        /// </summary>
        internal static PickedFileStatus? ClassifyBySize(bool exists, long length)
        {
            // Missing files count as Failed, empty files as Rejected, and files over the cap as
            // Oversize; null means the file should be read.
            if (!exists) return PickedFileStatus.Failed;
            if (length == 0) return PickedFileStatus.Rejected;
            if (length > MaxFileBytes) return PickedFileStatus.Oversize;
            return null;
        }

        /// <summary>
        /// Byte-level classification in memory: size cap + content sniff. No filesystem access.
        /// </summary>
        internal static PickedFile ClassifyBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return new PickedFile(PickedFileStatus.Rejected, null, null);
            if (bytes.Length > MaxFileBytes) return new PickedFile(PickedFileStatus.Oversize, null, null);
// The content type comes from sniffing the bytes, not the file extension, so a renamed non-image
// is Rejected.
var sniffed = LocalImageCache.SniffImageContentType(bytes);
        if (sniffed != null) return new PickedFile(PickedFileStatus.Ok, bytes, sniffed);
            return new PickedFile(PickedFileStatus.Rejected, null, null);
        }

        /// <summary>Read one picked file from disk, size-checked before the full read.</summary>
        internal static PickedFile ReadFromDisk(string path)
        {
            if (string.IsNullOrEmpty(path)) return new PickedFile(PickedFileStatus.Failed, null, null);
            var info = new System.IO.FileInfo(path);
            // The size is checked before ReadAllBytes so an oversize file is never loaded into
            // memory; ClassifyBytes still checks again in case the file grew.
            PickedFileStatus? early = ClassifyBySize(info.Exists, info.Exists ? info.Length : 0L);
            if (early != null) return new PickedFile(early.Value, null, null);
            return ClassifyBytes(System.IO.File.ReadAllBytes(path));
        }

    }
}
