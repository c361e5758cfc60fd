// Stand-in for RhinoCommon (Rhino 8): the document's object table (add, find, delete, replace, attributes, selection,
// enumeration in creation order), written for this project's callers. Every change is undo-recorded and raises its
// RhinoDoc event synchronously.
using System.Collections;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        /// <summary>Live model objects, in creation (serial) order.</summary>
        private readonly List<RhinoObject> _live = new List<RhinoObject>();
        /// <summary>Live model objects and block-definition members, by id.</summary>
        private readonly Dictionary<Guid, RhinoObject> _byId = new Dictionary<Guid, RhinoObject>();
        private readonly Dictionary<Guid, RhinoObject> _deleted = new Dictionary<Guid, RhinoObject>();
        private uint _nextSerial;

        internal ObjectTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public RhinoDoc Document => _doc;

        /// <summary>Number of live model objects.</summary>
        public int Count => _live.Count;

        /// <summary>Union of the boxes of all live model objects (normal, locked and hidden); invalid when empty.</summary>
        public BoundingBox BoundingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var o in _live)
                {
                    var bb = o.Geometry?.GetBoundingBox(true) ?? BoundingBox.Unset;
                    if (bb.IsValid) box.Union(bb);
                }
                return box;
            }
        }

        // ----- adding -----

        public Guid Add(GeometryBase geometry) => Add(geometry, null);

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry is InstanceReferenceGeometry iref)
            {
                var def = _doc.InstanceDefinitions.FindId(iref.ParentIdefId);
                return def == null ? Guid.Empty : AddInstanceObject(def.Index, iref.Xform, attributes);
            }
            return AddGeometry(geometry, attributes);
        }

        public Guid AddBox(Box box) => AddBox(box, null);

        public Guid AddBox(Box box, ObjectAttributes attributes) => box.IsValid ? AddGeometry(box.ToBrep(), attributes) : Guid.Empty;

        public Guid AddBrep(Brep brep) => AddGeometry(brep, null);

        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => AddGeometry(brep, attributes);

        public Guid AddExtrusion(Extrusion extrusion) => AddGeometry(extrusion, null);

        public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes) => AddGeometry(extrusion, attributes);

        public Guid AddMesh(Mesh mesh) => AddGeometry(mesh, null);

        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => AddGeometry(mesh, attributes);

        public Guid AddCurve(Curve curve) => AddGeometry(curve, null);

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => AddGeometry(curve, attributes);

        public Guid AddLine(Point3d from, Point3d to) => AddLine(from, to, null);

        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes attributes) =>
            AddGeometry(new LineCurve(from, to), attributes, copy: false);

        public Guid AddPoint(Point3d point) => AddPoint(point, null);

        public Guid AddPoint(Point3d point, ObjectAttributes attributes) =>
            point.IsValid ? AddGeometry(new Rhino.Geometry.Point(point), attributes, copy: false) : Guid.Empty;

        /// <summary>Places the block definition at this index with the given transform.</summary>
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) =>
            AddInstanceObject(instanceDefinitionIndex, instanceXform, null);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var def = _doc.InstanceDefinitions[instanceDefinitionIndex];
            if (def == null || def.IsDeleted) return Guid.Empty;
            var a = PrepareAttributes(attributes, out Guid id);
            return Insert(new InstanceObject(_doc, id, def, instanceXform, a));
        }

        private Guid AddGeometry(GeometryBase geometry, ObjectAttributes attributes, bool copy = true)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var a = PrepareAttributes(attributes, out Guid id);
            return Insert(new RhinoObject(_doc, id, copy ? geometry.Duplicate() : geometry, a));
        }

        /// <summary>A copy of the attributes on a valid layer, and the id the new object gets.</summary>
        private ObjectAttributes PrepareAttributes(ObjectAttributes attributes, out Guid id)
        {
            var a = attributes?.Duplicate() ?? _doc.CreateDefaultAttributes();
            var layer = _doc.Layers.FindIndex(a.LayerIndex);
            if (layer == null || layer.IsDeleted) a.LayerIndex = _doc.Layers.CurrentLayerIndex;
            id = a.ObjectId != Guid.Empty && !_byId.ContainsKey(a.ObjectId) && !_deleted.ContainsKey(a.ObjectId)
                ? a.ObjectId
                : Guid.NewGuid();
            return a;
        }

        private Guid Insert(RhinoObject o)
        {
            o.RuntimeSerialNumber = ++_nextSerial;
            _live.Add(o);
            _byId[o.Id] = o;
            _doc.RecordUndo(() =>
            {
                _live.Remove(o);
                _byId.Remove(o.Id);
                o.IsDeleted = true;
                o.Selected = false;
                _doc.OnDeleteObject(o);
            });
            _doc.OnAddObject(o);
            return o.Id;
        }

        /// <summary>A block-definition member: found by id, never enumerated as a model object.</summary>
        internal RhinoObject CreateDefinitionMember(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return null;
            var a = PrepareAttributes(attributes, out Guid id);
            a.Mode = ObjectMode.InstanceDefinitionObject;
            RhinoObject o;
            if (geometry is InstanceReferenceGeometry iref)
            {
                var def = _doc.InstanceDefinitions.FindId(iref.ParentIdefId);
                if (def == null) return null;
                o = new InstanceObject(_doc, id, def, iref.Xform, a);
            }
            else
            {
                o = new RhinoObject(_doc, id, geometry.Duplicate(), a);
            }
            o.IsInstanceDefinitionGeometry = true;
            o.RuntimeSerialNumber = ++_nextSerial;
            _byId[id] = o;
            return o;
        }

        internal void RemoveDefinitionMember(RhinoObject o) => _byId.Remove(o.Id);

        internal void RestoreDefinitionMember(RhinoObject o) => _byId[o.Id] = o;

        // ----- finding -----

        /// <summary>The live object with this id (model object or block-definition member); null when absent or deleted.</summary>
        public RhinoObject FindId(Guid id) => _byId.TryGetValue(id, out var o) ? o : null;

        public RhinoObject Find(Guid objectId) => FindId(objectId);

        /// <summary>The table's current object for this one's id (an older instance may have been replaced).</summary>
        private RhinoObject Live(RhinoObject o) => o == null ? null : FindId(o.Id);

        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive)
        {
            var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var found = new List<RhinoObject>();
            foreach (var o in _live)
            {
                var strings = o.CommittedAttributes.GetUserStrings();
                foreach (string k in strings.AllKeys)
                {
                    if (string.Equals(k, key, cmp) && string.Equals(strings[k], value, cmp))
                    {
                        found.Add(o);
                        break;
                    }
                }
            }
            return found.ToArray();
        }

        /// <summary>A snapshot of the matching objects in creation order (deleted ones last, when asked for).</summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            settings ??= new ObjectEnumeratorSettings();
            var list = _live.Where(settings.Accepts).ToList();
            if (settings.DeletedObjects)
                list.AddRange(_deleted.Values.OrderBy(o => o.RuntimeSerialNumber).Where(settings.Accepts));
            return list;
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
            GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        {
            return _live.Where(o => o.Selected
                && (includeLights || o.ObjectType != ObjectType.Light)
                && (includeGrips || o.ObjectType != ObjectType.Grip)).ToList();
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _live.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // ----- deleting -----

        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet, false);

        public bool Delete(RhinoObject obj, bool quiet) => Delete(obj, quiet, false);

        /// <summary>Locked objects are deleted only with ignoreModes.</summary>
        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
        {
            // The quiet flag is never read in this stub, so a failed delete only returns false; in
            // RhinoCommon a false quiet lets Rhino show a message box when the object cannot be
            // deleted.
            obj = Live(obj);
            if (obj == null || obj.IsInstanceDefinitionGeometry) return false;
            if (obj.IsLocked && !ignoreModes) return false;
            _live.Remove(obj);
            _byId.Remove(obj.Id);
            _deleted[obj.Id] = obj;
            obj.IsDeleted = true;
            obj.Selected = false;
            _doc.RecordUndo(() => Restore(obj));
            _doc.OnDeleteObject(obj);
            return true;
        }

        public int Delete(IEnumerable<Guid> objectIds, bool quiet) =>
            objectIds?.Count(id => Delete(FindId(id), quiet, false)) ?? 0;

        /// <summary>Brings a deleted object back.</summary>
        public bool Undelete(RhinoObject rhinoObject)
        {
            if (rhinoObject == null || !_deleted.ContainsKey(rhinoObject.Id)) return false;
            Restore(rhinoObject);
            _doc.RecordUndo(() => Delete(rhinoObject, true, true));
            return true;
        }

        private void Restore(RhinoObject o)
        {
            _deleted.Remove(o.Id);
            o.IsDeleted = false;
            InsertOrdered(o);
            _byId[o.Id] = o;
            _doc.OnUndeleteObject(o);
        }

        private void InsertOrdered(RhinoObject o)
        {
            int i = _live.FindIndex(x => x.RuntimeSerialNumber > o.RuntimeSerialNumber);
            _live.Insert(i < 0 ? _live.Count : i, o);
        }

        // ----- replacing and modifying -----

        public bool Replace(Guid objectId, GeometryBase geometry) => Replace(objectId, geometry, false);

        /// <summary>Swaps the object's geometry; the object keeps its id, attributes and place in the order. The
        /// table holds a new RhinoObject with a new runtime serial number afterwards (find it again by id); Undo
        /// brings the old one back.</summary>
        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes)
        {
            var old = FindId(objectId);
            if (old == null || old.IsInstanceDefinitionGeometry || geometry == null || !geometry.IsValid) return false;
            if (old.IsLocked && !ignoreModes) return false;
            RhinoObject replacement;
            if (geometry is InstanceReferenceGeometry iref)
            {
                var def = _doc.InstanceDefinitions.FindId(iref.ParentIdefId);
                if (def == null) return false;
                replacement = new InstanceObject(_doc, old.Id, def, iref.Xform, old.CommittedAttributes.Duplicate());
            }
            else
            {
                replacement = new RhinoObject(_doc, old.Id, geometry.Duplicate(), old.CommittedAttributes.Duplicate());
            }
            replacement.RuntimeSerialNumber = ++_nextSerial;
            Swap(old, replacement);
            _doc.RecordUndo(() => Swap(replacement, old));
            return true;
        }

        private void Swap(RhinoObject current, RhinoObject next)
        {
            next.Selected = current.Selected;
            next.IsDeleted = false;
            int i = _live.IndexOf(current);
            if (i >= 0) _live[i] = next;
            else InsertOrdered(next);
            _byId[next.Id] = next;
            current.IsDeleted = true;
            current.Selected = false;
            _doc.OnReplaceObject(current, next);
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) =>
            ModifyAttributes(FindId(objectId), newAttributes, quiet);

        /// <summary>Stores a copy of the attributes; false for a missing object or an unknown / deleted layer.</summary>
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            // The quiet flag is never read in this stub; in RhinoCommon a true quiet turns off
            // warning message boxes.
            obj = Live(obj);
            if (obj == null || newAttributes == null) return false;
            var layer = _doc.Layers.FindIndex(newAttributes.LayerIndex);
            if (layer == null || layer.IsDeleted) return false;
            SetAttributes(obj, newAttributes.Duplicate());
            return true;
        }

        // A modified object counts as a new one (a new runtime serial number); Undo puts the old number back.
        private void SetAttributes(RhinoObject obj, ObjectAttributes next, uint serial = 0)
        {
            var old = obj.CommittedAttributes;
            uint oldSerial = obj.RuntimeSerialNumber;
            obj.CommittedAttributes = next;
            obj.RuntimeSerialNumber = serial != 0 ? serial : ++_nextSerial;
            _doc.RecordUndo(() => SetAttributes(obj, old, oldSerial));
            _doc.OnModifyAttributes(obj, old, next);
        }

        public bool ModifyRenderMaterial(Guid objectId, Rhino.Render.RenderMaterial material) =>
            ModifyRenderMaterial(FindId(objectId), material);

        /// <summary>Assigns the render material to the object itself (added to the document first when it is not
        /// there yet); the material table gets its simulated material. Null removes the assignment.</summary>
        public bool ModifyRenderMaterial(RhinoObject obj, Rhino.Render.RenderMaterial material)
        {
            obj = Live(obj);
            if (obj == null) return false;
            var a = obj.CommittedAttributes.Duplicate();
            if (material == null)
            {
                a.RenderMaterialId = Guid.Empty;
                a.MaterialIndex = -1;
                a.MaterialSource = ObjectMaterialSource.MaterialFromLayer;
            }
            else
            {
                if (_doc.RenderMaterials.Find(material.Id) == null && !_doc.RenderMaterials.Add(material)) return false;
                a.RenderMaterialId = material.Id;
                a.MaterialIndex = _doc.RenderMaterials.MaterialIndexOf(material);
                a.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            }
            SetAttributes(obj, a);
            return true;
        }

        public bool ModifyTextureMapping(Guid objectId, int channel, Rhino.Render.TextureMapping mapping) =>
            ModifyTextureMapping(FindId(objectId), channel, mapping);

        /// <summary>Sets (null: removes) the object's texture mapping on a channel.</summary>
        public bool ModifyTextureMapping(RhinoObject obj, int channel, Rhino.Render.TextureMapping mapping)
        {
            obj = Live(obj);
            if (obj == null) return false;
            var a = obj.CommittedAttributes.Duplicate();
            if (mapping == null) a.TextureMappings.Remove(channel);
            else a.TextureMappings[channel] = mapping;
            SetAttributes(obj, a);
            return true;
        }

        // ----- selection (not undo-recorded) -----

        public bool Select(Guid objectId) => Select(objectId, true);

        /// <summary>Hidden and locked objects cannot be selected. Raises SelectObjects / DeselectObjects on a change.</summary>
        public bool Select(Guid objectId, bool select)
        {
            var o = FindId(objectId);
            if (o == null || o.IsInstanceDefinitionGeometry) return false;
            if (select && (!o.Visible || o.IsLocked)) return false;
            if (o.Selected == select) return true;
            o.Selected = select;
            _doc.OnSelect(select, new[] { o });
            return true;
        }

        public int Select(IEnumerable<Guid> objectIds)
        {
            var changed = new List<RhinoObject>();
            int count = 0;
            foreach (var id in objectIds ?? Enumerable.Empty<Guid>())
            {
                var o = FindId(id);
                if (o == null || o.IsInstanceDefinitionGeometry || !o.Visible || o.IsLocked) continue;
                count++;
                if (o.Selected) continue;
                o.Selected = true;
                changed.Add(o);
            }
            if (changed.Count > 0) _doc.OnSelect(true, changed.ToArray());
            return count;
        }

        public bool Unselect(Guid objectId) => Select(objectId, false);

        public int UnselectAll() => UnselectAll(false);

        /// <summary>Raises DeselectAllObjects when anything was selected.</summary>
        public int UnselectAll(bool ignorePersistentSelections)
        {
            // ignorePersistentSelections is never read in this stub, so every selected live object
            // is cleared; in RhinoCommon a true value leaves persistently selected objects
            // selected.
            int n = 0;
            foreach (var o in _live.Where(o => o.Selected))
            {
                o.Selected = false;
                n++;
            }
            if (n > 0) _doc.OnDeselectAll(n);
            return n;
        }
    }
}
