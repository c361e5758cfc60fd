// Stand-in for the Eto platform's file dialog and screen handlers: the open-file dialog asks for the path(s) on
// the host's command line; there is one 1920x1080 screen.
using Eto.Drawing;
using Eto.Forms;

namespace EtoPlatform;

public sealed class StandInOpenFileDialogHandler : Eto.WidgetHandler<OpenFileDialog>, OpenFileDialog.IHandler
{
    private readonly StandInPlatform _platform;
    private readonly List<FileFilter> _filters = new List<FileFilter>();
    private List<string> _chosen = new List<string>();

    public StandInOpenFileDialogHandler(StandInPlatform platform) { _platform = platform; }

    public bool MultiSelect { get; set; }
    public IEnumerable<string> Filenames => _chosen;
    public string FileName
    {
        get => _chosen.FirstOrDefault();
        set => _chosen = string.IsNullOrEmpty(value) ? new List<string>() : new List<string> { value };
    }
    public int CurrentFilterIndex { get; set; }
    public bool CheckFileExists { get; set; } = true;
    public string Title { get; set; }
    public Uri Directory { get; set; }

    public void InsertFilter(int index, FileFilter filter) => _filters.Insert(index, filter);
    public void RemoveFilter(int index) => _filters.RemoveAt(index);
    public void ClearFilters() => _filters.Clear();

    /// <summary>Asks on the command line; an empty line (or end of input) cancels. A path that does not exist
    /// is refused and asked for again, as a real dialog does.</summary>
    public DialogResult ShowDialog(Window parent)
    {
        string filters = _filters.Count == 0 ? "all files" : string.Join(", ", _filters.Select(f => f.Name));
        string prompt = MultiSelect
            ? $"Choose file(s) ({filters}), paths separated by ';', Enter cancels:"
            : $"Choose a file ({filters}), Enter cancels:";
        while (true)
        {
            var line = _platform.ReadAnswer(prompt);
            if (string.IsNullOrWhiteSpace(line)) return DialogResult.Cancel;
            var parts = (MultiSelect ? line.Split(';') : new[] { line })
                .Select(p => p.Trim().Trim('"'))
                .Where(p => p.Length > 0)
                .Select(Path.GetFullPath)
                .ToList();
            var missing = CheckFileExists ? parts.FirstOrDefault(p => !File.Exists(p)) : null;
            if (parts.Count == 0) return DialogResult.Cancel;
            if (missing != null)
            {
                _platform.WriteLine("File not found: " + missing);
                continue;
            }
            _chosen = parts;
            return DialogResult.Ok;
        }
    }
}

public sealed class StandInScreensHandler : Screen.IScreensHandler
{
    private readonly Screen _primary = new Screen(new StandInScreenHandler());

    public IEnumerable<Screen> Screens => new[] { _primary };
    public Screen PrimaryScreen => _primary;
}

public sealed class StandInScreenHandler : Eto.WidgetHandler<Screen>, Screen.IHandler
{
    public float Scale => 1f;
    public float RealScale => 1f;
    public int BitsPerPixel => 32;
    public RectangleF Bounds => new RectangleF(0, 0, 1920, 1080);
    // The bottom 40 pixels are the task bar.
    public RectangleF WorkingArea => new RectangleF(0, 0, 1920, 1040);
    public bool IsPrimary => true;

    // Nothing is drawn on a screen here, so a capture is blank.
    public Image GetImage(RectangleF rect) =>
        new Bitmap(Math.Max(1, (int)rect.Width), Math.Max(1, (int)rect.Height), PixelFormat.Format32bppRgba);
}
