namespace RhinoAIRender.UI;

using System;

internal static class ToolbarInstaller
{
    /// <summary>注册并打开 .rui 工具栏；首次注册时把其中的工具栏组设为可见。</summary>
    internal static bool EnsureRegistered(string assemblyLocation)
    {
        try
        {
            // A missing toolbar path or file is not treated as an error, so true is returned.
            string anchor = ToolbarPaths.ResolveToolbarPath(assemblyLocation);
            if (anchor == null) return true;
            if (!System.IO.File.Exists(anchor)) return true;

            var dockLib = Rhino.RhinoApp.ToolbarFiles;
            if (dockLib == null) return false;

            Rhino.UI.ToolbarFile dock = null;
            // Reuses an already-open toolbar file at the same path instead of opening it twice;
            // entries whose Path throws or is blank are skipped.
            foreach (var file in dockLib)
            {
                string knownPath = null;
                try { knownPath = file?.Path; } catch { continue; }
                if (string.IsNullOrWhiteSpace(knownPath)) continue;
                if (ToolbarPaths.SamePath(knownPath, anchor))
                {
                    dock = file;
                    break;
                }
            }

            if (dock == null)
            {
                dock = dockLib.Open(anchor);
                if (dock == null)
                {
                    return false;
                }
            }

            var plugin = RhinoAIRenderPlugin.Instance;
            var settings = plugin?.Settings;
            // Groups are forced visible only until the shown-once flag is stored, so later hiding
            // by the user is kept.
            if (settings != null && settings.GetBool(ToolbarShownOnceKey, false))
            {
                return true;
            }

            bool anyVisible = false;
            try
            {
                int groupCount = dock.GroupCount;
                for (int i = 0; i < groupCount; i++)
                {
                    var group = dock.GetGroup(i);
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

            // No group could be shown, so the flag is not set and the next call tries again.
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
            // Failures are only logged and still return true.
            return true;
        }
    }

    private const string ToolbarShownOnceKey = "toolbar_shown_once";
}
