using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RhinoAIRender.Agent.Cad;

public sealed class CadRegionText
{
    public string? Text;
    public double X, Y;          // world position — region bbox containment
    public double Height;        // optional (0 when unknown)
    public string? Layer;
}

public sealed class CadRegionLabel
{
    public int RegionId;
    public string? Name;
    public string? Measure;
    public double Area;
    public int TextCount;        // authoritative: candidate count
    public double MeasureValue = double.NaN; // first numeral in the measure text
    public double DeltaRatio = double.NaN;   // |area·scale − value|/value, NaN if unknown
}

public sealed class CadLabelOptions
{
    public string? MeasurePattern;
    public string? NamePattern;
    // Multiplier from region area to the unit of the measure text.
    public double MeasureScale = 1.0;
    public int MaxTextChars = 60;   // per scrap
    public int MaxLabels = 5000;    // region count cap
    public long MaxWork = 20_000_000;   // total containment vertex steps
    public int MaxRegexCalls = 200_000;
    public long MaxRegexMs = 3000;
    public Func<bool>? Abort;
}

public sealed class CadLabelResult
{
    public List<CadRegionLabel> Labels = new();
    public int TextsIn;          // candidate texts routed
    public int TextsPlaced;      // candidates inside some eligible region (before per-region filters)
    public int TextsOutside;     // candidates inside no region (title-block noise)
    public int Named, Measured, Both;
    public int MeasureUnparsed;  // measure matched but no parsable numeral
    public long Work;            // containment vertex steps actually spent
    public int RegexCalls;
    public int RegexTimeouts;    // MatchTimeoutException fired — distinct from no-match
    public long RegexTicks;      // Stopwatch ticks; RegexMs derived
    /// <summary>
    /// Example: with a Stopwatch frequency of 10,000,000, 25,000,000 ticks gives 2500 ms.
    /// </summary>
    public long RegexMs => RegexTicks * 1000 / Stopwatch.Frequency;
    public bool BudgetExceeded;
    public string? BudgetReason; // aborted | label_work | regex_calls | regex_ms | labels | texts
}

// Geometry-first text recognition: each text is placed in the tightest region
// that contains it, and the decision below is transparent and reproducible.
// Any budget overrun refuses the whole result.
public static class CadRegionLabeller
{
    public const int MaxTexts = 200_000;

