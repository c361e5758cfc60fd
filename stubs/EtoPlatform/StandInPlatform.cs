// Stand-in for the Eto platform (the native toolkit behind Eto.Forms): registers the handlers the plug-in creates
// and wires them to the host program through constructor hooks (UI-thread queue, command-line input and output).
using Eto.Drawing;
using Eto.Forms;

namespace EtoPlatform;

public sealed class StandInPlatform : Eto.Platform
{
    private static readonly object Gate = new object();
    private static readonly List<StandInWebViewHandler> WebViews = new List<StandInWebViewHandler>();
    private static readonly List<StandInFormHandler> Forms = new List<StandInFormHandler>();

    private readonly Action<Action> _post;
    private readonly Func<bool> _isUiThread;
    private readonly Func<string, string> _readAnswer;
    private readonly Action<string> _writeLine;

    /// <param name="post">queues an action onto the host's UI thread</param>
    /// <param name="isUiThread">true when called on the host's UI thread</param>
    /// <param name="readAnswer">asks on the host's command line and returns the typed line (null at end of input)</param>
    /// <param name="writeLine">writes one line to the host's command line</param>
    public StandInPlatform(Action<Action> post, Func<bool> isUiThread, Func<string, string> readAnswer, Action<string> writeLine)
    {
        _post = post ?? throw new ArgumentNullException(nameof(post));
        _isUiThread = isUiThread ?? throw new ArgumentNullException(nameof(isUiThread));
        _readAnswer = readAnswer ?? (_ => null);
        _writeLine = writeLine ?? (_ => { });

        Add<Application.IHandler>(() => new StandInApplicationHandler(this));
        Add<Form.IHandler>(() => new StandInFormHandler(this));
        Add<Panel.IHandler>(() => new StandInPanelHandler(this));
        Add<Label.IHandler>(() => new StandInLabelHandler(this));
        Add<Drawable.IHandler>(() => new StandInDrawableHandler(this));
        Add<WebView.IHandler>(() => new StandInWebViewHandler(this));
        Add<OpenFileDialog.IHandler>(() => new StandInOpenFileDialogHandler(this));
        Add<Screen.IScreensHandler>(() => new StandInScreensHandler());
        Add<Bitmap.IHandler>(() => new StandInBitmapHandler());
        Add<Icon.IHandler>(() => new StandInIconHandler());
        Add<IconFrame.IHandler>(() => new StandInIconFrameHandler());
        Add<Graphics.IHandler>(() => new StandInGraphicsHandler());
        Add<Font.IHandler>(() => new StandInFontHandler());
        Add<FontFamily.IHandler>(() => new StandInFontFamilyHandler());
        Add<GraphicsPath.IHandler>(() => new StandInGraphicsPathHandler());
        Add<SolidBrush.IHandler>(() => new StandInSolidBrushHandler());
        Add<Pen.IHandler>(() => new StandInPenHandler());
    }

    public override string ID => "StandIn";

    internal void Post(Action action) => _post(action);
    internal bool IsUiThread => _isUiThread();
    internal string ReadAnswer(string prompt) => _readAnswer(prompt);
    internal void WriteLine(string line) => _writeLine(line);

    /// <summary>Runs the function on the UI thread (inline when already there) and returns its result.</summary>
    internal T OnUiThread<T>(Func<T> func)
    {
        if (IsUiThread) return func();
        T result = default;
        Exception error = null;
        using var done = new ManualResetEventSlim();
        Post(() =>
        {
            try { result = func(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });
        done.Wait();
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }

    // ---- what the host reaches ----

    /// <summary>The most recently created WebView whose window is not closed, or null.</summary>
    public static StandInWebViewHandler CurrentPage
    {
        get
        {
            lock (Gate)
            {
                for (int i = WebViews.Count - 1; i >= 0; i--)
                    if (WebViews[i].IsLive) return WebViews[i];
                return null;
            }
        }
    }

    /// <summary>Forms that have been shown and not closed, oldest first.</summary>
    public static IReadOnlyList<Form> OpenForms
    {
        get
        {
            lock (Gate) return Forms.Where(f => f.WasShown && !f.IsClosed).Select(f => f.Widget).ToList();
        }
    }

    /// <summary>One line describing a form: title, visible, state and bounds.</summary>
    public static string DescribeForm(Form form)
    {
        var b = form.Bounds;
        string title = string.IsNullOrEmpty(form.Title) ? "(untitled " + form.GetType().Name + ")" : form.Title;
        return $"'{title}' visible={form.Visible} state={form.WindowState} bounds={b.X},{b.Y},{b.Width}x{b.Height}";
    }

    /// <summary>Clicks (mouse down and up) at a point in the control's own coordinates. A window or panel passes
    /// the click on to its innermost content.</summary>
    public static void Click(Control target, PointF at)
    {
        var c = Innermost(target);
        Handler(c).Mouse(MouseKind.Enter, at);
        Handler(c).Mouse(MouseKind.Down, at);
        Handler(c).Mouse(MouseKind.Up, at);
    }

    /// <summary>Presses at one point, moves to the other and releases there (a drag).</summary>
    public static void Drag(Control target, PointF from, PointF to)
    {
        var c = Innermost(target);
        Handler(c).Mouse(MouseKind.Enter, from);
        Handler(c).Mouse(MouseKind.Down, from);
        Handler(c).Mouse(MouseKind.Move, to);
        Handler(c).Mouse(MouseKind.Up, to);
    }

    /// <summary>Raises one mouse event (Enter, Leave, Down, Move, Up) on the control's innermost content.</summary>
    public static void Mouse(Control target, MouseKind kind, PointF at) => Handler(Innermost(target)).Mouse(kind, at);

    /// <summary>Paints a Drawable now and returns the picture it drew.</summary>
    public static System.Drawing.Bitmap Paint(Drawable drawable) => ((StandInDrawableHandler)drawable.Handler).PaintNow();

    private static Control Innermost(Control c)
    {
        while (c is Panel p && p is not Drawable && p.Content != null) c = p.Content;
        return c;
    }

    private static IStandInControl Handler(Control c) =>
        c.Handler as IStandInControl ?? throw new InvalidOperationException(c.GetType().Name + " has no stand-in handler");

    internal static void Register(StandInWebViewHandler h) { lock (Gate) WebViews.Add(h); }
    internal static void Unregister(StandInWebViewHandler h) { lock (Gate) WebViews.Remove(h); }
    internal static void Register(StandInFormHandler h) { lock (Gate) Forms.Add(h); }
    internal static void Unregister(StandInFormHandler h) { lock (Gate) Forms.Remove(h); }
}

public enum MouseKind { Enter, Leave, Down, Move, Up }
