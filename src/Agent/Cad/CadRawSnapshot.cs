/*
 * Holds the raw material extracted from a document before it is discretized: curves, texts,
 * blocks, dimensions, hatches, layer records and per-definition block data. It also holds
 * counters, budget flags and a capped, deduplicated warning list. The snapshot owns the Rhino
 * Curve objects it holds, and Dispose frees both the curve list and every block definition's
 * outlines.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RhinoAIRender.Agent.Cad
{
    public sealed class CadRawCurve
    {
        public Curve Geometry;
        public string Layer;
        public bool FromBlock;
        public bool FromHatch;
    }

    public sealed class CadRawSnapshot : IDisposable
    {
        private const int MaxWarnings = 12;
        private const int MaxWarnedKeys = 256;
        /// <summary>
        /// MaxBlockDepth and MaxBlockDefinitions appear here in warning text that reports the depth
        /// and definition limits.
        /// </summary>
        private const int MaxBlockDepth = 8;
        private const int MaxBlockDefinitions = 2000;

        public string DocUnits;
        public int TotalObjects;
        public int HatchCount;
        public int OtherCount;
        public long SnapshotMs;
        public bool BudgetExceeded;
        public string BudgetReason;
        public double ModelAbsoluteTolerance = 0.001;
        public bool DefinitionCapHit;
        /// <summary>
        /// Incremented on every cap hit, while the cap warning itself is added only once.
        /// </summary>
        public long DefinitionCapSkips;

        public readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Keys already warned about. Once it holds 256 keys, no new keys are recorded and
        /// duplicates are no longer filtered.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>(StringComparer.Ordinal);
        public readonly List<CadLayerRecord> Layers = new List<CadLayerRecord>();
        public readonly List<CadTextRecord> Texts = new List<CadTextRecord>();
        public readonly List<CadBlockInstanceRecord> Blocks = new List<CadBlockInstanceRecord>();
        public readonly List<CadDimensionRecord> Dimensions = new List<CadDimensionRecord>();
        public readonly List<CadRawCurve> Curves = new List<CadRawCurve>();
        public readonly List<CadHatchRecord> Hatches = new List<CadHatchRecord>();
        public readonly HashSet<Guid> XrefDefinitions = new HashSet<Guid>();
        public readonly Dictionary<string, CadRawBlockDefinition> BlockDefs = new Dictionary<string, CadRawBlockDefinition>(StringComparer.Ordinal);
        public readonly HashSet<Guid> HarvestedDefs = new HashSet<Guid>();

        private void Warn(string key, string message)
        {
            // With fewer than 256 keys stored, a repeated key returns early. At 256 the Add is
            // skipped, so every later call falls through.
            if (_warned.Count < MaxWarnedKeys && !_warned.Add(key)) return;
            if (Warnings.Count < MaxWarnings)
            {
                Warnings.Add(message);
                return;
            }
            // After 12 messages, the 13th call appends the truncation marker, which makes Count
            // 13, so every later call adds nothing.
            if (Warnings.Count == MaxWarnings)
                Warnings.Add("…more blocks were affected; the list is truncated");
        }

        public void NoteBlockTooDeep(string blockName, int members)
        {
            Warn("deep:" + blockName, "block \"" + blockName + "\" is nested deeper than " + MaxBlockDepth + " levels; " + members + " object(s) inside it were NOT counted or extruded");
        }

        public void NoteDefinitionCap()
        {
            DefinitionCapSkips++;
            if (DefinitionCapHit) return;
            DefinitionCapHit = true;
            // The message names blocks_to_solids and definition_cap, so it must stay in step with
            // those names.
            Warn("defcap", "more than " + MaxBlockDefinitions + " block definitions were referenced; the rest were NOT read, so blocks_to_solids falls back to each instance's bounding box for them (reported as definition_cap)");
        }

        public void NoteBlockCycle(string blockName)
        {
            Warn("cycle:" + blockName, "block \"" + blockName + "\" references itself (circular block definition); expansion stopped there");
        }

        public void Dispose()
        {
            // Each curve is disposed separately and its exceptions are swallowed, so one failure
            // does not leave the other curves undisposed. The field is nulled so a repeated
            // Dispose skips it.
            foreach (var curve in Curves)
            {
                if (curve != null && curve.Geometry != null)
                {
                    try { curve.Geometry.Dispose(); } catch { }
                    curve.Geometry = null;
                }
            }
            Curves.Clear();
            foreach (var def in BlockDefs)
                def.Value.Dispose();
            BlockDefs.Clear();
        }
    }

    public sealed class CadRawBlockDefinition : IDisposable
    {
        public string Name;
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;
        public bool HasBox;
        public int Depth;
        public readonly CadBlockHarvestState State = new CadBlockHarvestState();
        public readonly List<Curve> Outlines = new List<Curve>();

        /// <summary>
        /// Grows a 2D union of bounding boxes and ignores Z. For example, (0,0)-(2,1) followed by
        /// (-1,0.5)-(1,3) gives (-1,0)-(2,3).
        /// </summary>
        public void Note(BoundingBox bb)
        {
            if (!bb.IsValid)
            {
                // An invalid box is reported to the harvest state and leaves the running extent
                // unchanged.
                State.BoundsMissed("bounds_unreadable");
                return;
            }
            // The first valid box seeds the extent, because the default zeros would otherwise pull
            // the box toward the origin.
            if (!HasBox)
            {
                MinX = bb.Min.X;
                MinY = bb.Min.Y;
                MaxX = bb.Max.X;
                MaxY = bb.Max.Y;
                HasBox = true;
                return;
            }
            if (bb.Min.X < MinX) MinX = bb.Min.X;
            if (bb.Min.Y < MinY) MinY = bb.Min.Y;
            if (bb.Max.X > MaxX) MaxX = bb.Max.X;
            if (bb.Max.Y > MaxY) MaxY = bb.Max.Y;
        }

        public void Dispose()
        {
            foreach (var outline in Outlines)
            {
                try { if (outline != null) outline.Dispose(); } catch { }
            }
            Outlines.Clear();
        }
    }
}
