// Stand-in for RhinoCommon's file I/O (Rhino 8): RhinoDoc.Write3dmFile and the import of such a file, written for this
// project's callers (CadImportExecutor stages a parsed drawing to a .3dm and imports it into the open document).
// The file is the stand-in's own format, JSON: units, layers (ids, parents, full paths, colour, visibility), hatch
// patterns, block definitions with their members, and objects with attributes and geometry. Geometry is written field
// by field, so every geometry type of this stand-in round-trips exactly. Materials are not carried.
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public partial class RhinoDoc
    {
        /// <summary>Writes the document (layers, block definitions, hatch patterns, objects) to a file; false when
        /// the file cannot be written.</summary>
        public bool Write3dmFile(string path, FileWriteOptions options)
        {
            // The options argument is never read, unlike RhinoCommon, where FileWriteOptions
            // choose things such as the file version and whether only selected objects are
            // written.
            if (string.IsNullOrEmpty(path)) return false;
            string text;
            try
            {
                // This writes the stub's own indented JSON, not the binary openNURBS format
                // RhinoCommon writes, so Rhino cannot open a file from this stub and this stub
                // cannot read a file written by Rhino.
                text = File3dm.Write(this).ToString(Formatting.Indented);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("The document could not be written: " + ex.Message);
                return false;
            }
            try
            {
                File.WriteAllText(path, text);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                RhinoApp.WriteLine("The document could not be written to " + path + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>Merges a file written by Write3dmFile into this document (RhinoDoc.Import dispatches ".3dm" here):
        /// layers are matched by full path and added when missing, block definitions and hatch patterns by name,
        /// objects are added with their ids when those are free. Coordinates are taken as they are (no unit
        /// scaling). False when the file is not one of these.</summary>
        internal bool Import3dm(string file)
        {
            JObject root;
            try
            {
                root = JObject.Parse(File.ReadAllText(file));
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                RhinoApp.WriteLine("Not a readable .3dm file: " + ex.Message);
                return false;
            }
            // Only files that carry this stub's format marker are merged. A binary .3dm written by
            // Rhino already fails the JSON parse above and is reported as unreadable.
            if ((string)root["format"] != File3dm.FormatName)
            {
                RhinoApp.WriteLine("Not a .3dm file of this host: " + file);
                return false;
            }
            try
            {
                File3dm.Read(root, this);
                return true;
            }
            catch (Exception ex)
            {
                // What was added before the damage stays, as with a partly read file.
                RhinoApp.WriteLine("The .3dm file is damaged: " + ex.Message);
                return false;
            }
        }
    }
}

namespace Rhino.FileIO
{
    /// <summary>
    /// Here the class is internal and static, with Write returning a JSON tree and Read merging
    /// that tree into a document. RhinoCommon's File3dm is a public class that is instantiated,
    /// read from a path and written to a path.
    /// </summary>
    internal static class File3dm
    {
        internal const string FormatName = "rhinocommon-standin-3dm";

        // ----- writing -----

        public static JObject Write(RhinoDoc doc)
        {
            var serializer = GeometrySerializer();
            var layers = new JArray();
            foreach (var layer in doc.Layers)
            {
                layers.Add(new JObject
                {
                    ["id"] = layer.Id,
                    ["name"] = layer.Name,
                    ["fullPath"] = layer.FullPath,
                    ["parentId"] = layer.ParentLayerId,
                    ["color"] = layer.Color.ToArgb().ToString("X8"),
                    ["visible"] = layer.IsVisible,
                    ["locked"] = layer.IsLocked
                });
            }
            var patterns = new JArray();
            foreach (var p in doc.HatchPatterns)
                patterns.Add(new JObject { ["name"] = p.Name, ["fillType"] = p.FillType.ToString() });
            var definitions = new JArray();
            foreach (var def in doc.InstanceDefinitions)
            {
                definitions.Add(new JObject
                {
                    ["id"] = def.Id,
                    ["name"] = def.Name,
                    ["description"] = def.Description ?? "",
                    ["updateType"] = def.UpdateType.ToString(),
                    ["members"] = new JArray(def.GetObjects().Select(o => WriteObject(doc, o, serializer)))
                });
            }
            var objects = new JArray();
            foreach (var o in doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true }))
                objects.Add(WriteObject(doc, o, serializer));
            return new JObject
            {
                ["format"] = FormatName,
                ["version"] = 1,
                ["units"] = doc.ModelUnitSystem.ToString(),
                ["absoluteTolerance"] = doc.ModelAbsoluteTolerance,
                ["layers"] = layers,
                ["hatchPatterns"] = patterns,
                ["instanceDefinitions"] = definitions,
                ["objects"] = objects
            };
        }

        private static JObject WriteObject(RhinoDoc doc, RhinoObject o, JsonSerializer serializer)
        {
            var a = o.Attributes;
            var layer = doc.Layers.FindIndex(a.LayerIndex);
            var record = new JObject
            {
                ["id"] = o.Id,
                ["type"] = o.ObjectType.ToString(),
                ["name"] = a.Name,
                ["layerId"] = layer?.Id ?? Guid.Empty,
                ["visible"] = a.Visible,
                ["mode"] = a.Mode.ToString()
            };
            var strings = a.GetUserStrings();
            if (strings.Count > 0)
            {
                var us = new JObject();
                foreach (string key in strings.AllKeys) us[key] = strings[key];
                record["userStrings"] = us;
            }
            if (o is InstanceObject instance)
            {
                var x = instance.InstanceXform;
                var m = new JArray();
                for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m.Add(x[r, c]);
                record["instance"] = new JObject
                {
                    ["definitionId"] = ((InstanceReferenceGeometry)o.Geometry).ParentIdefId,
                    ["xform"] = m
                };
                return record;
            }
            if (o.Geometry is Hatch hatch) record["hatchPattern"] = doc.HatchPatterns[hatch.PatternIndex]?.Name;
            if (o.Geometry != null)
            {
                using var writer = new JTokenWriter();
                serializer.Serialize(writer, o.Geometry, typeof(GeometryBase));
                record["geometry"] = writer.Token;
            }
            return record;
        }

        // ----- reading -----

        public static void Read(JObject root, RhinoDoc doc)
        {
            var serializer = GeometrySerializer();
            var layerIndex = ReadLayers(root["layers"] as JArray, doc);

            var patternIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in (root["hatchPatterns"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string name = (string)p["name"];
                if (string.IsNullOrEmpty(name)) continue;
                var existing = doc.HatchPatterns.FindName(name);
                int index = existing?.Index ?? doc.HatchPatterns.Add(new HatchPattern
                {
                    Name = name,
                    FillType = Enum.TryParse((string)p["fillType"], out HatchPatternFillType fill) ? fill : HatchPatternFillType.Lines
                });
                if (index >= 0) patternIndex[name] = index;
            }

            var definitions = new Dictionary<Guid, InstanceDefinition>();
            foreach (var d in (root["instanceDefinitions"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string name = (string)d["name"];
                Guid fileId = (Guid?)d["id"] ?? Guid.Empty;
                var def = doc.InstanceDefinitions.Find(name);
                if (def == null)
                {
                    var geometry = new List<GeometryBase>();
                    var attributes = new List<ObjectAttributes>();
                    foreach (var m in (d["members"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        var g = ReadGeometry(m, doc, serializer, definitions, patternIndex);
                        if (g == null) continue;
                        geometry.Add(g);
                        attributes.Add(ReadAttributes(m, doc, layerIndex));
                    }
                    int index = geometry.Count == 0
                        ? -1
                        : doc.InstanceDefinitions.Add(name, (string)d["description"] ?? "", Point3d.Origin, geometry, attributes);
                    def = doc.InstanceDefinitions[index];
                    if (def != null && Enum.TryParse((string)d["updateType"], out InstanceDefinitionUpdateType update))
                        def.UpdateType = update;
                }
                if (def != null && fileId != Guid.Empty) definitions[fileId] = def;
            }

            foreach (var o in (root["objects"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var g = ReadGeometry(o, doc, serializer, definitions, patternIndex);
                if (g == null) continue;
                doc.Objects.Add(g, ReadAttributes(o, doc, layerIndex));
            }
        }

        /// <summary>Adds the file's layers under their (mapped) parents, reusing a layer of the same full path; returns
        /// file layer id → document layer index.</summary>
        private static Dictionary<Guid, int> ReadLayers(JArray layers, RhinoDoc doc)
        {
            var map = new Dictionary<Guid, int>();
            var pending = (layers ?? new JArray()).OfType<JObject>().ToList();
            // Parents first: a layer waits until its parent has been placed.
            while (pending.Count > 0)
            {
                int before = pending.Count;
                foreach (var l in pending.ToList())
                {
                    Guid id = (Guid?)l["id"] ?? Guid.Empty;
                    Guid fileParent = (Guid?)l["parentId"] ?? Guid.Empty;
                    Guid parent = Guid.Empty;
                    if (fileParent != Guid.Empty)
                    {
                        if (!map.TryGetValue(fileParent, out int parentIndex))
                        {
                            if (pending.Any(p => ((Guid?)p["id"] ?? Guid.Empty) == fileParent)) continue;
                        }
                        else
                        {
                            parent = doc.Layers[parentIndex]?.Id ?? Guid.Empty;
                        }
                    }
                    pending.Remove(l);
                    string name = (string)l["name"];
                    int index = doc.Layers.FindByFullPath(doc.Layers.FullPathOf(name, parent), -1);
                    if (index < 0)
                    {
                        var layer = new Layer
                        {
                            Id = id,
                            Name = name,
                            ParentLayerId = parent,
                            IsVisible = (bool?)l["visible"] ?? true,
                            IsLocked = (bool?)l["locked"] ?? false
                        };
                        if (int.TryParse((string)l["color"], System.Globalization.NumberStyles.HexNumber, null, out int argb))
                            layer.Color = System.Drawing.Color.FromArgb(argb);
                        index = doc.Layers.Add(layer);
                    }
                    if (index >= 0 && id != Guid.Empty) map[id] = index;
                }
                if (pending.Count == before) break;
            }
            return map;
        }

        private static ObjectAttributes ReadAttributes(JObject o, RhinoDoc doc, Dictionary<Guid, int> layerIndex)
        {
            var a = new ObjectAttributes
            {
                ObjectId = (Guid?)o["id"] ?? Guid.Empty,
                Name = (string)o["name"],
                Visible = (bool?)o["visible"] ?? true,
                LayerIndex = layerIndex.TryGetValue((Guid?)o["layerId"] ?? Guid.Empty, out int li) ? li : doc.Layers.CurrentLayerIndex
            };
            if (Enum.TryParse((string)o["mode"], out ObjectMode mode) && mode != ObjectMode.InstanceDefinitionObject) a.Mode = mode;
            if (o["userStrings"] is JObject us)
                foreach (var kv in us)
                    a.SetUserString(kv.Key, (string)kv.Value);
            return a;
        }

        private static GeometryBase ReadGeometry(JObject o, RhinoDoc doc, JsonSerializer serializer,
            Dictionary<Guid, InstanceDefinition> definitions, Dictionary<string, int> patternIndex)
        {
            if (o["instance"] is JObject instance)
            {
                if (!definitions.TryGetValue((Guid?)instance["definitionId"] ?? Guid.Empty, out var def)) return null;
                var values = (instance["xform"] as JArray)?.Select(v => (double)v).ToArray();
                if (values == null || values.Length != 16) return null;
                var x = Transform.Identity;
                for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    x[r, c] = values[4 * r + c];
                return new InstanceReferenceGeometry(def.Id, x) { Doc = doc };
            }
            if (o["geometry"] is not JObject g) return null;
            var geometry = g.ToObject<GeometryBase>(serializer);
            if (geometry is Hatch hatch)
            {
                string pattern = (string)o["hatchPattern"];
                hatch.PatternIndex = pattern != null && patternIndex.TryGetValue(pattern, out int pi) ? pi : 0;
            }
            return geometry;
        }

        // ----- geometry, field by field -----

        private static JsonSerializer GeometrySerializer()
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = FieldContractResolver.Instance,
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = new GeometryBinder(),
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                FloatParseHandling = FloatParseHandling.Double,
                MaxDepth = 256
            };
            settings.Converters.Add(new XyzConverter());
            return JsonSerializer.Create(settings);
        }

        /// <summary>Serializes the stand-in's own types by their instance fields (public and private, including
        /// property backing fields, named after their property) and creates them without running a constructor.</summary>
        private sealed class FieldContractResolver : DefaultContractResolver
        {
            public static readonly FieldContractResolver Instance = new FieldContractResolver();

            private static bool Own(Type t) => t.Assembly == typeof(RhinoDoc).Assembly && !t.IsArray && !t.HasElementType;

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                if (!Own(objectType)) return base.GetSerializableMembers(objectType);
                var members = new List<MemberInfo>();
                for (var t = objectType; t != null && Own(t); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (Skipped(f.FieldType)) continue;
                        members.Add(f);
                    }
                }
                return members;
            }

            private static bool Skipped(Type t) =>
                typeof(Delegate).IsAssignableFrom(t) || t == typeof(RhinoDoc) || typeof(RhinoObject).IsAssignableFrom(t)
                || t == typeof(Type) || t == typeof(IntPtr) || t.IsPointer;

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (member is FieldInfo field && Own(field.DeclaringType))
                {
                    string name = field.Name;
                    if (name.StartsWith("<", StringComparison.Ordinal) && name.Contains(">k__BackingField"))
                        name = name.Substring(1, name.IndexOf('>') - 1);
                    property.PropertyName = name;
                    property.Readable = true;
                    property.Writable = true;
                    property.Ignored = false;
                    property.ValueProvider = new ReflectionValueProvider(field);
                }
                return property;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var list = base.CreateProperties(type, memberSerialization);
                if (!Own(type)) return list;
                // Keep each property's plain name unless two fields would share it.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var p in list)
                {
                    if (!seen.Add(p.PropertyName)) p.PropertyName = p.DeclaringType.Name + "." + p.PropertyName;
                }
                return list;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                if (!Own(objectType)) return base.CreateObjectContract(objectType);
                var contract = new JsonObjectContract(objectType)
                {
                    DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType),
                    DefaultCreatorNonPublic = false
                };
                if (objectType.IsValueType) contract.IsReference = false;
                foreach (var p in CreateProperties(objectType, MemberSerialization.Fields)) contract.Properties.AddProperty(p);
                return contract;
            }

            protected override JsonContract CreateContract(Type objectType)
            {
                // The stand-in's collection-like types (Polyline) are written as objects too, by their fields.
                if (Own(objectType) && !objectType.IsEnum && !objectType.IsPrimitive) return CreateObjectContract(objectType);
                return base.CreateContract(objectType);
            }
        }

        /// <summary>Only the stand-in's own types, and plain values and collections of them, are read back.</summary>
        private sealed class GeometryBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var t = base.BindToType(assemblyName, typeName);
                if (!Allowed(t)) throw new JsonSerializationException("type not allowed in a .3dm file: " + typeName);
                return t;
            }

            private static bool Allowed(Type t)
            {
                if (t == null) return false;
                if (t.IsArray) return Allowed(t.GetElementType());
                if (t.IsPrimitive || t == typeof(string) || t == typeof(Guid) || t == typeof(decimal)) return true;
                if (t.Assembly == typeof(RhinoDoc).Assembly) return true;
                if (t.IsGenericType)
                {
                    var g = t.GetGenericTypeDefinition();
                    if (g == typeof(List<>) || g == typeof(Dictionary<,>) || g == typeof(HashSet<>) || g == typeof(Nullable<>))
                        return t.GetGenericArguments().All(Allowed);
                }
                return t == typeof(System.Drawing.Color);
            }
        }

        /// <summary>Points and vectors as [x, y, z].</summary>
        private sealed class XyzConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(Point3d) || objectType == typeof(Vector3d);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var p = value is Vector3d v ? new Point3d(v.X, v.Y, v.Z) : (Point3d)value;
                writer.WriteStartArray();
                writer.WriteValue(p.X);
                writer.WriteValue(p.Y);
                writer.WriteValue(p.Z);
                writer.WriteEndArray();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var a = JArray.Load(reader);
                double x = (double)a[0], y = (double)a[1], z = (double)a[2];
                return objectType == typeof(Vector3d) ? new Vector3d(x, y, z) : new Point3d(x, y, z);
            }
        }
    }
}
