// Stand-in for RhinoCommon (Rhino 8): document objects (RhinoObject, InstanceObject, ObjRef) and their enums,
// written for this project's callers.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>Object kinds; the names are shown to users through ToString.</summary>
    [Flags]
    public enum ObjectType : uint
    {
        /// <summary>
        /// RhinoCommon's ObjectType also has members such as MorphControl, Cage, ClipPlane and the
        /// Brep and mesh sub-object filters, which this stub leaves out; the values it does list
        /// are the same as RhinoCommon's.
        /// </summary>
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Light = 0x100,
        Annotation = 0x200,
        InstanceDefinition = 0x800,
        InstanceReference = 0x1000,
        TextDot = 0x2000,
        Grip = 0x4000,
        Detail = 0x8000,
        Hatch = 0x10000,
        SubD = 0x40000,
        Phantom = 0x10000000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF
    }

    /// <summary>The values are part of the project's contract (0 layer, 1 object, 3 parent).</summary>
    public enum ObjectMaterialSource
    {
        MaterialFromLayer = 0,
        MaterialFromObject = 1,
        MaterialFromParent = 3
    }

    public enum ObjectMode
    {
        Normal = 0,
        Hidden = 1,
        Locked = 2,
        InstanceDefinitionObject = 3
    }

    public class RhinoObject
    {
        private ObjectAttributes _attributes;
        private ObjectAttributes _editable;

        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = id;
            Geometry = geometry;
            CommittedAttributes = attributes;
        }

        public Guid Id { get; }

        /// <summary>Order of creation in the document; the object table enumerates by it.</summary>
        public uint RuntimeSerialNumber { get; internal set; }

        public RhinoDoc Document { get; }

        public GeometryBase Geometry { get; internal set; }

        public virtual ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;

        /// <summary>The stored attributes, as the table holds them.</summary>
        internal ObjectAttributes CommittedAttributes
        {
            get => _attributes;
            set
            {
                _attributes = value;
                _attributes.ObjectId = Id;
                _editable = null;
            }
        }

        /// <summary>An editable copy of the stored attributes; edits take effect through CommitChanges or
        /// ObjectTable.ModifyAttributes.</summary>
        public ObjectAttributes Attributes
        {
            get => _editable ??= _attributes.Duplicate();
            set => Document.Objects.ModifyAttributes(this, value, true);
        }

        public string Name => _attributes.Name;

        public bool IsDeleted { get; internal set; }

        public bool IsInstanceDefinitionGeometry { get; internal set; }

        /// <summary>Objects are never linked from other files here.</summary>
        public bool IsReference => false;

        public bool IsHidden => _attributes.Mode == ObjectMode.Hidden || !_attributes.Visible;

        public bool IsLocked => _attributes.Mode == ObjectMode.Locked;

        /// <summary>Not deleted, not hidden, and on a visible layer.</summary>
        public bool Visible
        {
            get
            {
                if (IsDeleted || IsHidden) return false;
                var layer = Document.Layers.FindIndex(_attributes.LayerIndex);
                return layer == null || layer.IsVisible;
            }
        }

        internal bool Selected { get; set; }

        /// <summary>0 not selected, 1 selected.</summary>
        public int IsSelected(bool checkSubObjects) => Selected ? 1 : 0;

        public int Select(bool on) => Select(on, true);

        /// <summary>
        /// syncHighlight is ignored here, and the result is only 1 or 0 from the table's Select. In
        /// RhinoCommon, syncHighlight keeps the highlight in step with the selection, and the call
        /// can also return 2 for a persistent selection.
        /// </summary>
        public int Select(bool on, bool syncHighlight) => Document.Objects.Select(Id, on) ? 1 : 0;

        /// <summary>The render material assigned to the object itself; null when none.</summary>
        public Rhino.Render.RenderMaterial RenderMaterial
        {
            get
            {
                Guid id = _attributes.RenderMaterialId;
                return id == Guid.Empty ? null : Document.RenderMaterials.Find(id);
            }
        }

        /// <summary>Commits edits made to <see cref="Attributes"/>.</summary>
        public bool CommitChanges()
        {
            return _editable == null || Document.Objects.ModifyAttributes(this, _editable, true);
        }

        public override string ToString() => ObjectType + " " + Id;
    }

    /// <summary>A block placement: a definition and the transform that places it.</summary>
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, Guid id, InstanceDefinition definition, Transform xform, ObjectAttributes attributes)
            : base(doc, id, new InstanceReferenceGeometry(definition.Id, xform) { Doc = doc }, attributes)
        {
        }

        public override ObjectType ObjectType => ObjectType.InstanceReference;

        public InstanceDefinition InstanceDefinition =>
            Document.InstanceDefinitions.FindId(((InstanceReferenceGeometry)Geometry).ParentIdefId);

        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
    }

    public class ObjRef
    {
        private readonly RhinoDoc _doc;

        public ObjRef(RhinoObject rhinoObject)
        {
            _doc = rhinoObject?.Document;
            ObjectId = rhinoObject?.Id ?? Guid.Empty;
        }

        public ObjRef(RhinoDoc doc, Guid id)
        {
            _doc = doc;
            ObjectId = id;
        }

        public Guid ObjectId { get; }

        public RhinoObject Object() => _doc?.Objects.FindId(ObjectId);

        public GeometryBase Geometry() => Object()?.Geometry;
    }

    /// <summary>Which objects ObjectTable.GetObjectList yields.</summary>
    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool ActiveObjects { get; set; } = true;
        public bool ReferenceObjects { get; set; } = true;
        public bool DeletedObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool IncludePhantoms { get; set; }
        public bool SelectedObjectsFilter { get; set; }
        public bool VisibleFilter { get; set; }
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;

        internal bool Accepts(RhinoObject o)
        {
            if (o == null) return false;
            if (o.IsDeleted && !DeletedObjects) return false;
            var type = o.ObjectType;
            if (type == ObjectType.Light && !IncludeLights) return false;
            if (type == ObjectType.Grip && !IncludeGrips) return false;
            if (type == ObjectType.Phantom && !IncludePhantoms) return false;
            if (ObjectTypeFilter != ObjectType.AnyObject && (type & ObjectTypeFilter) == 0) return false;
            if (!(o.IsReference ? ReferenceObjects : ActiveObjects)) return false;
            if (o.IsHidden ? !HiddenObjects : o.IsLocked ? !LockedObjects : !NormalObjects) return false;
            if (SelectedObjectsFilter && !o.Selected) return false;
            if (VisibleFilter && !o.Visible) return false;
            return true;
        }
    }
}
