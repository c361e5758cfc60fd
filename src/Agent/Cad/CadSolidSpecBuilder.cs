namespace RhinoAIRender.Agent.Cad;

public static class CadSolidSpecBuilder
{
    public const int MaxSolids = 5000; // envelope cap: never build more solids than this

    // regions → one extruded solid per eligible region. A region with bad
    // arrays is skipped and counted — never aborts the rest.
    public static CadSolidArtifact Extrude(IList<CadRegion>? regions, double z0,
        double height, bool cap, out int skipped) =>
        Build(regions, z0, height, cap, false, out skipped);

    // Same, but keep the inner rings the graph already loaded as holes.
    public static CadSolidArtifact ExtrudeWithHoles(IList<CadRegion>? regions, double z0,
        double height, bool cap, out int skipped) =>
        Build(regions, z0, height, cap, true, out skipped);

    static CadSolidArtifact Build(IList<CadRegion>? regions, double z0,
        double height, bool cap, bool keepHoles, out int skipped)
    {
        skipped = 0; var a = new CadSolidArtifact();
        if (regions == null) return a;
        foreach (var r in regions)
        {
            if (r == null || r.X == null || r.X.Length < 3) { skipped++; continue; }
            // Regions beyond MaxSolids are counted in skipped, along with the malformed ones.
            if (a.Solids.Count >= MaxSolids) { skipped++; continue; }
            var s = new CadSolidSpec
            {
                OuterX = r.X, OuterY = r.Y, Z0 = z0, Height = height, Cap = cap,
                Tag = "reg" + r.Id, Perimeter = r.Perimeter,
                MinX = r.MinX, MinY = r.MinY, MaxX = r.MaxX, MaxY = r.MaxY,
            };
            // Net plan area: raw area minus the kept holes.
            double netA = r.RawArea;
            if (keepHoles && r.Holes != null) foreach (var h in r.Holes)
            {
                if (h == null || h.Length < 2 || h[0] == null || h[0].Length < 3) continue;
                // The hole arrays are stored by reference, not copied.
                s.Holes.Add(h);
                netA -= Math.Abs(CadGeometry2d.SignedArea(h[0], h[1]));
            }
            s.FootprintArea = netA;
            a.Solids.Add(s);
        }
        return a;
    }

    // Floor slabs from `boundary` outlines: the slab top sits at topZ and is
    // `thickness` tall — Z0 = topZ - thickness, Height = thickness.
    public static CadSolidArtifact SlabFromBoundary(IList<double[][]>? outlines,
        double topZ, double thickness, int maxSlabs, out int skipped)
    {
        skipped = 0; var a = new CadSolidArtifact();
        if (outlines == null) return a;
        int i = 0;
        foreach (var o in outlines)
        {
            if (o == null || o.Length < 2 || o[0] == null || o[0].Length < 3)
            { skipped++; continue; }
            // A maxSlabs of zero or less skips every outline.
            if (a.Solids.Count >= maxSlabs) { skipped++; continue; }
            // The tag counter advances only for slabs that are built, so tags run slab1, slab2 and
            // so on without gaps.
            i++;
            var xs = o[0]; var ys = o[1];
            double mnx = xs[0], mxx = xs[0], mny = ys[0], mxy = ys[0];
            for (int k = 1; k < xs.Length; k++)
            {
                if (xs[k] < mnx) mnx = xs[k]; if (xs[k] > mxx) mxx = xs[k];
                if (ys[k] < mny) mny = ys[k]; if (ys[k] > mxy) mxy = ys[k];
            }
            a.Solids.Add(new CadSolidSpec
            {
                OuterX = xs, OuterY = ys,
                Z0 = topZ - thickness, Height = thickness, Cap = true,
                Tag = "slab" + i,
                FootprintArea = Math.Abs(CadGeometry2d.SignedArea(xs, ys)),
                Perimeter = CadGeometry2d.Perimeter(xs, ys),
                MinX = mnx, MinY = mny, MaxX = mxx, MaxY = mxy,
            });
        }
        return a;
    }
}
