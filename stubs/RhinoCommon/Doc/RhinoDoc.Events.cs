// Stand-in for RhinoCommon (Rhino 8): the document's static change events, raised synchronously on every change,
// written for this project's callers.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc)
        {
            Document = doc;
        }

        public RhinoDoc Document { get; }

        public uint DocumentSerialNumber => Document?.RuntimeSerialNumber ?? 0;
    }

    public partial class RhinoDoc
    {
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<MaterialTableEventArgs> MaterialTableEvent;
        public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;
        public static event EventHandler<DocumentEventArgs> CloseDocument;

        /// <summary>Calls each handler in turn; a throwing handler is reported on the command line and does not stop
        /// the others or the change that raised the event.</summary>
        private static void Raise<T>(EventHandler<T> handler, object sender, T args)
        {
            if (handler == null) return;
            foreach (EventHandler<T> h in handler.GetInvocationList())
            {
                try { h(sender, args); }
                catch (Exception ex) { RhinoApp.WriteLine("Document event handler failed: " + ex.Message); }
            }
        }

        internal void OnAddObject(RhinoObject o) => Raise(AddRhinoObject, this, new RhinoObjectEventArgs(this, o));
        internal void OnDeleteObject(RhinoObject o) => Raise(DeleteRhinoObject, this, new RhinoObjectEventArgs(this, o));
        internal void OnUndeleteObject(RhinoObject o) => Raise(UndeleteRhinoObject, this, new RhinoObjectEventArgs(this, o));

        internal void OnReplaceObject(RhinoObject oldObject, RhinoObject newObject) =>
            Raise(ReplaceRhinoObject, this, new RhinoReplaceObjectEventArgs(this, oldObject, newObject));

        internal void OnModifyAttributes(RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes) =>
            Raise(ModifyObjectAttributes, this, new RhinoModifyObjectAttributesEventArgs(this, o, oldAttributes, newAttributes));

        internal void OnSelect(bool selected, RhinoObject[] objects) =>
            Raise(selected ? SelectObjects : DeselectObjects, this, new RhinoObjectSelectionEventArgs(this, selected, objects));

        internal void OnDeselectAll(int count) => Raise(DeselectAllObjects, this, new RhinoDeselectAllObjectsEventArgs(this, count));

        internal void OnLayerTable(LayerTableEventType type, int index, Layer old) =>
            Raise(LayerTableEvent, this, new LayerTableEventArgs(this, type, index, old));

        internal void OnMaterialTable(MaterialTableEventType type, int index) =>
            Raise(MaterialTableEvent, this, new MaterialTableEventArgs(this, type, index));

        internal void OnInstanceDefinitionTable(InstanceDefinitionTableEventType type, int index) =>
            Raise(InstanceDefinitionTableEvent, this, new InstanceDefinitionTableEventArgs(this, type, index));

        partial void OnClosed() => Raise(CloseDocument, this, new DocumentEventArgs(this));
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoDoc doc, RhinoObject o)
        {
            Document = doc;
            TheObject = o;
        }

        public RhinoDoc Document { get; }

        public RhinoObject TheObject { get; }

        public Guid ObjectId => TheObject?.Id ?? Guid.Empty;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
        {
            Document = doc;
            OldRhinoObject = oldObject;
            NewRhinoObject = newObject;
        }

        public RhinoDoc Document { get; }

        public Guid ObjectId => NewRhinoObject?.Id ?? Guid.Empty;

        public RhinoObject OldRhinoObject { get; }

        public RhinoObject NewRhinoObject { get; }
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject o, ObjectAttributes oldAttributes,
            ObjectAttributes newAttributes)
        {
            Document = doc;
            RhinoObject = o;
            OldAttributes = oldAttributes;
            NewAttributes = newAttributes;
        }

        public RhinoDoc Document { get; }

        public RhinoObject RhinoObject { get; }

        public ObjectAttributes OldAttributes { get; }

        public ObjectAttributes NewAttributes { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, bool selected, RhinoObject[] objects)
        {
            Document = doc;
            Selected = selected;
            RhinoObjects = objects;
        }

        public RhinoDoc Document { get; }

        public bool Selected { get; }

        public RhinoObject[] RhinoObjects { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count)
        {
            Document = doc;
            ObjectCount = count;
        }

        public RhinoDoc Document { get; }

        public int ObjectCount { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType
    {
        Added = 0,
        Deleted = 1,
        Undeleted = 2,
        Modified = 3,
        Sorted = 4,
        Current = 5
    }

    public enum MaterialTableEventType
    {
        Added = 0,
        Deleted = 1,
        Undeleted = 2,
        Modified = 3,
        Sorted = 4,
        Current = 5
    }

    public enum InstanceDefinitionTableEventType
    {
        Added = 0,
        Deleted = 1,
        Undeleted = 2,
        Modified = 3,
        Sorted = 4
    }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer old)
        {
            Document = doc;
            EventType = type;
            LayerIndex = index;
            OldState = old;
        }

        public RhinoDoc Document { get; }

        public LayerTableEventType EventType { get; }

        public int LayerIndex { get; }

        public Layer OldState { get; }

        public Layer NewState => Document?.Layers.FindIndex(LayerIndex);
    }

    public class MaterialTableEventArgs : EventArgs
    {
        internal MaterialTableEventArgs(RhinoDoc doc, MaterialTableEventType type, int index)
        {
            Document = doc;
            EventType = type;
            Index = index;
        }

        public RhinoDoc Document { get; }

        public MaterialTableEventType EventType { get; }

        public int Index { get; }
    }

    public class InstanceDefinitionTableEventArgs : EventArgs
    {
        internal InstanceDefinitionTableEventArgs(RhinoDoc doc, InstanceDefinitionTableEventType type, int index)
        {
            Document = doc;
            EventType = type;
            InstanceDefinitionIndex = index;
        }

        public RhinoDoc Document { get; }

        public InstanceDefinitionTableEventType EventType { get; }

        public int InstanceDefinitionIndex { get; }
    }
}
