/*
 * Holds a parsed CAD import plan: plan-wide settings, layer roles, numeric defaults and an ordered
 * list of operations whose JSON arguments are read through typed accessors. The accessors return a
 * fallback, null or an empty list when an argument is missing or has the wrong JSON type. Mm turns
 * millimetre values into plan units through UnitScaleMm.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Cad
{
    public sealed class CadPlanOp
    {
        public int Index;
        public string Id;
        public string Op;
        public JObject Args;
        public List<string> In = new List<string>();
        public List<string> Out = new List<string>();

        /// <summary>
        /// A missing, null or undefined token gives the fallback. Any other token type goes through
        /// Value&lt;double&gt;, which can throw for non-numeric content.
        /// </summary>
        public double Num(string key, double fallback)
        {
            var t = Args == null ? null : Args[key];
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return fallback;
            return t.Value<double>();
        }

        public double? NumOrNull(string key)
        {
            var t = Args == null ? null : Args[key];
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return null;
            return t.Value<double>();
        }

        /// <summary>
        /// Only a real JSON boolean counts, so the string "true" returns the fallback.
        /// </summary>
        public bool Bool(string key, bool fallback)
        {
            var t = Args == null ? null : Args[key];
            if (t == null || t.Type != JTokenType.Boolean) return fallback;
            return t.Value<bool>();
        }

        /// <summary>
        /// Numbers and other non-string tokens return null, not their text.
        /// </summary>
        public string Str(string key)
        {
            var t = Args == null ? null : Args[key];
            if (t == null || t.Type != JTokenType.String) return null;
            return t.Value<string>();
        }

        /// <summary>
        /// Never returns null. A missing or non-array key gives an empty list, and non-string
        /// elements are skipped.
        /// </summary>
        public List<string> StrList(string key)
        {
            var outList = new List<string>();
            var arr = Args == null ? null : Args[key] as JArray;
            if (arr == null) return outList;
            foreach (var t in arr)
            {
                if (t == null) continue;
                if (t.Type == JTokenType.String) outList.Add(t.Value<string>());
            }
            return outList;
        }

        /// <summary>
        /// Needs exactly four elements. Any other count gives null.
        /// </summary>
        public double[] Bbox(string key)
        {
            var arr = Args == null ? null : Args[key] as JArray;
            if (arr == null || arr.Count != 4) return null;
            var v = new double[4];
            for (int i = 0; i < 4; i++) v[i] = arr[i].Value<double>();
            return v;
        }
    }

    public sealed class CadPlan
    {
        public string ImportId;
        public double[] ClipBBox;
        public double OriginX;
        public double OriginY;
        public bool OriginAuto = true;
        public string TargetRoot;
        public bool ReplacePrevious = true;
        public bool DryRun;

        /// <summary>
        /// The ordinal comparer makes keys case-sensitive.
        /// </summary>
        public Dictionary<string, List<string>> LayerRoles =
            new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
        public Dictionary<string, double> Defaults =
            new Dictionary<string, double>(System.StringComparer.Ordinal);
        public List<CadPlanOp> Ops = new List<CadPlanOp>();

        public double UnitScaleMm = 1.0;

        public double Default(string key, double fallback)
        {
            double v;
            return Defaults.TryGetValue(key, out v) ? v : fallback;
        }

        /// <summary>
        /// With UnitScaleMm = 10, Mm(250) returns 25. A zero or negative scale returns the value
        /// unchanged instead of dividing by it.
        /// </summary>
        public double Mm(double mm)
        {
            return UnitScaleMm > 0 ? mm / UnitScaleMm : mm;
        }
    }
}
