/*
 * Finds the .rui toolbar file next to the plugin assembly, reuses it if Rhino already has it open
 * or opens it otherwise, and on the first successful run, tracked by a settings flag, makes each
 * of its toolbar groups visible.
 */
namespace RhinoAIRender.UI;

using System;

internal static class ToolbarInstaller
{
    /// <summary>注册并打开 .rui 工具栏；首次注册时把其中的工具栏组设为可见。</summary>
    internal static bool EnsureRegistered(string assemblyLocation)
    {
        try
        {
            string toolbarPath = ToolbarPaths.ResolveToolbarPath(assemblyLocation);
            // A missing path or file returns true, and so does any exception caught at the end.
            // False comes only when Rhino's toolbar list is unavailable, opening fails, or no
            // group is found.
            if (toolbarPath == null) return true;
            if (!System.IO.File.Exists(toolbarPath)) return true;

            var toolbarFiles = Rhino.RhinoApp.ToolbarFiles;
            if (toolbarFiles == null) return false;

            Rhino.UI.ToolbarFile toolbarFile = null;
            foreach (var file in toolbarFiles)
            {
                string knownPath = null;
                // An entry whose path cannot be read is skipped instead of ending the search.
                try { knownPath = file?.Path; } catch { continue; }
                if (string.IsNullOrWhiteSpace(knownPath)) continue;
                if (ToolbarPaths.SamePath(knownPath, toolbarPath))
                {
                    toolbarFile = file;
                    break;
                }
            }

            if (toolbarFile == null)
            {
                toolbarFile = toolbarFiles.Open(toolbarPath);
                if (toolbarFile == null)
                {
                    return false;
                }
            }

            var plugin = RhinoAIRenderPlugin.Instance;
            var settings = plugin?.Settings;
            // The flag is checked after opening, so the file is opened on every call, but groups
            // are forced visible only once; later runs leave group visibility alone.
            if (settings != null && settings.GetBool(ToolbarShownOnceKey, false))
            {
                return true;
            }

            bool anyVisible = false;
            try
            {
                int groupCount = toolbarFile.GroupCount;
                for (int i = 0; i < groupCount; i++)
                {
                    var group = toolbarFile.GetGroup(i);
                    if (group == null) continue;
                    if (!group.Visible)
                    {
                        group.Visible = true;
                    }
                    anyVisible = true;
                }
            }
            catch
            {
            }

            // The flag is set only after at least one group was found, so a run that finds none
            // tries again next time.
            if (!anyVisible)
            {
                return false;
            }

            if (settings != null)
            {
                settings.SetBool(ToolbarShownOnceKey, true);
            }
            return true;
        }
        catch (Exception ex)
        {
            Rhino.RhinoApp.WriteLine("[DesignToolbox] toolbar registration failed: " + ex.Message);
            return true;
        }
    }

    private const string ToolbarShownOnceKey = "toolbar_shown_once";
}
