using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace RhinoAIRender.Agent
{
    // Encode a captured Bitmap to JPEG, optionally scaling the long edge down to maxEdge.
    // No I/O, no upload — we cap pixel dims here to keep the captured JPEG small.
    internal static class ViewportImageEncoder
    {
        // Long-edge scale factor: returns (outW, outH) preserving aspect ratio, capping the
        // long edge at maxEdge. Never upscales (factor capped at 1.0). Exposed for testing.
        internal static void ScaledSize(int w, int h, int maxEdge, out int outW, out int outH)
        {
            // Non-positive inputs yield at least 1x1 without scaling, e.g. w=0,h=600 gives 1x600;
            // a non-positive maxEdge disables the cap.
            if (w <= 0 || h <= 0 || maxEdge <= 0) { outW = Math.Max(1, w); outH = Math.Max(1, h); return; }
            // Example: 1920x1080 with maxEdge 1024 gives scale 0.5333, so output is 1024x576.
            double scale = Math.Min(1.0, (double)maxEdge / Math.Max(w, h));
            if (scale >= 1.0) { outW = w; outH = h; return; }
            outW = Math.Max(1, (int)Math.Round(w * scale));
            outH = Math.Max(1, (int)Math.Round(h * scale));
        }

        // Scale (long edge -> maxEdge) then encode as JPEG at the given quality. Returns the JPEG
        // bytes and the final encoded pixel dims. The caller owns/disposes src.
        internal static byte[] EncodeJpeg(Bitmap src, int maxEdge, long quality, out int outW, out int outH)
        {
            if (src == null) { outW = 0; outH = 0; return null; }
            ScaledSize(src.Width, src.Height, maxEdge, out outW, out outH);
            Bitmap scaled = null;
            Bitmap toEncode = src;
            // No resample when sizes already match; the source is encoded directly and is not
            // disposed here.
            if (outW != src.Width || outH != src.Height)
            {
                scaled = new Bitmap(outW, outH);
                using (var g = Graphics.FromImage(scaled))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, outW, outH);
                }
                toEncode = scaled;
            }
            try
            {
                var jpegCodec = GetEncoder("image/jpeg");
                using (var ep = new EncoderParameters(1))
                {
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                    using (var ms = new MemoryStream())
                    {
                        // Falls back to the default JPEG encoder, which ignores the quality
                        // parameter, when no codec matches the MIME type.
                        if (jpegCodec != null) toEncode.Save(ms, jpegCodec, ep);
                        else toEncode.Save(ms, ImageFormat.Jpeg);
                        return ms.ToArray();
                    }
                }
            }
            finally { scaled?.Dispose(); }
        }

        // Find the encoder for a mime type (e.g. "image/jpeg"). Null if not available.
        private static ImageCodecInfo GetEncoder(string mime)
        {
            foreach (var codec in ImageCodecInfo.GetImageEncoders())
                if (string.Equals(codec.MimeType, mime, StringComparison.OrdinalIgnoreCase)) return codec;
            return null;
        }
    }
}
