// Stand-in for RhinoCommon (Rhino 8): the in-memory document's tables and settings, written for this project's callers.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public partial class RhinoDoc
    {
        public ObjectTable Objects { get; private set; }

        public LayerTable Layers { get; private set; }

        public Rhino.Display.ViewTable Views { get; private set; }

        public StringTable Strings { get; private set; }

        public MaterialTable Materials { get; private set; }

        public Rhino.Render.RenderMaterialTable RenderMaterials { get; private set; }

        public Rhino.Render.RenderTextureTable RenderTextures { get; private set; }

        public InstanceDefinitionTable InstanceDefinitions { get; private set; }

        public BitmapTable Bitmaps { get; private set; }

        public HatchPatternTable HatchPatterns { get; private set; }

        /// <summary>Millimeters, as in the default template.</summary>
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        /// <summary>The .3dm path; null while the document is unsaved.</summary>
        public string Path { get; internal set; }

        partial void InitTables()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Views = new Rhino.Display.ViewTable(this);
            Strings = new StringTable(this);
            Materials = new MaterialTable(this);
            RenderMaterials = new Rhino.Render.RenderMaterialTable(this);
            RenderTextures = new Rhino.Render.RenderTextureTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Bitmaps = new BitmapTable(this);
            HatchPatterns = new HatchPatternTable(this);
        }

        /// <summary>Fresh attributes on the current layer.</summary>
        public ObjectAttributes CreateDefaultAttributes()
        {
            return new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };
        }
    }
}
