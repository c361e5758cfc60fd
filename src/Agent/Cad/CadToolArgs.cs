/*
 * Turns the loosely typed JSON arguments of the extrude tool into a CadExtrudeRequest. It checks
 * keys in a fixed order and stops at the first problem, leaving a readable message in error, and
 * it only hands out req when every check has passed. The private helpers treat a missing key, a
 * JSON null and an undefined token alike as "not given", which leaves the field at whatever
 * CadExtrudeRequest starts it at. A value of the wrong JSON type is reported as an error rather
 * than coerced. The constants give the upper bounds that the checks enforce.
 */
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Cad;

public static class CadToolArgs
{
    public const double MaxHeight = 10000000;
    public const double MaxAbsZ = 1000000000;
    public const double MaxTolerance = 1000;
    public const int MaxLayers = 200;
    public const double MaxUnitScaleMm = 1000000;
    public const int MaxRegionsCeiling = 5000;

    /// <summary>
    /// Returns true with a filled request, or false with req null and a message. The message is
    /// phrased as a correction, so whoever sent the arguments can repair them and retry.
    /// </summary>
    public static bool TryParseExtrude(JObject a, out CadExtrudeRequest req, out string error)
    {
        req = null;
        error = null;
        var r = new CadExtrudeRequest();
        if (a == null) { error = "missing arguments"; return false; }

        // TryStr succeeds with null when the key is absent, and it trims a whitespace-only string
        // to null. The IsNullOrEmpty check below is therefore what turns an absent or blank
        // import_id into an error.
        if (!TryStr(a, "import_id", out r.ImportId, out error)) return false;
        if (string.IsNullOrEmpty(r.ImportId)) { error = "import_id is required and must be a string"; return false; }

        if (!Present(a, "layers")) { error = "layers must be a non-empty array of layer ids or names"; return false; }
        if (!(a["layers"] is JArray layers)) { error = "layers must be an array, not " + TypeName(a["layers"]); return false; }
        if (layers.Count == 0) { error = "layers must be a non-empty array of layer ids or names"; return false; }
        if (layers.Count > MaxLayers) { error = "too many layers (max " + MaxLayers + ")"; return false; }
        // Duplicates are dropped ignoring case, and the first spelling wins. For example,
        // ["Walls", "WALLS", "Doors"] gives Layers = ["Walls", "Doors"].
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (JToken t in layers)
        {
            // Numbers, nulls, objects and nested arrays all map to null here, so any non-string
            // entry fails the whole call.
            string s = t == null ? null : t.Type == JTokenType.String ? t.Value<string>() : null;
            if (string.IsNullOrEmpty(s)) { error = "layers must contain only non-empty strings"; return false; }
            if (seen.Add(s)) r.Layers.Add(s);
        }

        if (!Present(a, "height")) { error = "height is required"; return false; }
        if (!TryNum(a, "height", out r.Height, out error)) return false;
        // The test is written as !(x > 0) so that zero and negative values fail. NaN and infinity
        // have already been rejected by TryNum.
        if (!(r.Height > 0) || r.Height > MaxHeight) { error = "height must be > 0 and <= " + MaxHeight; return false; }

        if (Present(a, "z0") && !TryNum(a, "z0", out r.Z0, out error)) return false;
        // This runs even when z0 is absent, so it also bounds the default value.
        if (System.Math.Abs(r.Z0) > MaxAbsZ) { error = "z0 is out of range"; return false; }

        if (Present(a, "tolerance"))
        {
            if (!TryNum(a, "tolerance", out r.Tolerance, out error)) return false;
            if (!(r.Tolerance > 0) || r.Tolerance > MaxTolerance) { error = "tolerance must be > 0 and <= " + MaxTolerance; return false; }
        }
        if (Present(a, "unit_scale"))
        {
            if (!TryNum(a, "unit_scale", out r.UnitScaleMm, out error)) return false;
            if (!(r.UnitScaleMm > 0) || r.UnitScaleMm > MaxUnitScaleMm) { error = "unit_scale must be > 0 and <= " + MaxUnitScaleMm; return false; }
        }

        if (Present(a, "clip_bbox"))
        {
            if (!(a["clip_bbox"] is JArray box)) { error = "clip_bbox must be an array of 4 numbers, not " + TypeName(a["clip_bbox"]); return false; }
            if (box.Count != 4) { error = "clip_bbox must be [minX, minY, maxX, maxY]"; return false; }
            double[] b = new double[4];
            for (int i = 0; i < 4; i++)
            {
                if (!ToDouble(box[i], out b[i])) { error = "clip_bbox must contain finite numbers, not " + TypeName(box[i]); return false; }
                // MaxAbsZ doubles as the coordinate bound for the X/Y clip values.
                if (System.Math.Abs(b[i]) > MaxAbsZ) { error = "clip_bbox is out of range"; return false; }
            }
            // The comparison is strict, so an empty rectangle fails. For example, [0, 0, 0, 5] is
            // rejected because maxX equals minX.
            if (!(b[2] > b[0]) || !(b[3] > b[1])) { error = "clip_bbox max must be greater than min"; return false; }
            r.ClipBBox = b;
        }

        // Optional. A blank or absent value leaves TargetLayer null, and both checks below skip a
        // null.
        if (!TryStr(a, "target_layer", out r.TargetLayer, out error)) return false;
        if (r.TargetLayer != null && r.TargetLayer.Length > 120) { error = "target_layer is too long"; return false; }
        if (r.TargetLayer != null && (r.TargetLayer.IndexOf('\n') >= 0 || r.TargetLayer.IndexOf('\r') >= 0))
        { error = "target_layer must be a single line"; return false; }

        // TryBool works by ref, so Cap and Diagnostics keep their defaults when the keys are
        // absent.
        if (!TryBool(a, "cap", ref r.Cap, out error)) return false;
        if (!TryBool(a, "diagnostics", ref r.Diagnostics, out error)) return false;

        if (Present(a, "region_filter"))
        {
            if (!(a["region_filter"] is JObject f)) { error = "region_filter must be an object, not " + TypeName(a["region_filter"]); return false; }
            if (!TryStr(f, "shape", out string shape, out error)) { error = "region_filter." + error; return false; }
            if (!CadRegionFilter.IsKnownShape(shape)) { error = "region_filter.shape must be any, wall_band, or room"; return false; }
            // The shape is stored lowercased, and only when one was given. Otherwise the filter
            // keeps its default shape.
            if (!string.IsNullOrEmpty(shape)) r.Filter.Shape = shape.ToLowerInvariant();
            if (Present(f, "wall_max_thickness"))
            {
                // Errors from the helpers name only the inner key, so they are prefixed to point
                // at the nested object.
                if (!TryNum(f, "wall_max_thickness", out double v, out error)) { error = "region_filter." + error; return false; }
                if (!(v > 0)) { error = "region_filter.wall_max_thickness must be a positive finite number"; return false; }
                r.Filter.WallMaxThickness = v;
            }
            if (Present(f, "min_area"))
            {
                if (!TryNum(f, "min_area", out double v, out error)) { error = "region_filter." + error; return false; }
                if (!(v >= 0)) { error = "region_filter.min_area must be a non-negative finite number"; return false; }
                r.Filter.MinArea = v;
            }
            if (Present(f, "max_area"))
            {
                if (!TryNum(f, "max_area", out double v, out error)) { error = "region_filter." + error; return false; }
                if (!(v > 0)) { error = "region_filter.max_area must be a positive finite number"; return false; }
                r.Filter.MaxArea = v;
            }
            // The check runs after both optional areas are read. When only one is given, it is
            // compared against the filter's default for the other.
            if (r.Filter.MaxArea < r.Filter.MinArea) { error = "region_filter.max_area must be >= min_area"; return false; }
            if (Present(f, "min_elongation"))
            {
                if (!TryNum(f, "min_elongation", out double v, out error)) { error = "region_filter." + error; return false; }
                if (!(v >= 0)) { error = "region_filter.min_elongation must be a non-negative finite number"; return false; }
                r.Filter.MinElongation = v;
            }
            if (Present(f, "max_regions"))
            {
                if (!TryNum(f, "max_regions", out double v, out error)) { error = "region_filter." + error; return false; }
                // Fractional values are accepted, and the cast below truncates them. For example,
                // 2.9 becomes 2 regions.
                if (!(v >= 1) || v > MaxRegionsCeiling) { error = "region_filter.max_regions must be between 1 and " + MaxRegionsCeiling; return false; }
                r.Filter.MaxRegions = (int)v;
            }
        }

        req = r;
        return true;
    }

