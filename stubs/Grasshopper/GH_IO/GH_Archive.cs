// Stand-in for Grasshopper's GH_IO archive (inside Rhino 8): reads and writes the .ghx XML layout
// (Archive / chunks / chunk / items / item); binary .gh is not read. Written for this project's callers.
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Xml;

namespace GH_IO.Serialization
{
    public class GH_Archive
    {
        // The reader goes by type_name; the codes are only written out beside them.
        private static readonly Dictionary<string, int> TypeCodes = new Dictionary<string, int>
        {
            ["gh_bool"] = 1, ["gh_int32"] = 3, ["gh_int64"] = 4, ["gh_single"] = 5, ["gh_double"] = 6,
            ["gh_decimal"] = 7, ["gh_guid"] = 9, ["gh_string"] = 10, ["gh_drawing_pointf"] = 31,
            ["gh_drawing_rectanglef"] = 35,
        };

        private GH_Chunk _root = new GH_Chunk("Root");

        /// <summary>Binary archives are not read by this stand-in: always false.</summary>
        public bool Deserialize_Binary(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            return false;
        }

        /// <summary>Reads .ghx text. Text that is not XML throws XmlException; XML whose root is not an
        /// Archive gives false.</summary>
        public bool Deserialize_Xml(string xmlContent)
        {
            if (xmlContent == null) throw new ArgumentNullException(nameof(xmlContent));
            var xml = new XmlDocument();
            xml.LoadXml(xmlContent.TrimStart('\uFEFF'));
            var root = xml.DocumentElement;
            if (root == null || root.Name != "Archive") return false;
            var chunk = new GH_Chunk(root.GetAttribute("name") is { Length: > 0 } n ? n : "Root");
            ReadChunk(root, chunk);
            _root = chunk;
            return true;
        }

        /// <summary>Reads the archive's top-level chunk of that name into the target; throws when there is none.</summary>
        public bool ExtractObject(GH_ISerializable target, string targetName)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            var chunk = _root.FindChunk(targetName);
            if (chunk == null) throw new InvalidOperationException($"the archive has no chunk named '{targetName}'");
            return target.Read(chunk);
        }

        /// <summary>Writes the object into a new top-level chunk of that name.</summary>
        public bool AppendObject(GH_ISerializable obj, string name)
        {
            return obj.Write(_root.CreateChunk(name));
        }

        /// <summary>The archive as .ghx text.</summary>
        public string Serialize_Xml()
        {
            var stream = new MemoryStream();
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", Encoding = new UTF8Encoding(false) };
            using (var w = XmlWriter.Create(stream, settings))
            {
                w.WriteStartDocument(true);
                w.WriteStartElement("Archive");
                w.WriteAttributeString("name", _root.Name);
                WriteChunkBody(w, _root);
                w.WriteEndElement();
                w.WriteEndDocument();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        // ---- XML to chunks ----

        private static void ReadChunk(XmlElement element, GH_Chunk chunk)
        {
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                if (child.Name == "items")
                {
                    foreach (XmlElement item in child.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "item"))
                        chunk.AddItem(ReadItem(item));
                }
                else if (child.Name == "chunks")
                {
                    foreach (XmlElement sub in child.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "chunk"))
                    {
                        var subChunk = new GH_Chunk(sub.GetAttribute("name"), IndexOf(sub));
                        ReadChunk(sub, subChunk);
                        chunk.AddChunk(subChunk);
                    }
                }
            }
        }

        private static int IndexOf(XmlElement e)
        {
            string s = e.GetAttribute("index");
            return s.Length == 0 ? -1 : int.Parse(s, CultureInfo.InvariantCulture);
        }

        private static GH_Item ReadItem(XmlElement e)
        {
            string type = e.GetAttribute("type_name");
            string text = e.InnerText;
            var inv = CultureInfo.InvariantCulture;
            object value = type switch
            {
                "gh_bool" => bool.Parse(text.Trim()),
                "gh_int32" => int.Parse(text, inv),
                "gh_int64" => long.Parse(text, inv),
                "gh_single" => float.Parse(text, inv),
                "gh_double" => double.Parse(text, inv),
                "gh_decimal" => decimal.Parse(text, NumberStyles.Float, inv),
                "gh_guid" => Guid.Parse(text.Trim()),
                "gh_drawing_pointf" => new PointF(Part(e, "X"), Part(e, "Y")),
                "gh_drawing_rectanglef" => new RectangleF(Part(e, "X"), Part(e, "Y"), Part(e, "W"), Part(e, "H")),
                _ => text,
            };
            return new GH_Item(e.GetAttribute("name"), IndexOf(e), type, value);
        }

        private static float Part(XmlElement e, string name)
        {
            var part = e[name] ?? throw new XmlException($"item '{e.GetAttribute("name")}' has no <{name}>");
            return float.Parse(part.InnerText, CultureInfo.InvariantCulture);
        }

        // ---- chunks to XML ----

        private static void WriteChunkBody(XmlWriter w, GH_Chunk chunk)
        {
            if (chunk.ItemCount > 0)
            {
                w.WriteStartElement("items");
                w.WriteAttributeString("count", chunk.ItemCount.ToString(CultureInfo.InvariantCulture));
                foreach (var item in chunk.Items) WriteItem(w, item);
                w.WriteEndElement();
            }
            if (chunk.ChunkCount > 0)
            {
                w.WriteStartElement("chunks");
                w.WriteAttributeString("count", chunk.ChunkCount.ToString(CultureInfo.InvariantCulture));
                foreach (var sub in chunk.SubChunks)
                {
                    w.WriteStartElement("chunk");
                    w.WriteAttributeString("name", sub.Name);
                    if (sub.Index >= 0) w.WriteAttributeString("index", sub.Index.ToString(CultureInfo.InvariantCulture));
                    WriteChunkBody(w, sub);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }

        private static void WriteItem(XmlWriter w, GH_Item item)
        {
            var inv = CultureInfo.InvariantCulture;
            w.WriteStartElement("item");
            w.WriteAttributeString("name", item.Name);
            if (item.Index >= 0) w.WriteAttributeString("index", item.Index.ToString(inv));
            w.WriteAttributeString("type_name", item.TypeName);
            if (TypeCodes.TryGetValue(item.TypeName, out int code)) w.WriteAttributeString("type_code", code.ToString(inv));
            switch (item.Value)
            {
                case PointF p:
                    w.WriteElementString("X", p.X.ToString(inv));
                    w.WriteElementString("Y", p.Y.ToString(inv));
                    break;
                case RectangleF r:
                    w.WriteElementString("X", r.X.ToString(inv));
                    w.WriteElementString("Y", r.Y.ToString(inv));
                    w.WriteElementString("W", r.Width.ToString(inv));
                    w.WriteElementString("H", r.Height.ToString(inv));
                    break;
                case bool b:
                    w.WriteString(b ? "true" : "false");
                    break;
                default:
                    w.WriteString(Convert.ToString(item.Value, inv));
                    break;
            }
            w.WriteEndElement();
        }
    }
}
