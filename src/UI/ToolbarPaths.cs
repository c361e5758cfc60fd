/*
 * Derives the toolbar file path from the assembly location and compares paths by full-path
 * normalization, ignoring case, without touching the file system's contents.
 */
using System;
using System.Collections.Generic;

namespace RhinoAIRender.UI;

/// <summary>
/// 与 .rui 工具栏相关的纯路径计算函数，不感知 Rhino / Eto 类型。
/// </summary>
public static class ToolbarPaths
{
    /// <summary>工具栏文件名（插件目录下与 plugin.rhp 同级）。</summary>
    public const string ToolbarFileName = "RhinoAgent_DesignToolbox.rui";

    /// <summary>
    /// Returns the full path of the toolbar file in the assembly's directory; for example,
    /// C:\p\plugin.rhp gives C:\p\RhinoAgent_DesignToolbox.rui. Returns null for blank input, a
    /// location with no directory, or any path error.
    /// </summary>
    public static string ResolveToolbarPath(string assemblyLocation)
    {
        if (string.IsNullOrWhiteSpace(assemblyLocation))
        {
            return null;
        }

        try
        {
            string dir = System.IO.Path.GetDirectoryName(assemblyLocation.Trim());
            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }

            return System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, ToolbarFileName));
        }
        catch
        {
            return null;
        }
    }

    public static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            return false;
        }

        // If either side cannot be normalized, falls back to comparing the trimmed raw strings,
        // still ignoring case.
        string na = Normalize(a);
        string nb = Normalize(b);
        if (na == null || nb == null)
        {
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when any known path matches target by SamePath; a null list or a blank target gives
    /// false, and blank entries never match.
    /// </summary>
    public static bool IsRegistered(IEnumerable<string> knownPaths, string target)
    {
        if (knownPaths == null || string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        foreach (string path in knownPaths)
        {
            if (SamePath(path, target))
            {
                return true;
            }
        }

        return false;
    }

    private static string Normalize(string path)
    {
        try
        {
            string full = System.IO.Path.GetFullPath(path.Trim());
            // Trailing separators are removed only for paths longer than three characters, so a
            // drive root such as C:\ keeps its separator while C:\a\ becomes C:\a.
            if (full.Length > 3)
            {
                full = full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            }

            return full;
        }
        catch
        {
            return null;
        }
    }
}
