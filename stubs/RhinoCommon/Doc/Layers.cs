// Stand-in for RhinoCommon (Rhino 8): layers and the layer table (full paths joined by "::"), written for this
// project's callers. The table hands out copies; changes take effect through Add and Modify.
using System.Collections;
using System.Drawing;

namespace Rhino.DocObjects
{
    public class Layer
    {
        internal RhinoDoc Doc;

        public Layer()
        {
        }

        public string Name { get; set; }

        public Guid Id { get; set; }

        /// <summary>Guid.Empty for a top-level layer.</summary>
        public Guid ParentLayerId { get; set; }

        /// <summary>Index in the document's layer table; -1 while the layer is not in a table.</summary>
        public int Index { get; internal set; } = -1;

        public bool IsDeleted { get; internal set; }

        public Color Color { get; set; } = Color.Black;

        public bool IsVisible { get; set; } = true;

        public bool IsLocked { get; set; }

        /// <summary>"Parent::Child"; the bare name for a layer outside a document.</summary>
        public string FullPath => Doc == null ? Name : Doc.Layers.FullPathOf(Name, ParentLayerId);

        /// <summary>The direct (not deleted) child layers; null when there are none.</summary>
        public Layer[] GetChildren()
        {
            if (Doc == null || Id == Guid.Empty) return null;
            var kids = Doc.Layers.Where(l => l.ParentLayerId == Id).ToArray();
            return kids.Length == 0 ? null : kids;
        }

        internal Layer Copy() => (Layer)MemberwiseClone();

        public override string ToString() => FullPath ?? "";
    }
}

namespace Rhino.DocObjects.Tables
{
    public class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Layer> _layers = new List<Layer>();
        private int _current;

        internal LayerTable(RhinoDoc doc)
        {
            _doc = doc;
            _layers.Add(new Layer { Name = "Default", Id = Guid.NewGuid(), Index = 0, Doc = doc });
        }

        public RhinoDoc Document => _doc;

        /// <summary>All layers, deleted ones included (indices never shift).</summary>
        public int Count => _layers.Count;

        public int ActiveCount => _layers.Count(l => !l.IsDeleted);

        /// <summary>A copy of the layer at this index; null for an index outside the table.</summary>
        public Layer this[int index] => FindIndex(index);

        public Layer FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index].Copy() : null;

        public Layer FindId(Guid layerId) => _layers.FirstOrDefault(l => l.Id == layerId && !l.IsDeleted)?.Copy();

        public int CurrentLayerIndex => _current;

        public Layer CurrentLayer => FindIndex(_current);

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= _layers.Count || _layers[layerIndex].IsDeleted) return false;
            _current = layerIndex;
            return true;
        }

        /// <summary>First layer (not deleted) with this name, ignoring case; null when none.</summary>
        public Layer FindName(string layerName) =>
            _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase))?.Copy();

        /// <summary>Index of the layer (not deleted) whose full path matches, ignoring case.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            if (string.IsNullOrEmpty(layerPath)) return notFoundReturnValue;
            var hit = _layers.FirstOrDefault(l => !l.IsDeleted &&
                string.Equals(FullPathOf(l.Name, l.ParentLayerId), layerPath, StringComparison.OrdinalIgnoreCase));
            return hit?.Index ?? notFoundReturnValue;
        }

        internal string FullPathOf(string name, Guid parentId)
        {
            var parts = new List<string> { name ?? "" };
            var seen = new HashSet<Guid>();
            while (parentId != Guid.Empty && seen.Add(parentId))
            {
                var parent = _layers.FirstOrDefault(l => l.Id == parentId);
                if (parent == null) break;
                parts.Insert(0, parent.Name ?? "");
                parentId = parent.ParentLayerId;
            }
            return string.Join("::", parts);
        }

        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        /// <summary>Adds a copy; returns its index, or -1 when the parent is unknown or a sibling has the same name.</summary>
        public int Add(Layer layer)
        {
            if (layer == null) return -1;
            var added = layer.Copy();
            if (string.IsNullOrWhiteSpace(added.Name))
            {
                int n = 1;
                while (SiblingNamed(Guid.Empty, "Layer " + n.ToString("00"), null) != null) n++;
                added.Name = "Layer " + n.ToString("00");
            }
            if (added.ParentLayerId != Guid.Empty && FindId(added.ParentLayerId) == null) return -1;
            if (SiblingNamed(added.ParentLayerId, added.Name, null) != null) return -1;
            if (added.Id == Guid.Empty || _layers.Any(l => l.Id == added.Id)) added.Id = Guid.NewGuid();
            added.Index = _layers.Count;
            added.IsDeleted = false;
            added.Doc = _doc;
            _layers.Add(added);
            _doc.RecordUndo(() =>
            {
                if (_current == added.Index) _current = 0;
                if (added.Index == _layers.Count - 1) _layers.RemoveAt(added.Index);
                else added.IsDeleted = true;
                _doc.OnLayerTable(LayerTableEventType.Deleted, added.Index, added.Copy());
            });
            _doc.OnLayerTable(LayerTableEventType.Added, added.Index, null);
            return added.Index;
        }

        private Layer SiblingNamed(Guid parentId, string name, Layer except) =>
            _layers.FirstOrDefault(l => l != except && !l.IsDeleted && l.ParentLayerId == parentId &&
                string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Commits name, parent (reparenting), color, visibility and lock of the layer at this index.</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (newSettings == null || layerIndex < 0 || layerIndex >= _layers.Count) return false;
            var target = _layers[layerIndex];
            if (target.IsDeleted || string.IsNullOrWhiteSpace(newSettings.Name)) return false;
            var parentId = newSettings.ParentLayerId;
            for (var p = parentId; p != Guid.Empty;)
            {
                if (p == target.Id) return false;
                var parent = _layers.FirstOrDefault(l => l.Id == p && !l.IsDeleted);
                if (parent == null) return false;
                p = parent.ParentLayerId;
            }
            if (SiblingNamed(parentId, newSettings.Name, target) != null) return false;
            var old = target.Copy();
            Apply(target, newSettings);
            _doc.RecordUndo(() =>
            {
                var before = target.Copy();
                Apply(target, old);
                _doc.OnLayerTable(LayerTableEventType.Modified, target.Index, before);
            });
            _doc.OnLayerTable(LayerTableEventType.Modified, layerIndex, old);
            return true;
        }

        private static void Apply(Layer target, Layer settings)
        {
            target.Name = settings.Name;
            target.ParentLayerId = settings.ParentLayerId;
            target.Color = settings.Color;
            target.IsVisible = settings.IsVisible;
            target.IsLocked = settings.IsLocked;
        }

        /// <summary>Copies of the layers that are not deleted, in index order.</summary>
        public IEnumerator<Layer> GetEnumerator() =>
            _layers.Where(l => !l.IsDeleted).Select(l => l.Copy()).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
