namespace RhinoAIRender.Agent.Cad;

// Deterministic filter over the region adjacency graph:
//   * area band
//   * optional wall bias — keep only elongated regions whose SHORT side fits
//     a wall thickness, so the box sweep ("extrude the wall bands") can run
//     without grabbing openings, fills, or small incidental gaps.
//   * optional room bias — drop regions whose SHORT side fits a wall thickness.
//
// Null region records are skipped. The kept list is capped at MaxRegions by
// area DESC / key ASC.
public sealed class CadRegionFilterOptions
{
    public double MinArea;
    public double MaxArea = double.MaxValue;
    // Wall band: the region SHORT side measured across the elongation axis.
    // ≤ this ⇒ wall-band candidate (default 400 mm thickness band).
    public double WallMaxThickness = 400.0;
    // 0 disables; > 0 demands RectLong / RectShort ≥ this when wall_band.
    public double MinElongation = 0.0;
    public string Shape = "any";                                 // any | wall_band | room
    public int MaxRegions = 2000;                                // gate before any extrusion
}

public sealed class CadRegionFilterResult
{
    public List<CadRegion> Kept = new();
    public int RejectedTooSmall;
    public int RejectedTooLarge;
    public int RejectedShape;                                    // shape filter miss
    public int RejectedOverflow;                                 // hit MaxRegions
    public double KeptArea, KeptPerimeter;
    public double MinX, MinY, MaxX, MaxY;                        // over KEPT regions
    public bool HasBBox;
}

public static class CadRegionFilter
{
    public const string ShapeAny = "any";
    public const string ShapeWallBand = "wall_band";
    public const string ShapeRoom = "room";

    public static bool IsKnownShape(string? s) =>
        string.IsNullOrEmpty(s) || string.Equals(s, ShapeAny, StringComparison.OrdinalIgnoreCase)
        || string.Equals(s, ShapeWallBand, StringComparison.OrdinalIgnoreCase)
        || string.Equals(s, ShapeRoom, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty or unknown Shape selects neither wall nor room bias, so it filters by area only,
    /// the same as "any".
    /// </summary>
    public static CadRegionFilterResult Apply(IList<CadRegion>? regions, CadRegionFilterOptions? opt)
    {
        var res = new CadRegionFilterResult();
        opt ??= new CadRegionFilterOptions();
        // A null options object falls back to the defaults. A null region list gives an empty
        // result with zero counters and HasBBox false.
        if (regions == null) return res;

        bool wallBias = string.Equals(opt.Shape, ShapeWallBand, StringComparison.OrdinalIgnoreCase);
        bool roomBias = string.Equals(opt.Shape, ShapeRoom, StringComparison.OrdinalIgnoreCase);

        var cand = new List<CadRegion>();
        foreach (var r in regions)
        {
            if (r == null) continue;
            // Area rejections are counted before the shape test, so each rejected region adds to
            // exactly one counter.
            if (r.Area < opt.MinArea) { res.RejectedTooSmall++; continue; }
            if (r.Area > opt.MaxArea) { res.RejectedTooLarge++; continue; }
            if (wallBias)
            {
                // Wall band: the ACROSS dimension (short side) fits a wall
                // thickness, and the region is elongated (long/short ≥ min).
                // Compact and big faces — facades, stairs, large voids,
                // openings, fills — all have large short sides, so they are
                // exactly what gets rejected.
                if (r.RectShort > opt.WallMaxThickness) { res.RejectedShape++; continue; }
                // With an elongation demand, a zero or negative short side is rejected outright
                // rather than divided by.
                if (opt.MinElongation > 0
                    && (r.RectShort <= 0 || (r.RectLong / r.RectShort) < opt.MinElongation))
                { res.RejectedShape++; continue; }
            }
            else if (roomBias && r.RectShort <= opt.WallMaxThickness)
            {
                res.RejectedShape++; continue;
            }
            cand.Add(r);
        }

        // Overflow cap: keep the largest MaxRegions by area DESC / key ASC.
        // The ordering comparator computes each key ONCE (not per comparison),
        // so the sort is O(n log n) key computations, not O(n log n) × walk.
        if (cand.Count > opt.MaxRegions && opt.MaxRegions > 0)
        {
            var keys = new Dictionary<CadRegion, CadRingKey>(cand.Count);
            // Ring keys break ties between equal areas, so the kept set does not depend on input
            // order.
            foreach (var r in cand) keys[r] = CadGeometry2d.RingKeyOf(r.X, r.Y);
            cand.Sort((a, b) =>
            {
                int c = b.Area.CompareTo(a.Area);          // area desc
                return c != 0 ? c : keys[a].CompareTo(keys[b]); // key asc
            });
            // The overflow count is taken before RemoveRange shrinks the list.
            res.RejectedOverflow = cand.Count - opt.MaxRegions;
            cand.RemoveRange(opt.MaxRegions, cand.Count - opt.MaxRegions);
        }

        foreach (var r in cand)
        {
            res.KeptArea += r.Area;
            res.KeptPerimeter += r.Perimeter;
            // The first kept region seeds the box. Any region left out of this loop also stays out
            // of the bounding box.
            if (!res.HasBBox) { res.HasBBox = true; res.MinX = r.MinX; res.MaxX = r.MaxX; res.MinY = r.MinY; res.MaxY = r.MaxY; }
            else
            {
                if (r.MinX < res.MinX) res.MinX = r.MinX;
                if (r.MaxX > res.MaxX) res.MaxX = r.MaxX;
                if (r.MinY < res.MinY) res.MinY = r.MinY;
                if (r.MaxY > res.MaxY) res.MaxY = r.MaxY;
            }
        }
        res.Kept = cand;
        return res;
    }
}
