// Stand-in for RhinoCommon's (Rhino 8) glTF / GLB import, written for this project's callers: triangles from POSITION
// and indices of each mesh primitive placed by its node transforms, converted from glTF's Y-up metres to Z-up model
// units; materials from pbrMetallicRoughness (base colour image kept as a child texture).
using System.Text;
using Newtonsoft.Json.Linq;

namespace Rhino.FileIO
{
    internal sealed class GltfModel
    {
        public readonly List<GltfMesh> Meshes = new List<GltfMesh>();
        public readonly List<GltfMaterial> Materials = new List<GltfMaterial>();
    }

    internal sealed class GltfMesh
    {
        public string Name;
        public int Material = -1;
        /// <summary>x, y, z per vertex, in model space.</summary>
        public double[] Vertices;
        /// <summary>Three vertex indices per triangle.</summary>
        public int[] Triangles;
    }

    internal sealed class GltfMaterial
    {
        public string Name;
        public double[] BaseColor = { 1, 1, 1, 1 };
        public double Metallic = 1;
        public double Roughness = 1;
        public double[] Emissive = { 0, 0, 0 };
        public bool Blend;
        public string ImageName;
        public byte[] Image;
    }

    internal static class GltfReader
    {
        private const uint Magic = 0x46546C67;      // "glTF"
        private const uint JsonChunk = 0x4E4F534A;  // "JSON"
        private const uint BinChunk = 0x004E4942;   // "BIN\0"