    // texts: candidate list (null ⇒ empty). Every containment iteration is
    // charged to the work budget, whether or not a containment test runs.
    public static CadLabelResult Run(IList<CadRegion>? regions,
        IList<CadRegionText>? texts, CadLabelOptions? opt)
    {
        opt ??= new CadLabelOptions();
        var res = new CadLabelResult();
        if (regions == null || regions.Count == 0) return res;
        if (texts == null || texts.Count == 0) return res;
        res.TextsIn = texts.Count;
        // Oversized inputs are refused before any pattern compiles or any containment work is
        // spent.
        if (regions.Count > opt.MaxLabels) return Refuse(res, "labels");
        if (texts.Count > MaxTexts) return Refuse(res, "texts");

        // An invalid or empty pattern compiles to null. A null measure pattern never matches, and
        // a null name pattern accepts any text.
        var name = Compile(opt.NamePattern);
        var measure = Compile(opt.MeasurePattern);

        var byRegion = new Dictionary<int, List<CadRegionText>>();
        var keyCache = new Dictionary<CadRegion, CadRingKey>();
        foreach (var t in texts)
        {
            if (opt.Abort != null && opt.Abort()) return Refuse(res, "aborted");
            // This checks the budget between texts, while Host checks it inside each scan.
            if (res.Work > opt.MaxWork) return Refuse(res, "label_work");
            if (t == null || string.IsNullOrEmpty(t.Text)) continue;
            var host = Host(regions, t, opt, res, keyCache);
            // Host reports overruns through the result flags rather than by throwing, so the flag
            // has to be checked after every call.
            if (res.BudgetExceeded) return Refuse(res, res.BudgetReason);
            if (host == null) { res.TextsOutside++; continue; } // geometry rejection; not budget
            res.TextsPlaced++;
            if (!byRegion.TryGetValue(host.Id, out var list))
                byRegion[host.Id] = list = new List<CadRegionText>();
            list.Add(t);
        }

        foreach (var parent in regions)
        {
            if (parent == null || !byRegion.TryGetValue(parent.Id, out var cands)) continue;
            // The sort fixes which candidate claims each role first, independent of input order.
            cands.Sort(CompareText);
            var lab = new CadRegionLabel { RegionId = parent.Id, Area = parent.Area, TextCount = cands.Count };
            foreach (var t in cands)
            {
                string s = Sanitize(t.Text, opt.MaxTextChars);
                if (s.Length == 0) continue;
                bool isMeasure = Matches(measure, s, opt, res);
                if (res.BudgetExceeded) return Refuse(res, res.BudgetReason);
                // A string owns ONE role (measure wins when it matches both); the
                // deterministic sort puts the biggest/highest candidate first, so
                // a title-block stack disambiguates itself: label above area-value.
                if (isMeasure)
                { if (lab.Measure == null) { lab.Measure = s; lab.MeasureValue = FirstNumber(s); if (double.IsNaN(lab.MeasureValue)) res.MeasureUnparsed++; } }
                else if (lab.Name == null)
                {
                    // Matches returns false when a budget trips, so the flag is checked before a
                    // false result is read as a real no-match.
                    if (name != null && !Matches(name, s, opt, res))
                    { if (res.BudgetExceeded) return Refuse(res, res.BudgetReason); continue; }
                    if (res.BudgetExceeded) return Refuse(res, res.BudgetReason);
                    lab.Name = s;
                }
            }
            if (lab.Name != null) res.Named++;
            if (lab.Measure != null) res.Measured++;
            if (lab.Name != null && lab.Measure != null) res.Both++;
            // Example: area 20 × scale 1 against a measure value of 25 gives |20 − 25| / 25 = 0.2.
            // A zero or negative value or scale leaves NaN.
            if (!double.IsNaN(lab.MeasureValue) && lab.MeasureValue > 0 && opt.MeasureScale > 0)
                lab.DeltaRatio = Math.Abs(parent.Area * opt.MeasureScale - lab.MeasureValue) / lab.MeasureValue;
            res.Labels.Add(lab);
        }
        return res;
    }

    // Tightest eligible region: outer ⊇ text, text ∉ any hole. Rule ties
    // break by RingKey so the answer is reproducible.
    static CadRegion? Host(IList<CadRegion> regions, CadRegionText t,
        CadLabelOptions opt, CadLabelResult res,
        Dictionary<CadRegion, CadRingKey> keys)
    {
        CadRegion? best = null;
        foreach (var r in regions)
        {
            res.Work++;
            // The budget and abort are polled every 4096 steps, because every region iteration
            // adds at least one step.
            if ((res.Work & 0xFFF) == 0)
            {
                if (res.Work > opt.MaxWork) { res.BudgetExceeded = true; res.BudgetReason = "label_work"; return null; }
                if (opt.Abort != null && opt.Abort()) { res.BudgetExceeded = true; res.BudgetReason = "aborted"; return null; }
            }
            if (r == null || r.X == null || r.X.Length < 3 ||
                t.X < r.MinX || t.X > r.MaxX || t.Y < r.MinY || t.Y > r.MaxY) continue;
            // Point-in-ring is O(vertices); charge the work before running it
            // so one containment test can never blow past the budget.
            res.Work += r.X.Length;
            // Work is charged before the test, so a large ring can fail the budget even when the
            // text falls outside it.
            if (res.Work > opt.MaxWork) { res.BudgetExceeded = true; res.BudgetReason = "label_work"; return null; }
            if (!CadGeometry2d.PointInPolygon(t.X, t.Y, r.X, r.Y)) continue;
            bool inHole = false;
            if (r.Holes != null) foreach (var h in r.Holes)
            {
                // A hole is an [xs, ys] pair. Malformed holes are ignored, which leaves the text
                // counted as inside the region.
                if (h == null || h.Length < 2 || h[0] == null) continue;
                res.Work += h[0].Length;
                if (res.Work > opt.MaxWork) { res.BudgetExceeded = true; res.BudgetReason = "label_work"; return null; }
                if (CadGeometry2d.PointInPolygon(t.X, t.Y, h[0], h[1]))
                { inHole = true; break; }
            }
            if (res.BudgetExceeded) return null;
            if (inHole) continue;
            if (best == null || Tighter(r, best, keys, res)) best = r;
        }
        return best;
    }

