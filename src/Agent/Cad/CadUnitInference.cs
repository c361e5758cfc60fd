/*
 * Scores the possible lengths of one drawing unit, in millimetres, from three kinds of evidence
 * added onto a shared confidence per candidate. The first is the ratio of dimension text to
 * measured geometry, the second the drawing's overall extent, and the third the radii of arcs. The
 * result is sorted by confidence and trimmed to at most three candidates, each carrying its
 * reasons. The top candidate is flagged Unusable when even it falls below MinUsableConf.
 */
using System.Collections.Generic;
using System.Globalization;

namespace RhinoAIRender.Agent.Cad;

/// <summary>
/// mm is the size of one drawing unit in millimetres. conf accumulates across the steps and is
/// capped and rounded at the end, and why gathers a human-readable reason for each contribution.
/// </summary>
public sealed class CadUnitCandidate
{
    public double mm;
    public double conf;
    public List<string> why = new List<string>();
    [Newtonsoft.Json.JsonIgnore] public bool Unusable;
}

/// <summary>Infers the drawing's length unit. The dim-text/geometry ratio is the strongest signal;
/// the drawing's extent corroborates; the arc radii check is a bonus.</summary>
public static class CadUnitInference
{
    public const int MaxRatioSamples = 20000;
    public const double MinUsableConf = 0.2;
    /// <summary>
    /// The seed candidates: millimetre, centimetre, inch, foot and metre, expressed in mm.
    /// </summary>
    static readonly double[] Common = { 1.0, 10.0, 25.4, 304.8, 1000.0 };

    public static List<CadUnitCandidate> Infer(IList<CadDimensionRecord> dims, double bboxWidth,
        double bboxHeight, IList<double> arcRadii, string docUnits)
    {
        var byMm = new Dictionary<double, CadUnitCandidate>();
        foreach (double mm in Common)
            byMm[mm] = new CadUnitCandidate { mm = mm, conf = 0 };

        // Step 1: dim-text/geometry ratio mode.
        var ratios = new List<double>();
        bool capped = false;
        if (dims != null)
        {
            foreach (CadDimensionRecord d in dims)
            {
                if (ratios.Count >= MaxRatioSamples) { capped = true; break; }
                if (d == null || !(d.Numeric > 1e-9)) continue;
                if (!CadTextNormalizer.TryParseNumber(d.Text, out double parsed) || !(parsed > 1e-9)) continue;
                // The ratio of text value to measured length. For example, text "2500" on a
                // dimension measuring 2.5 gives 1000, which points to metres.
                double ratio = parsed / d.Numeric;
                if (!(ratio > 1e-6 && ratio < 1e6)) continue; // not a meaningful systematic factor
                ratios.Add(ratio);
            }
        }

        if (ratios.Count > 0)
        {
            // Values are windowed from each one up to 4% above it, because the relBand of 0.02 is
            // doubled inside Mode.
            double mode = Mode(ratios, 2 * 0.01);
            int agree = 0;
            foreach (double r in ratios)
                if (System.Math.Abs(r - mode) <= mode * 0.02) agree++;
            double modeFrac = (double)agree / ratios.Count;
            string line = " over " + ratios.Count + " dims" + (capped ? " (sample capped)" : "");
            foreach (double mm in Common)
            {
                // A mode within 5% of a common unit matches it. For example, a mode of 26 matches
                // 25.4, since 0.6 <= 1.27. A match adds up to 0.6, scaled by the share of ratios
                // that agree within 2%.
                if (System.Math.Abs(mode - mm) > mm * 0.05) continue;
                byMm[mm].conf += 0.6 * modeFrac;
                byMm[mm].why.Add("dim text / geometry ratio mode " + Fmt(mode) + line + " (" + Pct(modeFrac) + ")");
            }
            // If no common unit matched, the ratio mode itself is suspicious but reported anyway as a candidate.
            bool matched = false;
            foreach (double mm in Common)
                if (System.Math.Abs(mode - mm) <= mm * 0.05) matched = true;
            if (!matched)
            {
                // An unmatched mode is rounded and keyed into byMm. It then also takes part in the
                // extent and arc steps below.
                var extra = new CadUnitCandidate { mm = System.Math.Round(mode, 6), conf = 0.45 * modeFrac };
                extra.why.Add("dim text / geometry ratio mode " + Fmt(mode) + " matches no common unit; annotation scale factor may be in play");
                byMm[extra.mm] = extra;
            }
        }

        // Step 2: drawing extent corroboration.
        double longSide = System.Math.Max(bboxWidth, bboxHeight);
        if (longSide > 0)
        {
            foreach (var kv in byMm)
            {
                // For example, a 30000-unit span is 30 m under mm (+0.3), 300 m under cm (+0.1),
                // and 30 km under metres (no score).
                double meters = longSide * kv.Key / 1000.0;
                if (meters >= 8 && meters <= 120) { kv.Value.conf += 0.3; kv.Value.why.Add("drawing spans " + Fmt(meters) + " m under this unit"); }
                else if (meters >= 2 && meters <= 400) { kv.Value.conf += 0.1; kv.Value.why.Add("drawing spans " + Fmt(meters) + " m under this unit (plausible but unusual)"); }
                else kv.Value.why.Add("drawing would span " + Fmt(meters) + " m under this unit");
            }
        }

        // Step 3: arc radii bonus (quarter-circle door swings, ~600-1200mm).
        if (arcRadii != null && arcRadii.Count >= 3)
        {
            foreach (var kv in byMm)
            {
                int inRange = 0;
                foreach (double r in arcRadii)
                {
                    double scaled = r * kv.Key;
                    if (scaled >= 600 && scaled <= 1200) inRange++;
                }
                double frac = (double)inRange / arcRadii.Count;
                // Fractions under 0.2 add nothing. Otherwise the bonus is 0.2 × frac, so at most
                // 0.2.
                if (frac < MinUsableConf) continue;
                kv.Value.conf += MinUsableConf * frac;
                kv.Value.why.Add(Pct(frac) + " of quarter-circle radii fall in the 600-1200mm door range");
            }
        }

        var ranked = new List<CadUnitCandidate>(byMm.Values);
        ranked.Sort((a, b) =>
        {
            // Sorted by confidence, highest first, with ties going to the smaller unit.
            int c = b.conf.CompareTo(a.conf);
            return c != 0 ? c : a.mm.CompareTo(b.mm);
        });

        // Top 3, trimming dead 0.00 entries but keeping at least one.
        var answer = new List<CadUnitCandidate>();
        foreach (CadUnitCandidate c in ranked)
        {
            if (answer.Count >= 3) break;
            // Stops at the first zero-confidence entry, except that the top entry is always kept.
            if (c.conf <= 0 && answer.Count > 0) break;
            // Rounding happens before the check below. A raw 0.196 becomes 0.2 and therefore
            // counts as usable.
            c.conf = System.Math.Round(System.Math.Min(1.0, c.conf), 2);
            answer.Add(c);
        }
        if (answer.Count == 0)
            answer.Add(new CadUnitCandidate { mm = 1.0, conf = 0, why = { "no evidence; document unit is " + (docUnits ?? "unknown") } });

        // Honesty check: if every candidate is weak, say so on each one and mark the top candidate unusable.
        if (answer[0].conf < MinUsableConf)
        {
            foreach (CadUnitCandidate c in answer)
                c.why.Add("no candidate is plausible (best confidence " + Fmt(answer[0].conf) + " < " + Fmt(MinUsableConf) + "); treat the unit as unknown");
            answer[0].Unusable = true;
        }
        return answer;
    }

