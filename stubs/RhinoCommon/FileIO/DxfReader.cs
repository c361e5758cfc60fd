// Stand-in for RhinoCommon's file I/O (Rhino 8): the ASCII DXF tokenizer behind FileDwg.Read, written for this
// project's callers. It splits a drawing into header values, layers, blocks and entities (group-code pairs kept in
// file order); turning them into document geometry is DxfImport's job.
using System.Globalization;
using System.Text;

namespace Rhino.FileIO
{
    /// <summary>One group code and its value, as written in the file.</summary>
    internal readonly struct DxfPair
    {
        public DxfPair(int code, string value)
        {
            Code = code;
            Value = value;
        }

        public int Code { get; }

        public string Value { get; }

        public double Double => DxfFile.ParseDouble(Value);

        public int Int => DxfFile.ParseInt(Value);

        public override string ToString() => Code + "=" + Value;
    }

    /// <summary>An entity: its type (LINE, ARC, ...) and its pairs after the type, in file order. POLYLINE keeps its
    /// VERTEX entities, INSERT its ATTRIB entities, as children.</summary>
    internal sealed class DxfEntity
    {
        public DxfEntity(string type)
        {
            Type = type;
        }

        public string Type { get; }

        public List<DxfPair> Pairs { get; } = new List<DxfPair>();

        public List<DxfEntity> Children { get; } = new List<DxfEntity>();

        public string Layer => Str(8, "0");

        public bool Has(int code) => Pairs.Any(p => p.Code == code);

        /// <summary>The first value of this code, or the fallback.</summary>
        public string Str(int code, string fallback = null)
        {
            foreach (var p in Pairs)
                if (p.Code == code) return p.Value;
            return fallback;
        }

        public double Dbl(int code, double fallback = 0.0)
        {
            foreach (var p in Pairs)
                if (p.Code == code) return p.Double;
            return fallback;
        }

        public int Int(int code, int fallback = 0)
        {
            foreach (var p in Pairs)
                if (p.Code == code) return p.Int;
            return fallback;
        }

        /// <summary>The point of codes (c, c+10, c+20); a missing Z is 0.</summary>
        public Rhino.Geometry.Point3d Point(int code) =>
            new Rhino.Geometry.Point3d(Dbl(code), Dbl(code + 10), Dbl(code + 20));

        /// <summary>The extrusion direction (210/220/230), (0,0,1) when absent.</summary>
        public Rhino.Geometry.Vector3d Extrusion =>
            Has(210) || Has(220) || Has(230)
                ? new Rhino.Geometry.Vector3d(Dbl(210), Dbl(220), Dbl(230, 1.0))
                : new Rhino.Geometry.Vector3d(0, 0, 1);

        public override string ToString() => Type + " on " + Layer;
    }

    internal sealed class DxfLayer
    {
        public string Name;
        /// <summary>AutoCAD colour index; negative when the layer is off.</summary>
        public int ColorIndex = 7;
        /// <summary>24-bit colour (code 420) or -1.</summary>
        public int TrueColor = -1;
        /// <summary>Bit 1 frozen, bit 4 locked.</summary>
        public int Flags;
    }

    internal sealed class DxfBlock
    {
        public string Name;
        public int Flags;
        public Rhino.Geometry.Point3d BasePoint;
        public string Layer = "0";
        public List<DxfEntity> Entities { get; } = new List<DxfEntity>();
    }

    /// <summary>A parsed ASCII DXF file.</summary>
    internal sealed class DxfFile
    {
        public Dictionary<string, List<DxfPair>> Header { get; } =
            new Dictionary<string, List<DxfPair>>(StringComparer.OrdinalIgnoreCase);

        public List<DxfLayer> Layers { get; } = new List<DxfLayer>();

        public List<DxfBlock> Blocks { get; } = new List<DxfBlock>();

        public List<DxfEntity> Entities { get; } = new List<DxfEntity>();

        /// <summary>The first value of a header variable, or null.</summary>
        public string HeaderValue(string name)
        {
            return Header.TryGetValue(name, out var pairs) && pairs.Count > 0 ? pairs[0].Value : null;
        }

        internal static double ParseDouble(string s)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0.0;
        }

        internal static int ParseInt(string s)
        {
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
            // Some writers put a decimal point on integer codes.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (int)d : 0;
        }

        /// <summary>True for the sentinel a binary DXF starts with, or for a DWG file ("AC10xx" version string).</summary>
        internal static bool LooksBinary(byte[] bytes)
        {
            if (bytes.Length >= 6 && bytes[0] == 'A' && bytes[1] == 'C' && bytes[2] == '1' && char.IsDigit((char)bytes[3]))
                return true;
            const string sentinel = "AutoCAD Binary DXF";
            if (bytes.Length >= sentinel.Length && Encoding.ASCII.GetString(bytes, 0, sentinel.Length) == sentinel) return true;
            int probe = Math.Min(bytes.Length, 4096);
            for (int i = 0; i < probe; i++)
                if (bytes[i] == 0) return true;
            return false;
        }

        /// <summary>Decodes the text: UTF-8 when it is valid (R2007 and later), else Latin-1 (older code pages).</summary>
        internal static string Decode(byte[] bytes)
        {
            try
            {
                return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Latin1.GetString(bytes);
            }
        }