    static bool Tighter(CadRegion a, CadRegion b, Dictionary<CadRegion, CadRingKey> keys, CadLabelResult res)
    {
        // Areas are rounded to 6 decimals, so near-equal floating areas fall through to the
        // ring-key tie-break.
        int c = Math.Round(a.Area, 6).CompareTo(Math.Round(b.Area, 6));
        if (c != 0) return c < 0;
        return KeyOf(a, keys, res).CompareTo(KeyOf(b, keys, res)) < 0;
    }

    // Memoised per region: the tightness comparator runs on every candidate
    // containment hit, and the walk was otherwise repeated needlessly. The
    // first computation is charged to the work budget.
    static CadRingKey KeyOf(CadRegion r, Dictionary<CadRegion, CadRingKey> keys, CadLabelResult res)
    {
        if (keys.TryGetValue(r, out var k)) return k;
        // A region without coordinates still costs one step, so repeated lookups are never free.
        res.Work += r.X == null ? 1 : r.X.Length;
        k = CadGeometry2d.RingKeyOf(r.X, r.Y);
        keys[r] = k;
        return k;
    }

    // Text comparator: height desc, then Y desc, X asc, text-ordinal (never
    // culture).
    static int CompareText(CadRegionText a, CadRegionText b)
    {
        int c = b.Height.CompareTo(a.Height); if (c != 0) return c;
        c = b.Y.CompareTo(a.Y); if (c != 0) return c;
        c = a.X.CompareTo(b.X); if (c != 0) return c;
        return string.CompareOrdinal(a.Text ?? "", b.Text ?? "");
    }