    /// <summary>Densest-window mode: slides a window of relative width 2*relBand over the sorted values and
    /// returns the mean of the window holding the most values, ties going to the lower window.</summary>
    static double Mode(List<double> values, double relBand)
    {
        // Callers must pass at least one value, because sorted[n/2] is read before the loop. The
        // prefix sums give each window's mean in constant time.
        var sorted = new List<double>(values);
        sorted.Sort();
        int n = sorted.Count;
        double best = sorted[n / 2];
        int bestCount = 0;
        double[] prefix = new double[n + 1];
        for (int i = 0; i < n; i++) prefix[i + 1] = prefix[i] + sorted[i];
        int right = 0;
        for (int left = 0; left < n; left++)
        {
            if (right < left) right = left;
            // For example, with relBand 0.02 and sorted values [25.4, 990, 1000, 1010], the window
            // starting at 990 reaches 1029.6 and holds three values, whose mean is 1000.
            double limit = sorted[left] + System.Math.Abs(sorted[left]) * 2 * relBand;
            while (right + 1 < n && sorted[right + 1] <= limit) right++;
            int count = right - left + 1;
            // The comparison is strict, so a later window of equal size never replaces an earlier,
            // lower one.
            if (count > bestCount)
            {
                bestCount = count;
                best = (prefix[right + 1] - prefix[left]) / count;
            }
        }
        return best;
    }

    /// <summary>
    /// The invariant culture keeps a period as the decimal separator in reason strings on every
    /// locale.
    /// </summary>
    static string Fmt(double v) => System.Math.Round(v, 4).ToString(CultureInfo.InvariantCulture);
    static string Pct(double v) => (System.Math.Round(v * 100, 1)).ToString(CultureInfo.InvariantCulture) + "%";
}
