/*
 * Defines the JSON shape of a drawing digest, the options that steer its construction, and the
 * nested records it holds. Newtonsoft attributes map each field to a short JSON key. Fields marked
 * NullValueHandling.Ignore drop out of the output when null. Fields marked JsonIgnore stay in
 * memory only, where the executor reads FitsBudget, Aborted and LayerIds after the build and
 * before it serializes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>Summary of an imported drawing.</summary>
    public sealed class CadDigest
    {
        [JsonProperty("import_id")] public string ImportId;
        [JsonProperty("src")] public CadDigestSource Source;
        [JsonProperty("bbox")] public CadDigestBBox BBox;
        [JsonProperty("units")] public CadDigestUnits Units;
        /// <summary>
        /// The main lists start empty, so they serialize as [] even when nothing is added, while
        /// the nullable lists below disappear from the JSON entirely.
        /// </summary>
        [JsonProperty("layers")] public List<CadDigestLayer> Layers = new List<CadDigestLayer>();
        [JsonProperty("layers_omitted", NullValueHandling = NullValueHandling.Ignore)] public CadDigestLayersOmitted LayersOmitted;
        [JsonProperty("blocks")] public List<CadDigestBlock> Blocks = new List<CadDigestBlock>();
        /// <summary>
        /// Serialized under the key "bins" rather than a name matching the field, and omitted while
        /// null.
        /// </summary>
        [JsonProperty("bins", NullValueHandling = NullValueHandling.Ignore)] public List<CadDigestBlockRef> BlockRefs;
        [JsonProperty("texts")] public List<CadDigestTextCluster> Texts = new List<CadDigestTextCluster>();
        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)] public List<CadDigestTextTag> TextTags;
        [JsonProperty("frame", NullValueHandling = NullValueHandling.Ignore)] public CadDigestFrame Frame;
        [JsonProperty("views")] public List<CadDigestViewCandidate> Views = new List<CadDigestViewCandidate>();
        [JsonProperty("note")] public string Note;
        /// <summary>
        /// The executor joins these entries with commas into its summary text, so each entry should
        /// read sensibly on its own.
        /// </summary>
        [JsonProperty("tr")] public List<string> Truncated = new List<string>();

        /// <summary>Not serialized.</summary>
        [JsonIgnore] public Dictionary<string, string> LayerIds;

        /// <summary>False when the summary does not fit the size budget even after trimming.</summary>
        [JsonIgnore] public bool FitsBudget = true;

        /// <summary>True when the summary pass hit its deadline.</summary>
        [JsonIgnore] public bool Aborted;
    }

    /// <summary>
    /// The executor sets only LayerPrefix, so every other limit here keeps its default.
    /// </summary>
    public sealed class CadDigestOptions
    {
        /// <summary>
        /// When set by the executor, this is the import's parent layer followed by "::", for
        /// example "Site::".
        /// </summary>
        public string LayerPrefix;
        /// <summary>
        /// A callback rather than a flag, so the caller can decide at each poll whether to stop.
        /// </summary>
        public Func<bool> Abort;
        public int BudgetBytes = CadDigestBuilder.DefaultBudgetBytes;
        /// <summary>
        /// 30000 ms is a 30-second deadline. A build that runs past it comes back with Aborted set.
        /// </summary>
        public int DeadlineMs = 30000;
        public long PairChecks = CadDigestBuilder.DefaultPairChecks;
        public long PairIndexWork = CadDigestBuilder.DefaultPairIndexWork;
    }

    /// <summary>
    /// Counts that describe the source import. Xrefs is nullable so that the key can be left out
    /// entirely instead of written as 0.
    /// </summary>
    public sealed class CadDigestSource
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("ext")] public string Ext;
        [JsonProperty("doc_units")] public string DocUnits;
        [JsonProperty("objects")] public int Objects;
        [JsonProperty("curves")] public int Curves;
        [JsonProperty("texts")] public int Texts;
        [JsonProperty("blocks")] public int Blocks;
        [JsonProperty("dims")] public int Dims;
        [JsonProperty("hatches")] public int Hatches;
        [JsonProperty("layers")] public int Layers;
        [JsonProperty("read_ms")] public int ReadMs;
        [JsonProperty("xrefs", NullValueHandling = NullValueHandling.Ignore)] public int? Xrefs;
    }

    /// <summary>
    /// Omitted from the digest when null, and its own bbox and layer fields are dropped
    /// independently when they are null.
    /// </summary>
    public sealed class CadDigestFrame
    {
        [JsonProperty("n")] public int Count;
        [JsonProperty("a")] public double Area;
        [JsonProperty("bbox", NullValueHandling = NullValueHandling.Ignore)] public double[] BBox;
        [JsonProperty("layer", NullValueHandling = NullValueHandling.Ignore)] public string Layer;
    }

    /// <summary>
    /// Both the Min/Max pair and the Raw pair are always written, along with the Outliers count.
    /// </summary>
    public sealed class CadDigestBBox
    {
        [JsonProperty("min")] public double[] Min;
        [JsonProperty("max")] public double[] Max;
        [JsonProperty("outliers")] public int Outliers;
        [JsonProperty("raw_min")] public double[] RawMin;
        [JsonProperty("raw_max")] public double[] RawMax;
    }

    public sealed class CadDigestUnits
    {
        /// <summary>Serialized as JSON null when unset.</summary>
        [JsonProperty("resolved")] public object Resolved;
        /// <summary>
        /// Starts empty, so the candidates key is always present, even when Resolved is null.
        /// </summary>
        [JsonProperty("candidates")] public List<CadUnitCandidate> Candidates = new List<CadUnitCandidate>();
    }

    /// <summary>
    /// Only Id, Name, counts, length, Kinds, SegLen, the ratio and BBox are always written. Every
    /// nullable field is dropped when unset.
    /// </summary>
    public sealed class CadDigestLayer
    {
        [JsonProperty("i")] public string Id;
        [JsonProperty("n")] public string Name;
        [JsonProperty("o")] public int Objects;
        [JsonProperty("len")] public double TotalLength;
        [JsonProperty("cl")] public int ClosedCurves;
        [JsonProperty("fb", NullValueHandling = NullValueHandling.Ignore)] public int? FromBlocks;
        [JsonProperty("kind")] public Dictionary<string, int> Kinds;
        [JsonProperty("seg")] public double[] SegLen;
        [JsonProperty("ppr")] public double ParallelPairRatio;
        [JsonProperty("ang", NullValueHandling = NullValueHandling.Ignore)] public double[] AngleMix;
        [JsonProperty("gap", NullValueHandling = NullValueHandling.Ignore)] public List<double[]> GapModes;
        [JsonProperty("sw", NullValueHandling = NullValueHandling.Ignore)] public int? SwingArcs;
        [JsonProperty("arc", NullValueHandling = NullValueHandling.Ignore)] public double[] Arc;
        [JsonProperty("hb", NullValueHandling = NullValueHandling.Ignore)] public int[] Hatch;
        [JsonProperty("bbox")] public double[] BBox;
        [JsonProperty("txt", NullValueHandling = NullValueHandling.Ignore)] public List<string> TextSamples;
        [JsonProperty("blk", NullValueHandling = NullValueHandling.Ignore)] public List<string> TopBlocks;
        [JsonProperty("vis", NullValueHandling = NullValueHandling.Ignore)] public bool? Visible;
        [JsonProperty("sm", NullValueHandling = NullValueHandling.Ignore)] public bool? Sampled;
    }

    /// <summary>
    /// Written only when set, and its name and id lists are each dropped when null.
    /// </summary>
    public sealed class CadDigestLayersOmitted
    {
        [JsonProperty("empty")] public int Empty;
        [JsonProperty("tail")] public int Tail;
        [JsonProperty("tail_names", NullValueHandling = NullValueHandling.Ignore)] public List<string> TailNames;
        [JsonProperty("tail_ids", NullValueHandling = NullValueHandling.Ignore)] public List<string> TailIds;
    }

    /// <summary>
    /// Attributes and AttributeCounts are each omitted when null, so a block without attributes
    /// serializes as just n, i and sz.
    /// </summary>
    public sealed class CadDigestBlock
    {
        [JsonProperty("n")] public string Name;
        [JsonProperty("i")] public int Instances;
        [JsonProperty("sz")] public double[] Size;
        [JsonProperty("attr", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, List<string>> Attributes;
        [JsonProperty("attr_n", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, int> AttributeCounts;
    }

    /// <summary>
    /// Only n and p are always written. Layer, bbox, rotation, mirroring and scale are each omitted
    /// when null.
    /// </summary>
    public sealed class CadDigestBlockRef
    {
        [JsonProperty("n")] public string Name;
        [JsonProperty("l", NullValueHandling = NullValueHandling.Ignore)] public string Layer;
        [JsonProperty("p")] public double[] Pos;
        [JsonProperty("b", NullValueHandling = NullValueHandling.Ignore)] public double[] BBox;
        [JsonProperty("r", NullValueHandling = NullValueHandling.Ignore)] public double? Rot;
        [JsonProperty("m", NullValueHandling = NullValueHandling.Ignore)] public bool? Mirrored;
        [JsonProperty("s", NullValueHandling = NullValueHandling.Ignore)] public double[] Scale;
    }

    /// <summary>
    /// Height, layer and count are nullable, so a tag can serialize as just its text and position.
    /// </summary>
    public sealed class CadDigestTextTag
    {
        [JsonProperty("s")] public string Text;
        [JsonProperty("p")] public double[] Pos;
        [JsonProperty("h", NullValueHandling = NullValueHandling.Ignore)] public double? Height;
        [JsonProperty("l", NullValueHandling = NullValueHandling.Ignore)] public string Layer;
        [JsonProperty("c", NullValueHandling = NullValueHandling.Ignore)] public int? Count;
    }

    /// <summary>
    /// Samples starts empty, so "s" is written as [] when a cluster has no samples.
    /// </summary>
    public sealed class CadDigestTextCluster
    {
        [JsonProperty("h")] public double Height;
        [JsonProperty("n")] public int Count;
        [JsonProperty("s")] public List<string> Samples = new List<string>();
    }

    /// <summary>
    /// All three fields are always serialized, including a null Pos.
    /// </summary>
    public sealed class CadDigestViewCandidate
    {
        [JsonProperty("t")] public string Title;
        [JsonProperty("h")] public double Height;
        [JsonProperty("p")] public double[] Pos;
    }
}
