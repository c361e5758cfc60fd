namespace RhinoAIRender.Agent.Cad;

/// <summary>Plain numeric bounding box.</summary>
public struct CadFrameBox
{
    /// <summary>
    /// Defaults to false, so default(CadFrameBox) is the Invalid box.
    /// </summary>
    public bool Valid;
    public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

    /// <summary>
    /// Not part of ToArray, so it is lost when a box goes through ToArray and FromArray.
    /// </summary>
    public int Outliers;

    public static CadFrameBox Invalid => default;

    /// <summary>Six numbers, or null when there is no box.</summary>
    public double[] ToArray()
    {
        if (!Valid) return null;
        return new[] { MinX, MinY, MinZ, MaxX, MaxY, MaxZ };
    }

    /// <summary>Inverse of <see cref="ToArray"/>. Null, wrong length, or a box failing the sanity check
    /// all come back Invalid.</summary>
    public static CadFrameBox FromArray(double[] a)
    {
        if (a == null || a.Length != 6) return Invalid;
        // The order must match ToArray: min X, Y, Z, then max X, Y, Z.
        var b = new CadFrameBox { Valid = true, MinX = a[0], MinY = a[1], MinZ = a[2], MaxX = a[3], MaxY = a[4], MaxZ = a[5] };
        return CadViewFraming.IsSane(b) ? b : Invalid;
    }
}