        /// <summary>Parses the pairs of an ASCII DXF; throws FormatException for a file that is not one.</summary>
        public static DxfFile Parse(string text)
        {
            var pairs = ReadPairs(text);
            var file = new DxfFile();
            int i = 0;
            while (i < pairs.Count)
            {
                var p = pairs[i];
                if (p.Code == 0 && p.Value == "EOF") break;
                if (p.Code == 0 && p.Value == "SECTION" && i + 1 < pairs.Count && pairs[i + 1].Code == 2)
                {
                    string name = pairs[i + 1].Value;
                    i += 2;
                    int end = i;
                    while (end < pairs.Count && !(pairs[end].Code == 0 && (pairs[end].Value == "ENDSEC" || pairs[end].Value == "EOF")))
                        end++;
                    switch (name.ToUpperInvariant())
                    {
                        case "HEADER": file.ReadHeader(pairs, i, end); break;
                        case "TABLES": file.ReadTables(pairs, i, end); break;
                        case "BLOCKS": file.ReadBlocks(pairs, i, end); break;
                        case "ENTITIES": file.Entities.AddRange(ReadEntities(pairs, i, end)); break;
                    }
                    i = end + 1;
                    continue;
                }
                i++;
            }
            return file;
        }

        private static List<DxfPair> ReadPairs(string text)
        {
            var lines = text.Split('\n');
            var pairs = new List<DxfPair>(lines.Length / 2);
            int n = lines.Length;
            // A trailing newline leaves an empty last line.
            while (n > 0 && lines[n - 1].Trim().Length == 0) n--;
            if (n == 0) throw new FormatException("the file is empty");
            for (int i = 0; i + 1 < n; i += 2)
            {
                string codeText = lines[i].Trim();
                if (!int.TryParse(codeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                    throw new FormatException("line " + (i + 1) + ": expected a group code, found \"" + Short(codeText) + "\"");
                string value = lines[i + 1].TrimEnd('\r');
                // String values keep inner spaces; numbers and names are trimmed.
                if (code != 1 && code != 3) value = value.Trim();
                pairs.Add(new DxfPair(code, value));
            }
            if (pairs.Count == 0 || !pairs.Any(p => p.Code == 0)) throw new FormatException("no DXF entities or sections");
            return pairs;
        }

        private static string Short(string s) => s.Length > 40 ? s.Substring(0, 40) + "..." : s;

        private void ReadHeader(List<DxfPair> pairs, int start, int end)
        {
            string current = null;
            for (int i = start; i < end; i++)
            {
                if (pairs[i].Code == 9)
                {
                    current = pairs[i].Value;
                    Header[current] = new List<DxfPair>();
                }
                else if (current != null)
                {
                    Header[current].Add(pairs[i]);
                }
            }
        }

        private void ReadTables(List<DxfPair> pairs, int start, int end)
        {
            // Table records start at code 0; only LAYER records are kept.
            for (int i = start; i < end; i++)
            {
                if (pairs[i].Code != 0 || pairs[i].Value != "LAYER") continue;
                var layer = new DxfLayer();
                int j = i + 1;
                for (; j < end && pairs[j].Code != 0; j++)
                {
                    var p = pairs[j];
                    switch (p.Code)
                    {
                        case 2: layer.Name = p.Value; break;
                        case 62: layer.ColorIndex = p.Int; break;
                        case 420: layer.TrueColor = p.Int; break;
                        case 70: layer.Flags = p.Int; break;
                    }
                }
                if (!string.IsNullOrEmpty(layer.Name)) Layers.Add(layer);
                i = j - 1;
            }
        }

        private void ReadBlocks(List<DxfPair> pairs, int start, int end)
        {
            int i = start;
            while (i < end)
            {
                if (pairs[i].Code != 0 || pairs[i].Value != "BLOCK")
                {
                    i++;
                    continue;
                }
                var block = new DxfBlock();
                int j = i + 1;
                for (; j < end && pairs[j].Code != 0; j++)
                {
                    var p = pairs[j];
                    switch (p.Code)
                    {
                        case 2: block.Name = p.Value; break;
                        case 3: if (string.IsNullOrEmpty(block.Name)) block.Name = p.Value; break;
                        case 70: block.Flags = p.Int; break;
                        case 8: block.Layer = p.Value; break;
                        case 10: block.BasePoint = new Rhino.Geometry.Point3d(p.Double, block.BasePoint.Y, block.BasePoint.Z); break;
                        case 20: block.BasePoint = new Rhino.Geometry.Point3d(block.BasePoint.X, p.Double, block.BasePoint.Z); break;
                        case 30: block.BasePoint = new Rhino.Geometry.Point3d(block.BasePoint.X, block.BasePoint.Y, p.Double); break;
                    }
                }
                int blockEnd = j;
                while (blockEnd < end && !(pairs[blockEnd].Code == 0 && pairs[blockEnd].Value == "ENDBLK")) blockEnd++;
                block.Entities.AddRange(ReadEntities(pairs, j, blockEnd));
                if (!string.IsNullOrEmpty(block.Name)) Blocks.Add(block);
                i = blockEnd + 1;
            }
        }

        /// <summary>Groups the pairs between start and end into entities; VERTEX / ATTRIB entities up to SEQEND go to
        /// the POLYLINE / INSERT before them.</summary>
        private static List<DxfEntity> ReadEntities(List<DxfPair> pairs, int start, int end)
        {
            var list = new List<DxfEntity>();
            DxfEntity owner = null;
            int i = start;
            while (i < end)
            {
                if (pairs[i].Code != 0)
                {
                    i++;
                    continue;
                }
                var e = new DxfEntity(pairs[i].Value.ToUpperInvariant());
                int j = i + 1;
                for (; j < end && pairs[j].Code != 0; j++) e.Pairs.Add(pairs[j]);
                i = j;
                switch (e.Type)
                {
                    case "VERTEX":
                    case "ATTRIB":
                        owner?.Children.Add(e);
                        break;
                    case "SEQEND":
                        owner = null;
                        break;
                    default:
                        list.Add(e);
                        owner = e.Type == "POLYLINE" || (e.Type == "INSERT" && e.Int(66) == 1) ? e : null;
                        break;
                }
            }
            return list;
        }
    }
}
