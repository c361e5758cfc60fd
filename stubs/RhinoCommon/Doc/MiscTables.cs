// Stand-in for RhinoCommon (Rhino 8): the document's string, bitmap, hatch-pattern and material tables, written for
// this project's callers. Changes are undo-recorded.
using System.Collections;

namespace Rhino.DocObjects
{
    public enum HatchPatternFillType
    {
        Solid = 0,
        Lines = 1,
        Gradient = 2
    }

    public class HatchPattern
    {
        public HatchPattern()
        {
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public HatchPatternFillType FillType { get; set; } = HatchPatternFillType.Lines;

        public Guid Id { get; internal set; }

        public int Index { get; internal set; } = -1;

        public override string ToString() => Name ?? "";
    }

    /// <summary>An embedded bitmap: its file name and bytes.</summary>
    public class BitmapEntry
    {
        internal BitmapEntry(string fileName, byte[] data, int index)
        {
            FileName = fileName;
            Data = data;
            Index = index;
        }

        public string FileName { get; }

        internal byte[] Data { get; set; }

        public int Index { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>Document strings (key → value), saved with the document.</summary>
    public class StringTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<KeyValuePair<string, string>> _entries = new List<KeyValuePair<string, string>>();

        internal StringTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public int Count => _entries.Count;

        /// <summary>Null when the key is absent.</summary>
        public string GetValue(string key)
        {
            int i = IndexOf(key);
            return i < 0 ? null : _entries[i].Value;
        }

        /// <summary>Sets the value (null removes the key); returns the previous value.</summary>
        public string SetString(string key, string value)
        {
            if (key == null) return null;
            int i = IndexOf(key);
            string old = i < 0 ? null : _entries[i].Value;
            Put(key, value);
            _doc.RecordUndo(() => Put(key, old));
            return old;
        }

        private void Put(string key, string value)
        {
            int i = IndexOf(key);
            if (value == null)
            {
                if (i >= 0) _entries.RemoveAt(i);
            }
            else if (i >= 0) _entries[i] = new KeyValuePair<string, string>(key, value);
            else _entries.Add(new KeyValuePair<string, string>(key, value));
        }

        private int IndexOf(string key) => _entries.FindIndex(kv => string.Equals(kv.Key, key, StringComparison.Ordinal));
    }

    /// <summary>Bitmaps embedded in the document.</summary>
    public class BitmapTable : IEnumerable<BitmapEntry>
    {
        private readonly RhinoDoc _doc;
        private readonly List<BitmapEntry> _bitmaps = new List<BitmapEntry>();

        internal BitmapTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public int Count => _bitmaps.Count;

        public BitmapEntry this[int index] => index >= 0 && index < _bitmaps.Count ? _bitmaps[index] : null;

        /// <summary>Embeds the file; returns its index, or -1 when it cannot be read. An entry of the same full path is
        /// reused (its bytes refreshed when replaceExisting).</summary>
        public int AddBitmap(string bitmapFilename, bool replaceExisting)
        {
            byte[] data;
            string full;
            try
            {
                full = System.IO.Path.GetFullPath(bitmapFilename);
                data = File.ReadAllBytes(full);
            }
            catch
            {
                return -1;
            }
            var existing = _bitmaps.FirstOrDefault(b => string.Equals(b.FileName, full, StringComparison.Ordinal));
            if (existing != null)
            {
                if (replaceExisting)
                {
                    var old = existing.Data;
                    existing.Data = data;
                    _doc.RecordUndo(() => existing.Data = old);
                }
                return existing.Index;
            }
            var entry = new BitmapEntry(full, data, _bitmaps.Count);
            _bitmaps.Add(entry);
            _doc.RecordUndo(() => _bitmaps.Remove(entry));
            return entry.Index;
        }

        public IEnumerator<BitmapEntry> GetEnumerator() => _bitmaps.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Hatch patterns; a new document has Solid (index 0), Hatch1, Hatch2, Hatch3 and Grid.</summary>
    public class HatchPatternTable : IEnumerable<HatchPattern>
    {
        private readonly RhinoDoc _doc;
        private readonly List<HatchPattern> _patterns = new List<HatchPattern>();

        internal HatchPatternTable(RhinoDoc doc)
        {
            _doc = doc;
            Put(new HatchPattern { Name = "Solid", FillType = HatchPatternFillType.Solid });
            foreach (var name in new[] { "Hatch1", "Hatch2", "Hatch3", "Grid" }) Put(new HatchPattern { Name = name });
        }

        public int Count => _patterns.Count;

        /// <summary>Null for an index outside the table.</summary>
        public HatchPattern this[int index] => index >= 0 && index < _patterns.Count ? _patterns[index] : null;

        public HatchPattern FindName(string name) =>
            _patterns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Returns the new index, or -1 for an empty or used name.</summary>
        public int Add(HatchPattern pattern)
        {
            if (pattern == null || string.IsNullOrWhiteSpace(pattern.Name) || FindName(pattern.Name) != null) return -1;
            var added = Put(new HatchPattern { Name = pattern.Name, Description = pattern.Description, FillType = pattern.FillType });
            _doc.RecordUndo(() => _patterns.Remove(added));
            return added.Index;
        }

        private HatchPattern Put(HatchPattern p)
        {
            p.Id = Guid.NewGuid();
            p.Index = _patterns.Count;
            _patterns.Add(p);
            return p;
        }

        public IEnumerator<HatchPattern> GetEnumerator() => _patterns.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The basic material table: objects' MaterialIndex points here.</summary>
    public class MaterialTable : IEnumerable<Material>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Material> _materials = new List<Material>();

        internal MaterialTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public int Count => _materials.Count;

        /// <summary>Null for an index outside the table.</summary>
        public Material this[int index] => index >= 0 && index < _materials.Count ? _materials[index] : null;

        public int Add() => Add(new Material());

        /// <summary>Adds a copy; returns its index.</summary>
        public int Add(Material material)
        {
            if (material == null) return -1;
            var copy = material.Duplicate();
            copy.MaterialIndex = _materials.Count;
            _materials.Add(copy);
            _doc.RecordUndo(() =>
            {
                _materials.Remove(copy);
                _doc.OnMaterialTable(MaterialTableEventType.Deleted, copy.MaterialIndex);
            });
            _doc.OnMaterialTable(MaterialTableEventType.Added, copy.MaterialIndex);
            return copy.MaterialIndex;
        }

        public IEnumerator<Material> GetEnumerator() => _materials.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