        /// <summary>Reads a .gltf (JSON with data-URI or neighbouring buffers) or .glb file; scale converts metres to
        /// model units. Throws on a malformed file.</summary>
        public static GltfModel Read(string path, double scale)
        {
            byte[] bytes = File.ReadAllBytes(path);
            byte[] bin = null;
            string json;
            if (bytes.Length >= 12 && BitConverter.ToUInt32(bytes, 0) == Magic)
            {
                json = null;
                int at = 12;
                int total = (int)Math.Min(BitConverter.ToUInt32(bytes, 8), (uint)bytes.Length);
                while (at + 8 <= total)
                {
                    int len = (int)BitConverter.ToUInt32(bytes, at);
                    uint type = BitConverter.ToUInt32(bytes, at + 4);
                    if (len < 0 || at + 8 + len > total) throw new InvalidDataException("GLB chunk runs past the file");
                    if (type == JsonChunk && json == null) json = Encoding.UTF8.GetString(bytes, at + 8, len);
                    else if (type == BinChunk && bin == null) bin = bytes.AsSpan(at + 8, len).ToArray();
                    at += 8 + ((len + 3) & ~3);
                }
                if (json == null) throw new InvalidDataException("GLB without a JSON chunk");
            }
            else
            {
                json = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
            }
            var root = JObject.Parse(json);
            var reader = new Reader(root, bin, System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)), scale);
            return reader.Build();
        }

        private sealed class Reader
        {
            private readonly JObject _root;
            private readonly byte[] _glbBin;
            private readonly string _folder;
            private readonly double _scale;
            private readonly Dictionary<int, byte[]> _buffers = new Dictionary<int, byte[]>();

            public Reader(JObject root, byte[] glbBin, string folder, double scale)
            {
                _root = root;
                _glbBin = glbBin;
                _folder = folder;
                _scale = scale;
            }

            private JArray Array(string name) => _root[name] as JArray ?? new JArray();

            public GltfModel Build()
            {
                var model = new GltfModel();
                foreach (JObject m in Array("materials")) model.Materials.Add(ReadMaterial(m));

                // glTF is Y-up in metres; the document is Z-up in model units: (x, y, z) -> (x, -z, y) * scale.
                var toModel = new double[] { _scale, 0, 0, 0, 0, 0, -_scale, 0, 0, _scale, 0, 0, 0, 0, 0, 1 };
                var nodes = Array("nodes");
                IEnumerable<int> roots;
                var scenes = Array("scenes");
                if (scenes.Count > 0)
                {
                    int s = (int?)_root["scene"] ?? 0;
                    roots = (scenes[Math.Clamp(s, 0, scenes.Count - 1)]["nodes"] as JArray ?? new JArray()).Select(n => (int)n);
                }
                else
                {
                    var children = new HashSet<int>(nodes.SelectMany(n => (n["children"] as JArray ?? new JArray()).Select(c => (int)c)));
                    roots = Enumerable.Range(0, nodes.Count).Where(i => !children.Contains(i));
                }
                var stack = new Stack<(int node, double[] parent, int depth)>(roots.Reverse().Select(r => (r, toModel, 0)));
                while (stack.Count > 0)
                {
                    var (index, parent, depth) = stack.Pop();
                    if (index < 0 || index >= nodes.Count || depth > 64) continue;
                    var node = (JObject)nodes[index];
                    var world = Multiply(parent, LocalMatrix(node));
                    if (node["mesh"] != null) AddMesh(model, (int)node["mesh"], world, (string)node["name"]);
                    foreach (var c in (node["children"] as JArray ?? new JArray()).Reverse()) stack.Push(((int)c, world, depth + 1));
                }
                return model;
            }

            private void AddMesh(GltfModel model, int meshIndex, double[] world, string nodeName)
            {
                var mesh = (JObject)Array("meshes")[meshIndex];
                string name = (string)mesh["name"] ?? nodeName;
                foreach (JObject prim in mesh["primitives"] as JArray ?? new JArray())
                {
                    int mode = (int?)prim["mode"] ?? 4;
                    // Only the POSITION attribute is read, so these meshes carry no texture
                    // coordinates. Rhino's own glTF import brings those in, so the base colour
                    // image kept on a material has no mapping here.
                    var posAccessor = prim["attributes"]?["POSITION"];
                    if (posAccessor == null || mode < 4) continue;
                    double[] pos = ReadAccessor((int)posAccessor, out int comps);
                    if (comps != 3) continue;
                    int count = pos.Length / 3;
                    int[] idx = prim["indices"] != null
                        ? ReadAccessor((int)prim["indices"], out _).Select(v => (int)v).ToArray()
                        : Enumerable.Range(0, count).ToArray();
                    var tris = new List<int>();
                    for (int i = 0; mode == 4 && i + 2 < idx.Length; i += 3) AddTriangle(tris, idx[i], idx[i + 1], idx[i + 2], count);
                    for (int i = 0; mode == 5 && i + 2 < idx.Length; i++)
                    {
                        if (i % 2 == 0) AddTriangle(tris, idx[i], idx[i + 1], idx[i + 2], count);
                        else AddTriangle(tris, idx[i + 1], idx[i], idx[i + 2], count);
                    }
                    for (int i = 1; mode == 6 && i + 1 < idx.Length; i++) AddTriangle(tris, idx[0], idx[i], idx[i + 1], count);
                    if (tris.Count == 0) continue;
                    var verts = new double[pos.Length];
                    for (int v = 0; v < count; v++)
                    {
                        double x = pos[3 * v], y = pos[3 * v + 1], z = pos[3 * v + 2];
                        for (int r = 0; r < 3; r++)
                            verts[3 * v + r] = world[4 * r] * x + world[4 * r + 1] * y + world[4 * r + 2] * z + world[4 * r + 3];
                    }
                    model.Meshes.Add(new GltfMesh
                    {
                        Name = name,
                        Material = (int?)prim["material"] ?? -1,
                        Vertices = verts,
                        Triangles = tris.ToArray()
                    });
                }
            }

            private static void AddTriangle(List<int> tris, int a, int b, int c, int count)
            {
                if (a < 0 || b < 0 || c < 0 || a >= count || b >= count || c >= count || a == b || b == c || a == c) return;
                tris.Add(a);
                tris.Add(b);
                tris.Add(c);
            }

            /// <summary>Row-major 4x4 of the node: its matrix, or translation * rotation * scale.</summary>
            private static double[] LocalMatrix(JObject node)
            {
                if (node["matrix"] is JArray m && m.Count == 16)
                {
                    var r = new double[16];
                    for (int col = 0; col < 4; col++)
                        for (int row = 0; row < 4; row++) r[4 * row + col] = (double)m[4 * col + row];
                    return r;
                }
                double[] t = Vec(node["translation"], 0, 0, 0);
                double[] q = Vec(node["rotation"], 0, 0, 0, 1);
                double[] s = Vec(node["scale"], 1, 1, 1);
                double x = q[0], y = q[1], z = q[2], w = q[3];
                return new[]
                {
                    (1 - 2 * (y * y + z * z)) * s[0], 2 * (x * y - z * w) * s[1], 2 * (x * z + y * w) * s[2], t[0],
                    2 * (x * y + z * w) * s[0], (1 - 2 * (x * x + z * z)) * s[1], 2 * (y * z - x * w) * s[2], t[1],
                    2 * (x * z - y * w) * s[0], 2 * (y * z + x * w) * s[1], (1 - 2 * (x * x + y * y)) * s[2], t[2],
                    0, 0, 0, 1
                };
            }

            private static double[] Vec(JToken token, params double[] defaults) =>
                token is JArray a && a.Count == defaults.Length ? a.Select(v => (double)v).ToArray() : defaults;

            private static double[] Multiply(double[] a, double[] b)
            {
                var r = new double[16];
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++)
                        for (int k = 0; k < 4; k++) r[4 * i + j] += a[4 * i + k] * b[4 * k + j];
                return r;
            }

            private GltfMaterial ReadMaterial(JObject m)
            {
                var mat = new GltfMaterial { Name = (string)m["name"] };
                var pbr = m["pbrMetallicRoughness"];
                if (pbr != null)
                {
                    mat.BaseColor = Vec(pbr["baseColorFactor"], 1, 1, 1, 1);
                    mat.Metallic = (double?)pbr["metallicFactor"] ?? 1.0;
                    mat.Roughness = (double?)pbr["roughnessFactor"] ?? 1.0;
                    int? tex = (int?)pbr["baseColorTexture"]?["index"];
                    if (tex != null) ReadImage(tex.Value, mat);
                }
                mat.Emissive = Vec(m["emissiveFactor"], 0, 0, 0);
                mat.Blend = string.Equals((string)m["alphaMode"], "BLEND", StringComparison.Ordinal);
                return mat;
            }

            private void ReadImage(int textureIndex, GltfMaterial mat)
            {
                var texture = Array("textures").ElementAtOrDefault(textureIndex);
                int? source = (int?)texture?["source"];
                var image = source == null ? null : Array("images").ElementAtOrDefault(source.Value);
                if (image == null) return;
                mat.ImageName = (string)image["name"] ?? (string)texture["name"];
                if (image["bufferView"] != null) mat.Image = ReadBufferView((int)image["bufferView"], out _);
                else if (image["uri"] != null) mat.Image = ReadUri((string)image["uri"]);
            }

            private double[] ReadAccessor(int index, out int components)
            {
                var acc = (JObject)Array("accessors")[index];
                int count = (int)acc["count"];
                string type = (string)acc["type"];
                components = type switch
                {
                    "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, "MAT4" => 16,
                    _ => throw new InvalidDataException("unknown accessor type " + type)
                };
                int componentType = (int)acc["componentType"];
                int size = componentType switch
                {
                    5120 or 5121 => 1, 5122 or 5123 => 2, 5125 or 5126 => 4,
                    _ => throw new InvalidDataException("unknown component type " + componentType)
                };
                bool normalized = (bool?)acc["normalized"] ?? false;
                var result = new double[count * components];
                if (acc["bufferView"] == null) return result;
                byte[] view = ReadBufferView((int)acc["bufferView"], out int stride);
                int offset = (int?)acc["byteOffset"] ?? 0;
                if (stride == 0) stride = size * components;
                for (int i = 0; i < count; i++)
                {
                    for (int c = 0; c < components; c++)
                    {
                        int at = offset + i * stride + c * size;
                        if (at + size > view.Length) throw new InvalidDataException("accessor runs past its buffer view");
                        double v = componentType switch
                        {
                            5120 => (sbyte)view[at],
                            5121 => view[at],
                            5122 => BitConverter.ToInt16(view, at),
                            5123 => BitConverter.ToUInt16(view, at),
                            5125 => BitConverter.ToUInt32(view, at),
                            _ => BitConverter.ToSingle(view, at)
                        };
                        if (normalized && componentType != 5126)
                        {
                            double max = componentType switch { 5120 => 127, 5121 => 255, 5122 => 32767, 5123 => 65535, _ => uint.MaxValue };
                            v = Math.Max(v / max, -1.0);
                        }
                        result[i * components + c] = v;
                    }
                }
                return result;
            }

            private byte[] ReadBufferView(int index, out int stride)
            {
                var bv = (JObject)Array("bufferViews")[index];
                byte[] buffer = Buffer((int)bv["buffer"]);
                int offset = (int?)bv["byteOffset"] ?? 0;
                int length = (int)bv["byteLength"];
                stride = (int?)bv["byteStride"] ?? 0;
                if (offset < 0 || length < 0 || offset + length > buffer.Length)
                    throw new InvalidDataException("buffer view runs past its buffer");
                return buffer.AsSpan(offset, length).ToArray();
            }

            private byte[] Buffer(int index)
            {
                if (_buffers.TryGetValue(index, out var cached)) return cached;
                var buf = (JObject)Array("buffers")[index];
                string uri = (string)buf["uri"];
                byte[] data = uri == null
                    ? _glbBin ?? throw new InvalidDataException("buffer without data")
                    : ReadUri(uri);
                return _buffers[index] = data;
            }

            /// <summary>A data: URI (base64), or a file beside the .gltf.</summary>
            private byte[] ReadUri(string uri)
            {
                if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    int comma = uri.IndexOf(',');
                    if (comma < 0 || !uri.Substring(0, comma).EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("only base64 data URIs are read");
                    return Convert.FromBase64String(uri.Substring(comma + 1));
                }
                string file = System.IO.Path.GetFullPath(System.IO.Path.Combine(_folder, Uri.UnescapeDataString(uri)));
                return File.ReadAllBytes(file);
            }
        }
    }
}
