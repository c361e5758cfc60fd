namespace RhinoAIRender.Agent.Materials;

/// The rendering-relevant material state we read back, in agent-only types. No user strings,
/// notes, thumbnails or viewport colour.
public sealed class TextureReadback
{
    // channel slot identity (e.g. "bitmap", "bump", "opacity")
    public string? Slot;
    public string? FullPath;
    public bool Enabled;
    // the texture uvw transform; omitted from the digest when absent
    public double[]? Uvw;   // null when absent
}

/// Stable per-material fingerprint for reuse-vs-recreate. Reuse only when the mapping's stored fingerprint
/// equals a freshly computed fingerprint of the live material; any drift creates a fresh material.
public static class MaterialDrift
{
    public const string Version = "fp2";

    /// Returns null when nothing rendering-relevant was readable (nothing to match -> create new).
    public static string? Extract(IMaterialReadback? m)
    {
        if (m == null) return null;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Four decimals, trailing zeros dropped: 0.50004 prints as "0.5", so tiny float noise does
        // not count as drift.
        string F(double v) => System.Math.Round(v, 4).ToString("0.####", inv);
        string C(float[]? c) => c == null ? "-" : string.Join(",", System.Array.ConvertAll(c,
            (float v) => ((int)System.Math.Round(System.Math.Max(0f, System.Math.Min(1f, v)) * 255f)).ToString(inv)));
        var sb = new System.Text.StringBuilder(Version)
            .Append("|pbr=").Append(m.IsPhysicallyBased != false ? 1 : 0)
            .Append("|bc=").Append(C(m.BaseColor))
            .Append("|em=").Append(C(m.Emission));
        var keys = new System.Collections.Generic.List<string>(m.Scalars?.Keys ?? System.Array.Empty<string>());
        // Ordinal order makes the digest independent of dictionary enumeration order.
        keys.Sort(System.StringComparer.Ordinal);
        foreach (var k in keys) sb.Append('|').Append(k).Append('=').Append(F(m.Scalars![k]));

        var list = new System.Collections.Generic.List<TextureReadback>(m.Textures ?? System.Array.Empty<TextureReadback>());
        // Sorting by slot means texture order does not affect the fingerprint; two textures in the
        // same slot keep no fixed order.
        list.Sort((a, b) => string.CompareOrdinal(a.Slot, b.Slot));
        foreach (var t in list)
            sb.Append("|s=").Append(t.Slot).Append(':').Append(NormalizePath(t.FullPath)).Append(':').Append(t.Enabled ? 1 : 0)
              .Append(':').Append(t.Uvw == null ? "-" : string.Join(",", System.Array.ConvertAll(t.Uvw, (double v) => F(v))));
        return MaterialApplyContract.Sha256Hex(sb.ToString());
    }

    /// Normalised before hashing: the full path, with backslashes, lower-cased, so a relative and an absolute
    /// spelling of the same file, or a drive-letter case difference, hash alike. An unresolvable path is used as given.
    public static string NormalizePath(string? p)
    {
        if (string.IsNullOrEmpty(p)) return "";
        try { p = System.IO.Path.GetFullPath(p); } catch { }
        return p!.Replace('/', '\\').ToLowerInvariant();
    }

    public static MaterialReuseDecision Decide(bool mappedMaterialFound, string? storedFingerprint, string? currentFingerprint)
    {
        if (!mappedMaterialFound) return MaterialReuseDecision.Create;
        // A missing fingerprint on either side is treated as drift, never as a match.
        if (string.IsNullOrEmpty(storedFingerprint) || string.IsNullOrEmpty(currentFingerprint) || storedFingerprint != currentFingerprint)
            return MaterialReuseDecision.CreateAfterDrift;
        return MaterialReuseDecision.Reuse;
    }
}
