// Stand-in for RhinoCommon (Rhino 8): object attributes (name, layer, material, user strings, texture mappings),
// written for this project's callers.
using System.Collections.Specialized;

namespace Rhino.DocObjects
{
    public class ObjectAttributes
    {
        private List<KeyValuePair<string, string>> _userStrings = new List<KeyValuePair<string, string>>();

        public ObjectAttributes()
        {
        }

        public string Name { get; set; }

        /// <summary>-1 (unset) puts the object on the document's current layer when it is added.</summary>
        public int LayerIndex { get; set; } = -1;

        /// <summary>Index into the document's material table; -1 when the object has no material of its own.</summary>
        public int MaterialIndex { get; set; } = -1;

        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;

        public bool Visible { get; set; } = true;

        public ObjectMode Mode { get; set; } = ObjectMode.Normal;

        /// <summary>The object's id once the attributes belong to an object; on Add a non-empty unused id is kept.</summary>
        public Guid ObjectId { get; set; }

        /// <summary>The render material assigned to the object (ObjectTable.ModifyRenderMaterial).</summary>
        internal Guid RenderMaterialId { get; set; }

        /// <summary>Texture mappings by channel (ObjectTable.ModifyTextureMapping).</summary>
        internal Dictionary<int, Rhino.Render.TextureMapping> TextureMappings { get; private set; } =
            new Dictionary<int, Rhino.Render.TextureMapping>();

        public Rhino.Render.TextureMapping GetTextureMapping(int channel) =>
            TextureMappings.TryGetValue(channel, out var m) ? m : null;

        public int UserStringCount => _userStrings.Count;

        /// <summary>Sets (or, with a null value, removes) a user string.</summary>
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            int i = _userStrings.FindIndex(kv => kv.Key == key);
            if (value == null)
            {
                if (i >= 0) _userStrings.RemoveAt(i);
                return true;
            }
            if (i >= 0) _userStrings[i] = new KeyValuePair<string, string>(key, value);
            else _userStrings.Add(new KeyValuePair<string, string>(key, value));
            return true;
        }

        public string GetUserString(string key)
        {
            foreach (var kv in _userStrings)
                if (kv.Key == key) return kv.Value;
            return null;
        }

        public bool DeleteUserString(string key) => _userStrings.RemoveAll(kv => kv.Key == key) > 0;

        public void DeleteAllUserStrings() => _userStrings.Clear();

        public NameValueCollection GetUserStrings()
        {
            var nvc = new NameValueCollection(StringComparer.Ordinal);
            foreach (var kv in _userStrings) nvc[kv.Key] = kv.Value;
            return nvc;
        }

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._userStrings = new List<KeyValuePair<string, string>>(_userStrings);
            copy.TextureMappings = new Dictionary<int, Rhino.Render.TextureMapping>(TextureMappings);
            return copy;
        }
    }
}
