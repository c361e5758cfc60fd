/*
 * Checks the JSON arguments of a CAD build call and returns a CadPlan, with the parsed top-level
 * settings and the ordered op list, only when nothing at all is wrong. TryParse works in stages.
 * It first checks the top-level keys: the size cap, unknown or null keys, import_id, unit_scale,
 * clip_bbox, origin, target_root and the two flags. Then it parses layer_roles and defaults, and
 * it walks the ops last, because the op checks read the defaults already stored on the plan. Each
 * op is matched against a static catalog of specs that fixes its input and output artifact kinds,
 * its counts and its typed parameters. Artifact names are declared only as the walk reaches them,
 * so every input must come from an earlier op and each name is written once. Errors from every
 * stage go into one list, which Dedupe trims to the first ten distinct messages plus a count of
 * the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// Turns the JSON arguments of <c>rhino_cad_build</c> into a validated
    /// <see cref="CadPlan"/>.  It does no geometry and no Rhino calls; it is pure data
    /// checking, so the whole tool schema can be exercised without the SDK.
    /// </summary>
    public static class CadPlanValidator
    {
        /// <summary>
        /// Measured on the compact JSON text in UTF-8 bytes, which makes the limit 131072 bytes.
        /// TryParse rejects a larger plan before it looks at any key.
        /// </summary>
        public const int    MaxPlanBytes      = 128 * 1024;
        /// <summary>
        /// An ops array longer than this is reported, and none of its ops are validated.
        /// </summary>
        public const int    MaxOps            = 100;
        public const int    MaxErrors         = 10;    // errors shown to the model per call
        public const int    MaxSeenErrors     = 2000;  // distinct errors retained before counting stops
        public const double MaxHeight         = 10000000.0;   // mm = 10 km
        /// <summary>
        /// Bound on every absolute coordinate checked here: origin, each clip_bbox entry, and the
        /// z0 and base_z parameters. A value beyond it is rejected, not clamped.
        /// </summary>
        public const double MaxAbsCoord       = 1e9;
        /// <summary>
        /// Despite the name, this caps every string array: layer_roles lists, StringArray
        /// parameters, evidence_layers, and the patterns and layers of blocks_to_solids classes.
        /// </summary>
        public const int    MaxLayersPerOp    = 200;
        /// <summary>
        /// Caps both the number of layer_roles entries and the number of class_heights entries on
        /// one op.
        /// </summary>
        public const int    MaxRoles          = 32;

        /// <summary>
        /// Used for op ids and output artifact names: a letter, then up to 31 letters, digits or
        /// underscores, 32 characters at most. Case matters, so Wall and wall are different names.
        /// </summary>
        static readonly Regex IdRe        = new Regex(@"^[A-Za-z][A-Za-z0-9_]{0,31}$", RegexOptions.Compiled);
        /// <summary>
        /// Role names, bare as layer_roles keys or after an @ in a layer list: a lowercase letter
        /// first, then up to 23 lowercase letters, digits or underscores.
        /// </summary>
        static readonly Regex RoleRe      = new Regex(@"^[a-z][a-z0-9_]{0,23}$", RegexOptions.Compiled);
        /// <summary>
        /// A single layer name of 1 to 60 characters with no backslash, slash, colon, * ? " &lt;
        /// &gt; | or line break. It is a leaf, so it cannot carry a path separator itself.
        /// </summary>
        static readonly Regex LayerLeafRe = new Regex(@"^[^\\/:*?""<>|\r\n]{1,60}$", RegexOptions.Compiled);

        /// <summary>The op language operates in millimetres; it is the only unit the model is shown.</summary>
        public static class MmDefaults
        {
            /// <summary>
            /// These are the fallbacks this file uses. The band thickness pair feeds the bands
            /// check, and the door and window sill/head pairs feed Relation and the wall and cut
            /// checks. Each is passed through the plan's Mm before it is compared.
            /// </summary>
            public const double BandMinThickness          = 60;
            public const double BandMaxThickness          = 600;
            public const double BandMinOverlapAbsolute    = 200;
            public const double WallMaxThickness          = 400;
            public const double MaxOpeningWidth           = 3600;
            public const double DoorSill                  = 0,    DoorHead    = 2100;
            public const double WindowSill                = 900,  WindowHead  = 2400;
        }
        /// <summary>
        /// The only keys accepted under plan.defaults, each with an inclusive [min, max] range. A
        /// value outside its range is reported and not stored, so later checks see the fallback
        /// instead.
        /// </summary>
        public static readonly Dictionary<string, double[]> DefaultRanges =
            new Dictionary<string, double[]>(StringComparer.Ordinal)
            {
                ["storey_height"]        = new[] { 0.0, MaxHeight },
                ["base_z"]               = new[] { -1e9, 1e9 },
                ["slab_thickness"]       = new[] { 0.0, MaxHeight },
                ["tolerance"]            = new[] { 0.0, 1000.0 },
                ["wall_max_thickness"]   = new[] { 0.0, MaxHeight },
                ["max_opening_width"]    = new[] { 0.0, MaxHeight },
                // sill/head have no ceiling cap here; a head above the wall height is
                // reported by the op checks instead.
                ["door_head"]            = new[] { -1e9, 1e9 },
                ["door_sill"]            = new[] { -1e9, 1e9 },
                ["window_sill"]          = new[] { -1e9, 1e9 },
                ["window_head"]          = new[] { -1e9, 1e9 },
            };
        /// <summary>
        /// Built once during type initialisation and keyed ordinally, so op names are case
        /// sensitive. Its keys are listed in full in the unknown-op message.
        /// </summary>
        static readonly Dictionary<string, CadOpSpec> Catalog = BuildCatalog();

        /// <summary>
        /// Every accepted top-level key. TryParse reports anything else with a spelling suggestion,
        /// and it rejects an explicit null for each of these except origin.
        /// </summary>
        public static readonly string[] TopLevelKeys =
        {
            "import_id", "unit_scale", "clip_bbox", "origin", "target_root",
            "layer_roles", "defaults", "ops", "dry_run", "replace_previous"
        };

        public static IEnumerable<string> OpNames => Catalog.Keys;
        /// <summary>
        /// The null test comes first because a dictionary lookup with a null key throws.
        /// </summary>
        public static bool IsKnownOp(string name) => name != null && Catalog.ContainsKey(name);

        public const string OpHygiene = "hygiene";
        public const string OpRegions = "regions";
        public const string OpExtrude = "extrude";
        public const string OpExtrudeHoles = "extrude_with_holes";
        public const string OpSlab = "slab_from_boundary";
        public const string OpWrite = "write";
        public const string OpCheck = "check";
        public const string OpBands = "bands";
        public const string OpGapBridge = "gap_bridge";
        public const string OpClassify = "classify_openings";
        public const string OpWallFromBands = "wall_from_bands";
        public const string OpCutOpenings = "cut_openings";
        public const string OpLabelRegions = "label_regions";
        public const string OpBlocksToSolids = "blocks_to_solids";
        public const string OpCollectEvidence = "collect_evidence";

        /// <summary>
        /// MaxClasses caps the class lists of classify_openings and blocks_to_solids.
        /// MaxPatternChars caps each regular expression before it is compiled for testing.
        /// </summary>
        public const int MaxClasses = 32;
        public const int MaxPatternChars = 200;
        /// <summary>
        /// Keys allowed inside one blocks_to_solids class. Any other key gets an unknown-key
        /// message with a suggestion drawn from this set.
        /// </summary>
        static readonly HashSet<string> BlockClassKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "name", "patterns", "layers", "min_width", "max_width", "min_height", "max_height",
            "height", "base_z", "layer", "mode"
        };
        /// <summary>
        /// Class names are 1 to 40 characters, none of them a control character, so a name can
        /// never span lines. class_heights keys are checked against the same pattern.
        /// </summary>
        static readonly Regex ClassNameRe = new Regex(
            @"^[^\r\n\t\x00-\x1f]{1,40}$", RegexOptions.Compiled);
        /// <summary>
        /// Keys allowed inside one classify_openings class. Any other key is reported.
        /// </summary>
        static readonly HashSet<string> ClassKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "name", "min_width", "max_width", "sill", "head",
            "evidence_layers", "min_evidence_lines", "max_evidence_lines", "min_arcs", "max_arcs"
        };

        /// <summary>
        /// The closest valid spelling of a mistyped key, when it is plausibly what was meant.
        /// Distance is measured case-sensitively over the full key and must be small relative
        /// to its length, so an unrelated unknown key gets no suggestion (and no wrong fix).
        /// </summary>
        public static string Nearest(string key, IEnumerable<string> valid)
        {
            // An empty key gets no suggestion. Empty candidates are skipped so they can never win
            // with a distance equal to the key length.
            if (string.IsNullOrEmpty(key) || valid == null) return null;
            string best = null;
            int bestDistance = int.MaxValue;
            foreach (string v in valid)
            {
                if (string.IsNullOrEmpty(v)) continue;
                int d = Distance(key, v);
                // Strict less-than keeps the first candidate met among equally close ones.
                if (d < bestDistance) { bestDistance = d; best = v; }
            }
            // The allowance grows with key length but never above 2: a 1-character key allows 1
            // edit, and "layer" (5 / 2 = 2) allows 2, as does any longer key. For example,
            // "heigth" is 2 edits from "height" and gets the suggestion. A key with no candidate
            // within the allowance gets none.
            int allowed = Math.Min(2, Math.Max(1, key.Length / 2));
            return bestDistance <= allowed ? best : null;
        }

        /// <summary>Levenshtein distance, case sensitive: keys are code-like, and differing only
        /// in case is exactly the kind of mistake this should catch.</summary>
        internal static int Distance(string a, string b)
        {
            if (a == null) a = "";
            if (b == null) b = "";
            // Against an empty string the distance is just the other string's length, one
            // insertion per character.
            if (a.Length == 0) return b.Length;
            if (b.Length == 0) return a.Length;
            // Only two rows of the edit table are kept, so memory grows with the length of b alone
            // rather than with both lengths.
            int[] previous = new int[b.Length + 1];
            int[] current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) previous[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    // Cell (i, j) is the cheapest of three moves: delete a[i-1], insert b[j-1], or
                    // substitute, which is free when the characters match. For "cap" against "Cap"
                    // only the first letter differs, giving 1.
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                // After the swap, previous holds the row just finished. That is why the result is
                // read from previous and not from current.
                int[] swap = previous; previous = current; current = swap;
            }
            return previous[b.Length];
        }

        /// <summary>
        /// Builds the message for an unrecognised key: the key clipped to 48 characters, then
        /// either the suggestion or an instruction to remove it. Example: "heigth" is not a known
        /// parameter of this op; did you mean "height"?
        /// </summary>
        private static string Unknown(string what, string key, IEnumerable<string> valid)
        {
            string s = Nearest(key, valid);
            return "\"" + Clip(key) + "\" is not a known " + what
                + (s != null ? "; did you mean \"" + s + "\"?" : "; remove it");
        }

        /// <summary>
        /// Each spec fixes how many input artifacts an op takes and of which kinds, how many
        /// outputs it declares and of which kinds, and its typed parameters with optional inclusive
        /// numeric bounds. ValidateOps and ValidateParams read nothing else about an op.
        /// </summary>
        static Dictionary<string, CadOpSpec> BuildCatalog()
        {
            var c = new Dictionary<string, CadOpSpec>(StringComparer.Ordinal);
            // hygiene, collect_evidence and blocks_to_solids take no input artifacts, so they are
            // the only ops that can begin a chain. hygiene produces the segments that regions and
            // bands consume.
            c[OpHygiene] = new CadOpSpec
            {
                Name = OpHygiene, InputKind = null, MinInputs = 0, MaxInputs = 0,
                OutputKind = CadArtifactKind.Segments, OutputCount = 1,
                Params = new[]
                {
                    new CadParamSpec("layers",                  CadParamType.StringArray, required: true),
                    new CadParamSpec("flatten_z",               CadParamType.Bool),
                    new CadParamSpec("include_hatch_boundaries",CadParamType.Bool),
                    new CadParamSpec("skip_anon_dim_blocks",    CadParamType.Bool),
                    new CadParamSpec("tolerance",               CadParamType.Number, false, 0.0, 1000.0, true),
                    new CadParamSpec("dedupe",                  CadParamType.Bool),
                    new CadParamSpec("min_segment_length",      CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("simplify_factor", CadParamType.Number, false, 0.0, 2.0),
                    new CadParamSpec("drop_sheet_border",       CadParamType.Bool),
                    new CadParamSpec("sheet_border_area_ratio", CadParamType.Number, false, 0.0, 1.0),
                    new CadParamSpec("sheet_border_span_ratio", CadParamType.Number, false, 0.0, 1.0),
                }
            };
            // regions turns one segments artifact into one regions artifact. Its filter object is
            // checked key by key in ValidateFilter, since ValidateParams only confirms that it is
            // an object.
            c[OpRegions] = new CadOpSpec
            {
                Name = OpRegions, InputKind = CadArtifactKind.Segments, MinInputs = 1, MaxInputs = 1,
                OutputKind = CadArtifactKind.Regions, OutputCount = 1,
                Params = new[]
                {
                    new CadParamSpec("tolerance", CadParamType.Number, false, 0.0, 1000.0, true),
                    new CadParamSpec("clip_bbox", CadParamType.NumberArray4),
                    new CadParamSpec("filter",    CadParamType.Object),
                }
            };
            // One parameter array is shared by extrude and extrude_with_holes, so a change here
            // changes both ops.
            var extrudeParams = new[]
            {
                new CadParamSpec("height", CadParamType.Number, true, 0.0, MaxHeight),
                new CadParamSpec("z0",     CadParamType.Number, false, -MaxAbsCoord, MaxAbsCoord),
                new CadParamSpec("cap",    CadParamType.Bool),
            };
            c[OpExtrude] = new CadOpSpec
            {
                Name = OpExtrude, InputKind = CadArtifactKind.Regions, MinInputs = 1, MaxInputs = 1,
                OutputKind = CadArtifactKind.Solids, OutputCount = 1, Params = extrudeParams
            };
            c[OpExtrudeHoles] = new CadOpSpec
            {
                Name = OpExtrudeHoles, InputKind = CadArtifactKind.Regions, MinInputs = 1, MaxInputs = 1,
                OutputKind = CadArtifactKind.Solids, OutputCount = 1, Params = extrudeParams
            };
            // max_slabs is bounded to 1..500 by the Number range alone.
            c[OpSlab] = new CadOpSpec
            {
                Name = OpSlab, InputKind = CadArtifactKind.Regions, MinInputs = 1, MaxInputs = 1,
                OutputKind = CadArtifactKind.Solids, OutputCount = 1,
                Params = new[]
                {
                    new CadParamSpec("thickness", CadParamType.Number, true, 0.0, MaxHeight),
                    new CadParamSpec("base_z",    CadParamType.Number, false, -MaxAbsCoord, MaxAbsCoord),
                    new CadParamSpec("max_slabs", CadParamType.Number, false, 1, 500),
                }
            };
            // write consumes up to 32 solids artifacts and declares nothing. Its layers object is
            // matched against its inputs in ValidateOpExtras.
            c[OpWrite] = new CadOpSpec
            {
                Name = OpWrite, InputKind = CadArtifactKind.Solids, MinInputs = 1, MaxInputs = 32,
                OutputKind = null, OutputCount = 0, // a root, not an artifact
                Params = new[] { new CadParamSpec("layers", CadParamType.Object, required: true) }
            };
            // min_overlap is the one parameter here whose explicit null is accepted, because it is
            // flagged nullMeansDefault.
            c[OpBands] = new CadOpSpec
            {
                Name = OpBands, InputKind = CadArtifactKind.Segments, MinInputs = 1, MaxInputs = 1,
                OutputKind = CadArtifactKind.Bands, OutputCount = 1,
                Params = new[]
                {
                    new CadParamSpec("angle_tolerance_deg", CadParamType.Number, false, 0.0, 45.0),
                    new CadParamSpec("min_thickness",       CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("max_thickness",       CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("min_overlap",         CadParamType.Number, false, 0.0, MaxHeight, nullMeansDefault: true),
                    new CadParamSpec("max_run_gap",         CadParamType.Number, false, 0.0, MaxHeight),
                }
            };
            // With InputKind null, input kinds are checked by position from InputKinds: in[0] must
            // be segments, in[1] bands, and an optional in[2] evidence. The two outputs are typed
            // by position too, segments first and then openings.
            c[OpGapBridge] = new CadOpSpec
            {
                Name = OpGapBridge, InputKind = null, MinInputs = 2, MaxInputs = 3, // 3rd is the optional evidence artifact
                InputKinds = new[] { CadArtifactKind.Segments, CadArtifactKind.Bands, CadArtifactKind.Evidence },
                OutputKind = null, OutputCount = 2, // two named outputs, declared in this order
                OutputKinds = new[] { CadArtifactKind.Segments, CadArtifactKind.Openings },
                Params = new[]
                {
                    new CadParamSpec("max_opening_width",     CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("min_interval_overlap",  CadParamType.Number, false, 0.0, 1.0),
                    new CadParamSpec("max_end_offset",        CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("junction_angle_deg",    CadParamType.Number, false, 0.0, 90.0),
                    new CadParamSpec("junction_radius_factor",CadParamType.Number, false, 0.0, 100.0),
                    new CadParamSpec("junction_min_run",      CadParamType.Number, false, 0.0, 100.0),
                    new CadParamSpec("evidence_normal_margin",CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("evidence_cut",          CadParamType.Bool),
                    new CadParamSpec("evidence_cut_margin",   CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("min_evidence_opening_width", CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("cover_merge_hole",      CadParamType.Number, false, 0.0, MaxHeight),
                }
            };
            // Only in[0] is required. An evidence artifact listed second would sit in the segments
            // position and fail, so segments must be listed before evidence can be passed.
            c[OpClassify] = new CadOpSpec
            {
                Name = OpClassify, InputKind = null, MinInputs = 1, MaxInputs = 3, // openings, then optional segments and evidence
                InputKinds = new[] { CadArtifactKind.Openings, CadArtifactKind.Segments, CadArtifactKind.Evidence },
                OutputKind = CadArtifactKind.Openings, OutputCount = 1,
                Params = new[]
                {
                    new CadParamSpec("classes",     CadParamType.ObjectArray, required: true),
                    new CadParamSpec("default_class", CadParamType.String),
                    new CadParamSpec("parallel_tolerance_deg", CadParamType.Number, false, 0.0, 90.0),
                    new CadParamSpec("evidence_margin",        CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("arc_normal_margin",      CadParamType.Number, false, 0.0, MaxHeight),
                }
            };
            // wall_from_bands takes bands and, optionally, openings. Its sill, head, height and
            // class_heights are cross-checked in ValidateOpExtras after the per-parameter ranges
            // given here.
            c[OpWallFromBands] = new CadOpSpec
            {
                Name = OpWallFromBands, InputKind = null, MinInputs = 1, MaxInputs = 2,
                InputKinds = new[] { CadArtifactKind.Bands, CadArtifactKind.Openings },
                OutputKind = CadArtifactKind.Solids, OutputCount = 1,
                Params = new[]
                {
                    new CadParamSpec("height",        CadParamType.Number, true, 0.0, MaxHeight),
                    new CadParamSpec("base_z",        CadParamType.Number, false, -MaxAbsCoord, MaxAbsCoord),
                    new CadParamSpec("class_heights", CadParamType.Object),
                    new CadParamSpec("sill",          CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("head",          CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("min_segment_length", CadParamType.Number, false, 0.0, MaxHeight),
                }
            };
            // cut_openings needs exactly a solids artifact followed by an openings artifact, in
            // that order.
            c[OpCutOpenings] = new CadOpSpec
            {
                Name = OpCutOpenings, InputKind = null, MinInputs = 2, MaxInputs = 2,
                InputKinds = new[] { CadArtifactKind.Solids, CadArtifactKind.Openings },
                OutputKind = CadArtifactKind.Solids, OutputCount = 1,
                Params = new[]
                {
                    new CadParamSpec("class_heights", CadParamType.Object),
                    new CadParamSpec("sill",          CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("head",          CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("epsilon",       CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("host_tolerance",CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("volume_tolerance", CadParamType.Number, false, 0.0, 1.0),
                }
            };
            // The two pattern parameters pass ValidateParams as plain strings. ValidatePattern
            // then compiles each one to confirm it is a linear-time regular expression.
            c[OpLabelRegions] = new CadOpSpec
            {
                Name = OpLabelRegions, InputKind = CadArtifactKind.Regions, MinInputs = 1, MaxInputs = 1,
                OutputKind = CadArtifactKind.Labels, OutputCount = 1,
                Params = new[]
                {
                    new CadParamSpec("layers",            CadParamType.StringArray),
                    new CadParamSpec("name_pattern",      CadParamType.String),
                    new CadParamSpec("measure_pattern",   CadParamType.String),
                    new CadParamSpec("measure_scale",     CadParamType.Number, false, 0.0, MaxAbsCoord),
                    new CadParamSpec("max_text_chars",    CadParamType.Number, false, 1, 200),
                }
            };
            c[OpCollectEvidence] = new CadOpSpec
            {
                Name = OpCollectEvidence, InputKind = null, MinInputs = 0, MaxInputs = 0,
                OutputKind = CadArtifactKind.Evidence, OutputCount = 1,
                Params = new[]
                {
                    new CadParamSpec("layers",         CadParamType.StringArray, required: true),
                    new CadParamSpec("min_radius",     CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("max_radius",     CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("include_blocks", CadParamType.Bool),
                }
            };
            // height is optional here because each class can carry its own. ValidateBlockClasses
            // requires that one of the two resolves to a positive value.
            c[OpBlocksToSolids] = new CadOpSpec
            {
                Name = OpBlocksToSolids, InputKind = null, MinInputs = 0, MaxInputs = 0,
                OutputKind = CadArtifactKind.Solids, OutputCount = 1,
                Params = new[]
                {
                    new CadParamSpec("classes", CadParamType.ObjectArray, required: true),
                    new CadParamSpec("mode", CadParamType.String),
                    new CadParamSpec("height", CadParamType.Number, false, 0.0, MaxHeight),
                    new CadParamSpec("base_z", CadParamType.Number, false, -MaxAbsCoord, MaxAbsCoord),
                    new CadParamSpec("max_instances", CadParamType.Number, false, 1, 1000000),
                }
            };
            // check accepts 1 to 32 artifacts of any kind, declares nothing and has no parameters,
            // so any key besides id, op, in and out is unknown.
            c[OpCheck] = new CadOpSpec
            {
                Name = OpCheck, InputKind = null, AnyInputKind = true, MinInputs = 1, MaxInputs = 32,
                OutputKind = null, OutputCount = 0, Params = new CadParamSpec[0]
            };
            return c;
        }

        #region parsing
        /// <summary>
        /// Parse the raw tool arguments.  Returns false with a populated list of errors;
        /// when true, <paramref name="plan"/> is fully populated and cannot contain a key
        /// the executor does not understand.
        /// </summary>
        public static bool TryParse(JObject args, out CadPlan plan, out List<string> errors)
        {
            // There are two lists. errors is what the caller receives and is written directly only
            // by the two early exits. errs collects every later problem so that Dedupe can trim
            // it.
            plan = null;
            errors = new List<string>();
            var errs = new List<string>();
            if (args == null) { errors.Add("plan: missing arguments"); return false; }

            int size;
            // Size is the compact serialisation in UTF-8 bytes, so whitespace in the original call
            // text does not count. If serialising throws, size stays 0 and the limit check passes.
            try { size = System.Text.Encoding.UTF8.GetByteCount(args.ToString(Formatting.None)); }
            catch { size = 0; }
            if (size > MaxPlanBytes)
            {
                errors.Add("plan: the plan is " + size + " bytes, over the " + MaxPlanBytes + " byte limit; split the work into several rhino_cad_build calls");
                return false;
            }

            var p = new CadPlan();
            var known = new HashSet<string>(TopLevelKeys, StringComparer.Ordinal);
            // Unknown top-level keys do not stop parsing; the rest of the plan is still checked so
            // one call reports as many problems as possible.
            foreach (var kv in args) if (!known.Contains(kv.Key))
                errs.Add("plan: " + Unknown("top-level plan key", kv.Key, TopLevelKeys));
            // Optional keys must be omitted rather than sent as null: a null is an explicit
            // value and would override the default instead of meaning "use the default".
            foreach (var key in TopLevelKeys)
            {
                // origin is skipped, so an explicit null origin is treated like an omitted one and
                // keeps the default.
                if (key == "origin") continue;
                if (ExplicitNull(args, key))
                    errs.Add("plan: " + key + " must not be null; omit the key to use its default");
            }

            // StrOf trims, and it returns null for a non-string, empty or whitespace-only value,
            // so all of those cases end in this one message.
            p.ImportId = StrOf(args, "import_id");
            if (string.IsNullOrEmpty(p.ImportId)) errs.Add("plan: import_id is required and must be a string");

            if (Present(args, "unit_scale"))
            {
                double us;
                // TryNum accepts only JSON integers and floats. A quoted number such as "25.4"
                // therefore fails here, just like a zero or negative scale.
                if (!TryNum(args["unit_scale"], out us) || us <= 0 || us > CadToolArgs.MaxUnitScaleMm)
                    errs.Add("plan: unit_scale must be a number > 0 and <= 1000000");
                else p.UnitScaleMm = us;
            }
            if (Present(args, "clip_bbox"))
            {
                double[] c; string why;
                // A malformed box leaves ClipBBox untouched. TryBbox supplies the reason that is
                // appended to the message.
                if (!TryBbox(args["clip_bbox"], out c, out why)) errs.Add("plan: clip_bbox " + why);
                else p.ClipBBox = c;
            }
            if (Present(args, "origin"))
            {
                var o = args["origin"];
                // A string origin is accepted only as auto, in any letter case, and nothing is set
                // for it, so OriginAuto keeps the value CadPlan starts with.
                if (o.Type == JTokenType.String)
                {
                    if (!string.Equals(o.Value<string>(), "auto", StringComparison.OrdinalIgnoreCase))
                        errs.Add("plan: origin must be \"auto\" or [x, y]");
                }
                else
                {
                    var arr = o as JArray; double px, py;
                    // The array form needs exactly two finite numbers, each within MaxAbsCoord.
                    // Only then is OriginAuto turned off and the pair stored.
                    if (arr == null || arr.Count != 2 || !TryNum(arr[0], out px) || !TryNum(arr[1], out py)
                        || Math.Abs(px) > MaxAbsCoord || Math.Abs(py) > MaxAbsCoord)
                        errs.Add("plan: origin must be \"auto\" or [x, y] with finite numbers");
                    else { p.OriginAuto = false; p.OriginX = arr[0].Value<double>(); p.OriginY = arr[1].Value<double>(); }
                }
            }
            // TryStrOf fails only for a present value that is not a string. A missing, null or
            // blank target_root leaves TargetRoot null and skips the path checks below.
            if (!TryStrOf(args, "target_root", out p.TargetRoot))
                errs.Add("plan: target_root must be a string, not " + TypeName(args["target_root"]));
            if (p.TargetRoot != null)
            {
                // The length limit applies to the trimmed value. Both checks run, so a long and
                // malformed path can report two problems.
                if (p.TargetRoot.Length > 120) errs.Add("plan: target_root must be at most 120 characters");
                string pathWhy;
                if (!CadLayerPath.TryValidatePath(p.TargetRoot, out pathWhy))
                    errs.Add("plan: target_root " + pathWhy);
            }

            // Flags must be real JSON booleans; the strings "true" and "false" are rejected.
            if (Present(args, "dry_run"))
            {
                if (args["dry_run"].Type != JTokenType.Boolean) errs.Add("plan: dry_run must be true or false");
                else p.DryRun = args["dry_run"].Value<bool>();
            }
            if (Present(args, "replace_previous"))
            {
                if (args["replace_previous"].Type != JTokenType.Boolean) errs.Add("plan: replace_previous must be true or false");
                else p.ReplacePrevious = args["replace_previous"].Value<bool>();
            }

            // layer_roles: role names mapped to the import layers they stand for.
            ParseLayerRoles(args, p, errs);

            // Defaults are parsed before the ops because ValidateOpExtras reads them from the plan
            // when it resolves omitted sill, head, height and thickness values. unit_scale is also
            // stored before either step that calls p.Mm.
            ParseDefaults(args, p, errs);

            // The cast happens before the Present test, so a non-array ops value becomes null here
            // and gets the same message as a missing one.
            var ops = args["ops"] as JArray;
            if (!Present(args, "ops") || ops == null) errs.Add("plan: ops must be a non-empty array of operations");
            else if (ops.Count == 0) errs.Add("plan: ops must be a non-empty array of operations");
            else if (ops.Count > MaxOps) errs.Add("plan: " + ops.Count + " ops exceeds the limit of " + MaxOps);
            else ValidateOps(ops, p, errs);

            // Any error fails the whole plan: plan stays null even though p has been partly
            // filled.
            if (errs.Count > 0) { errors = Dedupe(errs); return false; }
            plan = p;
            return true;
        }

        /// <summary>
        /// Fills p.LayerRoles with role -&gt; list of layer strings. A non-object value or more
        /// than MaxRoles roles stops the whole section. A bad key or list only skips that role, so
        /// the remaining roles are still checked.
        /// </summary>
        static void ParseLayerRoles(JObject args, CadPlan p, List<string> errs)
        {
            if (!Present(args, "layer_roles")) return;
            var roles = args["layer_roles"] as JObject;
            if (roles == null) { errs.Add("plan: layer_roles must be an object of role -> layer id array"); return; }
            if (roles.Count > MaxRoles) { errs.Add("plan: layer_roles has too many roles (max " + MaxRoles + ")"); return; }
            foreach (var kv in roles)
            {
                // The key must be a bare role name. The @ prefix belongs only in the layer lists
                // that refer to a role.
                if (!RoleRe.IsMatch(kv.Key ?? ""))
                {
                    errs.Add("plan: layer_roles key \"" + Clip(kv.Key) + "\" must match [a-z][a-z0-9_]{0,23}");
                    continue;
                }
                var arr = kv.Value as JArray;
                if (arr == null) { errs.Add("plan: layer_roles." + kv.Key + " must be an array of layer ids or names"); continue; }
                if (arr.Count > MaxLayersPerOp) { errs.Add("plan: layer_roles." + kv.Key + " has too many layers (max " + MaxLayersPerOp + ")"); continue; }
                var layers = new List<string>();
                bool bad = false;
                foreach (var v in arr)
                {
                    // The first non-string or empty entry marks the whole role as bad, and nothing
                    // from that role is stored.
                    if (v == null || v.Type != JTokenType.String || string.IsNullOrEmpty(v.Value<string>())) { bad = true; break; }
                    layers.Add(v.Value<string>());
                }
                if (bad) errs.Add("plan: layer_roles." + kv.Key + " must contain only non-empty strings");
                else p.LayerRoles[kv.Key] = layers;
            }
        }

        /// <summary>
        /// Stores each valid default into p.Defaults. Unknown keys get a spelling suggestion
        /// against DefaultRanges, and explicit nulls are rejected. A number outside its inclusive
        /// range is reported and left out, so later lookups fall back as if it had been omitted.
        /// </summary>
        static void ParseDefaults(JObject args, CadPlan p, List<string> errs)
        {
            if (!Present(args, "defaults")) return;
            var defaults = args["defaults"] as JObject;
            if (defaults == null) { errs.Add("plan: defaults must be an object of numbers"); return; }
            foreach (var kv in defaults)
            {
                double[] range;
                if (!DefaultRanges.TryGetValue(kv.Key ?? "", out range))
                    errs.Add("plan: defaults." + Unknown("default", kv.Key, DefaultRanges.Keys));
                else if (kv.Value == null || kv.Value.Type == JTokenType.Null)
                    errs.Add("plan: defaults." + kv.Key + " must not be null; omit the key to use its default");
                else
                {
                    double v;
                    if (!TryNum(kv.Value, out v))
                        errs.Add("plan: defaults." + kv.Key + " must be a number, not " + TypeName(kv.Value));
                    else if (v < range[0] || v > range[1])
                        errs.Add("plan: defaults." + kv.Key + " must be between " + range[0] + " and " + range[1]);
                    else p.Defaults[kv.Key] = v;
                }
            }
            // The sill/head relations are checked only after every default is stored, with
            // fallbacks for any that were omitted or rejected.
            Relation(p, "door_sill", MmDefaults.DoorSill, "door_head", MmDefaults.DoorHead, errs);
            Relation(p, "window_sill", MmDefaults.WindowSill, "window_head", MmDefaults.WindowHead, errs);
        }

        /// <summary>The upper default must stay above the lower one, each resolved to its fallback when omitted.</summary>
        static void Relation(CadPlan p, string lower, double lowerMm, string upper, double upperMm, List<string> errs)
        {
            // For example, defaults {window_sill: 2500} with window_head omitted compares 2500
            // against p.Mm(2400). If that stays 2400, the head is not above the sill, and the
            // message explains that the omitted key still has a value.
            double lo, hi;
            if (!p.Defaults.TryGetValue(lower, out lo)) lo = p.Mm(lowerMm);
            if (!p.Defaults.TryGetValue(upper, out hi)) hi = p.Mm(upperMm);
            if (hi <= lo)
                errs.Add("plan: defaults." + upper + " (effective " + Round(hi) + ") must be greater than defaults."
                    + lower + " (effective " + Round(lo) + "); a key you omitted still has a default");
        }

        /// <summary>
        /// Resolves a parameter as the op will use it: the given number when the key holds one,
        /// otherwise the fallback. A present but non-numeric value also falls back; ValidateParams
        /// reports that value separately.
        /// </summary>
        static double EffectiveNum(JObject o, string key, double fallback)
        {
            double v;
            return Present(o, key) && TryNum(o[key], out v) ? v : fallback;
        }

        /// <summary>
        /// Rounds to 4 decimals and prints with the invariant culture, so messages never show a
        /// comma decimal separator or long float tails.
        /// </summary>
        static string Round(double v) { return Math.Round(v, 4).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Walks the ops in order. declared maps every output artifact name seen so far to its
        /// kind, so an input is valid only if an earlier op produced it. ids tracks op ids, which
        /// form a namespace of their own apart from artifact names.
        /// </summary>
        static void ValidateOps(JArray ops, CadPlan p, List<string> errs)
        {
            var declared = new Dictionary<string, CadArtifactKind>(StringComparer.Ordinal);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < ops.Count; i++)
            {
                var raw = ops[i] as JObject;
                // A non-object entry is reported and skipped; the index in messages stays the
                // entry's position in the array.
                if (raw == null) { errs.Add("op[" + i + "]: each op must be an object"); continue; }
                string name = StrOf(raw, "op");
                // Every message for this op starts with its position and name, such as op[3]
                // bands: , and an unreadable name shows as ?.
                string where = "op[" + i + "] " + (name ?? "?") + ": ";
                // Args keeps the raw JSON object, and the deeper checks later read parameters from
                // it.
                var op = new CadPlanOp { Index = i, Op = name, Args = raw };

                foreach (var key in new[] { "id", "op", "in", "out" })
                    if (ExplicitNull(raw, key))
                        errs.Add(where + key + " must not be null; omit the key if this op does not need it");

                op.Id = StrOf(raw, "id");
                // An invalid id never reaches ids.Add, so it cannot also produce a duplicate
                // message.
                if (string.IsNullOrEmpty(op.Id) || !IdRe.IsMatch(op.Id))
                    errs.Add(where + "id is required and must match [A-Za-z][A-Za-z0-9_]{0,31}");
                else if (!ids.Add(op.Id)) errs.Add(where + "duplicate op id \"" + op.Id + "\"");

                CadOpSpec spec;
                // An unknown op cannot be checked further. Its outputs are never declared, so any
                // later op that consumes them also reports an undeclared input.
                if (string.IsNullOrEmpty(name) || !Catalog.TryGetValue(name, out spec))
                {
                    errs.Add(where + "unknown op; supported: " + string.Join(", ", Catalog.Keys));
                    continue;
                }
                // A malformed in or out ends checking for this op, which leaves it out of p.Ops
                // with its outputs undeclared.
                if (!ReadNames(raw, "in", op.In, where, errs)) continue;

                // For example, regions given two inputs gets "expects 1 input artifact(s), got 2".
                // A write with 40 inputs never reaches this point, because ReadNames already
                // stopped it at 32.
                if (op.In.Count < spec.MinInputs || op.In.Count > spec.MaxInputs)
                    errs.Add(where + "expects "
                        + (spec.MinInputs == spec.MaxInputs ? spec.MinInputs + " input artifact(s)" : spec.MinInputs + "-" + spec.MaxInputs + " input artifact(s)")
                        + ", got " + op.In.Count);

                // Repeats are reported but kept in op.In, so the kind check below still runs on
                // every position.
                var seenInputs = new HashSet<string>(StringComparer.Ordinal);
                foreach (var input in op.In)
                    if (!seenInputs.Add(input))
                        errs.Add(where + "input \"" + input + "\" is listed more than once; each artifact may appear at most once in \"in\"");

                for (int k = 0; k < op.In.Count; k++)
                {
                    string input = op.In[k];
                    CadArtifactKind kind;
                    if (!declared.TryGetValue(input, out kind))
                    {
                        errs.Add(where + "input \"" + input + "\" is not declared by any earlier op");
                        continue;
                    }
                    // Position wins: InputKinds[k] applies when it covers k; otherwise ops with
                    // AnyInputKind get no check; otherwise the single InputKind applies. For
                    // gap_bridge with in [s, b], s must be segments and b bands. For check,
                    // nothing is enforced.
                    CadArtifactKind? expected = spec.InputKinds != null && k < spec.InputKinds.Length
                        ? spec.InputKinds[k]
                        : (spec.AnyInputKind ? (CadArtifactKind?)null : spec.InputKind);
                    if (expected.HasValue && kind != expected.Value)
                        errs.Add(where + "input[" + k + "] \"" + input + "\" is " + kind.ToString().ToLowerInvariant()
                            + ", but this op needs " + expected.Value.ToString().ToLowerInvariant());
                }

                if (!ReadNames(raw, "out", op.Out, where, errs)) continue;
                // A wrong count is reported but the names are still processed, so each valid name
                // is declared even when the count is off.
                if (op.Out.Count != spec.OutputCount)
                    errs.Add(where + "must declare exactly " + spec.OutputCount + " output artifact(s), got " + op.Out.Count);
                for (int k = 0; k < op.Out.Count; k++)
                {
                    string output = op.Out[k];
                    // Output names follow the op id rule but are stored in declared rather than
                    // ids, so an op and an artifact may share a name. Write-once also covers a
                    // name repeated within one out list: the first copy is declared and the second
                    // collides with it.
                    if (!IdRe.IsMatch(output))
                        errs.Add(where + "output name \"" + Clip(output) + "\" must match [A-Za-z][A-Za-z0-9_]{0,31}");
                    else if (declared.ContainsKey(output))
                        errs.Add(where + "output \"" + output + "\" is already declared by an earlier op; artifacts are write-once");
                    else
                    {
                        // Output kind is positional too. Where no kind resolves, as for write,
                        // check or a third gap_bridge output, the name is not declared and later
                        // ops cannot use it.
                        CadArtifactKind? kind = spec.OutputKinds != null && k < spec.OutputKinds.Length
                            ? spec.OutputKinds[k]
                            : spec.OutputKind;
                        if (kind.HasValue) declared[output] = kind.Value;
                    }
                }

                // Generic parameter checks run first, then op-specific cross-checks that rely on
                // the artifacts declared so far and on the plan's defaults.
                ValidateParams(raw, spec, where, errs);
                ValidateOpExtras(p, op, spec, declared, where, errs);
                // The op is added even when it had errors. Any error keeps TryParse from returning
                // the plan, so such an op is never handed on.
                p.Ops.Add(op);
            }
        }

        /// <summary>Read "in"/"out" as a single name or an array of names; false when the value is malformed.</summary>
        static bool ReadNames(JObject raw, string key, List<string> into, string where, List<string> errs)
        {
            // An absent in or out leaves the list empty, and the count check then decides whether
            // that is allowed; hygiene, for instance, needs 0 inputs.
            if (!Present(raw, key)) return true;
            var t = raw[key];
            // A single string is the shorthand for a one-element list.
            if (t.Type == JTokenType.String)
            {
                string s = t.Value<string>();
                if (string.IsNullOrEmpty(s)) { errs.Add(where + key + " must be a non-empty artifact name"); return false; }
                into.Add(s);
                return true;
            }
            var arr = t as JArray;
            if (arr == null) { errs.Add(where + key + " must be an artifact name or an array of names, not " + TypeName(t)); return false; }
            // The cap of 32 matches the largest MaxInputs in the catalog, which write and check
            // share.
            if (arr.Count > 32) { errs.Add(where + key + " lists too many artifacts (max 32)"); return false; }
            foreach (var v in arr)
            {
                if (v == null || v.Type != JTokenType.String || string.IsNullOrEmpty(v.Value<string>()))
                { errs.Add(where + key + " must contain only non-empty artifact names"); return false; }
                into.Add(v.Value<string>());
            }
            return true;
        }

        static void ValidateParams(JObject raw, CadOpSpec spec, string where, List<string> errs)
        {
            // The structural keys are always allowed. Every other key must be one of the spec's
            // parameters, and unknown keys are matched for suggestions against this combined set.
            var known = new HashSet<string>(StringComparer.Ordinal) { "id", "op", "in", "out" };
            foreach (var ps in spec.Params) known.Add(ps.Name);
            foreach (var kv in raw) if (!known.Contains(kv.Key))
                errs.Add(where + Unknown("parameter of this op", kv.Key, known));

            foreach (var ps in spec.Params)
            {
                // present excludes null, so a null parameter lands in the first branch.
                bool present = Present(raw, ps.Name);
                bool isNull = ExplicitNull(raw, ps.Name);
                if (!present)
                {
                    // A null is reported unless the parameter is flagged NullMeansDefault. A
                    // required parameter is reported missing only when it is absent, since a null
                    // one already has its own message.
                    if (isNull && !ps.NullMeansDefault) errs.Add(where + ps.Name + " must not be null; omit the key to use its default");
                    else if (ps.Required && !isNull) errs.Add(where + ps.Name + " is required");
                    continue;
                }

                var t = raw[ps.Name];
                switch (ps.Type)
                {
                    case CadParamType.Number:
                    {
                        double v;
                        // Bounds are inclusive, and a NaN Min or Max leaves that side unbounded.
                        // Only the first failed test is reported. height, thickness and tolerance
                        // also reject an exact 0 when their lower bound is 0, so [0, MaxHeight]
                        // behaves as (0, MaxHeight] for them.
                        if (!TryNum(t, out v)) errs.Add(where + ps.Name + " must be a number, not " + TypeName(t));
                        else if (!double.IsNaN(ps.Min) && v < ps.Min) errs.Add(where + ps.Name + " must be >= " + ps.Min);
                        else if (!double.IsNaN(ps.Max) && v > ps.Max) errs.Add(where + ps.Name + " must be <= " + ps.Max);
                        else if (ps.Min == 0 && v == 0
                            && (ps.Name == "height" || ps.Name == "thickness" || ps.Name == "tolerance"))
                            errs.Add(where + ps.Name + " must be > 0");
                        break;
                    }
                    case CadParamType.Bool:
                        // Only a JSON boolean passes; 0, 1 and "true" do not.
                        if (t.Type != JTokenType.Boolean) errs.Add(where + ps.Name + " must be true or false, not " + TypeName(t));
                        break;
                    case CadParamType.String:
                        if (t.Type != JTokenType.String) errs.Add(where + ps.Name + " must be a string, not " + TypeName(t));
                        break;
                    case CadParamType.StringArray:
                    {
                        var arr = t as JArray;
                        // Emptiness and size are checked before the entries, and only the first
                        // bad entry is reported.
                        if (arr == null) errs.Add(where + ps.Name + " must be an array of strings, not " + TypeName(t));
                        else if (arr.Count == 0) errs.Add(where + ps.Name + " must be a non-empty array");
                        else if (arr.Count > MaxLayersPerOp) errs.Add(where + ps.Name + " has too many entries (max " + MaxLayersPerOp + ")");
                        else
                        {
                            foreach (var v in arr)
                                if (v == null || v.Type != JTokenType.String || string.IsNullOrEmpty(v.Value<string>()))
                                { errs.Add(where + ps.Name + " must contain only non-empty strings"); break; }
                        }
                        break;
                    }
                    case CadParamType.NumberArray4:
                    {
                        double[] b; string why;
                        // Same rules as the top-level clip_bbox: four finite numbers within
                        // MaxAbsCoord, with min strictly below max on both axes.
                        if (!TryBbox(t, out b, out why)) errs.Add(where + ps.Name + " " + why);
                        break;
                    }
                    case CadParamType.Object:
                        // Only the shape is checked here. The contents of write.layers,
                        // regions.filter and class_heights are checked in ValidateOpExtras.
                        if (!(t is JObject)) errs.Add(where + ps.Name + " must be an object, not " + TypeName(t));
                        break;
                    case CadParamType.ObjectArray:
                    {
                        var arr = t as JArray;
                        // The MaxClasses cap applies to every ObjectArray parameter, which in this
                        // catalog means the classes of classify_openings and blocks_to_solids.
                        if (arr == null) errs.Add(where + ps.Name + " must be an array of objects, not " + TypeName(t));
                        else if (arr.Count == 0) errs.Add(where + ps.Name + " must be a non-empty array");
                        else if (arr.Count > MaxClasses) errs.Add(where + ps.Name + " has too many entries (max " + MaxClasses + ")");
                        else
                        {
                            foreach (var v in arr)
                                if (!(v is JObject)) { errs.Add(where + ps.Name + " must contain only objects"); break; }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Checks each classify_openings class on its own terms. These cover its allowed keys, a
        /// unique single-line name, and ordered width, evidence-line and arc ranges. They also
        /// require sill and head to be given together, and every @ entry in evidence_layers to be a
        /// well-formed role name.
        /// </summary>
        static void ValidateClasses(CadPlan plan, CadPlanOp op, string where, List<string> errs)
        {
            var classes = op.Args["classes"] as JArray;
            if (classes == null) return; // presence/shape already reported by ValidateParams

            var names = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < classes.Count; i++)
            {
                // Non-object entries were already reported by ValidateParams, so they are skipped
                // without a second message.
                var cls = classes[i] as JObject;
                if (cls == null) continue;
                string at = where + "classes[" + i + "] ";

                foreach (var kv in cls)
                {
                    if (!ClassKeys.Contains(kv.Key))
                        errs.Add(at + Unknown("class key", kv.Key, ClassKeys));
                    else if (kv.Value == null || kv.Value.Type == JTokenType.Null)
                        errs.Add(at + kv.Key + " must not be null; omit the key if this class does not use it");
                }

                var nameToken = cls["name"];
                string name = null;
                if (nameToken == null || nameToken.Type != JTokenType.String) errs.Add(at + "name is required and must be a string");
                else
                {
                    name = nameToken.Value<string>();
                    // Names are compared ordinally, so Door and door count as two different
                    // classes.
                    if (string.IsNullOrEmpty(name) || !ClassNameRe.IsMatch(name))
                        errs.Add(at + "name must be 1-40 characters on a single line");
                    else if (!names.Add(name)) errs.Add(at + "duplicate class name \"" + Clip(name) + "\"");
                }

                double minW = StrictNum(cls, "min_width", at, 0.0, MaxHeight, errs);
                double maxW = StrictNum(cls, "max_width", at, 0.0, MaxHeight, errs);
                // StrictNum returns NaN for an absent or invalid value, so the order check runs
                // only when both widths are valid; equal widths are allowed.
                if (!double.IsNaN(minW) && !double.IsNaN(maxW) && maxW < minW)
                    errs.Add(at + "max_width must be greater than or equal to min_width");

                double sill = StrictNum(cls, "sill", at, 0.0, MaxHeight, errs);
                double head = StrictNum(cls, "head", at, 0.0, MaxHeight, errs);
                // Giving exactly one of sill and head is an error: {sill: 900} alone is rejected,
                // while omitting both passes.
                if (double.IsNaN(sill) != double.IsNaN(head))
                    errs.Add(at + "sill and head must be given together (or both omitted to use this run's defaults)");
                if (!double.IsNaN(sill) && !double.IsNaN(head) && head <= sill)
                    errs.Add(at + "head must be greater than sill");

                // StrictInt uses -1 for absent or invalid. That cannot collide with a valid value,
                // because every range here starts at 0.
                int minLines = StrictInt(cls, "min_evidence_lines", at, 0, 10000, errs);
                int maxLines = StrictInt(cls, "max_evidence_lines", at, 0, 10000, errs);
                if (minLines >= 0 && maxLines >= 0 && maxLines < minLines)
                    errs.Add(at + "max_evidence_lines must be greater than or equal to min_evidence_lines");
                int minArcs = StrictInt(cls, "min_arcs", at, 0, 10000, errs);
                int maxArcs = StrictInt(cls, "max_arcs", at, 0, 10000, errs);
                if (minArcs >= 0 && maxArcs >= 0 && maxArcs < minArcs)
                    errs.Add(at + "max_arcs must be greater than or equal to min_arcs");

                var layers = cls["evidence_layers"];
                if (layers != null && layers.Type != JTokenType.Null)
                {
                    var arr = layers as JArray;
                    if (arr == null) errs.Add(at + "evidence_layers must be an array of strings, not " + TypeName(layers));
                    else if (arr.Count == 0) errs.Add(at + "evidence_layers must be a non-empty array");
                    else if (arr.Count > MaxLayersPerOp) errs.Add(at + "evidence_layers has too many entries (max " + MaxLayersPerOp + ")");
                    else
                    {
                        foreach (var v in arr)
                        {
                            if (v == null || v.Type != JTokenType.String || string.IsNullOrEmpty(v.Value<string>()))
                            { errs.Add(at + "evidence_layers must contain only non-empty strings"); break; }
                            string s = v.Value<string>();
                            // A lone "@" is shorter than two characters and passes as a plain
                            // layer name. A role is checked only for its form; it is not looked up
                            // in layer_roles.
                            if (s.Length > 1 && s[0] == '@' && !RoleRe.IsMatch(s.Substring(1)))
                            { errs.Add(at + "layer role \"" + Clip(s) + "\" must match @[a-z][a-z0-9_]{0,23}"); break; }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// blocks_to_solids classes, limited in number, with each class's keys, sizes and
        /// patterns checked so pattern matching stays safe.
        /// </summary>
        static void ValidateBlockClasses(CadPlan plan, CadPlanOp op, string where, List<string> errs)
        {
            // Repeats the empty and size checks that ValidateParams made on classes. The messages
            // are identical strings, so Dedupe collapses each pair into one.
            var classes = op.Args["classes"] as JArray;
            if (classes == null) return;
            if (classes.Count == 0) { errs.Add(where + "classes must be a non-empty array"); return; }
            if (classes.Count > MaxClasses) { errs.Add(where + "classes has too many entries (max " + MaxClasses + ")"); return; }

            // The op-level height, or NaN when it is absent or invalid. It is the fallback for
            // classes that leave height out.
            double topLevelHeight = StrictNum(op.Args, "height", where, 0.0, MaxHeight, errs);
            ValidateMode(op.Args, where, errs);

            var names = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < classes.Count; i++)
            {
                var cls = classes[i] as JObject;
                // Unlike ValidateClasses, a non-object entry here gets its own message.
                if (cls == null) { errs.Add(where + "classes[" + i + "] must be an object"); continue; }
                string at = where + "classes[" + i + "] ";

                foreach (var kv in cls)
                {
                    if (!BlockClassKeys.Contains(kv.Key))
                        errs.Add(at + Unknown("class key", kv.Key, BlockClassKeys));
                    else if (kv.Value == null || kv.Value.Type == JTokenType.Null)
                        errs.Add(at + kv.Key + " must not be null; omit the key if this class does not use it");
                }

                var nameToken = cls["name"];
                if (nameToken == null || nameToken.Type != JTokenType.String)
                    errs.Add(at + "name is required and must be a string");
                else
                {
                    string name = nameToken.Value<string>();
                    if (string.IsNullOrEmpty(name) || !ClassNameRe.IsMatch(name))
                        errs.Add(at + "name must be 1-40 characters on a single line");
                    else if (name.IndexOf(':') >= 0)
                        // ':' separates the fields of the object tag.
                        errs.Add(at + "name must not contain \":\" (it separates the fields of the object tag)");
                    else if (!names.Add(name)) errs.Add(at + "duplicate class name \"" + Clip(name) + "\"");
                }

                double minW = StrictNum(cls, "min_width", at, 0.0, MaxHeight, errs);
                double maxW = StrictNum(cls, "max_width", at, 0.0, MaxHeight, errs);
                if (!double.IsNaN(minW) && !double.IsNaN(maxW) && maxW < minW)
                    errs.Add(at + "max_width must be greater than or equal to min_width");
                double minH = StrictNum(cls, "min_height", at, 0.0, MaxHeight, errs);
                double maxH = StrictNum(cls, "max_height", at, 0.0, MaxHeight, errs);
                if (!double.IsNaN(minH) && !double.IsNaN(maxH) && maxH < minH)
                    errs.Add(at + "max_height must be greater than or equal to min_height");

                // A class that omits height falls back to the top-level height given on this op.
                double classHeight = StrictNum(cls, "height", at, 0.0, MaxHeight, errs);
                // For example, op height 3000 with a class that omits height gives 3000. A class
                // height of 0, or no height at either level, is rejected.
                double effectiveHeight = double.IsNaN(classHeight) ? topLevelHeight : classHeight;
                if (double.IsNaN(effectiveHeight) || effectiveHeight <= 0)
                    errs.Add(at + "height must be given here or as the op-level height, and must be greater than 0");
                // base_z is only range-checked; no other check here uses its value.
                StrictNum(cls, "base_z", at, -MaxAbsCoord, MaxAbsCoord, errs);
                ValidateMode(cls, at, errs);

                // patterns are plain strings, so an entry starting with @ is not treated as a
                // role. layers entries, by contrast, may be @role references.
                ValidateStringArray(cls, "patterns", at, errs, plain: true);
                ValidateStringArray(cls, "layers", at, errs, plain: false);
                var pats = cls["patterns"] as JArray;
                // Every string pattern is compiled once for validation. Non-string entries were
                // already reported by ValidateStringArray.
                if (pats != null) for (int j = 0; j < pats.Count; j++)
                    if (pats[j] != null && pats[j].Type == JTokenType.String)
                        ValidateRegexLiteral(pats[j].Value<string>(), at + "patterns[" + j + "] ", errs);

                // The target layer must be a single leaf name, under the same rule as write.layers
                // values.
                var layerTok = cls["layer"];
                if (layerTok != null && layerTok.Type != JTokenType.Null)
                {
                    if (layerTok.Type != JTokenType.String)
                        errs.Add(at + "layer must be a layer name string");
                    else if (!LayerLeafRe.IsMatch(layerTok.Value<string>() ?? ""))
                        errs.Add(at + "layer must be a single-line layer name of 1-60 characters without \\ / : * ? \" < > |");
                }
            }
        }

        /// <summary>
        /// mode is optional at both the op and the class level. When present it must be exactly box
        /// or outline, in lowercase.
        /// </summary>
        static void ValidateMode(JObject o, string at, List<string> errs)
        {
            var t = o == null ? null : o["mode"];
            if (t == null || t.Type == JTokenType.Null) return; // omitted -> default
            if (t.Type != JTokenType.String || (t.Value<string>() != "box" && t.Value<string>() != "outline"))
                errs.Add(at + "mode must be \"box\" or \"outline\"");
        }

        static void ValidateStringArray(JObject o, string key, string at, List<string> errs, bool plain)
        {
            var t = o == null ? null : o[key];
            if (t == null || t.Type == JTokenType.Null) return;
            var arr = t as JArray;
            if (arr == null) { errs.Add(at + key + " must be an array of strings, not " + TypeName(t)); return; }
            if (arr.Count == 0) { errs.Add(at + key + " must be a non-empty array"); return; }
            if (arr.Count > MaxLayersPerOp) { errs.Add(at + key + " has too many entries (max " + MaxLayersPerOp + ")"); return; }
            foreach (var v in arr)
            {
                if (v == null || v.Type != JTokenType.String || string.IsNullOrEmpty(v.Value<string>()))
                { errs.Add(at + key + " must contain only non-empty strings"); return; }
                if (!plain)
                {
                    string s = v.Value<string>();
                    if (s.Length > 1 && s[0] == '@' && !RoleRe.IsMatch(s.Substring(1)))
                    { errs.Add(at + "layer role \"" + Clip(s) + "\" must match @[a-z][a-z0-9_]{0,23}"); return; }
                }
            }
        }

        /// <summary>
        /// Per-class [sill, head] pairs.  Each pair must be ordered and is checked against the
        /// wall height like the op's own sill and head.
        /// </summary>
        static void ValidateClassHeights(CadPlanOp op, string where, double height, List<string> errs)
        {
            // Keys are class names and each value is [sill, head]. For example, {"door": [0,
            // 2100]} passes when the wall height is at least 2100 or is passed as 0.
            var map = op.Args["class_heights"] as JObject;
            if (map == null) return;
            if (map.Count > MaxRoles) { errs.Add(where + "class_heights has too many entries (max " + MaxRoles + ")"); return; }
            foreach (var kv in map)
            {
                string at = where + "class_heights." + Clip(kv.Key) + " ";
                if (string.IsNullOrEmpty(kv.Key) || !ClassNameRe.IsMatch(kv.Key)) { errs.Add(at + "is not a valid class name (1-40 characters on a single line)"); continue; }
                var pair = kv.Value as JArray;
                if (pair == null || pair.Count != 2) { errs.Add(at + "must be [sill, head]"); continue; }
                double s, h;
                // Both elements must be finite JSON numbers. An unordered pair is reported, and
                // the range check is then skipped for that entry.
                if (!TryNum(pair[0], out s) || !TryNum(pair[1], out h)) { errs.Add(at + "must contain two finite numbers"); continue; }
                if (h <= s) { errs.Add(at + "head must be greater than sill"); continue; }
                CheckHeightRange(at, s, h, height, errs);
            }
        }

        // sill/head are measured from base_z (the floor), not absolute Z.
        static void CheckHeightRange(string at, double sill, double head, double height, List<string> errs)
        {
            // A negative sill is reported whatever the height.
            if (sill < 0)
                errs.Add(at + "sill (" + Round(sill) + ") must be >= 0; sill/head are measured from base_z, not absolute Z");
            // A height of 0 or less skips the ceiling test; cut_openings always passes 0. With a
            // height of 2700, a head of 3000 fails.
            if (height > 0 && head > height)
                errs.Add(at + "head (" + Round(head) + ") must be <= the wall height (" + Round(height)
                    + "); sill/head are measured from base_z, not absolute Z");
        }

        /// <summary>A number in [<paramref name="min"/>, <paramref name="max"/>], or NaN when it is absent or invalid.</summary>
        static double StrictNum(JObject o, string key, string at, double min, double max, List<string> errs)
        {
            // Absent, null and undefined return NaN quietly. A non-number token, a non-finite
            // number or an out-of-range value each add one message and also return NaN, so callers
            // can skip checks that depend on the value.
            var t = o == null ? null : o[key];
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return double.NaN;
            if (t.Type != JTokenType.Integer && t.Type != JTokenType.Float) { errs.Add(at + key + " must be a number, not " + TypeName(t)); return double.NaN; }
            double v; if (!TryNum(t, out v)) { errs.Add(at + key + " must be a finite number"); return double.NaN; }
            if (v < min || v > max) { errs.Add(at + key + " must be between " + Round(min) + " and " + Round(max)); return double.NaN; }
            return v;
        }

        /// <summary>An integer in [<paramref name="min"/>, <paramref name="max"/>], or -1 when it is absent or invalid.</summary>
        static int StrictInt(JObject o, string key, string at, int min, int max, List<string> errs)
        {
            var t = o == null ? null : o[key];
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return -1;
            if (t.Type != JTokenType.Integer && t.Type != JTokenType.Float) { errs.Add(at + key + " must be a whole number, not " + TypeName(t)); return -1; }
            double v; if (!TryNum(t, out v)) { errs.Add(at + key + " must be a finite whole number"); return -1; }
            // Accepts whole floats such as 3.0 but rejects 2.5. The 1e-9 tolerance allows for
            // floating error in a value meant to be integral.
            if (Math.Abs(v - Math.Round(v)) > 1e-9) { errs.Add(at + key + " must be a whole number, not " + Round(v)); return -1; }
            if (v < min || v > max) { errs.Add(at + key + " must be between " + min + " and " + max); return -1; }
            return (int)Math.Round(v);
        }

        /// <summary>
        /// A regular expression that .NET can match in linear time: no backreferences, no
        /// lookaround, no atomic groups.  Rejecting these up front keeps a pathological pattern
        /// from entering the engine at all (NonBacktracking also bounds it), and the timeout is
        /// belt-and-braces.
        /// </summary>
        static void ValidatePattern(CadPlanOp op, string key, string where, List<string> errs)
        {
            // Absent, null or non-string values return quietly, because ValidateParams has already
            // reported a wrong type.
            var t = op.Args[key];
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return;
            if (t.Type != JTokenType.String) return;
            string s = t.Value<string>();
            if (string.IsNullOrEmpty(s)) { errs.Add(where + key + " must be a non-empty regular expression"); return; }
            if (s.Length > MaxPatternChars) { errs.Add(where + key + " is too long (max " + MaxPatternChars + " characters)"); return; }
            try
            {
                // The Regex is built only to test the pattern and is then dropped. With
                // NonBacktracking, constructs that engine cannot run raise NotSupportedException
                // and bad syntax raises ArgumentException; both become the message below.
                new Regex(s, RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(50));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                errs.Add(where + key + " must be a linear-time regular expression (no backreferences, no lookahead/lookbehind, no atomic groups): " + Clip(ex.Message));
            }
        }

        /// <summary>Validate a regex that lives inline in a class's patterns array.</summary>
        static void ValidateRegexLiteral(string p, string at, List<string> errs)
        {
            // Same limits and same compile test as ValidatePattern, applied to a pattern string
            // taken from an array rather than from an op parameter.
            if (string.IsNullOrEmpty(p)) { errs.Add(at + "must be a non-empty regular expression"); return; }
            if (p.Length > MaxPatternChars) { errs.Add(at + "is too long (max " + MaxPatternChars + " characters)"); return; }
            try { new Regex(p, RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(50)); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            { errs.Add(at + "must be a linear-time regular expression (no backreferences, no lookahead/lookbehind, no atomic groups): " + Clip(ex.Message)); }
        }

        /// <summary>
        /// Deeper checks that need both the op's own args and the artifact declarations,
        /// e.g. "write.layers must name exactly the inputs of that write op".
        /// </summary>
        static void ValidateOpExtras(CadPlan plan, CadPlanOp op, CadOpSpec spec,
            Dictionary<string, CadArtifactKind> declared, string where, List<string> errs)
        {
            // Resolved values, not the raw arguments: omitting max_thickness falls back to at
            // least this run's wall_max_thickness, so the pair is compared as it will be used.
            if (op.Op == OpBands)
            {
                // Each bound is resolved as the op will use it, so the comparison covers the
                // values actually in effect and not just the keys that were given.
                double minT = EffectiveNum(op.Args, "min_thickness", plan.Mm(MmDefaults.BandMinThickness));
                // For example, min_thickness 700 and max_thickness 650, both given, fail because
                // 650 is not above 700. With max_thickness omitted, the larger of the band
                // fallback and the wall_max_thickness default is used instead.
                double maxT = EffectiveNum(op.Args, "max_thickness", Math.Max(plan.Mm(MmDefaults.BandMaxThickness), plan.Default("wall_max_thickness", 0)));
                if (maxT <= minT) errs.Add(where + "max_thickness (effective " + Round(maxT)
                    + ") must be greater than min_thickness (effective " + Round(minT)
                    + "); a key you omitted still has a default");
            }
            if (op.Op == OpClassify)
            {
                ValidateClasses(plan, op, where, errs);
            }

            if (op.Op == OpBlocksToSolids)
            {
                ValidateBlockClasses(plan, op, where, errs);
            }

            if (op.Op == OpLabelRegions)
            {
                ValidatePattern(op, "name_pattern", where, errs);
                ValidatePattern(op, "measure_pattern", where, errs);
                // op.StrList supplies the layer strings. Only entries that start with @ and are
                // longer than one character are checked as role names.
                foreach (string l in op.StrList("layers"))
                    if (l.Length > 1 && l[0] == '@' && !RoleRe.IsMatch(l.Substring(1)))
                        errs.Add(where + "layer role \"" + Clip(l) + "\" must match @[a-z][a-z0-9_]{0,23}");
            }

            if (op.Op == OpWallFromBands || op.Op == OpCutOpenings)
            {
                // Against the RESOLVED values: omitting either key falls back to this run's
                // door_sill/door_head defaults.
                double sill = EffectiveNum(op.Args, "sill", plan.Default("door_sill", plan.Mm(MmDefaults.DoorSill)));
                double head = EffectiveNum(op.Args, "head", plan.Default("door_head", plan.Mm(MmDefaults.DoorHead)));
                if (head <= sill) errs.Add(where + "head (effective " + Round(head) + ") must be greater than sill (effective "
                    + Round(sill) + "); a key you omitted still has a default");
                // Only wall_from_bands has a height. cut_openings passes 0, so the head ceiling is
                // not applied there, though the sill floor still is.
                double height = op.Op == OpWallFromBands ? EffectiveNum(op.Args, "height", plan.Default("storey_height", 0)) : 0;
                CheckHeightRange(where, sill, head, height, errs);
                // Per-class pairs are checked against the same height as the op's own pair.
                ValidateClassHeights(op, where, height, errs);
            }

            if (op.Op == OpHygiene)
            {
                foreach (string l in op.StrList("layers"))
                    if (l.Length > 1 && l[0] == '@' && !RoleRe.IsMatch(l.Substring(1)))
                        errs.Add(where + "layer role \"" + Clip(l) + "\" must match @[a-z][a-z0-9_]{0,23}");
            }
            if (op.Op == OpRegions)
            {
                // A non-object filter was already reported by ValidateParams and is skipped here.
                var filter = op.Args["filter"] as JObject;
                if (filter != null) ValidateFilter(filter, where, errs);
            }
            if (op.Op == OpWrite)
            {
                var layers = op.Args["layers"] as JObject;
                // There is nothing more to check without a layers object; ValidateParams reported
                // it as missing or of the wrong type.
                if (layers == null) return;
                // The mapping must be exact: every input has an entry, and every entry names an
                // input.
                var inputs = new HashSet<string>(op.In, StringComparer.Ordinal);
                foreach (var name in op.In)
                    if (layers[name] == null) errs.Add(where + "layers has no entry for input artifact \"" + name + "\"");
                foreach (var kv in layers)
                {
                    if (!inputs.Contains(kv.Key))
                        errs.Add(where + "layers names \"" + Clip(kv.Key) + "\", which is not an input of this op");
                    else if (kv.Value == null || kv.Value.Type != JTokenType.String)
                        errs.Add(where + "layers." + Clip(kv.Key) + " must be a layer name string");
                    else
                    {
                        // leaf is the requested name exactly as sent, untrimmed. That is why the
                        // equality test below can catch whitespace at either end.
                        string leaf = kv.Value.Value<string>();
                        if (!LayerLeafRe.IsMatch(leaf ?? ""))
                            errs.Add(where + "layers." + Clip(kv.Key) + " must be a single-line layer name of 1-60 characters without \\ / : * ? \" < > |");
                        // SanitizeComponent rewrites this character by character later; rewriting
                        // must never be what makes a requested layer name valid.
                        else if (!string.Equals(CadLayerPath.SanitizeComponent(leaf), leaf, StringComparison.Ordinal))
                            errs.Add(where + "layers." + Clip(kv.Key) + " must not start/end with whitespace, contain control characters, or contain runs of whitespace");
                    }
                }
            }
        }

        static void ValidateFilter(JObject f, string where, List<string> errs)
        {
            // Unknown filter keys are reported with suggestions, and the known keys are still
            // checked.
            var known = new HashSet<string>(StringComparer.Ordinal)
                { "shape", "min_area", "max_area", "min_elongation", "wall_max_thickness", "max_regions" };
            foreach (var kv in f) if (!known.Contains(kv.Key))
                errs.Add(where + "filter." + Unknown("filter key", kv.Key, known));
            if (Present(f, "shape"))
            {
                var t = f["shape"];
                // The accepted shape names come from CadRegionFilter.IsKnownShape; the message
                // text lists them for the model.
                if (t.Type != JTokenType.String || !CadRegionFilter.IsKnownShape(t.Value<string>()))
                    errs.Add(where + "filter.shape must be any, wall_band, or room");
            }
            // Areas accept any non-negative finite number, up to double.MaxValue.
            CheckNum(f, "min_area", 0, double.MaxValue, where + "filter.", errs);
            CheckNum(f, "max_area", 0, double.MaxValue, where + "filter.", errs);
            CheckNum(f, "min_elongation", 0, 1e6, where + "filter.", errs);
            CheckNum(f, "wall_max_thickness", 0, MaxHeight, where + "filter.", errs);
            if (Present(f, "max_regions"))
            {
                double m;
                // max_regions is only range-checked, from 1 up to CadToolArgs.MaxRegionsCeiling.
                if (!TryNum(f["max_regions"], out m) || m < 1 || m > CadToolArgs.MaxRegionsCeiling)
                    errs.Add(where + "filter.max_regions must be between 1 and " + CadToolArgs.MaxRegionsCeiling);
            }
            double lo, hi;
            // The area order is checked only when both values are valid numbers; equal areas pass.
            if (Present(f, "min_area") && Present(f, "max_area") && TryNum(f["min_area"], out lo) && TryNum(f["max_area"], out hi) && hi < lo)
                errs.Add(where + "filter.max_area must be >= filter.min_area");
        }

        /// <summary>
        /// Skips an absent or null key. Otherwise it adds one message for a wrong type, or one for
        /// a value outside the inclusive range.
        /// </summary>
        static void CheckNum(JObject o, string key, double min, double max, string prefix, List<string> errs)
        {
            if (!Present(o, key)) return;
            double v;
            if (!TryNum(o[key], out v)) { errs.Add(prefix + key + " must be a number, not " + TypeName(o[key])); return; }
            if (v < min || v > max) errs.Add(prefix + key + " must be between " + min + " and " + max);
        }

        public static bool Present(JObject o, string key)
        {
            // Missing, JSON null and undefined all count as not present. Callers pair this with
            // ExplicitNull when a null must be rejected rather than ignored.
            var t = o == null ? null : o[key];
            return t != null && t.Type != JTokenType.Null && t.Type != JTokenType.Undefined;
        }

        /// <summary>An explicit null, distinct from a missing key.  Callers reject it where a null
        /// would otherwise be mistaken for "use the default".</summary>
        public static bool ExplicitNull(JObject o, string key)
        {
            var t = o == null ? null : o[key];
            return t != null && t.Type == JTokenType.Null;
        }

        /// <summary>Parse a string's value into <paramref name="value"/>.
        /// Sets <paramref name="value"/> to null when the argument is absent, null, or whitespace-only.
        /// Returns false when the argument is present, non-null, and not a JSON string.</summary>
        static bool TryStrOf(JObject o, string key, out string value)
        {
            value = null;
            var t = o == null ? null : o[key];
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return true;
            if (t.Type != JTokenType.String) return false;
            string s = t.Value<string>();
            // Returned strings are trimmed, so "  walls " becomes "walls".
            value = string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            return true;
        }

        /// <summary>
        /// Discards TryStrOf's result, so a non-string value simply reads as null. Callers that
        /// must tell the two apart use TryStrOf.
        /// </summary>
        static string StrOf(JObject o, string key)
        {
            string value;
            TryStrOf(o, key, out value);
            return value;
        }

        static bool TryNum(JToken t, out double v)
        {
            v = 0;
            if (t == null) return false;
            // Only JSON numbers count; a numeric string, a boolean or null fails. Infinity and
            // NaN, which Json.NET can read as floats, are refused as well.
            if (t.Type != JTokenType.Integer && t.Type != JTokenType.Float) return false;
            v = t.Value<double>();
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Parse a [minX, minY, maxX, maxY] bbox: exactly four finite numbers, min strictly
        /// below max on both axes, every coordinate within <see cref="MaxAbsCoord"/> so it can
        /// never compare against an infinite or absurd model bbox.
        /// </summary>
        static bool TryBbox(JToken t, out double[] b, out string why)
        {
            b = null; why = null;
            var arr = t as JArray;
            if (arr == null) { why = "must be an array of 4 numbers, not " + TypeName(t); return false; }
            if (arr.Count != 4) { why = "must be [minX, minY, maxX, maxY]"; return false; }
            var v = new double[4];
            for (int i = 0; i < 4; i++)
            {
                if (!TryNum(arr[i], out v[i])) { why = "must contain finite numbers, not " + TypeName(arr[i]); return false; }
                if (Math.Abs(v[i]) > MaxAbsCoord) { why = "is out of range"; return false; }
            }
            // For example, [0, 0, 10, 5] passes, while [0, 0, 0, 5] fails because a zero-width box
            // is not allowed.
            if (v[2] <= v[0] || v[3] <= v[1]) { why = "max must be greater than min"; return false; }
            b = v;
            return true;
        }

        /// <summary>
        /// Names the JSON token type in lowercase for messages, such as string, integer or array,
        /// or nothing when the token is null.
        /// </summary>
        static string TypeName(JToken t) { return t == null ? "nothing" : t.Type.ToString().ToLowerInvariant(); }

        /// <summary>
        /// Keeps keys and names copied into messages to 48 characters plus an ellipsis.
        /// </summary>
        static string Clip(string s) { return s == null ? "" : (s.Length <= 48 ? s : s.Substring(0, 48) + "…"); }

        public static List<string> Dedupe(List<string> errs)
        {
            // Keeps the first MaxErrors distinct messages in their original order and counts the
            // rest.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<string>();
            int unique = 0, dropped = 0;
            foreach (var e in errs)
            {
                // Once MaxSeenErrors distinct messages are held, every later message is counted as
                // dropped without comparison, repeats included. That is why the summary then says
                // "at least".
                if (seen.Count >= MaxSeenErrors) { dropped++; continue; }
                if (!seen.Add(e)) continue;
                unique++;
                if (result.Count < MaxErrors) result.Add(e);
            }
            // Example: 15 distinct messages and no drops give 10 messages plus "…and 5 more
            // problem(s)". When messages were dropped, the count is the distinct messages beyond
            // the ten plus every dropped message.
            int more = unique - result.Count;
            if (dropped > 0) result.Add("…and at least " + (more + dropped) + " more problem(s); fix these first");
            else if (more > 0) result.Add("…and " + more + " more problem(s); fix these first");
            return result;
        }
        #endregion
    }
}
