using System.Text.Json;

namespace RhinoAIRender.Agent.Cad;

// Request for a planar line-network → Brep extrusion.
public sealed class CadExtrudeRequest
{
    public string? ImportId;                 // null ⇒ rhino_document
    public List<string> Layers = new();      // empty ⇒ every layer
    public double Height;                  // extrusion height
    public double Z0;                      // floor elevation
    public double Tolerance = 1;           // snap radius in source units
    public double UnitScaleMm = 1;         // source units → mm
    public bool Cap = true;
    /// <summary>
    /// The ClipBBox order is minX, minY, maxX, maxY in world XY.
    /// </summary>
    public double[]? ClipBBox;             // world XY [minX,minY,maxX,maxY]
    public string? TargetLayer;            // result layer name
    public bool Diagnostics;
    // Region filters (wall-band ceiling + area band) applied to the regions
    // before solids are built.
    public CadRegionFilterOptions Filter = new();
}