    // ---- helpers (all fail as an error string, never an exception) ----

    static bool Present(JObject a, string key)
    {
        // Newtonsoft returns null for a missing key. An explicit JSON null or undefined also
        // counts as absent here.
        JToken t = a[key];
        return t != null && t.Type != JTokenType.Null && t.Type != JTokenType.Undefined;
    }

    static string TypeName(JToken t) { return t == null ? "nothing" : t.Type.ToString().ToLowerInvariant(); }

    static bool TryStr(JObject a, string key, out string value, out string error)
    {
        value = null; error = null;
        if (!Present(a, key)) return true;
        JToken t = a[key];
        if (t.Type != JTokenType.String) { error = key + " must be a string, not " + TypeName(t); return false; }
        string v = t.Value<string>();
        // Surrounding whitespace is trimmed, and a blank string is reported as absent (null)
        // rather than as an error.
        value = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        return true;
    }

    static bool TryNum(JObject a, string key, out double value, out string error)
    {
        value = 0; error = null;
        if (!Present(a, key)) return true;
        JToken t = a[key];
        // Only real JSON numbers pass. A quoted "3" is rejected as a string.
        if (t.Type != JTokenType.Integer && t.Type != JTokenType.Float) { error = key + " must be a number, not " + TypeName(t); return false; }
        value = t.Value<double>();
        if (double.IsNaN(value) || double.IsInfinity(value)) { error = key + " must be a finite number"; return false; }
        return true;
    }

    static bool TryBool(JObject a, string key, ref bool value, out string error)
    {
        error = null;
        if (!Present(a, key)) return true;
        JToken t = a[key];
        if (t.Type != JTokenType.Boolean) { error = key + " must be true or false, not " + TypeName(t); return false; }
        value = t.Value<bool>();
        return true;
    }

    /// <summary>
    /// A keyless form of TryNum for array elements. It reports only success, and the caller builds
    /// its own message.
    /// </summary>
    static bool ToDouble(JToken t, out double v)
    {
        v = 0;
        if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)) return false;
        v = t.Value<double>();
        return !(double.IsNaN(v) || double.IsInfinity(v));
    }
}
