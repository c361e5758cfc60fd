/*
 * Loads the window icon from the embedded .ico resource the first time Window is read, then caches
 * it. A missing resource or a failed load leaves the cached icon null.
 */
using System.IO;
using System.Reflection;
using Eto.Drawing;

namespace RhinoAIRender.UI;

/// <summary>插件窗口图标，从嵌入资源中懒加载一次。</summary>
internal static class AppIcon
{
    private static Icon _icon;
    private static bool _loaded;

    public static Icon Window
    {
        get
        {
            if (_loaded)
            {
                return _icon;
            }

            // The flag is set before loading, so a missing or failed load is never retried and
            // every later call returns the same null.
            _loaded = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("RhinoAIRender.Resources.plugin-icon.ico"))
                {
                    if (stream != null)
                    {
                        _icon = new Icon(stream);
                    }
                }
            }
            catch
            {
                _icon = null;
            }

            return _icon;
        }
    }
}
