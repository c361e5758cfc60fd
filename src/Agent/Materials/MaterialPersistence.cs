using System.IO;

namespace RhinoAIRender.Agent.Materials;

/// Target-document-independent persistence rules, kept free of Rhino so they can be unit-tested.
public static class MaterialPersistence
{
    /// Embeds every DISTINCT cache file into the embedded-file table, stopping on the first failure -
    /// the bytes needed for portability are not available, so the caller must abort the write rather
    /// than save a half-portable document. No-op when there are no paths. Returns true when all
    /// distinct paths embedded.
    public static bool EmbedTextures(IBitmapEmbedder embedder, IEnumerable<string> paths, out int embedded)
    {
        if (embedder == null) throw new ArgumentNullException(nameof(embedder));
        embedded = 0;
        // Case-insensitive, so two spellings differing only in case embed once and count once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in paths ?? Array.Empty<string>())
        {
            if (string.IsNullOrEmpty(p) || !seen.Add(p)) continue;
            // Stops at the first failure; files embedded before it stay embedded and are counted
            // in embedded.
            if (!embedder.Embed(p)) return false;
            embedded++;
        }
        return true;
    }

    /// A texture path relative to the document's folder; the bare file name when there is no
    /// document, no relative spelling exists, or the paths cannot be resolved.
    public static string RelativeTexturePath(string? docPath, string textureFullPath)
    {
        if (string.IsNullOrEmpty(textureFullPath)) throw new ArgumentException("texture path required");
        var name = Path.GetFileName(textureFullPath);
        if (string.IsNullOrEmpty(docPath)) return name;
        try
        {
            var docDir = Path.GetDirectoryName(Path.GetFullPath(docPath));
            if (string.IsNullOrEmpty(docDir)) return name;
            var rel = Path.GetRelativePath(docDir, Path.GetFullPath(textureFullPath));
            // GetRelativePath returns an absolute path when no relative one exists, e.g. on
            // another drive.
            if (Path.IsPathRooted(rel)) return name;
            return rel;
        }
        catch { return name; }
    }
}