    // Remove control + format runes → whitespace ONE space → truncate at
    // maxChars → trim. Always returns a string, never throws.
    public static string Sanitize(string? s, int maxChars)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (maxChars < 1) maxChars = 1;
        var sb = new StringBuilder(Math.Min(s.Length, maxChars) + 1);
        bool prevSpace = false;
        int outN = 0;
        foreach (var r in s.EnumerateRunes())
        {
            // MaxTextChars counts runes, including the collapsed spaces, not UTF-16 chars.
            if (outN >= maxChars) break;
            // Leading whitespace is dropped because nothing has been appended yet, and trailing
            // whitespace is removed by the final Trim.
            if (Rune.IsWhiteSpace(r)) { if (!prevSpace && sb.Length > 0) { sb.Append(' '); prevSpace = true; outN++; } continue; }
            int v = r.Value;
            if (v == 0xFFFD) continue; // replacement scrap (undecodable)
            var uc = Rune.GetUnicodeCategory(r);
            if (uc == UnicodeCategory.Control || uc == UnicodeCategory.Format ||
                uc == UnicodeCategory.Surrogate || uc == UnicodeCategory.PrivateUse ||
                uc == UnicodeCategory.OtherNotAssigned) continue;
            sb.Append(r.ToString()); outN++; prevSpace = false;
        }
        return sb.ToString().Trim();
    }

    // First cohesive numeral, thousands separators honoured. A sign glued to
    // a preceding letter or digit is dropped; a numeral glued to a following
    // digit or comma group, or to a preceding digit or point, yields NaN.
    static readonly Regex NumberRe = new(
        @"[+-]?(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?(?:[eE][+-]?\d+)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static double FirstNumber(string? s)
    {
        if (string.IsNullOrEmpty(s)) return double.NaN;
        // NFKC so fullwidth digits (１２３４ from CJK drawings) read as ASCII.
        string norm;
        // Normalize throws on malformed strings such as lone surrogates. In that case the raw text
        // is scanned as is.
        try { norm = s.Normalize(NormalizationForm.FormKC); } catch { norm = s; }
        var m = NumberRe.Match(norm);
        if (!m.Success) return double.NaN;
        int start = m.Index;
        string tok = m.Value;
        // Example: in "A-5" the '-' belongs to the label, so 5 is parsed, not −5.
        if ((tok[0] == '-' || tok[0] == '+') && start > 0 && char.IsLetterOrDigit(norm[start - 1]))
        { tok = tok.Substring(1); start++; if (tok.Length == 0) return double.NaN; }
        int end = start + tok.Length;
        // Example: "1,2345" matches "1,234", and the trailing '5' makes the result NaN rather than
        // a wrong 1234.
        if (end < norm.Length && norm[end] >= '0' && norm[end] <= '9') return double.NaN;
        if (end + 1 < norm.Length && norm[end] == ',' && norm[end + 1] >= '0' && norm[end + 1] <= '9')
            return double.NaN; // "1,0O0" / "304,4": comma glued, OCR O, or decimal-comma
        // A match glued to a preceding digit or point.
        if (start > 0 && ((norm[start - 1] >= '0' && norm[start - 1] <= '9') || norm[start - 1] == '.'))
            return double.NaN;
        // Commas are stripped only after the grouping rule has accepted them, and infinite
        // overflow values become NaN.
        return double.TryParse(tok.Replace(",", ""), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) && !double.IsNaN(v) && !double.IsInfinity(v)
            ? v : double.NaN;
    }

    // Optional pattern, non-backtracking with a 200 ms timeout; an invalid
    // pattern yields null.
    public static Regex? Compile(string? pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return null;
        // NonBacktracking rejects some constructs, such as backreferences. Those patterns throw
        // here and come back as null.
        try { return new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
                  TimeSpan.FromMilliseconds(200)); }
        catch { return null; }
    }

    // Timeout is COUNTED, not logged: a slow accept can never forge a pass.
    static bool Matches(Regex? re, string? s, CadLabelOptions opt, CadLabelResult res)
    {
        if (re == null || s == null) return false;
        // A call is counted before it runs, so the call that crosses the limit is refused rather
        // than executed.
        int c = ++res.RegexCalls;
        if (c > opt.MaxRegexCalls)
        { res.BudgetExceeded = true; res.BudgetReason = "regex_calls"; return false; }
        // Stopwatch, not timeSpan.TotalMilliseconds.
        var sw = Stopwatch.StartNew();
        bool ok;
        try { ok = re.IsMatch(s); }
        catch (RegexMatchTimeoutException) { res.RegexTimeouts++; ok = false; }
        catch { ok = false; }
        sw.Stop();
        res.RegexTicks += sw.ElapsedTicks;
        // Clock gauge is checked BEFORE the match result escapes.
        if (res.RegexMs > opt.MaxRegexMs)
        { res.BudgetExceeded = true; res.BudgetReason = "regex_ms"; return false; }
        return ok;
    }

    /// <summary>
    /// TextsIn, Work and the regex counters are kept, so a refused run still reports what it spent.
    /// </summary>
    static CadLabelResult Refuse(CadLabelResult res, string? reason)
    {
        res.Labels.Clear();
        res.TextsPlaced = res.TextsOutside = 0;
        res.Named = res.Measured = res.Both = res.MeasureUnparsed = 0;
        res.BudgetExceeded = true;
        res.BudgetReason = reason;
        return res;
    }
}
