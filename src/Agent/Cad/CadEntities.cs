/*
 * Plain data containers for what one CAD file read produced: layers, polylines, texts, block
 * instances and definitions, dimensions and hatches, plus counters, warnings and budget flags.
 * Only CadBlockHarvestState carries logic; it latches truncation and keeps the first reason given.
 * The layer-shape derivations read these polylines through their X/Y vertex arrays, Closed flag
 * and Layer.
 */
using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    // Everything read from one CAD file.
    public sealed class CadEntities
    {
        public string FileLabel;
        public string Ext;
        public string DocUnits;
        public int ReadMs;
        public int TotalObjects;
        public int HatchCount;
        public int OtherCount;
        public int XrefDefinitions;
        public bool BudgetExceeded;
        public string BudgetReason;
        public bool BlockDefinitionCapHit;
        public long BlockDefinitionCapSkips;
        public List<string> Warnings = new List<string>();
        public List<CadLayerRecord> Layers = new List<CadLayerRecord>();
        public List<CadPolyline> Curves = new List<CadPolyline>();
        public List<CadTextRecord> Texts = new List<CadTextRecord>();
        public List<CadBlockInstanceRecord> Blocks = new List<CadBlockInstanceRecord>();
        public List<CadDimensionRecord> Dimensions = new List<CadDimensionRecord>();
        public List<CadHatchRecord> Hatches = new List<CadHatchRecord>();
        /// <summary>
        /// The ordinal comparer makes lookups case-sensitive, so block names differing only in case
        /// are separate keys.
        /// </summary>
        public Dictionary<string, CadBlockDefinition> BlockDefinitions =
            new Dictionary<string, CadBlockDefinition>(StringComparer.Ordinal);
    }

    public sealed class CadBlockDefinition
    {
        public string Name;
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;
        public bool HasBox;
        public int Depth;
        public long Vertices;
        public bool Truncated;
        public string TruncateReason;
        public bool BoxComplete = true;
        public List<CadPolyline> Outlines = new List<CadPolyline>();
    }

    // Tracks what a block harvest had to leave out; the first reason wins.
    public sealed class CadBlockHarvestState
    {
        public bool Truncated { get; private set; }

        public string Reason { get; private set; }

        /// <summary>
        /// Sets both flags and records a reason only if none exists, so BoundsMissed("a") then
        /// OutlineMissed("b") leaves Reason "a".
        /// </summary>
        public void BoundsMissed(string why)
        {
            Truncated = true;
            BoxComplete = false;
            if (Reason == null) Reason = why;
        }

        /// <summary>
        /// Unlike BoundsMissed, this leaves BoxComplete untouched, so a harvest that lost only
        /// outlines still reports a complete box.
        /// </summary>
        public void OutlineMissed(string why)
        {
            Truncated = true;
            if (Reason == null) Reason = why;
        }

        /// <summary>
        /// Starts true and only BoundsMissed clears it; nothing sets it back.
        /// </summary>
        public bool BoxComplete { get; private set; } = true;
    }

    public sealed class CadHatchRecord
    {
        public string Layer;
        public bool Solid;
    }

    public sealed class CadPolyline
    {
        /// <summary>
        /// X and Y are parallel arrays. TryFitArc rejects them when their lengths differ or when
        /// there are fewer than 5 vertices, and FrameCandidates skips closed rings under 4
        /// vertices.
        /// </summary>
        public double[] X;
        public double[] Y;
        /// <summary>
        /// IsSwingArc rejects any closed ring, while FrameCandidates considers only closed ones.
        /// </summary>
        public bool Closed;
        public string Layer;
        public double Length;
        public bool FromBlock;
        public bool FromHatch;
    }

    public sealed class CadTextRecord
    {
        public string Text;
        public double Height;
        public double X;
        public double Y;
        public string Layer;
    }

    public sealed class CadBlockInstanceRecord
    {
        public string Name;
        public double X;
        public double Y;
        public double SizeX;
        public double SizeY;
        public double MinX;
        public double MinY;
        /// <summary>
        /// Nullable, so null leaves mirroring unset rather than false.
        /// </summary>
        public bool? Mirrored;
        public double M01;
        public double M10;
        public string Layer;
        public Dictionary<string, string> Attributes;
        /// <summary>
        /// The rotation and scales start as NaN rather than 0, and M00/M11 start at 1 with M01/M10
        /// at 0, so an unassigned matrix is the identity.
        /// </summary>
        public double Rotation = double.NaN;
        public double ScaleX = double.NaN;
        public double ScaleY = double.NaN;
        public double M00 = 1.0;
        public double M11 = 1.0;
    }

    public sealed class CadDimensionRecord
    {
        public double Numeric;
        public string Text;
    }

    public sealed class CadLayerRecord
    {
        public string Name;
        public bool Visible;
    }
}
