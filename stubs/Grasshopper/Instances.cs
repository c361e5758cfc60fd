// Stand-in for Grasshopper inside Rhino 8: the application-wide instances (canvas, document and component servers) and
// the _Grasshopper command that opens the editor. Written for this project's callers.
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino.Runtime;

namespace Grasshopper
{
    public static class Instances
    {
        /// <summary>The editor's canvas; null until _Grasshopper has opened the editor.</summary>
        public static GH_Canvas ActiveCanvas { get; internal set; }

        public static GH_DocumentServer DocumentServer { get; internal set; } = new GH_DocumentServer();

        public static GH_ComponentServer ComponentServer { get; internal set; } = new GH_ComponentServer();

        /// <summary>Nothing is drawn here, so there is nothing to invalidate.</summary>
        public static void InvalidateCanvas()
        {
        }

        public static void RedrawCanvas() => ActiveCanvas?.Refresh();
    }

    /// <summary>The _Grasshopper command: opens the editor with a new empty document the first time.</summary>
    internal static class GrasshopperEditor
    {
        /// <summary>Adds the command to the host's macros; the host calls it once at start.</summary>
        internal static void Register()
        {
            StandInHost.Macros["Grasshopper"] = Open;
        }

        internal static bool Open(uint documentSerialNumber, string rest)
        {
            if (Instances.ActiveCanvas != null) return true;
            var canvas = new GH_Canvas();
            var doc = Instances.DocumentServer.AddNewDocument();
            Instances.DocumentServer.PromoteDocument(doc);
            canvas.Document = doc;
            Instances.ActiveCanvas = canvas;
            return true;
        }

        /// <summary>Closes the editor and its documents (tests start again from here).</summary>
        internal static void Close()
        {
            Instances.ActiveCanvas = null;
            Instances.DocumentServer = new GH_DocumentServer();
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    /// <summary>The editor's canvas: the document it shows.</summary>
    public class GH_Canvas
    {
        public GH_Document Document { get; set; }

        public bool IsDocument => Document != null;

        /// <summary>Nothing is drawn here: lays out the shown objects again.</summary>
        public void Refresh()
        {
            if (Document == null) return;
            foreach (var obj in Document.Objects) obj.Attributes?.PerformLayout();
        }
    }
}
