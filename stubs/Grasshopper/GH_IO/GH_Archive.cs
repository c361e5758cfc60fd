// Stand-in for Grasshopper's GH_IO archive (inside Rhino 8): reads the .ghx XML layout
// (Archive / chunks / chunk / items / item); binary .gh is not read. Written for this project's callers.
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace GH_IO.Serialization
{
    public class GH_Archive
    {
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
            // Any type_name not matched here is kept as the item's raw text in this stub, whereas
            // GH_IO decodes its further item types, such as 3D points, into values of their own.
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
            return new GH_Item(e.GetAttribute("name"), IndexOf(e), value);
        }

        private static float Part(XmlElement e, string name)
        {
            var part = e[name] ?? throw new XmlException($"item '{e.GetAttribute("name")}' has no <{name}>");
            return float.Parse(part.InnerText, CultureInfo.InvariantCulture);
        }
    }
}
