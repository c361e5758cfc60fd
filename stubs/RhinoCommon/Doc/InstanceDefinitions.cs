// Stand-in for RhinoCommon (Rhino 8): block definitions and their table, written for this project's callers.
// Member geometry is stored in definition space (moved so the base point is the origin).
using System.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Geometry
{
    /// <summary>The geometry of a block placement: the definition's id and the placing transform. Its box is the union
    /// of the definition's members placed by the transform (nested placements included).</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        internal RhinoDoc Doc;

        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }

        public Transform Xform { get; private set; }

        public override ObjectType ObjectType => ObjectType.InstanceReference;

        public override bool IsValid => ParentIdefId != Guid.Empty && Xform.IsValid;

        /// <summary>
        /// The accurate flag is ignored here. Both overloads build the same box from each member's
        /// GetBoundingBox(Transform). In RhinoCommon, accurate set to false may return a looser
        /// estimate.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => BoxIn(Rhino.Geometry.Transform.Identity, 0);

        public override BoundingBox GetBoundingBox(Transform xform) => BoxIn(xform, 0);

        private BoundingBox BoxIn(Transform outer, int depth)
        {
            var box = BoundingBox.Empty;
            var def = Doc?.InstanceDefinitions.FindId(ParentIdefId);
            if (def == null || depth > 32) return box;
            var placed = outer * Xform;
            foreach (var member in def.Members)
            {
                var bb = member.Geometry is InstanceReferenceGeometry nested
                    ? nested.BoxIn(placed, depth + 1)
                    : member.Geometry?.GetBoundingBox(placed) ?? BoundingBox.Empty;
                if (bb.IsValid) box.Union(bb);
            }
            return box;
        }

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform) { Doc = Doc };
    }
}

namespace Rhino.DocObjects
{
    public enum InstanceDefinitionUpdateType
    {
        Static = 0,
        Embedded = 1,
        LinkedAndEmbedded = 2,
        Linked = 3
    }

    public class InstanceDefinition
    {
        private readonly RhinoDoc _doc;
        internal readonly List<RhinoObject> Members = new List<RhinoObject>();

        internal InstanceDefinition(RhinoDoc doc, string name, string description)
        {
            _doc = doc;
            Id = Guid.NewGuid();
            Name = name;
            Description = description;
        }

        public Guid Id { get; }

        public string Name { get; }

        public string Description { get; }

        public int Index { get; internal set; }

        public bool IsDeleted { get; internal set; }

        /// <summary>Static unless a reader marks it as linked / embedded from another file.</summary>
        public InstanceDefinitionUpdateType UpdateType { get; internal set; } = InstanceDefinitionUpdateType.Static;

        public int ObjectCount => Members.Count;

        /// <summary>The member objects (geometry in definition space; nested InstanceObjects allowed).</summary>
        public RhinoObject[] GetObjects() => Members.ToArray();

        /// <summary>Live placements: 0 = model-space instances; 1 also instances nested in other definitions' members;
        /// 2 the same.</summary>
        public InstanceObject[] GetReferences(int wheretoLook)
        {
            var refs = _doc.Objects.GetObjectList(new ObjectEnumeratorSettings
                    { HiddenObjects = true, ObjectTypeFilter = ObjectType.InstanceReference })
                .OfType<InstanceObject>().Where(o => o.InstanceDefinition == this).ToList();
            if (wheretoLook > 0)
            {
                foreach (var def in _doc.InstanceDefinitions)
                    refs.AddRange(def.Members.OfType<InstanceObject>().Where(o => o.InstanceDefinition == this));
            }
            return refs.ToArray();
        }

        public override string ToString() => Name ?? "";
    }
}

namespace Rhino.DocObjects.Tables
{
    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly RhinoDoc _doc;
        private readonly List<InstanceDefinition> _defs = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public RhinoDoc Document => _doc;

        /// <summary>All definitions, deleted ones included (indices never shift).</summary>
        public int Count => _defs.Count;

        public int ActiveCount => _defs.Count(d => !d.IsDeleted);

        /// <summary>Null for an index outside the table.</summary>
        public InstanceDefinition this[int index] => index >= 0 && index < _defs.Count ? _defs[index] : null;

        public InstanceDefinition FindId(Guid id) => _defs.FirstOrDefault(d => d.Id == id && !d.IsDeleted);

        public InstanceDefinition Find(string instanceDefinitionName) =>
            _defs.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        public int Add(string name, string description, Point3d basePoint, GeometryBase geometry, ObjectAttributes attributes) =>
            Add(name, description, basePoint, new[] { geometry }, new[] { attributes });

        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry) =>
            Add(name, description, basePoint, geometry, null);

        /// <summary>Adds a definition whose members are copies of the geometry moved by -basePoint; returns its index, or
        /// -1 for an empty name, a name in use or no geometry.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry,
            IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null || geometry == null) return -1;
            var geoms = geometry.ToList();
            var atts = attributes?.ToList() ?? new List<ObjectAttributes>();
            if (geoms.Count == 0 || geoms.Any(g => g == null)) return -1;
            var def = new InstanceDefinition(_doc, name, description) { Index = _defs.Count };
            var toDefinitionSpace = Transform.Translation(-basePoint.X, -basePoint.Y, -basePoint.Z);
            for (int i = 0; i < geoms.Count; i++)
            {
                var member = _doc.Objects.CreateDefinitionMember(geoms[i], i < atts.Count ? atts[i] : null);
                if (member == null) continue;
                if (!toDefinitionSpace.IsIdentity)
                {
                    if (member is InstanceObject nested)
                        member.Geometry = new InstanceReferenceGeometry(nested.InstanceDefinition.Id, toDefinitionSpace * nested.InstanceXform) { Doc = _doc };
                    else
                        member.Geometry.Transform(toDefinitionSpace);
                }
                def.Members.Add(member);
            }
            _defs.Add(def);
            _doc.RecordUndo(() =>
            {
                foreach (var m in def.Members) _doc.Objects.RemoveDefinitionMember(m);
                if (def.Index == _defs.Count - 1) _defs.RemoveAt(def.Index);
                else def.IsDeleted = true;
                _doc.OnInstanceDefinitionTable(InstanceDefinitionTableEventType.Deleted, def.Index);
            });
            _doc.OnInstanceDefinitionTable(InstanceDefinitionTableEventType.Added, def.Index);
            return def.Index;
        }

        /// <summary>The definitions that are not deleted, in index order.</summary>
        public IEnumerator<InstanceDefinition> GetEnumerator() => _defs.Where(d => !d.IsDeleted).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
