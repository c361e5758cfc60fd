using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// One line segment of the imported drawing, with its layer.
    /// </summary>
    public struct CadSegment
    {
        public double X0, Y0, X1, Y1;
        public string Layer;
        public double Length()
        {
            double dx = X1 - X0, dy = Y1 - Y0;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }

    /// <summary>
    /// The segment stage artifact. TotalLength, the bounds and LengthByLayer
    /// are maintained by Note() as each segment is staged.
    /// </summary>
    public sealed class CadSegmentSet
    {
        public List<CadSegment> Segments = new List<CadSegment>();
        public double TotalLength;
        public double MinX, MinY, MaxX, MaxY;
        public bool HasBounds;
        public double Tolerance = 1.0;
        public Dictionary<string, double> LengthByLayer = new Dictionary<string, double>(StringComparer.Ordinal);

        public void Note(CadSegment s)
        {
            double len = s.Length();
            TotalLength += len;
            // Null layers are pooled under the empty key.
            string key = s.Layer ?? "";
            double have;
            LengthByLayer.TryGetValue(key, out have);
            LengthByLayer[key] = have + len;
            Extend(s.X0, s.Y0);
            Extend(s.X1, s.Y1);
        }

        void Extend(double x, double y)
        {
            // The first point sets all four bounds, so an empty set keeps HasBounds false and
            // bounds of zero.
            if (!HasBounds) { HasBounds = true; MinX = MaxX = x; MinY = MaxY = y; return; }
            if (x < MinX) MinX = x;
            if (x > MaxX) MaxX = x;
            if (y < MinY) MinY = y;
            if (y > MaxY) MaxY = y;
        }
    }

    /// <summary>
    /// The region stage's artifact: the solved and filtered results, the source
    /// segments, the kept regions and the component outlines.
    /// </summary>
    public sealed class CadRegionArtifact
    {
        public CadRegionResult Solved;
        public CadRegionFilterResult Filtered;
        public CadSegmentSet Source;
        public List<CadRegion> Regions = new List<CadRegion>();
        public List<double[][]> ComponentOutlines = new List<double[][]>();
    }

    /// <summary>
    /// One wall prism: OuterX/OuterY is the closed outer boundary, Holes are interior
    /// rings, and Cuts are the opening cutters carried until the boolean step.
    /// </summary>
    public sealed class CadSolidSpec
    {
        public double[] OuterX;
        public double[] OuterY;
        public double Z0, Height;
        public string Tag;
        public string LayerLeaf;
        public double FootprintArea;
        public double Perimeter;
        public double MinX, MinY, MaxX, MaxY;
        public List<double[][]> Holes = new List<double[][]>();
        public bool Cap = true;
        public List<CadCutBox> Cuts = new List<CadCutBox>();
        public string CutOutcome;
        public int CutsApplied;
        public int CutsFailed;
        public double ExpectedCutVolume;
        /// <summary>
        /// The default allowed deviation of the cut volume from ExpectedCutVolume.
        /// </summary>
        public double CutVolumeTolerance = CadCutVerify.DefaultVolumeTolerance;

        CadRingKey _outerKey;
        List<CadRingKey> _holeKeys;

        // Orders by rounded bounds, base and height; canonical ring keys are only
        // computed when all of those tie.
        public int CompareGeometry(CadSolidSpec other)
        {
            if (ReferenceEquals(this, other)) return 0;
            int c = Math.Round(MinX, 6).CompareTo(Math.Round(other.MinX, 6));
            if (c != 0) return c;
            c = Math.Round(MinY, 6).CompareTo(Math.Round(other.MinY, 6));
            if (c != 0) return c;
            c = Math.Round(MaxX, 6).CompareTo(Math.Round(other.MaxX, 6));
            if (c != 0) return c;
            c = Math.Round(MaxY, 6).CompareTo(Math.Round(other.MaxY, 6));
            if (c != 0) return c;
            c = Math.Round(Z0, 6).CompareTo(Math.Round(other.Z0, 6));
            if (c != 0) return c;
            c = Math.Round(Height, 6).CompareTo(Math.Round(other.Height, 6));
            if (c != 0) return c;
            // Ring keys are computed lazily and cached, so the costly part runs only on a full
            // tie.
            EnsureKeys();
            other.EnsureKeys();
            c = _outerKey.CompareTo(other._outerKey);
            if (c != 0) return c;
            c = _holeKeys.Count.CompareTo(other._holeKeys.Count);
            if (c != 0) return c;
            for (int i = 0; i < _holeKeys.Count; i++)
            {
                c = _holeKeys[i].CompareTo(other._holeKeys[i]);
                if (c != 0) return c;
            }
            return 0;
        }

        void EnsureKeys()
        {
            // _holeKeys marks the cache as filled, so it must be assigned last in this method.
            if (_holeKeys != null) return;
            _outerKey = CadGeometry2d.RingKeyOf(OuterX, OuterY);
            var keys = new List<CadRingKey>();
            foreach (var h in Holes)
                if (h != null && h.Length >= 2 && h[0] != null && h[1] != null)
                    keys.Add(CadGeometry2d.RingKeyOf(h[0], h[1]));
            // Holes are compared as a sorted set, so their stored order does not affect ordering.
            keys.Sort((a, b) => a.CompareTo(b));
            _holeKeys = keys;
        }
    }

    /// <summary>
    /// One box-shaped cutter for an opening, carried by a wall solid.
    /// </summary>
    public sealed class CadCutBox
    {
        public int OpeningId;
        public string Kind;
        public double Cx, Cy, Dx, Dy;
        public double HalfLength, HalfDepth, Thickness;
        public double Z0, Z1;
        /// <summary>
        /// Projection of the centre onto the direction (Dx, Dy): with centre (3, 4) and direction
        /// (1, 0), S is 3.
        /// </summary>
        public double S => Cx * Dx + Cy * Dy;
        public double BoxVolume
        {
            get
            {
                double h = Z1 - Z0;
                // Zero when Z1 does not lie above Z0; length 2×HalfLength times depth 2×HalfDepth
                // times height. HalfLength 1, HalfDepth 0.1 and height 2 give 0.8.
                return h > 0 ? 2 * HalfLength * (2 * HalfDepth) * h : 0;
            }
        }
    }

    /// <summary>
    /// The solid stage's artifact: the wall prisms.
    /// </summary>
    public sealed class CadSolidArtifact
    {
        public List<CadSolidSpec> Solids = new List<CadSolidSpec>();
    }

    /// <summary>Build identity keys and helpers.</summary>
    public static class CadBuildIdentity
    {
        public const string BuildKey = "dtb_build";
        public const string BuildIdKey = "dtb_build_id";

        /// <summary>Default layer root for a file label.</summary>
        public static string DefaultRoot(string fileLabel) => CadLayerPath.DefaultRoot(fileLabel);

        /// <summary>
        /// 12 hex digits from a new GUID, so ids are short yet rarely collide.
        /// </summary>
        public static string NewBuildId() => "bld_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        // Exact ordinal match, never a prefix match: sibling roots that share a
        // prefix must not be taken for each other.
        public static bool BelongsToImport(string userStringValue, string importId)
            => !string.IsNullOrEmpty(importId) && string.Equals(userStringValue, importId, StringComparison.Ordinal);
    }

    public sealed class CadArtifact
    {
        public string Name;
        public CadArtifactKind Kind;
        public string ProducedBy;
        public CadSegmentSet Segments;
        public CadRegionArtifact Regions;
        public CadSolidArtifact Solids;
        public CadBandsResult Bands;
        public CadOpeningSet Openings;
        public CadLabelResult Labels;
        public CadEvidenceSet Evidence;
    }

    /// <summary>
    /// Solids from a named artifact waiting to be written under LayerPath.
    /// </summary>
    public sealed class CadPendingWrite
    {
        public string ArtifactName;
        public string LayerPath;
        public List<CadSolidSpec> Solids = new List<CadSolidSpec>();
    }

    /// <summary>
    /// One build's blackboard: named artifacts and the shared origin.
    /// Ordinal map — artifact names are case-sensitive.
    /// Put over an existing name replaces the entry.
    /// </summary>
    public sealed class CadBuildWorkspace
    {
        readonly Dictionary<string, CadArtifact> _map = new Dictionary<string, CadArtifact>(StringComparer.Ordinal);
        public double OriginX, OriginY;
        public bool OriginLocked;

        /// <summary>First solve wins; later ops trust the locked origin.</summary>
        public void LockOrigin(double x, double y)
        {
            if (OriginLocked) return;
            OriginX = x; OriginY = y; OriginLocked = true;
        }

        /// <summary>
        /// A null name is looked up as the empty key instead of throwing.
        /// </summary>
        public bool TryGet(string name, out CadArtifact a) => _map.TryGetValue(name ?? "", out a);
        public void Put(CadArtifact a) => _map[a.Name] = a;
        public IEnumerable<CadArtifact> All => _map.Values;
    }

    /// <summary>
    /// The build's check results.
    /// </summary>
    public sealed class CadCheckResult
    {
        public double? LengthConsumed;
        public int OpenEnds;
        public int OpenEndsTotal;
        public int RegionsClosed;
        public int RegionsKept;
        public int SliversDropped;
        public int SolidCount;
        public int SolidOverlaps;
        public bool OverlapsExact;
        public bool OverlapsCapped;
        public double FootprintArea;
        // Why the coverage check has nothing to compare against (null = it does).
        public string UnsuitableReason;
        public double BandLength;
        public double WallLenBuilt;
        public int OpeningsFound;
        public int DegenerateSolids;
        public int LabelsTotal;
        public int LabelsNamed;
        public int LabelsMeasured;
        public double RegionAreaMedian;
        public double RegionAreaP90;
        public double RegionAreaMax;
        public double[] BuiltBBox;
        public double[] SourceBBox;
        /// <summary>
        /// -1 means coverage was not computed.
        /// </summary>
        public double BBoxCoverage = -1;
        public Dictionary<string, int> ObjectsByLayer = new Dictionary<string, int>(StringComparer.Ordinal);
        public List<double> LabelDeltas = new List<double>();
        public List<double[]> OpenEndSamples = new List<double[]>();
    }
}
