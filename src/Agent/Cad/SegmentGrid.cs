namespace RhinoAIRender.Agent.Cad;

/// <summary>
/// Multi-level spatial index of segments. Each segment is sampled at most
/// MaxCellsPerSegment + 1 times, at a level whose cell size grows with the segment's length,
/// so a long segment never fills an unbounded number of cells.
/// </summary>
public sealed class SegmentGrid
{
    public const int MaxCellsPerSegment = 64;
    // Whole-grid bound. Once the cap would be exceeded the grid stops indexing and is marked
    // overflowed.
    public const long DefaultMaxTotalCells = 4000000L;

    private readonly double _h;
    private readonly long _maxTotalCells;

    // Exposed for tests and diagnostics.
    public long Cells { get; private set; }
    public bool Overflowed { get; private set; }
    public long Work { get; private set; }
    public int Levels => _levels.Count;

    // Query budget. Every cell probed and every hit counts as work, empty cells included; once
    // the work exceeds the budget every query stops, and later queries return nothing.
    public long Budget = long.MaxValue;
    public bool QueryStopped { get; private set; }
    public string StopReason { get; private set; } = "";

    // Cooperative cancellation, polled every 4096 units of work alongside the budget stop.
    public Func<bool>? Abort;

    private bool StopQuery()
    {
        if (QueryStopped) return true;
        if (Work > Budget) { QueryStopped = true; StopReason = "index_work"; return true; }
        if (Abort != null && (Work & 4095L) == 0L && Abort()) { QueryStopped = true; StopReason = "aborted"; return true; }
        return false;
    }

    // level -> (cell key -> segment indices). Distinct cells can share a packed key.
    private readonly Dictionary<int, Dictionary<long, List<int>>> _levels = new();

    public SegmentGrid(List<Cad.CadSegment> segs, double cell, long maxTotalCells = DefaultMaxTotalCells)
    {
        // A non-positive cell size falls back to 1 instead of dividing by zero.
        _h = cell > 0 ? cell : 1;
        _maxTotalCells = maxTotalCells > 0 ? maxTotalCells : long.MaxValue;
        if (segs == null) return;
        for (int i = 0; i < segs.Count; i++)
        {
            var s = segs[i];
            double dx = s.X1 - s.X0, dy = s.Y1 - s.Y0;
            double len = Math.Sqrt(dx * dx + dy * dy);
            int level = LevelFor(len);
            double hk = _h * Pow2(level);
            // Samples at half-cell steps, capped at 64: a 10-unit segment on a level with cell
            // size 4 gives ceil(10/2)+1 = 6 samples, 7 points.
            long samples = (long)Math.Min(MaxCellsPerSegment, Math.Ceiling(len / (hk / 2.0)) + 1);
            // Indexing stops at the first segment that would pass the cap; later segments are
            // never indexed.
            if (Cells + samples + 1 > _maxTotalCells) { Overflowed = true; return; }   // incomplete index: not safe to trust
            var tbl = Table(level);
            for (long k = 0; k <= samples; k++)
            {
                // Samples is at least 1 here, so t runs from 0 to 1 inclusive over the segment's
                // endpoints.
                double t = samples == 0 ? 0 : (double)k / samples;
                Put(tbl, hk, s.X0 + dx * t, s.Y0 + dy * t, i);
            }
        }
    }

    // Raises the level until a half-cell sampling of the segment needs no more than
    // MaxCellsPerSegment samples; capped at level 60.
    private int LevelFor(double len)
    {
        int level = 0;
        for (double samples = len / (_h / 2.0) + 1.0;
             samples > MaxCellsPerSegment && level < 60; samples /= 2, level++) { }
        return level;
    }

    /// <summary>
    /// Clamped to 62 so the shift never overflows a long.
    /// </summary>
    private static double Pow2(int k) => k <= 0 ? 1.0 : (double)(1L << Math.Min(k, 62));

