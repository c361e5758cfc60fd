// Stand-in for Grasshopper's GH_IO (inside Rhino 8): chunks of named, typed items, written for this project's callers.
using System.Drawing;
using System.Globalization;

namespace GH_IO
{
    /// <summary>An object that reads itself back from a chunk.</summary>
    public interface GH_ISerializable
    {
        bool Read(GH_IO.Serialization.GH_IReader reader);
    }
}

namespace GH_IO.Serialization
{
    /// <summary>
    /// Only part of GH_IO's reader is imitated here: the real GH_IReader also has indexed overloads
    /// of the number and boolean getters and getters for many more value types, which this stub
    /// leaves out.
    /// </summary>
    public interface GH_IReader
    {
        string Name { get; }
        int Index { get; }
        int ItemCount { get; }
        int ChunkCount { get; }
        bool ItemExists(string name);
        bool ItemExists(string name, int index);
        GH_IReader FindChunk(string name);
        GH_IReader FindChunk(string name, int index);
        string GetString(string name);
        string GetString(string name, int index);
        bool GetBoolean(string name);
        int GetInt32(string name);
        double GetDouble(string name);
        decimal GetDecimal(string name);
        Guid GetGuid(string name);
        Guid GetGuid(string name, int index);
        PointF GetDrawingPointF(string name);
        RectangleF GetDrawingRectangleF(string name);
    }

    /// <summary>One named value of a chunk; the index is -1 for an item without one.</summary>
    internal sealed class GH_Item
    {
        internal GH_Item(string name, int index, object value)
        {
            Name = name;
            Index = index;
            Value = value;
        }

        internal string Name { get; }
        internal int Index { get; }
        internal object Value { get; }
    }

    /// <summary>A named chunk: items and sub-chunks. The index is -1 for a chunk without one.</summary>
    public class GH_Chunk : GH_IReader
    {
        private readonly List<GH_Item> _items = new List<GH_Item>();
        private readonly List<GH_Chunk> _chunks = new List<GH_Chunk>();

        public GH_Chunk(string name) : this(name, -1)
        {
        }

        public GH_Chunk(string name, int index)
        {
            Name = name;
            Index = index;
        }

        public string Name { get; }
        public int Index { get; }
        public int ItemCount => _items.Count;
        public int ChunkCount => _chunks.Count;

        internal void AddItem(GH_Item item)
        {
            _items.RemoveAll(i => i.Name == item.Name && i.Index == item.Index);
            _items.Add(item);
        }

        internal void AddChunk(GH_Chunk chunk) => _chunks.Add(chunk);

        // ---- reading ----

        public bool ItemExists(string name) => Find(name, -1) != null;

        public bool ItemExists(string name, int index) => Find(name, index) != null;

        public GH_IReader FindChunk(string name) => _chunks.FirstOrDefault(c => c.Name == name);

        public GH_IReader FindChunk(string name, int index) =>
            _chunks.FirstOrDefault(c => c.Name == name && c.Index == index);

        public string GetString(string name) => Convert.ToString(Get(name, -1), CultureInfo.InvariantCulture);

        public string GetString(string name, int index) => Convert.ToString(Get(name, index), CultureInfo.InvariantCulture);

        public bool GetBoolean(string name)
        {
            object v = Get(name, -1);
            return v is string s ? bool.Parse(s) : Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }

        public int GetInt32(string name) => Convert.ToInt32(Get(name, -1), CultureInfo.InvariantCulture);

        public double GetDouble(string name) => Convert.ToDouble(Get(name, -1), CultureInfo.InvariantCulture);

        public decimal GetDecimal(string name) => Convert.ToDecimal(Get(name, -1), CultureInfo.InvariantCulture);

        public Guid GetGuid(string name) => ToGuid(Get(name, -1));

        public Guid GetGuid(string name, int index) => ToGuid(Get(name, index));

        public PointF GetDrawingPointF(string name) => (PointF)Get(name, -1);

        public RectangleF GetDrawingRectangleF(string name) => (RectangleF)Get(name, -1);

        private static Guid ToGuid(object v) => v is Guid g ? g : Guid.Parse(Convert.ToString(v, CultureInfo.InvariantCulture));

        private GH_Item Find(string name, int index) => _items.FirstOrDefault(i => i.Name == name && i.Index == index);

        private object Get(string name, int index)
        {
            var item = Find(name, index);
            if (item == null)
                throw new KeyNotFoundException(index < 0
                    ? $"item '{name}' does not exist in chunk '{Name}'"
                    : $"item '{name}' ({index}) does not exist in chunk '{Name}'");
            return item.Value;
        }
    }
}
