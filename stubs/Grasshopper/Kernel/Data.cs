// Stand-in for Grasshopper (inside Rhino 8): data trees (paths, structures), written for this project's callers.
using System.Collections;
using System.Globalization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IEquatable<GH_Path>, IComparable<GH_Path>
    {
        private readonly int[] _indices;

        public GH_Path() : this(0)
        {
        }

        public GH_Path(params int[] indices)
        {
            _indices = indices == null ? new int[0] : (int[])indices.Clone();
        }

        public int Length => _indices.Length;

        public int this[int index] => _indices[index];

        public int[] Indices => (int[])_indices.Clone();

        /// <summary>Reads "{0;1}" (braces optional).</summary>
        public static GH_Path Parse(string text)
        {
            var parts = (text ?? "").Trim().TrimStart('{').TrimEnd('}')
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return new GH_Path(parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray());
        }

        public override string ToString() => "{" + string.Join(";", _indices) + "}";

        public bool Equals(GH_Path other) => other != null && _indices.SequenceEqual(other._indices);

        public override bool Equals(object obj) => Equals(obj as GH_Path);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (int i in _indices) hash.Add(i);
            return hash.ToHashCode();
        }

        public int CompareTo(GH_Path other)
        {
            if (other == null) return 1;
            for (int i = 0; i < Math.Min(_indices.Length, other._indices.Length); i++)
            {
                int c = _indices[i].CompareTo(other._indices[i]);
                if (c != 0) return c;
            }
            return _indices.Length.CompareTo(other._indices.Length);
        }
    }

    public interface IGH_StructureEnumerator : IEnumerable<IGH_Goo>
    {
    }

    /// <summary>
    /// Only part of IGH_Structure is imitated here; Grasshopper's interface also reaches branches
    /// and paths by their position, which this stub leaves out.
    /// </summary>
    public interface IGH_Structure
    {
        int DataCount { get; }
        int PathCount { get; }
        bool IsEmpty { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IGH_StructureEnumerator AllData(bool skipNulls);
        void Clear();
    }

    /// <summary>Items of one type in branches keyed by path, branches in path order.</summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedDictionary<GH_Path, List<T>> _branches = new SortedDictionary<GH_Path, List<T>>();

        public int DataCount => _branches.Values.Sum(b => b.Count);
        public int PathCount => _branches.Count;
        public bool IsEmpty => DataCount == 0;
        public IList<GH_Path> Paths => _branches.Keys.ToList();
        public IList<List<T>> Branches => _branches.Values.ToList();

        public IList get_Branch(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;

        public void Append(T data) => Append(data, new GH_Path(0));

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);

        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch)) _branches[path] = branch = new List<T>();
            return branch;
        }

        public List<T> FlattenData() => _branches.Values.SelectMany(b => b).ToList();

        public IGH_StructureEnumerator AllData(bool skipNulls) =>
            new StructureEnumerator(_branches.Values.SelectMany(b => b).Where(g => !skipNulls || g != null).Cast<IGH_Goo>());

        public void Clear() => _branches.Clear();

        private sealed class StructureEnumerator : IGH_StructureEnumerator
        {
            private readonly IEnumerable<IGH_Goo> _items;

            internal StructureEnumerator(IEnumerable<IGH_Goo> items)
            {
                _items = items;
            }

            public IEnumerator<IGH_Goo> GetEnumerator() => _items.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
