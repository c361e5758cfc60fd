// Stand-in for the Eto platform's window (Form) handler: a window without a screen of its own that keeps its
// title, bounds, state and visibility and raises Shown, Closing/Closed, LocationChanged, SizeChanged and
// WindowStateChanged as a native window does.
using System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;

namespace EtoPlatform;

public sealed class StandInFormHandler : StandInContainerHandler<Form, Window.ICallback>, Form.IHandler
{
    private Point _location;
    private bool _placed;
    private bool _visible;
    private WindowState _state = WindowState.Normal;
    private Rectangle _restoreBounds;

    public StandInFormHandler(StandInPlatform platform) : base(platform)
    {
        StandInPlatform.Register(this);
    }

    /// <summary>True once Show() was called.</summary>
    public bool WasShown { get; private set; }
    /// <summary>True once the window was closed.</summary>
    public bool IsClosed { get; private set; }
    public Window Owner { get; private set; }

    public void Show()
    {
        if (IsClosed) return;
        WasShown = true;
        if (!_placed)
        {
            // A new window opens centred on the primary screen's working area.
            var area = Screen.PrimaryScreen?.WorkingArea ?? RectangleF.Empty;
            Location = new Point((int)(area.X + (area.Width - Size.Width) / 2), (int)(area.Y + (area.Height - Size.Height) / 2));
        }
        Visible = true;
    }

    public override bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value || IsClosed) return;
            _visible = value;
            if (!value) return;
            WasShown = true;
            Callback.OnShown(Widget, EventArgs.Empty);
            foreach (var d in Drawables(Content)) d.Invalidate();
        }
    }

    public void Close()
    {
        if (IsClosed) return;
        var closing = new CancelEventArgs();
        Callback.OnClosing(Widget, closing);
        if (closing.Cancel) return;
        IsClosed = true;
        _visible = false;
        Callback.OnClosed(Widget, EventArgs.Empty);
        StandInPlatform.Unregister(this);
    }

    public override Point Location
    {
        get => _location;
        set
        {
            _placed = true;
            if (_location == value) return;
            _location = value;
            Callback.OnLocationChanged(Widget, EventArgs.Empty);
        }
    }

    public Rectangle Bounds
    {
        get => new Rectangle(Location, Size);
        set
        {
            Location = value.Location;
            Size = value.Size;
        }
    }

    public Rectangle RestoreBounds => _state == WindowState.Normal ? Bounds : _restoreBounds;

    public WindowState WindowState
    {
        get => _state;
        set
        {
            if (_state == value) return;
            if (_state == WindowState.Normal) _restoreBounds = Bounds;
            var old = _state;
            _state = value;
            // Maximised fills the working area; coming back from it puts the window where it was.
            if (value == WindowState.Maximized) Bounds = Rectangle.Round(Screen.WorkingArea);
            else if (value == WindowState.Normal && old == WindowState.Maximized) Bounds = _restoreBounds;
            Callback.OnWindowStateChanged(Widget, EventArgs.Empty);
        }
    }

    public Screen Screen
    {
        get
        {
            var b = Bounds;
            var centre = new PointF(b.X + b.Width / 2f, b.Y + b.Height / 2f);
            return Screen.Screens.FirstOrDefault(s => s.Bounds.Contains(centre)) ?? Screen.PrimaryScreen;
        }
    }

    public void SetOwner(Window owner) { Owner = owner; }
    /// <summary>
    /// Both bodies are empty in this stub, so the window's z-order never changes, whereas Eto's
    /// native handlers raise or lower the window among the other windows.
    /// </summary>
    public void BringToFront() { }
    public void SendToBack() { }

    public ToolBar ToolBar { get; set; }
    public double Opacity { get; set; } = 1.0;
    public string Title { get; set; }
    public MenuBar Menu { get; set; }
    public Icon Icon { get; set; }
    public bool Resizable { get; set; } = true;
    public bool Maximizable { get; set; } = true;
    public bool Minimizable { get; set; } = true;
    public bool Closeable { get; set; } = true;
    public bool ShowInTaskbar { get; set; } = true;
    public bool Topmost { get; set; }
    public WindowStyle WindowStyle { get; set; } = WindowStyle.Default;
    /// <summary>
    /// Fixed at 1 in this stub, whereas Eto's native handlers report the scale of the screen the
    /// window is on, which is larger than 1 on high-DPI displays.
    /// </summary>
    public float LogicalPixelSize => 1f;
    public bool MovableByWindowBackground { get; set; }
    public bool AutoSize { get; set; }
    public bool ShowActivated { get; set; } = true;
    public bool CanFocus { get; set; } = true;

    private static IEnumerable<Drawable> Drawables(Control c)
    {
        for (; c != null; c = (c as Panel)?.Content)
            if (c is Drawable d) yield return d;
    }
}