    private Dictionary<long, List<int>> Table(int level)
    {
        if (!_levels.TryGetValue(level, out var t)) { t = new Dictionary<long, List<int>>(); _levels[level] = t; }
        return t;
    }

    private void Put(Dictionary<long, List<int>> table, double hk, double x, double y, int idx)
    {
        long key = Pack((long)Math.Floor(x / hk), (long)Math.Floor(y / hk));
        if (!table.TryGetValue(key, out var lst)) { lst = new List<int>(); table[key] = lst; }
        // Only the last entry is compared, so a segment revisiting a cell after leaving it is
        // listed twice; queries dedupe with seen.
        if (lst.Count == 0 || lst[lst.Count - 1] != idx)   // sampled neighbours often share a cell
        {
            lst.Add(idx);
            Cells++;
        }
    }

    public IEnumerable<int> Near(double x, double y, double r)
    {
        // Scans every maintained level.
        var seen = new HashSet<int>();
        foreach (var lv in _levels)
        {
            double hk = _h * Pow2(lv.Key);
            // Scans at least one ring of neighbours, so a point near a cell edge still finds
            // segments in the adjacent cell.
            int span = (int)Math.Max(1, Math.Ceiling(r / hk));
            long gx = (long)Math.Floor(x / hk), gy = (long)Math.Floor(y / hk);
            for (long dx = -span; dx <= span; dx++)
                for (long dy = -span; dy <= span; dy++)
                {
                    Work++; if (StopQuery()) yield break;   // charge empty cells too: that is the whole cost
                    if (!lv.Value.TryGetValue(Pack(gx + dx, gy + dy), out var lst)) continue;
                    // Packed-key collisions can return segments from other cells; callers must
                    // still test real distance.
                    foreach (var idx in lst) { Work++; if (StopQuery()) yield break; if (seen.Add(idx)) yield return idx; }
                }
        }
        StopQuery();   // overdrawn while generating: do not let a caller trust this partial answer
    }

    /// <summary>
    /// Every segment indexed near the x0,y0-x1,y1 SEGMENT. At every level the line is probed
    /// at half-cell steps, and the cells within r of each probe are scanned, so the cost grows
    /// with the segment's length rather than with the area around it.
    /// </summary>
    public IEnumerable<int> NearSegment(double x0, double y0, double x1, double y1, double r)
    {
        var seen = new HashSet<int>();
        double dx = x1 - x0, dy = y1 - y0;
        double len = Math.Sqrt(dx * dx + dy * dy);
        foreach (var lv in _levels)
        {
            double hk = _h * Pow2(lv.Key);
            int span = (int)Math.Max(1, Math.Ceiling(r / hk));
            // Same half-cell step as indexing, so each probe scans cells no sample could skip.
            long steps = (long)Math.Max(1, Math.Ceiling(len / (hk / 2.0)) + 1);
            for (long k = 0; k <= steps; k++)
            {
                Work++; if (StopQuery()) yield break;   // charge the probe itself, hit or miss
                double t = steps == 0 ? 0 : (double)k / steps;
                long gx = (long)Math.Floor((x0 + dx * t) / hk), gy = (long)Math.Floor((y0 + dy * t) / hk);
                for (long ix = -span; ix <= span; ix++)
                    for (long iy = -span; iy <= span; iy++)
                    {
                        Work++; if (StopQuery()) yield break;   // charge empty cells too
                        if (!lv.Value.TryGetValue(Pack(gx + ix, gy + iy), out var lst)) continue;
                        foreach (var idx in lst) { Work++; if (StopQuery()) yield break; if (seen.Add(idx)) yield return idx; }
                    }
            }
        }
        StopQuery();   // overdrawn while generating: do not let a caller trust this partial answer
    }

    /// <summary>
    /// Coordinates are hashed, not packed losslessly, so two distinct cells can share a key and
    /// share a list.
    /// </summary>
    private static long Pack(long gx, long gy) => gx * 73856093L ^ gy * 19349663L;
}
