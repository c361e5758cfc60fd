// Stand-in for RhinoCommon's Rhino.UI: the main Eto window and the toolbar (.rui) files Rhino has open.
using System.Collections;
using System.Xml.Linq;

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        /// <summary>Rhino's main window; the host sets it.</summary>
        public static Eto.Forms.Window MainWindow { get; internal set; }
    }

    public class ToolbarFileCollection : IEnumerable<ToolbarFile>
    {
        private readonly List<ToolbarFile> _files = new List<ToolbarFile>();

        /// <summary>Opens a .rui file (XML with tool_bar_group elements); null when it cannot be read.</summary>
        public ToolbarFile Open(string path)
        {
            try
            {
                var doc = XDocument.Load(path);
                var groups = doc.Descendants("tool_bar_group")
                    .Select(g => new ToolbarGroup((string)g.Attribute("guid"), g.Element("text")?.Value))
                    .ToList();
                var file = new ToolbarFile(System.IO.Path.GetFullPath(path), groups);
                lock (_files) _files.Add(file);
                RhinoApp.WriteLine("Toolbar file opened: " + file.Path + " (" + groups.Count + " group(s))");
                return file;
            }
            catch
            {
                return null;
            }
        }

        public IEnumerator<ToolbarFile> GetEnumerator()
        {
            lock (_files) return _files.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ToolbarFile
    {
        private readonly List<ToolbarGroup> _groups;

        internal ToolbarFile(string path, List<ToolbarGroup> groups)
        {
            Path = path;
            _groups = groups;
        }

        public string Path { get; }

        public int GroupCount => _groups.Count;

        public ToolbarGroup GetGroup(int index) => index >= 0 && index < _groups.Count ? _groups[index] : null;
    }

    public class ToolbarGroup
    {
        private bool _visible;

        internal ToolbarGroup(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible != value) RhinoApp.WriteLine("Toolbar group " + (Name ?? Id) + (value ? " shown" : " hidden"));
                _visible = value;
            }
        }
    }
}
