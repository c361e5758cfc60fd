using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The download policy of the model import lane, also used by the image cache and the material
    /// fetcher: which URLs may be fetched, which addresses may be connected to (public ones only),
    /// and which downloaded files the import lane accepts (glTF/GLB with embedded resources).
    /// </summary>
    internal static class ImportModelGuard
    {
        private const string TempFilePrefix = "rhino_ai_import_";

        /// <summary>The model formats the downloaded head can be recognised as.</summary>
        internal enum ModelFormat
        {
            Unknown,
            Glb,
            Gltf
        }

        internal enum GlbResourceVerdict
        {
            Valid,
            // A buffer or image points at a file or URL instead of being embedded.
            ExternalReference,
            // The container or its JSON could not be parsed.
            Unreadable
        }

        /// <summary>
        /// No proxy: the connection goes to the address the connect callback checked, never
        /// through a proxy that would resolve the host again.
        /// </summary>
        internal static void ApplyDirectConnectionPolicy(SocketsHttpHandler handler)
        {
            handler.UseProxy = false;
            handler.Proxy = null;
        }

        /// <summary>
        /// True for every address that is not public: unspecified, loopback, private, carrier-grade
        /// NAT, link-local, multicast and reserved IPv4; unspecified, loopback, link-local,
        /// site-local, unique-local and multicast IPv6. IPv4-mapped IPv6 is judged as its IPv4 form.
        /// </summary>
        internal static bool IsBlockedAddress(IPAddress address)
        {
            if (address == null) return true;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            byte[] b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                return b[0] == 0                                // 0.0.0.0/8
                    || b[0] == 10                               // 10.0.0.0/8
                    || b[0] == 127                              // 127.0.0.0/8
                    || (b[0] == 100 && (b[1] & 0xC0) == 64)     // 100.64.0.0/10
                    || (b[0] == 169 && b[1] == 254)             // 169.254.0.0/16
                    || (b[0] == 172 && (b[1] & 0xF0) == 16)     // 172.16.0.0/12
                    || (b[0] == 192 && b[1] == 168)             // 192.168.0.0/16
                    || b[0] >= 224;                             // multicast, reserved, broadcast
            }
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return address.Equals(IPAddress.IPv6Any)
                    || address.Equals(IPAddress.IPv6Loopback)
                    || address.IsIPv6LinkLocal
                    || address.IsIPv6SiteLocal
                    || address.IsIPv6Multicast
                    || (b[0] & 0xFE) == 0xFC;                   // fc00::/7
            }
            // Any other address family is not an internet address.
            return true;
        }

        /// <summary>An absolute http(s) URL, or false.</summary>
        internal static bool TryParseModelUrl(string url, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri parsed)) return false;
            if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) return false;
            uri = parsed;
            return true;
        }

        /// <summary>
        /// Only the names the import lane writes: the prefix, a 32-digit hex GUID, then ".part" or a
        /// detected model extension.
        /// </summary>
        internal static bool IsSweepableTempFileName(string fileName)
        {
            if (fileName == null || !fileName.StartsWith(TempFilePrefix, StringComparison.Ordinal)) return false;
            int hexEnd = TempFilePrefix.Length + 32;
            if (fileName.Length <= hexEnd) return false;
            for (int i = TempFilePrefix.Length; i < hexEnd; i++)
                if (!Uri.IsHexDigit(fileName[i])) return false;
            string ext = fileName.Substring(hexEnd);
            return ext == ".part" || ext == ExtensionFor(ModelFormat.Glb) || ext == ExtensionFor(ModelFormat.Gltf);
        }

        /// <summary>
        /// GLB by its "glTF" magic; glTF by a JSON object start (after an optional UTF-8 BOM and
        /// white space). Anything else is Unknown.
        /// </summary>
        internal static ModelFormat DetectFormat(byte[] head)
        {
            if (head == null) return ModelFormat.Unknown;
            if (head.Length >= 4 && head[0] == 0x67 && head[1] == 0x6C && head[2] == 0x54 && head[3] == 0x46)
                return ModelFormat.Glb;
            int i = head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF ? 3 : 0;
            while (i < head.Length && (head[i] == ' ' || head[i] == '\t' || head[i] == '\r' || head[i] == '\n')) i++;
            return i < head.Length && head[i] == '{' ? ModelFormat.Gltf : ModelFormat.Unknown;
        }

        /// <summary>The file extension for a format, or null when it has none.</summary>
        internal static string ExtensionFor(ModelFormat format)
        {
            switch (format)
            {
                case ModelFormat.Glb: return ".glb";
                case ModelFormat.Gltf: return ".gltf";
                default: return null;
            }
        }

        internal static bool IsAcceptedByImportLane(ModelFormat format)
        {
            return format == ModelFormat.Glb || format == ModelFormat.Gltf;
        }

        /// <summary>
        /// Reads the glTF JSON (the first chunk of a GLB container, or the whole file for .gltf) and
        /// checks that every buffer and image is embedded: a <c>uri</c>, when present, must be a
        /// data: URI. The stream is read from its start.
        /// </summary>
        internal static GlbResourceVerdict InspectGlbResources(Stream s)
        {
            JObject root;
            try
            {
                byte[] magic = new byte[4];
                if (ReadFully(s, magic, 4) < 4) return GlbResourceVerdict.Unreadable;
                string json;
                if (DetectFormat(magic) == ModelFormat.Glb)
                {
                    // 12-byte header (magic, version, length), then the first chunk: length, type, data.
                    byte[] header = new byte[16];
                    if (ReadFully(s, header, 16) < 16) return GlbResourceVerdict.Unreadable;
                    uint chunkLength = BitConverter.ToUInt32(header, 8);
                    uint chunkType = BitConverter.ToUInt32(header, 12);
                    // The first chunk must be JSON ("JSON" read little-endian) and fit in the file.
                    if (chunkType != 0x4E4F534A || chunkLength > s.Length - 20) return GlbResourceVerdict.Unreadable;
                    byte[] chunk = new byte[chunkLength];
                    if (ReadFully(s, chunk, chunk.Length) < chunk.Length) return GlbResourceVerdict.Unreadable;
                    json = Encoding.UTF8.GetString(chunk);
                }
                else
                {
                    s.Position = 0;
                    using (var reader = new StreamReader(s, Encoding.UTF8, true, 81920, leaveOpen: true))
                        json = reader.ReadToEnd();
                }
                root = JObject.Parse(json);
            }
            catch
            {
                return GlbResourceVerdict.Unreadable;
            }
            // Every glTF names its asset; a JSON object without one is not a glTF document.
            if (!(root["asset"] is JObject)) return GlbResourceVerdict.Unreadable;
            foreach (string table in new[] { "buffers", "images" })
            {
                if (root[table] == null) continue;
                if (!(root[table] is JArray items)) return GlbResourceVerdict.Unreadable;
                foreach (JToken item in items)
                {
                    if (!(item is JObject o)) return GlbResourceVerdict.Unreadable;
                    JToken uri = o["uri"];
                    if (uri == null) continue;
                    if (uri.Type != JTokenType.String
                        || !((string)uri).StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                        return GlbResourceVerdict.ExternalReference;
                }
            }
            return GlbResourceVerdict.Valid;
        }

        private static int ReadFully(Stream s, byte[] buffer, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buffer, got, count - got);
                if (n <= 0) break;
                got += n;
            }
            return got;
        }
    }
}
