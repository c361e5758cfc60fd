// Stand-in for RhinoCommon's file I/O (Rhino 8): turns a parsed DXF into document content for FileDwg.Read, written
// for this project's callers. Units from $INSUNITS; layers (colour, on/off, frozen, locked; "A::B" names nest);
// BLOCK → instance definition (members moved so the base point is the origin); INSERT / MINSERT → block instances
// (ATTRIB tag/value pairs become user strings); LINE, LWPOLYLINE, POLYLINE (bulges become exact arc spans), ARC,
// CIRCLE, ELLIPSE, SPLINE, POINT → curves / points; TEXT, MTEXT → TextEntity; linear, aligned, radius, diameter and
// ordinate DIMENSIONs → Dimension; HATCH → Hatch. Planar entities are placed through their object coordinate system.
// Paper-space entities and other entity types are left out (counted on the command line).
using System.Drawing;
using System.Globalization;
using System.Text;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    internal sealed class DxfImport
    {
        private readonly RhinoDoc _doc;
        private readonly DxfFile _dxf;
        private readonly FileDwgReadOptions _options;
        private readonly Dictionary<string, int> _layers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DxfLayer> _layerRecords = new Dictionary<string, DxfLayer>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DxfBlock> _blocks = new Dictionary<string, DxfBlock>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _definitions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _defining = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly SortedDictionary<string, int> _skipped = new SortedDictionary<string, int>(StringComparer.Ordinal);
        private readonly double _textSize;
        private readonly double _dimTextSize;
        private int _added;

        public DxfImport(RhinoDoc doc, DxfFile dxf, FileDwgReadOptions options)
        {
            _doc = doc;
            _dxf = dxf;
            _options = options;
            double textSize = DxfFile.ParseDouble(dxf.HeaderValue("$TEXTSIZE") ?? "0");
            _textSize = textSize > 0 ? textSize : 2.5;
            double dimText = DxfFile.ParseDouble(dxf.HeaderValue("$DIMTXT") ?? "0");
            double dimScale = DxfFile.ParseDouble(dxf.HeaderValue("$DIMSCALE") ?? "0");
            _dimTextSize = (dimText > 0 ? dimText : 2.5) * (dimScale > 0 ? dimScale : 1.0);
        }

        public void Run()
        {
            ApplyUnits();
            foreach (var layer in _dxf.Layers)
                _layerRecords[layer.Name] = layer;
            if (_options.ImportUnreferencedLayers)
                foreach (var layer in _dxf.Layers)
                    LayerIndex(layer.Name);
            foreach (var block in _dxf.Blocks)
                _blocks[block.Name] = block;

            // Blocks drawn by DIMENSION entities are their display, which the Dimension objects replace.
            var dimensionBlocks = new HashSet<string>(
                _dxf.Entities.Concat(_dxf.Blocks.SelectMany(b => b.Entities))
                    .Where(e => e.Type == "DIMENSION").Select(e => e.Str(2)).Where(n => n != null),
                StringComparer.OrdinalIgnoreCase);
            if (_options.ImportUnreferencedBlocks)
            {
                foreach (var block in _dxf.Blocks)
                {
                    // Layout blocks and anonymous blocks only exist through their users.
                    if (block.Name.StartsWith("*", StringComparison.Ordinal) || dimensionBlocks.Contains(block.Name)) continue;
                    Define(block.Name);
                }
            }

            foreach (var e in _dxf.Entities)
            {
                if (e.Int(67) == 1)
                {
                    Skip("paper-space " + e.Type);
                    continue;
                }
                foreach (var (geometry, attributes) in Convert(e))
                {
                    if (_doc.Objects.Add(geometry, attributes) != Guid.Empty) _added++;
                    else Skip("invalid " + e.Type);
                }
            }

            var summary = new StringBuilder();
            summary.Append("DXF read: ").Append(_added).Append(" object(s), ")
                .Append(_layers.Count).Append(" layer(s), ")
                .Append(_definitions.Values.Count(i => i >= 0)).Append(" block definition(s)");
            if (_skipped.Count > 0)
                summary.Append("; left out: ").Append(string.Join(", ", _skipped.Select(kv => kv.Value + " " + kv.Key)));
            RhinoApp.WriteLine(summary.ToString());
        }

        private void Skip(string what)
        {
            _skipped.TryGetValue(what, out int n);
            _skipped[what] = n + 1;
        }

        // ----- units, layers, blocks -----

        private void ApplyUnits()
        {
            string value = _dxf.HeaderValue("$INSUNITS");
            if (value == null) return;
            UnitSystem? units = DxfFile.ParseInt(value) switch
            {
                1 => UnitSystem.Inches,
                2 => UnitSystem.Feet,
                3 => UnitSystem.Miles,
                4 => UnitSystem.Millimeters,
                5 => UnitSystem.Centimeters,
                6 => UnitSystem.Meters,
                7 => UnitSystem.Kilometers,
                8 => UnitSystem.Microinches,
                9 => UnitSystem.Mils,
                10 => UnitSystem.Yards,
                11 => UnitSystem.Angstroms,
                12 => UnitSystem.Nanometers,
                13 => UnitSystem.Microns,
                14 => UnitSystem.Decimeters,
                15 => UnitSystem.Dekameters,
                16 => UnitSystem.Hectometers,
                17 => UnitSystem.Gigameters,
                18 => UnitSystem.AstronomicalUnits,
                19 => UnitSystem.LightYears,
                20 => UnitSystem.Parsecs,
                // 0 is "unitless": the document keeps its units.
                _ => null
            };
            if (units.HasValue) _doc.ModelUnitSystem = units.Value;
        }

        /// <summary>The document layer for a DXF layer name, added on first use; "A::B" names nest under "A".</summary>
        private int LayerIndex(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "0";
            if (_layers.TryGetValue(name, out int index)) return index;
            var parentId = Guid.Empty;
            string leaf = name;
            int sep = name.LastIndexOf("::", StringComparison.Ordinal);
            if (sep > 0 && sep + 2 < name.Length)
            {
                int parentIndex = LayerIndex(name.Substring(0, sep));
                if (parentIndex >= 0) parentId = _doc.Layers[parentIndex].Id;
                leaf = name.Substring(sep + 2);
            }
            index = _doc.Layers.FindByFullPath(_doc.Layers.FullPathOf(leaf, parentId), -1);
            if (index < 0)
            {
                var layer = new Layer { Name = leaf, ParentLayerId = parentId, Color = Color.Black };
                if (_layerRecords.TryGetValue(name, out var record))
                {
                    layer.Color = record.TrueColor >= 0
                        ? Color.FromArgb(255, (record.TrueColor >> 16) & 255, (record.TrueColor >> 8) & 255, record.TrueColor & 255)
                        : AciColor(Math.Abs(record.ColorIndex));
                    layer.IsVisible = record.ColorIndex >= 0 && (record.Flags & 1) == 0;
                    layer.IsLocked = (record.Flags & 4) != 0;
                }
                index = _doc.Layers.Add(layer);
            }
            _layers[name] = index;
            return index;
        }

        /// <summary>The colour of an AutoCAD colour index: 1-9 the named colours (7 drawn black on white), 10-249 the
        /// hue wheel (24 hues, 5 shades, full and half saturation), 250-255 greys.</summary>
        internal static Color AciColor(int aci)
        {
            switch (aci)
            {
                case 1: return Color.FromArgb(255, 0, 0);
                case 2: return Color.FromArgb(255, 255, 0);
                case 3: return Color.FromArgb(0, 255, 0);
                case 4: return Color.FromArgb(0, 255, 255);
                case 5: return Color.FromArgb(0, 0, 255);
                case 6: return Color.FromArgb(255, 0, 255);
                case 7: return Color.FromArgb(0, 0, 0);
                case 8: return Color.FromArgb(128, 128, 128);
                case 9: return Color.FromArgb(192, 192, 192);
            }
            if (aci >= 250 && aci <= 255)
            {
                int g = (int)Math.Round(51 + (aci - 250) * (204.0 / 5.0));
                return Color.FromArgb(g, g, g);
            }
            if (aci < 10 || aci > 249) return Color.Black;
            double hue = (aci / 10 - 1) * 15.0;
            int step = aci % 10;
            double value = new[] { 1.0, 0.8, 0.6, 0.5, 0.3 }[step / 2];
            double saturation = step % 2 == 0 ? 1.0 : 0.5;
            return FromHsv(hue, saturation, value);
        }

        private static Color FromHsv(double hue, double saturation, double value)
        {
            double c = value * saturation;
            double x = c * (1 - Math.Abs(hue / 60.0 % 2 - 1));
            double m = value - c;
            double r, g, b;
            if (hue < 60) (r, g, b) = (c, x, 0);
            else if (hue < 120) (r, g, b) = (x, c, 0);
            else if (hue < 180) (r, g, b) = (0, c, x);
            else if (hue < 240) (r, g, b) = (0, x, c);
            else if (hue < 300) (r, g, b) = (x, 0, c);
            else (r, g, b) = (c, 0, x);
            return Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
        }

        /// <summary>The index of the instance definition for a block, defining it (and the blocks it uses) first;
        /// -1 for an unknown, external, empty or self-referencing block.</summary>
        private int Define(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            if (_definitions.TryGetValue(name, out int index)) return index;
            if (!_blocks.TryGetValue(name, out var block))
            {
                Skip("INSERT of an undefined block");
                return -1;
            }
            if (!_defining.Add(name))
            {
                Skip("block that contains itself");
                return -1;
            }
            var geometry = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();
            foreach (var e in block.Entities)
            {
                foreach (var (g, a) in Convert(e))
                {
                    geometry.Add(g);
                    attributes.Add(a);
                }
            }
            _defining.Remove(name);
            index = -1;
            if (geometry.Count > 0)
            {
                index = _doc.InstanceDefinitions.Add(block.Name, "", block.BasePoint, geometry, attributes);
                // A definition of this name read earlier into the same document is used as it is.
                if (index < 0) index = _doc.InstanceDefinitions.Find(block.Name)?.Index ?? -1;
            }
            else
            {
                Skip((block.Flags & 12) != 0 ? "external reference block" : "empty block");
            }
            _definitions[name] = index;
            return index;
        }

        // ----- entities -----

        private ObjectAttributes AttributesOf(DxfEntity e)
        {
            var a = new ObjectAttributes { LayerIndex = LayerIndex(e.Layer) };
            if (e.Int(60) == 1) a.Visible = false;
            return a;
        }

        /// <summary>The geometry of one entity with its attributes (none for what is left out).</summary>
        private IEnumerable<(GeometryBase, ObjectAttributes)> Convert(DxfEntity e)
        {
            List<GeometryBase> geometry;
            try
            {
                geometry = Build(e);
            }
            catch (Exception)
            {
                geometry = null;
                Skip("unreadable " + e.Type);
            }
            if (geometry == null) yield break;
            foreach (var g in geometry)
            {
                if (g == null || !g.IsValid)
                {
                    Skip("degenerate " + e.Type);
                    continue;
                }
                var a = AttributesOf(e);
                if (e.Type == "INSERT")
                {
                    foreach (var attrib in e.Children.Where(c => c.Type == "ATTRIB"))
                    {
                        string tag = attrib.Str(2);
                        if (!string.IsNullOrEmpty(tag)) a.SetUserString(tag, DecodeText(attrib.Str(1, "")));
                    }
                }
                yield return (g, a);
            }
        }

        private List<GeometryBase> Build(DxfEntity e)
        {
            switch (e.Type)
            {
                case "LINE":
                    return One(new LineCurve(e.Point(10), e.Point(11)));
                case "POINT":
                    return One(new Rhino.Geometry.Point(e.Point(10)));
                case "ARC":
                case "CIRCLE":
                    return One(ArcOrCircle(e));
                case "ELLIPSE":
                    return One(Ellipse(e));
                case "LWPOLYLINE":
                    return One(LwPolyline(e));
                case "POLYLINE":
                    return One(Polyline(e));
                case "SPLINE":
                    return One(Spline(e));
                case "TEXT":
                    return One(Text(e));
                case "MTEXT":
                    return One(MText(e));
                case "DIMENSION":
                    return One(Dimension(e));
                case "INSERT":
                    return Insert(e);
                case "HATCH":
                    return Hatch(e);
                default:
                    Skip(e.Type);
                    return null;
            }
        }

        private static List<GeometryBase> One(GeometryBase g) => g == null ? null : new List<GeometryBase> { g };

        /// <summary>Object coordinates → world: the arbitrary-axis frame of the extrusion direction.</summary>
        internal static Transform Ocs(Vector3d normal)
        {
            var n = normal;
            if (!n.Unitize() || (Math.Abs(n.X) < 1e-12 && Math.Abs(n.Y) < 1e-12 && n.Z > 0)) return Transform.Identity;
            var ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64
                ? Vector3d.CrossProduct(Vector3d.YAxis, n)
                : Vector3d.CrossProduct(Vector3d.ZAxis, n);
            ax.Unitize();
            var ay = Vector3d.CrossProduct(n, ax);
            ay.Unitize();
            var t = Transform.Identity;
            t.M00 = ax.X; t.M01 = ay.X; t.M02 = n.X;
            t.M10 = ax.Y; t.M11 = ay.Y; t.M12 = n.Y;
            t.M20 = ax.Z; t.M21 = ay.Z; t.M22 = n.Z;
            return t;
        }

        private static T InOcs<T>(T g, DxfEntity e) where T : GeometryBase
        {
            if (g == null) return null;
            var ocs = Ocs(e.Extrusion);
            if (!ocs.IsIdentity) g.Transform(ocs);
            return g;
        }

        private static GeometryBase ArcOrCircle(DxfEntity e)
        {
            double r = e.Dbl(40);
            if (!(r > 0)) return null;
            var center = e.Point(10);
            var plane = new Plane(center, Vector3d.XAxis, Vector3d.YAxis);
            double a0 = 0, a1 = 2 * Math.PI;
            if (e.Type == "ARC")
            {
                a0 = RhinoMath.ToRadians(e.Dbl(50));
                a1 = RhinoMath.ToRadians(e.Dbl(51));
                while (a1 <= a0) a1 += 2 * Math.PI;
                while (a1 - a0 > 2 * Math.PI) a1 -= 2 * Math.PI;
            }
            return InOcs(NurbsCurve.CreateConic(plane, r, r, a0, a1), e);
        }

        private static GeometryBase Ellipse(DxfEntity e)
        {
            var center = e.Point(10);
            var major = new Vector3d(e.Dbl(11), e.Dbl(21), e.Dbl(31));
            double r1 = major.Length, ratio = e.Dbl(40, 1.0);
            if (!(r1 > 0) || !(ratio > 0)) return null;
            var normal = e.Extrusion;
            var plane = new Plane(center, major, Vector3d.CrossProduct(normal, major));
            double a0 = e.Dbl(41, 0.0), a1 = e.Dbl(42, 2 * Math.PI);
            while (a1 <= a0) a1 += 2 * Math.PI;
            while (a1 - a0 > 2 * Math.PI + 1e-12) a1 -= 2 * Math.PI;
            return NurbsCurve.CreateConic(plane, r1, r1 * ratio, a0, a1);
        }

        private static GeometryBase LwPolyline(DxfEntity e)
        {
            var vertices = new List<(double X, double Y, double Bulge)>();
            foreach (var p in e.Pairs)
            {
                switch (p.Code)
                {
                    case 10: vertices.Add((p.Double, 0, 0)); break;
                    case 20: if (vertices.Count > 0) vertices[^1] = (vertices[^1].X, p.Double, vertices[^1].Bulge); break;
                    case 42: if (vertices.Count > 0) vertices[^1] = (vertices[^1].X, vertices[^1].Y, p.Double); break;
                }
            }
            double z = e.Dbl(38);
            var points = vertices.Select(v => (new Point3d(v.X, v.Y, z), v.Bulge)).ToList();
            return InOcs(Bulged(points, (e.Int(70) & 1) != 0), e);
        }

        private static GeometryBase Polyline(DxfEntity e)
        {
            int flags = e.Int(70);
            if ((flags & (16 | 64)) != 0) return null;
            bool is3d = (flags & 8) != 0;
            double elevation = e.Dbl(30);
            var points = new List<(Point3d, double)>();
            foreach (var v in e.Children)
            {
                if (v.Type != "VERTEX") continue;
                // Spline frame control points are not on the curve.
                if ((v.Int(70) & 16) != 0) continue;
                var p = v.Point(10);
                points.Add((is3d ? p : new Point3d(p.X, p.Y, elevation), is3d ? 0.0 : v.Dbl(42)));
            }
            var curve = Bulged(points, (flags & 1) != 0);
            return is3d ? curve : InOcs(curve, e);
        }

        /// <summary>A polyline whose vertices carry bulges (tan of a quarter of the arc's sweep, positive counter-
        /// clockwise): a PolylineCurve when every bulge is zero, else one exact degree-2 curve of line and arc spans.</summary>
        private static Curve Bulged(List<(Point3d Point, double Bulge)> vertices, bool closed)
        {
            var clean = new List<(Point3d Point, double Bulge)>();
            foreach (var v in vertices)
            {
                if (clean.Count > 0 && clean[^1].Point.DistanceTo(v.Point) <= 1e-12) clean[^1] = (clean[^1].Point, v.Bulge);
                else clean.Add(v);
            }
            if (closed && clean.Count > 1 && clean[0].Point.DistanceTo(clean[^1].Point) <= 1e-12) clean.RemoveAt(clean.Count - 1);
            if (clean.Count < 2) return null;
            var builder = new DxfCurveBuilder();
            int segments = closed ? clean.Count : clean.Count - 1;
            for (int i = 0; i < segments; i++)
            {
                var a = clean[i];
                var b = clean[(i + 1) % clean.Count];
                builder.AddBulge(a.Point, b.Point, a.Bulge);
            }
            return builder.ToCurve();
        }

        private static GeometryBase Spline(DxfEntity e)
        {
            int degree = e.Int(71, 3);
            var knots = e.Pairs.Where(p => p.Code == 40).Select(p => p.Double).ToList();
            var weights = e.Pairs.Where(p => p.Code == 41).Select(p => p.Double).ToList();
            var control = Triples(e.Pairs, 10);
            var fit = Triples(e.Pairs, 11);
            if (degree >= 1 && control.Count >= degree + 1 && knots.Count == control.Count + degree + 1)
            {
                return new NurbsCurve(degree, control.ToArray(), weights.Count == control.Count ? weights.ToArray() : null,
                    knots.Skip(1).Take(knots.Count - 2).ToArray());
            }
            // Only fit points: the curve through them, taken as straight pieces.
            if (fit.Count >= 2) return new PolylineCurve(fit);
            return null;
        }

        /// <summary>Points from the code triples (c, c+10, c+20) in file order.</summary>
        private static List<Point3d> Triples(List<DxfPair> pairs, int code)
        {
            var list = new List<Point3d>();
            foreach (var p in pairs)
            {
                if (p.Code == code) list.Add(new Point3d(p.Double, 0, 0));
                else if (p.Code == code + 10 && list.Count > 0) list[^1] = new Point3d(list[^1].X, p.Double, list[^1].Z);
                else if (p.Code == code + 20 && list.Count > 0) list[^1] = new Point3d(list[^1].X, list[^1].Y, p.Double);
            }
            return list;
        }

        // ----- text -----

        /// <summary>Character width the stand-in's text boxes use, in text heights.</summary>
        private const double CharWidth = 0.6;

        private GeometryBase Text(DxfEntity e)
        {
            string text = DecodeText(e.Str(1, ""));
            if (string.IsNullOrWhiteSpace(text)) return null;
            double h = e.Dbl(40);
            if (!(h > 0)) h = _textSize;
            double rotation = RhinoMath.ToRadians(e.Dbl(50));
            int horizontal = e.Int(72), vertical = e.Int(73);
            var first = e.Point(10);
            var second = e.Point(11);
            if ((horizontal == 3 || horizontal == 5) && e.Has(11))
                rotation = Math.Atan2(second.Y - first.Y, second.X - first.X);
            var x = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0);
            var y = new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0);
            var origin = first;
            // The first point is the start of the baseline; a writer that left it out gave only the alignment point.
            if ((horizontal != 0 || vertical != 0) && e.Has(11) && (!e.Has(10) || (first.X == 0 && first.Y == 0)))
            {
                double w = CharWidth * h * text.Length;
                double fx = horizontal == 1 || horizontal == 4 ? 0.5 : horizontal == 2 ? 1.0 : 0.0;
                double fy = horizontal == 4 ? 0.5 : vertical == 2 ? 0.5 : vertical == 3 ? 1.0 : 0.0;
                origin = second - x * (fx * w) - y * (fy * h);
            }
            var entity = new TextEntity { PlainText = text, TextHeight = h, Plane = new Plane(origin, x, y) };
            return InOcs(entity, e);
        }

        private GeometryBase MText(DxfEntity e)
        {
            var raw = new StringBuilder();
            foreach (var p in e.Pairs.Where(p => p.Code == 3)) raw.Append(p.Value);
            raw.Append(e.Str(1, ""));
            string text = MTextPlain(raw.ToString()).TrimEnd();
            if (string.IsNullOrWhiteSpace(text)) return null;
            double h = e.Dbl(40);
            if (!(h > 0)) h = _textSize;
            var normal = e.Extrusion;
            Vector3d x;
            if (e.Has(11) || e.Has(21))
            {
                x = new Vector3d(e.Dbl(11), e.Dbl(21), e.Dbl(31));
            }
            else
            {
                double rotation = RhinoMath.ToRadians(e.Dbl(50));
                x = Ocs(normal) * new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0);
            }
            var y = Vector3d.CrossProduct(normal, x);
            var lines = text.Split('\n');
            double w = CharWidth * h * lines.Max(l => l.Length);
            double blockHeight = h * (1.6 * lines.Length - 0.6);
            int attach = Math.Clamp(e.Int(71, 1), 1, 9);
            double fx = ((attach - 1) % 3) * 0.5;
            double fy = attach <= 3 ? 1.0 : attach <= 6 ? 0.5 : 0.0;
            var plane = new Plane(e.Point(10), x, y);
            if (!plane.IsValid) return null;
            plane.Origin = plane.Origin - plane.XAxis * (fx * w) - plane.YAxis * (fy * blockHeight);
            return new TextEntity { PlainText = text, TextHeight = h, Plane = plane };
        }

        /// <summary>TEXT control codes: %%d °, %%p ±, %%c ⌀, %%% %, %%nnn a character code; %%u / %%o / %%k toggles
        /// dropped; \U+XXXX escapes.</summary>
        internal static string DecodeText(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '%' && i + 2 < s.Length && s[i + 1] == '%')
                {
                    char k = char.ToLowerInvariant(s[i + 2]);
                    switch (k)
                    {
                        case 'd': sb.Append('°'); i += 2; continue;
                        case 'p': sb.Append('±'); i += 2; continue;
                        case 'c': sb.Append('⌀'); i += 2; continue;
                        case '%': sb.Append('%'); i += 2; continue;
                        case 'u': case 'o': case 'k': i += 2; continue;
                    }
                    if (char.IsDigit(k))
                    {
                        int j = i + 2, code = 0;
                        while (j < s.Length && j < i + 5 && char.IsDigit(s[j])) code = code * 10 + (s[j++] - '0');
                        sb.Append((char)code);
                        i = j - 1;
                        continue;
                    }
                }
                if (c == '\\' && i + 6 < s.Length && (s[i + 1] == 'U' || s[i + 1] == 'u') && s[i + 2] == '+'
                    && int.TryParse(s.AsSpan(i + 3, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int u))
                {
                    sb.Append((char)u);
                    i += 6;
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>MTEXT with its formatting taken out: \P new line, \~ space, \\ \{ \} literal, \S a^b stacked as
        /// "a/b", \U+XXXX characters; font, height, colour and similar codes (up to ';') and braces dropped.</summary>
        internal static string MTextPlain(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{' || c == '}') continue;
                if (c != '\\' || i + 1 >= s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char k = s[++i];
                switch (k)
                {
                    case 'P': case 'n': sb.Append('\n'); break;
                    case '~': sb.Append(' '); break;
                    case '\\': case '{': case '}': sb.Append(k); break;
                    case 'L': case 'l': case 'O': case 'o': case 'K': case 'k': break;
                    case 'U': case 'u':
                        if (i + 5 < s.Length && s[i + 1] == '+'
                            && int.TryParse(s.AsSpan(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int u))
                        {
                            sb.Append((char)u);
                            i += 5;
                        }
                        break;
                    case 'S':
                    {
                        int end = s.IndexOf(';', i + 1);
                        if (end < 0) end = s.Length;
                        string stacked = s.Substring(i + 1, end - i - 1);
                        sb.Append(stacked.Replace('^', '/').Replace('#', '/').Trim());
                        i = end;
                        break;
                    }
                    default:
                    {
                        // \A1; \C3; \fArial|b0; \H2.5x; \Q15; \T1; \W0.8; \p...; and the like.
                        int end = s.IndexOf(';', i + 1);
                        i = end < 0 ? s.Length : end;
                        break;
                    }
                }
            }
            return DecodeText(sb.ToString());
        }

        // ----- dimensions -----

        private GeometryBase Dimension(DxfEntity e)
        {
            int kind = e.Int(70) & 7;
            var definition = e.Point(10);
            var textPoint = e.Point(11);
            // RhinoCommon's Dimension is abstract, with LinearDimension, RadialDimension and
            // OrdinateDimension as its concrete kinds. In this stub, one Dimension type built here
            // stands for the linear, aligned, radius, diameter and ordinate kinds alike.
            Rhino.Geometry.Dimension dim;
            switch (kind)
            {
                case 0: // linear, measured along the rotation angle
                {
                    double angle = RhinoMath.ToRadians(e.Dbl(50));
                    dim = new Rhino.Geometry.Dimension(e.Point(13), e.Point(14), definition)
                    {
                        MeasureDirection = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0)
                    };
                    break;
                }
                case 1: // aligned
                    dim = new Rhino.Geometry.Dimension(e.Point(13), e.Point(14), definition);
                    break;
                case 3: // diameter: 15 and 10 are opposite points on the circle
                    dim = new Rhino.Geometry.Dimension(e.Point(15), definition, textPoint);
                    break;
                case 4: // radius: 10 is the centre, 15 a point on the curve
                    dim = new Rhino.Geometry.Dimension(definition, e.Point(15), textPoint);
                    break;
                case 6: // ordinate: 13 the feature, 10 the origin; bit 64 measures X, else Y
                    dim = new Rhino.Geometry.Dimension(definition, e.Point(13), e.Point(14))
                    {
                        MeasureDirection = (e.Int(70) & 64) != 0 ? Vector3d.XAxis : Vector3d.YAxis
                    };
                    break;
                // Angular DIMENSIONs are dropped and counted in this stub, although RhinoCommon
                // has an AngularDimension class for them.
                default: // angular dimensions have no counterpart here
                    Skip("angular DIMENSION");
                    return null;
            }
            string text = e.Str(1, "");
            if (!string.IsNullOrEmpty(text) && text != "<>") dim.PlainText = MTextPlain(text);
            dim.TextHeight = _dimTextSize;
            var x = dim.MeasureDirection.IsZero ? dim.DefPoint2 - dim.DefPoint1 : dim.MeasureDirection;
            var plane = new Plane(e.Has(11) ? textPoint : definition, x, Vector3d.CrossProduct(Vector3d.ZAxis, x));
            if (plane.IsValid) dim.Plane = plane;
            // Definition points are in world coordinates except for the text point; the whole dimension is planar in
            // its object coordinate system only through the normal, which a 2D plan leaves at +Z.
            return dim;
        }

        // ----- blocks -----

        private List<GeometryBase> Insert(DxfEntity e)
        {
            int index = Define(e.Str(2));
            if (index < 0) return null;
            var def = _doc.InstanceDefinitions[index];
            double sx = e.Dbl(41, 1.0), sy = e.Dbl(42, 1.0), sz = e.Dbl(43, 1.0);
            if (sx == 0 || sy == 0 || sz == 0) return null;
            var insertion = e.Point(10);
            double rotation = RhinoMath.ToRadians(e.Dbl(50));
            int columns = Math.Max(1, e.Int(70, 1)), rows = Math.Max(1, e.Int(71, 1));
            double columnSpacing = e.Dbl(44), rowSpacing = e.Dbl(45);
            var ocs = Ocs(e.Extrusion);
            var scale = Transform.Identity;
            scale.M00 = sx;
            scale.M11 = sy;
            scale.M22 = sz;
            var placed = Transform.Translation(insertion.X, insertion.Y, insertion.Z)
                         * Transform.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin);
            var list = new List<GeometryBase>();
            for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
            {
                var cell = Transform.Translation(c * columnSpacing, r * rowSpacing, 0);
                list.Add(new InstanceReferenceGeometry(def.Id, ocs * placed * cell * scale) { Doc = _doc });
            }
            return list;
        }

        // ----- hatches -----

        private List<GeometryBase> Hatch(DxfEntity e)
        {
            var pairs = e.Pairs;
            int at = pairs.FindIndex(p => p.Code == 91);
            if (at < 0) return null;
            var cursor = new DxfCursor(pairs, at);
            int pathCount = cursor.Int(91);
            var loops = new List<Curve>();
            for (int path = 0; path < pathCount; path++)
            {
                int flags = cursor.Int(92);
                Curve loop;
                if ((flags & 2) != 0)
                {
                    bool hasBulge = cursor.Int(72) != 0;
                    cursor.Int(73);
                    int count = cursor.Int(93);
                    var vertices = new List<(Point3d, double)>();
                    for (int i = 0; i < count; i++)
                    {
                        double x = cursor.Dbl(10), y = cursor.Dbl(20);
                        double bulge = hasBulge && cursor.Peek(42) ? cursor.Dbl(42) : 0.0;
                        vertices.Add((new Point3d(x, y, 0), bulge));
                    }
                    loop = Bulged(vertices, true);
                }
                else
                {
                    loop = HatchEdges(cursor);
                }
                // Source-object handles.
                int sources = cursor.Peek(97) ? cursor.Int(97) : 0;
                for (int i = 0; i < sources && cursor.Peek(330); i++) cursor.Str(330);
                if (loop != null) loops.Add(loop);
            }
            if (loops.Count == 0) return null;
            double elevation = e.Dbl(30);
            var ocs = Transform.Translation(0, 0, elevation);
            var toWorld = Ocs(e.Extrusion) * ocs;
            foreach (var l in loops) l.Transform(toWorld);

            bool solid = e.Int(70) == 1;
            string patternName = solid ? "Solid" : e.Str(2, "Solid");
            int pattern = PatternIndex(patternName, solid);
            double angle = 0, scale = 1;
            for (int i = cursor.Position; i < pairs.Count; i++)
            {
                if (pairs[i].Code == 52) angle = RhinoMath.ToRadians(pairs[i].Double);
                else if (pairs[i].Code == 41 && pairs[i].Double > 0) scale = pairs[i].Double;
                else if (pairs[i].Code == 78) break;
            }
            var hatches = Rhino.Geometry.Hatch.Create(loops, pattern, angle, scale, _doc.ModelAbsoluteTolerance);
            if (hatches != null && hatches.Length > 0) return hatches.Cast<GeometryBase>().ToList();
            var closed = loops.Where(l => l.IsClosed).ToList();
            return closed.Count == 0
                ? null
                : new List<GeometryBase>
                {
                    new Rhino.Geometry.Hatch(closed.Take(1), closed.Skip(1), pattern) { PatternRotation = angle, PatternScale = scale }
                };
        }

        private int PatternIndex(string name, bool solid)
        {
            var existing = _doc.HatchPatterns.FindName(name);
            if (existing != null) return existing.Index;
            int index = _doc.HatchPatterns.Add(new HatchPattern
            {
                Name = name,
                FillType = solid ? HatchPatternFillType.Solid : HatchPatternFillType.Lines
            });
            return index >= 0 ? index : 0;
        }

        /// <summary>One edge-defined hatch boundary: lines, circular and elliptic arcs, splines.</summary>
        private static Curve HatchEdges(DxfCursor cursor)
        {
            int count = cursor.Int(93);
            var builder = new DxfCurveBuilder();
            Curve single = null;
            for (int i = 0; i < count; i++)
            {
                int type = cursor.Int(72);
                switch (type)
                {
                    case 1:
                    {
                        var a = new Point3d(cursor.Dbl(10), cursor.Dbl(20), 0);
                        var b = new Point3d(cursor.Dbl(11), cursor.Dbl(21), 0);
                        builder.AddLine(a, b);
                        break;
                    }
                    case 2:
                    case 3:
                    {
                        var center = new Point3d(cursor.Dbl(10), cursor.Dbl(20), 0);
                        Vector3d major = Vector3d.XAxis;
                        if (type == 3) major = new Vector3d(cursor.Dbl(11), cursor.Dbl(21), 0);
                        double r = type == 2 ? cursor.Dbl(40) : major.Length;
                        double ratio = type == 3 ? cursor.Dbl(40) : 1.0;
                        double start = cursor.Dbl(50), end = cursor.Dbl(51);
                        bool ccw = cursor.Int(73) != 0;
                        double sweep = end - start;
                        while (sweep <= 0) sweep += 360;
                        while (sweep > 360) sweep -= 360;
                        // Clockwise edges store their angles mirrored.
                        double a0 = ccw ? start : -start;
                        if (!ccw) sweep = -sweep;
                        var plane = new Plane(center, major, Vector3d.CrossProduct(Vector3d.ZAxis, major));
                        builder.AddArc(plane, r, r * ratio, RhinoMath.ToRadians(a0), RhinoMath.ToRadians(sweep));
                        break;
                    }
                    case 4:
                    {
                        int degree = cursor.Int(94);
                        bool rational = cursor.Int(73) != 0;
                        cursor.Int(74);
                        int knotCount = cursor.Int(95), pointCount = cursor.Int(96);
                        var knots = new double[knotCount];
                        for (int k = 0; k < knotCount; k++) knots[k] = cursor.Dbl(40);
                        var points = new Point3d[pointCount];
                        var weights = new double[pointCount];
                        for (int k = 0; k < pointCount; k++)
                        {
                            points[k] = new Point3d(cursor.Dbl(10), cursor.Dbl(20), 0);
                            weights[k] = rational && cursor.Peek(42) ? cursor.Dbl(42) : 1.0;
                        }
                        // Fit data (R2010 and later) – a 97 followed by source handles (330) is the boundary's count.
                        if (cursor.Peek(97) && (cursor.PeekValue() == "0" || cursor.PeekNext(11)))
                        {
                            int fit = cursor.Int(97);
                            for (int k = 0; k < fit; k++)
                            {
                                cursor.Dbl(11);
                                cursor.Dbl(21);
                            }
                            if (cursor.Peek(12)) { cursor.Dbl(12); cursor.Dbl(22); }
                            if (cursor.Peek(13)) { cursor.Dbl(13); cursor.Dbl(23); }
                        }
                        if (degree < 1 || pointCount < degree + 1 || knotCount != pointCount + degree + 1) break;
                        var spline = new NurbsCurve(degree, points, weights, knots.Skip(1).Take(knotCount - 2).ToArray());
                        if (count == 1) single = spline;
                        else builder.AddSampled(spline, 8 * (pointCount - degree));
                        break;
                    }
                }
            }
            if (single != null) return single;
            builder.Close();
            return builder.ToCurve();
        }
    }

    /// <summary>Reads the ordered pairs of a HATCH boundary: each call takes the next pair with the wanted code.</summary>
    internal sealed class DxfCursor
    {
        private readonly List<DxfPair> _pairs;

        public DxfCursor(List<DxfPair> pairs, int start)
        {
            _pairs = pairs;
            Position = start;
        }

        public int Position { get; private set; }

        public bool Peek(int code) => Position < _pairs.Count && _pairs[Position].Code == code;

        public bool PeekNext(int code) => Position + 1 < _pairs.Count && _pairs[Position + 1].Code == code;

        public string PeekValue() => Position < _pairs.Count ? _pairs[Position].Value : null;

        public string Str(int code)
        {
            while (Position < _pairs.Count && _pairs[Position].Code != code) Position++;
            if (Position >= _pairs.Count) throw new FormatException("group code " + code + " is missing");
            return _pairs[Position++].Value;
        }

        public int Int(int code) => DxfFile.ParseInt(Str(code));

        public double Dbl(int code) => DxfFile.ParseDouble(Str(code));
    }

    /// <summary>Joins line and arc pieces end to end into one curve: a PolylineCurve when all pieces are straight, else
    /// an exact degree-2 rational curve (each piece is one or more quadratic spans; a line span has its middle control
    /// point halfway).</summary>
    internal sealed class DxfCurveBuilder
    {
        private readonly List<(Point3d P0, Point3d Mid, Point3d P1, double W, double Length)> _spans =
            new List<(Point3d, Point3d, Point3d, double, double)>();
        private bool _curved;

        private static bool Same(Point3d a, Point3d b) =>
            a.DistanceTo(b) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(a.X), Math.Max(Math.Abs(a.Y), Math.Abs(a.Z))));

        public void AddLine(Point3d a, Point3d b)
        {
            if (_spans.Count > 0)
            {
                var end = _spans[^1].P1;
                // An edge given end-first is turned round; a gap is bridged.
                if (!Same(end, a) && Same(end, b)) (a, b) = (b, a);
                else if (!Same(end, a)) Add(end, a);
            }
            Add(a, b);
        }

        private void Add(Point3d a, Point3d b)
        {
            if (Same(a, b)) return;
            _spans.Add((a, a + (b - a) * 0.5, b, 1.0, a.DistanceTo(b)));
        }

        /// <summary>The segment from a to b with a DXF bulge.</summary>
        public void AddBulge(Point3d a, Point3d b, double bulge)
        {
            double chord = a.DistanceTo(b);
            if (Math.Abs(bulge) < 1e-12 || chord <= 0)
            {
                AddLine(a, b);
                return;
            }
            var u = (b - a) / chord;
            var n = new Vector3d(-u.Y, u.X, 0);
            var center = a + (b - a) * 0.5 + n * (chord * (1 - bulge * bulge) / (4 * bulge));
            double radius = center.DistanceTo(a);
            double start = Math.Atan2(a.Y - center.Y, a.X - center.X);
            double sweep = 4 * Math.Atan(bulge);
            AddArc(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius, radius, start, sweep);
        }

        /// <summary>An elliptic (r1 = r2: circular) arc in the plane from angle a0, turning by sweep (negative:
        /// clockwise about the plane's Z axis), in quadratic spans of at most 90 degrees.</summary>
        public void AddArc(Plane plane, double r1, double r2, double a0, double sweep)
        {
            if (!(r1 > 0) || !(r2 > 0) || sweep == 0) return;
            int k = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - 1e-9));
            double step = sweep / k, w = Math.Cos(step / 2);
            Point3d At(double angle, double scale) =>
                plane.PointAt(r1 * scale * Math.Cos(angle), r2 * scale * Math.Sin(angle));
            var first = At(a0, 1);
            if (_spans.Count > 0 && !Same(_spans[^1].P1, first)) AddLine(_spans[^1].P1, first);
            for (int s = 0; s < k; s++)
            {
                var p0 = s == 0 ? first : _spans[^1].P1;
                var p1 = At(a0 + (s + 1) * step, 1);
                _spans.Add((p0, At(a0 + (s + 0.5) * step, 1 / w), p1, w, Math.Abs(step) * 0.5 * (r1 + r2)));
            }
            _curved = true;
        }

        /// <summary>A curve taken as straight pieces between samples.</summary>
        public void AddSampled(Curve curve, int pieces)
        {
            var d = curve.Domain;
            pieces = Math.Max(1, pieces);
            var previous = curve.PointAt(d.T0);
            for (int i = 1; i <= pieces; i++)
            {
                var p = curve.PointAt(d.ParameterAt((double)i / pieces));
                AddLine(previous, p);
                previous = p;
            }
        }

        /// <summary>Joins the end back to the start with a line when they differ.</summary>
        public void Close()
        {
            if (_spans.Count > 0 && !Same(_spans[^1].P1, _spans[0].P0)) Add(_spans[^1].P1, _spans[0].P0);
        }

        public Curve ToCurve()
        {
            if (_spans.Count == 0) return null;
            if (!_curved)
            {
                var points = new List<Point3d> { _spans[0].P0 };
                points.AddRange(_spans.Select(s => s.P1));
                return new PolylineCurve(points);
            }
            int n = _spans.Count;
            var control = new Point3d[2 * n + 1];
            var weights = new double[2 * n + 1];
            var knots = new double[2 * n + 2];
            control[0] = _spans[0].P0;
            weights[0] = 1;
            double t = 0;
            for (int i = 0; i < n; i++)
            {
                control[2 * i + 1] = _spans[i].Mid;
                weights[2 * i + 1] = _spans[i].W;
                control[2 * i + 2] = _spans[i].P1;
                weights[2 * i + 2] = 1;
                knots[2 * i] = knots[2 * i + 1] = t;
                t += Math.Max(_spans[i].Length, 1e-9);
            }
            knots[2 * n] = knots[2 * n + 1] = t;
            return new NurbsCurve(2, control, weights, knots);
        }
    }
}
