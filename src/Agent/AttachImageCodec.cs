using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Result of preparing an attached image for upload. The codec below is pure
    /// System.Drawing + byte logic so it runs outside Rhino.
    /// </summary>
    internal sealed class PreparedImage
    {
        /// <summary>The bytes to use: either the original, or a downscaled JPEG.</summary>
        internal byte[] Bytes { get; }

        /// <summary>Content type of <see cref="Bytes"/>: "image/jpeg" after downscaling, else the original's.</summary>
        internal string ContentType { get; }

        /// <summary>True when <see cref="Bytes"/> is a newly-encoded JPEG rather than the original.</summary>
        internal bool Recompressed { get; }

        /// <summary>
        /// Bytes and the content type may be null when PrepareForUpload was given null input.
        /// </summary>
        internal PreparedImage(byte[] bytes, string contentType, bool recompressed)
        {
            Bytes = bytes;
            ContentType = contentType;
            Recompressed = recompressed;
        }
    }

    internal static class AttachImageCodec
    {
        /// <summary>Below this size AND below the edge cap, an upload is kept byte-for-byte as-is.</summary>
        internal const long PassThroughMaxBytes = 300L * 1024L;

        /// <summary>Long-edge cap for upload normalization.</summary>
        internal const int UploadMaxEdgePx = 1204;

        /// <summary>JPEG quality for normalized uploads.</summary>
        internal const long UploadJpegQuality = 85L;

        /// <summary>Decompression-bomb ceiling. Upload bytes are untrusted, and
        /// Image.FromStream + Bitmap(width,height) drawing is unbounded in memory.</summary>
        internal const long MaxDecodePixels = 64000000L;

        /// <summary>Decodes at or below this pixel count run inline. Larger decodes are
        /// serialized through a process-wide gate.</summary>
        internal const long LargeDecodePixels = 16000000L;

        /// <summary>EXIF Orientation tag (0x0112) as exposed by GDI+ GetPropertyItem.</summary>
        private const int ExifOrientationTag = 0x0112;

        /// <summary>True only when the dimensions are usable and under <see cref="MaxDecodePixels"/>.
        /// Callers must reject the image when this is false before attempting a decode.</summary>
        internal static bool IsDecodableSize(int width, int height)
        {
            // guard against overflow and pathological headers
            return width > 0 && height > 0 && (long)width * height <= MaxDecodePixels;
        }

        /// <summary>
        /// Whether an upload can skip re-encoding entirely: a genuine JPEG that is both small on
        /// disk and already within the edge cap.
        /// </summary>
        internal enum UploadDecision
        {
            /// <summary>Keep byte-for-byte (genuine JPEG, small, within the edge cap).</summary>
            PassThrough,
            /// <summary>Re-encode (not a JPEG, or too large on disk / too many pixels).</summary>
            Reencode,
            /// <summary>Header unreadable or claims more than MaxDecodePixels. Never fed to the
            /// GDI+ re-encoder.</summary>
            KeepUndecodable
        }

        /// <summary>Decide pass-through vs re-encode from the format, the on-disk size, and the
        /// declared dimensions, read from the (untrusted) header before any decode. An image whose
        /// header does not allow a decode returns <c>KeepUndecodable</c>.</summary>
        internal static UploadDecision DecideUpload(byte[] original)
        {
            int w, h;
            // The size comes from the header before any decode, so oversized or unreadable images
            // are never handed to GDI+.
            if (!HeaderAllowsDecode(original, out w, out h)) return UploadDecision.KeepUndecodable;
            // Detection uses the bytes themselves, not the declared type.
            bool genuineJpeg = LocalImageCache.SniffImageContentType(original) == "image/jpeg";
            // All three must hold to pass through. Example: a 200 KB JPEG of 1000x800 passes; the
            // same JPEG at 1300 px wide is re-encoded.
            if (genuineJpeg
                && original.Length <= PassThroughMaxBytes
                && Math.Max(w, h) <= UploadMaxEdgePx)
                return UploadDecision.PassThrough;
            return UploadDecision.Reencode;
        }

        /// <summary>
        /// Server-side upload preparation. Small genuine JPEGs already within the edge cap pass
        /// through byte-for-byte; everything else is downscaled via <paramref name="reencode"/>.
        /// <c>reencode</c> may return null or throw, in which case the original bytes and type are
        /// returned unchanged so the caller never loses an attachment.
        /// </summary>
        internal static PreparedImage PrepareForUpload(byte[] original, string originalType,
            Func<byte[], byte[]> reencode)
        {
            // Null input is returned as is, unprepared.
            if (original == null || reencode == null) return new PreparedImage(original, originalType, false);
            // Both PassThrough and KeepUndecodable keep the original bytes and type.
            if (DecideUpload(original) != UploadDecision.Reencode)
                return new PreparedImage(original, originalType, false);
            byte[] recompressed;
            try { recompressed = reencode(original); }
            catch { recompressed = null; }
            // Only ever send JPEG downstream; anything else falls back to the original.
            if (recompressed != null && recompressed.Length > 0
                && LocalImageCache.SniffImageContentType(recompressed) == "image/jpeg")
                return new PreparedImage(recompressed, "image/jpeg", true);
            // A null, empty, throwing or non-JPEG re-encode all fall back to the original so the
            // attachment is kept.
            return new PreparedImage(original, originalType, false);
        }

        /// <summary>Map an EXIF Orientation value (1..8; 1 = normal) to the
        /// <see cref="RotateFlipType"/> that realises it. Values outside 2..8 map to
        /// <see cref="RotateFlipType.RotateNoneFlipNone"/>.</summary>
        internal static RotateFlipType OrientationToRotateFlip(int orientation)
        {
            // Order matters: EncodeFlattenedJpeg applies this after drawing, so the transform
            // works on the already-scaled bitmap.
            switch (orientation)
            {
                case 2: return RotateFlipType.RotateNoneFlipX;     // mirror horizontal
                case 3: return RotateFlipType.Rotate180FlipNone;   // rotate 180
                case 4: return RotateFlipType.Rotate180FlipX;      // mirror vertical
                case 5: return RotateFlipType.Rotate90FlipX;       // transpose
                case 6: return RotateFlipType.Rotate90FlipNone;    // rotate 90 CW
                case 7: return RotateFlipType.Rotate270FlipX;      // transverse
                case 8: return RotateFlipType.Rotate270FlipNone;   // rotate 90 CCW
                default: return RotateFlipType.RotateNoneFlipNone; // 1 or invalid
            }
        }

        /// <summary>GDI+ loader: <c>Image.FromStream(stream, false, false)</c>. Replaceable per call
        /// through the overloads that take a loader.</summary>
        internal static readonly Func<Stream, Image> GdiLoader =
            s => Image.FromStream(s, /*useEmbeddedColorManagement*/ false, /*validateImageData*/ false);

        /// <summary>
        /// One permit: only one decode above LargeDecodePixels runs at a time across the process.
        /// </summary>
        private static readonly SemaphoreSlim LargeDecodeGate = new SemaphoreSlim(1, 1);

        internal static byte[] RecompressForUpload(byte[] original)
            => RecompressForUpload(original, GdiLoader);

        /// <summary>Long-edge-capped JPEG (<see cref="UploadMaxEdgePx"/> / quality
        /// <see cref="UploadJpegQuality"/>) for the upload payload.</summary>
        internal static byte[] RecompressForUpload(byte[] original, Func<Stream, Image> load)
            => EncodeFromBytes(original, UploadMaxEdgePx, UploadJpegQuality, load);

        /// <summary>Send-card thumbnail: long-edge-256 JPEG (70) as a data URL.</summary>
        internal static string PreviewFromBytes(byte[] encoded)
            => PreviewFromBytes(encoded, GdiLoader);

        internal static string PreviewFromBytes(byte[] encoded, Func<Stream, Image> load)
        {
            // Any failure, including an encode over the base64 cap, gives null instead of
            // throwing.
            try { return AttachPreview.ToDataUrl(EncodeFromBytes(encoded, AttachPreview.MaxEdgePx,
                AttachPreview.JpegQuality, load)); }
            catch { return null; }
        }

        /// <summary>Thumbnail from an already-loaded image; null when the size gate fails.</summary>
        internal static string PreviewFromImage(Image img)
        {
            try
            {
                // The size gate is checked again here because this image did not go through the
                // header probe.
                if (img == null || !IsDecodableSize(img.Width, img.Height)) return null;
                return AttachPreview.ToDataUrl(EncodeFlattenedJpeg(
                    img, AttachPreview.MaxEdgePx, AttachPreview.JpegQuality));
            }
            catch { return null; }
        }

        internal static bool HeaderAllowsDecode(byte[] encoded, out int width, out int height)
        {
            ImageHeaderFormat fmt;
            // The probe must read a size and the size must pass IsDecodableSize; either failing
            // blocks the decode.
            return ImageHeaderProbe.TryReadSize(encoded, out width, out height, out fmt)
                && IsDecodableSize(width, height);
        }

        internal static byte[] EncodeFromBytes(byte[] encoded, int maxEdge, long quality,
            Func<Stream, Image> load)
        {
            if (encoded == null || encoded.Length == 0 || load == null) return null;
            int hw, hh;
            if (!HeaderAllowsDecode(encoded, out hw, out hh)) return null;
            // Example: 5000x4000 = 20,000,000 pixels is above 16,000,000, so it waits on the gate;
            // 4000x3000 runs inline.
            bool serialize = (long)hw * hh > LargeDecodePixels;
            if (serialize) LargeDecodeGate.Wait();
            try
            {
                // non-writable view over the encoded bytes
                using (var ms = new MemoryStream(encoded, writable: false))
                using (var image = load(ms))
                {
                    // A mismatch between the decoded image and the header means the header cannot
                    // be trusted, so nothing is encoded.
                    if (image == null) return null;
                    // Reject when the decoded dimensions don't match the header probe.
                    if (image.Width != hw || image.Height != hh) return null;
                    return EncodeFlattenedJpeg(image, maxEdge, quality);
                }
            }
            finally
            {
                // Released in finally so a throwing loader cannot leave the gate held.
                if (serialize) LargeDecodeGate.Release();
            }
        }

        /// <summary>Long-edge cap + EXIF-orient + white-flatten (one transparency pipeline for
        /// upload and preview).</summary>
        internal static byte[] EncodeFlattenedJpeg(Image src, int maxEdge, long quality)
        {
            if (src == null) return null;
            int w, h;
            // Scaled size is computed from the stored dimensions, before orientation is applied.
            ViewportImageEncoder.ScaledSize(src.Width, src.Height, maxEdge, out w, out h);

            RotateFlipType transform = OrientationToRotateFlip(ReadOrientation(src));

            using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var ia = new ImageAttributes())
                {
                    g.Clear(Color.White); // flatten any alpha onto white so jpeg gets valid opaque pixels
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    // TileFlipXY stops the resampling filter from pulling in transparent edge
                    // pixels, which would give the scaled image light borders.
                    ia.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height,
                        GraphicsUnit.Pixel, ia);
                }
                // Rotation after scaling means a 90° case swaps the output width and height.
                if (transform != RotateFlipType.RotateNoneFlipNone) bmp.RotateFlip(transform);

                ImageCodecInfo encoder = FindJpegEncoder();
                using (var encParams = new EncoderParameters(1))
                using (var ms = new System.IO.MemoryStream())
                {
                    encParams.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                    if (encoder != null) bmp.Save(ms, encoder, encParams);
                    else bmp.Save(ms, ImageFormat.Jpeg); // fallback if the encoder lookup fails
                    return ms.ToArray();
                }
            }
        }

        /// <summary>Read the EXIF Orientation tag (274) via <see cref="Image.GetPropertyItem"/>.
        /// Images without the tag return 1 (= no transform). The orientation is the first UInt16
        /// of the property value.</summary>
        private static int ReadOrientation(Image img)
        {
            try
            {
                var ids = img.PropertyIdList;
                if (Array.IndexOf(ids, ExifOrientationTag) < 0) return 1;
                var pi = img.GetPropertyItem(ExifOrientationTag);
                if (pi?.Value == null || pi.Value.Length < 2) return 1;
                // Reads little-endian; values outside 2..8 later map to no transform.
                return BitConverter.ToUInt16(pi.Value, 0);
            }
            catch { return 1; }
        }

        /// <summary>Any encoder whose MimeType matches image/jpeg.</summary>
        private static ImageCodecInfo FindJpegEncoder()
        {
            foreach (var e in ImageCodecInfo.GetImageEncoders())
                if (string.Equals(e.MimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }
    }
}
