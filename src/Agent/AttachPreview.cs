using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Bounded data-URL previews for the send card, and the progress scripts that deliver them
    /// to the web client. Previews are long-edge 256 JPEG at 70 from the
    /// <see cref="AttachImageCodec"/> pipeline, capped at <see cref="MaxBase64Chars"/> base64 chars.
    /// </summary>
    internal static class AttachPreview
    {
        /// <summary>Long-edge cap for preview JPEGs.</summary>
        internal const int MaxEdgePx = 256;

        /// <summary>JPEG preview quality.</summary>
        internal const long JpegQuality = 70L;

        /// <summary>Cap on any data URL the send card stores.</summary>
        internal const int MaxBase64Chars = 120_000;

        internal const string DataUrlPrefix = "data:image/jpeg;base64,";

        internal const string StagePicked = "picked";

        internal const string StagePreview = "preview";

        /// <summary>
        /// EscapeHtml escapes characters such as '&lt;' so the JSON stays inert when injected as
        /// script text.
        /// </summary>
        private static readonly JsonSerializerSettings PayloadJson = new JsonSerializerSettings
        {
            StringEscapeHandling = StringEscapeHandling.EscapeHtml,
            Formatting = Formatting.None,
        };

        /// <summary>Base64 length (with padding) for <paramref name="byteCount"/> raw bytes.</summary>
        internal static long Base64Length(long byteCount)
        {
            if (byteCount <= 0) return 0L;
            // Each 3 bytes become 4 chars, rounded up. Example: 100 bytes gives 4 * 34 = 136.
            return 4L * ((byteCount + 2L) / 3L);
        }

        /// <summary>JPEG preview bytes → data URL, or null when absent/corrupt/too large.</summary>
        internal static string ToDataUrl(byte[] jpeg)
        {
            if (jpeg == null || jpeg.Length < 3) return null;
            // Require JPEG magic so a corrupt/partial encode never turns into a blob.
            if (jpeg[0] != 0xFF || jpeg[1] != 0xD8 || jpeg[2] != 0xFF) return null;
            // The size is checked from the byte count before encoding, so an oversized preview is
            // never built.
            if (Base64Length(jpeg.Length) > MaxBase64Chars) return null;
            return DataUrlPrefix + Convert.ToBase64String(jpeg);
        }

        /// <summary>True only for a JPEG data URL whose payload is well-formed base64 within the cap.</summary>
        internal static bool IsDeliverableDataUrl(string dataUrl)
        {
            if (string.IsNullOrEmpty(dataUrl) || !dataUrl.StartsWith(DataUrlPrefix, StringComparison.Ordinal))
                return false;
            int payloadLength = dataUrl.Length - DataUrlPrefix.Length;
            // Valid padded base64 length is always a multiple of 4.
            if (payloadLength <= 0 || payloadLength > MaxBase64Chars || payloadLength % 4 != 0)
                return false;
            for (int i = DataUrlPrefix.Length; i < dataUrl.Length; i++)
            {
                char c = dataUrl[i];
                bool valid = (c >= 'A' && c <= 'Z')
                    || (c >= 'a' && c <= 'z')
                    || (c >= '0' && c <= '9')
                    || c == '+' || c == '/' || c == '=';
                if (!valid) return false;
            }
            return true;
        }

        /// <summary>Script announcing how many images were picked, or null for invalid input.</summary>
        internal static string BuildPickedScript(string id, int count)
        {
            if (string.IsNullOrEmpty(id) || count < 1) return null;
            return Wrap(new JObject
            {
                ["id"] = id,
                ["stage"] = StagePicked,
                ["count"] = count,
            });
        }

        /// <summary>Script delivering one preview, or null for invalid input.</summary>
        internal static string BuildPreviewScript(string id, int index, string dataUrl)
        {
            // Invalid input returns null, and TryPush then skips it, so nothing malformed reaches
            // the web client.
            if (string.IsNullOrEmpty(id) || index < 0 || !IsDeliverableDataUrl(dataUrl)) return null;
            return Wrap(new JObject
            {
                ["id"] = id,
                ["stage"] = StagePreview,
                ["index"] = index,
                ["preview"] = dataUrl,
            });
        }

        private static string Wrap(JObject payload)
        {
            // The guard makes the script a no-op when the page has not defined the progress
            // callback.
            return "window.__rhinoAgentProgress && window.__rhinoAgentProgress("
                + JsonConvert.SerializeObject(payload, PayloadJson) + ");";
        }
    }
}
