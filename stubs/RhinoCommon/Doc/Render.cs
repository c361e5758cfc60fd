// Stand-in for RhinoCommon (Rhino 8): render content (materials, textures), their document tables and texture
// mappings, written for this project's callers. A render material wraps a basic Material and gives back what was set.
using System.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.Render
{
    public abstract class RenderContent
    {
        private string _name;
        private int _changeDepth;
        private readonly List<RenderContent> _children = new List<RenderContent>();

        protected RenderContent()
        {
        }

        public enum ChangeContexts
        {
            UI = 0,
            Drop = 1,
            Program = 2,
            Ignore = 3,
            Tree = 4,
            Undo = 5,
            FieldInit = 6,
            Serialize = 7,
            RealTimeUI = 8
        }

        public Guid Id { get; internal set; } = Guid.NewGuid();

        /// <summary>Renaming content that belongs to a document is undo-recorded.</summary>
        public string Name
        {
            get => _name;
            set
            {
                var old = _name;
                _name = value;
                DocumentAssoc?.RecordUndo(() => _name = old);
            }
        }

        /// <summary>The document whose table holds this content (or its top-level parent); null when free.</summary>
        public RhinoDoc DocumentAssoc => Parent?.DocumentAssoc ?? Doc;

        internal RhinoDoc Doc { get; set; }

        public RenderContent Parent { get; private set; }

        public RenderContent FirstChild => _children.Count > 0 ? _children[0] : null;

        public RenderContent NextSibling
        {
            get
            {
                if (Parent == null) return null;
                int i = Parent._children.IndexOf(this);
                return i >= 0 && i + 1 < Parent._children.Count ? Parent._children[i + 1] : null;
            }
        }

        internal void AddChild(RenderContent child)
        {
            child.Parent = this;
            _children.Add(child);
        }

        public bool BeginChange(ChangeContexts changeContext)
        {
            _changeDepth++;
            return true;
        }

        public bool EndChange()
        {
            if (_changeDepth == 0) return false;
            _changeDepth--;
            return true;
        }

        public override string ToString() => Name ?? "";
    }

    public class RenderMaterial : RenderContent
    {
        private Material _material = new Material();

        internal RenderMaterial()
        {
        }

        /// <summary>Index of this material's entry in the document's material table; -1 until assigned to an object.</summary>
        internal int MaterialIndex { get; set; } = -1;

        /// <summary>A render material holding a copy of the material; null for a null material.</summary>
        public static RenderMaterial FromMaterial(Material material, RhinoDoc doc)
        {
            if (material == null) return null;
            return new RenderMaterial { _material = material.Duplicate(), Name = material.Name };
        }

        /// <summary>A copy of the material as set (textures as references; nothing is generated).</summary>
        public Material SimulatedMaterial(RenderTexture.TextureGeneration tg)
        {
            var m = _material.Duplicate();
            m.Name = Name;
            return m;
        }
    }

    public class RenderTexture : RenderContent
    {
        internal RenderTexture()
        {
        }

        public enum TextureGeneration
        {
            Allow = 0,
            Skip = 1,
            Disallow = 2
        }

        /// <summary>The image the texture shows (an embedded image of an imported model), when known.</summary>
        internal byte[] ImageData { get; set; }

        internal static RenderTexture FromImage(string name, byte[] data) => new RenderTexture { Name = name, ImageData = data };
    }

    public class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RenderMaterial> _items = new List<RenderMaterial>();

        internal RenderMaterialTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public int Count => _items.Count;

        public RenderMaterial Find(Guid id) => _items.FirstOrDefault(m => m.Id == id);

        /// <summary>Adds the material to the document; false when it is null or already in a document.</summary>
        public bool Add(RenderMaterial material)
        {
            if (material == null || material.Doc != null) return false;
            material.Doc = _doc;
            _items.Add(material);
            _doc.RecordUndo(() =>
            {
                _items.Remove(material);
                material.Doc = null;
                _doc.OnMaterialTable(MaterialTableEventType.Deleted, -1);
            });
            // Adding a render material raises the basic material-table event with index -1 in this
            // stub; RhinoCommon reports render-material changes through the separate
            // RhinoDoc.RenderMaterialsTableEvent.
            _doc.OnMaterialTable(MaterialTableEventType.Added, -1);
            return true;
        }

        /// <summary>The material-table entry objects using this render material point at (made on first use).</summary>
        internal int MaterialIndexOf(RenderMaterial material)
        {
            if (material.MaterialIndex < 0 || _doc.Materials[material.MaterialIndex] == null)
            {
                int index = _doc.Materials.Add(material.SimulatedMaterial(RenderTexture.TextureGeneration.Skip));
                material.MaterialIndex = index;
                _doc.RecordUndo(() => material.MaterialIndex = -1);
            }
            return material.MaterialIndex;
        }

        public IEnumerator<RenderMaterial> GetEnumerator() => _items.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RenderTextureTable : IEnumerable<RenderTexture>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RenderTexture> _items = new List<RenderTexture>();

        internal RenderTextureTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public int Count => _items.Count;

        public RenderTexture Find(Guid id) => _items.FirstOrDefault(t => t.Id == id);

        public bool Add(RenderTexture texture)
        {
            if (texture == null || texture.Doc != null) return false;
            texture.Doc = _doc;
            _items.Add(texture);
            _doc.RecordUndo(() =>
            {
                _items.Remove(texture);
                texture.Doc = null;
            });
            return true;
        }

        public IEnumerator<RenderTexture> GetEnumerator() => _items.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TextureMappingType
    {
        None = 0,
        SurfaceParameters = 1,
        PlaneMapping = 2,
        CylinderMapping = 3,
        SphereMapping = 4,
        BoxMapping = 5
    }

    public class TextureMapping
    {
        private Plane _plane = Plane.WorldXY;
        private Interval _dx, _dy, _dz;

        private TextureMapping(TextureMappingType type)
        {
            MappingType = type;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public TextureMappingType MappingType { get; }

        /// <summary>Box mappings: whether the box is capped.</summary>
        public bool Capped { get; private set; }

        public static TextureMapping CreateSurfaceParameterMapping() => new TextureMapping(TextureMappingType.SurfaceParameters);

        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz) =>
            new TextureMapping(TextureMappingType.PlaneMapping) { _plane = plane, _dx = dx, _dy = dy, _dz = dz };

        public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped) =>
            new TextureMapping(TextureMappingType.BoxMapping) { _plane = plane, _dx = dx, _dy = dy, _dz = dz, Capped = capped };

        public bool TryGetMappingPlane(out Plane plane, out Interval dx, out Interval dy, out Interval dz)
        {
            plane = _plane;
            dx = _dx;
            dy = _dy;
            dz = _dz;
            return MappingType == TextureMappingType.PlaneMapping;
        }

        public bool TryGetMappingBox(out Plane plane, out Interval dx, out Interval dy, out Interval dz)
        {
            plane = _plane;
            dx = _dx;
            dy = _dy;
            dz = _dz;
            return MappingType == TextureMappingType.BoxMapping;
        }
    }
}
