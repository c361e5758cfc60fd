// Stand-in for the Eto platform's control handlers (Panel, Label, Drawable and the shared Control part):
// plain state, with the widget callbacks raised the way a native toolkit raises them.
using Eto.Drawing;
using Eto.Forms;

namespace EtoPlatform;

internal interface IStandInControl
{
    void Mouse(MouseKind kind, PointF at);
}

public abstract class StandInControlHandler<TControl, TWidget, TCallback> : Eto.WidgetHandler<TControl, TWidget, TCallback>,
    Control.IHandler, IStandInControl
    where TWidget : Control
    where TCallback : Control.ICallback
{
    protected readonly StandInPlatform Platform;
    private Size _size;
    private bool _hovered;

    protected StandInControlHandler(StandInPlatform platform) { Platform = platform; }

    // Subscribing to a widget event needs nothing native here: the handler always raises its callbacks.
    public override void AttachEvent(string id) { }

    public virtual Size Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            Callback.OnSizeChanged(Widget, EventArgs.Empty);
        }
    }
    public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }
    public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }

    public Color BackgroundColor { get; set; }
    public bool Enabled { get; set; } = true;
    public bool HasFocus { get; private set; }
    public virtual bool Visible { get; set; } = true;
    public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
    public virtual Point Location { get; set; }
    public string ToolTip { get; set; }
    public Cursor Cursor { get; set; }
    public int TabIndex { get; set; }
    public bool TabStop { get; set; }
    public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
    public bool AllowDrop { get; set; }
    public bool IsMouseCaptured { get; private set; }
    public ContextMenu ContextMenu { get; set; }

    public virtual void Invalidate(bool invalidateChildren) { }
    public void Invalidate(Rectangle rect, bool invalidateChildren) => Invalidate(invalidateChildren);
    public void SuspendLayout() { }
    public void ResumeLayout() { }
    /// <summary>
    /// Focus only ever sets HasFocus and nothing clears it, so several controls can report focus at
    /// once, unlike a real Eto platform, where focus moves between controls.
    /// </summary>
    public virtual void Focus() { HasFocus = true; }
    public void OnPreLoad(EventArgs e) { }
    public void OnLoad(EventArgs e) { }
    public void OnLoadComplete(EventArgs e) { }
    public void OnUnLoad(EventArgs e) { }
    public void SetParent(Container oldParent, Container newParent) { }
    public void MapPlatformCommand(string systemCommand, Command command) { }

    // Controls sit at their window's origin: screen = window location + point.
    public PointF PointFromScreen(PointF point) => point - WindowOrigin();
    public PointF PointToScreen(PointF point) => point + WindowOrigin();
    private PointF WindowOrigin()
    {
        var w = Widget as Window ?? Widget.ParentWindow;
        return w == null ? PointF.Empty : (PointF)w.Location;
    }

    /// <summary>
    /// Dragging always throws in this stub, where a real Eto platform starts a drag operation.
    /// </summary>
    public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) =>
        throw new NotSupportedException("drag and drop is not part of the stand-in platform");
    /// <summary>
    /// Always null in this stub, even inside a window; a real Eto platform returns the native
    /// parent window.
    /// </summary>
    public Window GetNativeParentWindow() => null;
    /// <summary>
    /// The preferred size is the current size, whatever space is offered; a real Eto platform
    /// measures the control's content.
    /// </summary>
    public SizeF GetPreferredSize(SizeF availableSize) => Size;
    public void UpdateLayout() { }
    public bool CaptureMouse() { IsMouseCaptured = true; return true; }
    public void ReleaseMouseCapture() { IsMouseCaptured = false; }
    public void AddGesture(Gesture item) { }
    public void ClearGestures() { }
    public void RemoveGesture(Gesture item) { }

    void IStandInControl.Mouse(MouseKind kind, PointF at)
    {
        // Every press and release is reported as the primary button with no modifier keys, unlike
        // a real toolkit, which passes the actual button and keys.
        var e = new MouseEventArgs(kind is MouseKind.Down or MouseKind.Up ? MouseButtons.Primary : MouseButtons.None, Keys.None, at, null, 1f);
        switch (kind)
        {
            case MouseKind.Enter:
                if (_hovered) return;
                _hovered = true;
                Callback.OnMouseEnter(Widget, e);
                break;
            case MouseKind.Leave:
                if (!_hovered) return;
                _hovered = false;
                Callback.OnMouseLeave(Widget, e);
                break;
            case MouseKind.Down: Callback.OnMouseDown(Widget, e); break;
            case MouseKind.Move: Callback.OnMouseMove(Widget, e); break;
            case MouseKind.Up: Callback.OnMouseUp(Widget, e); break;
        }
    }
}

/// <summary>Shared part of Panel-like handlers (Panel, Drawable, Form): content, padding, minimum size.</summary>
public abstract class StandInContainerHandler<TWidget, TCallback> : StandInControlHandler<object, TWidget, TCallback>, Panel.IHandler
    where TWidget : Panel
    where TCallback : Control.ICallback
{
    protected StandInContainerHandler(StandInPlatform platform) : base(platform) { }

    public Control Content { get; set; }
    public Padding Padding { get; set; }
    public Size MinimumSize { get; set; }
    public Size ClientSize { get => Size; set => Size = value; }
    public bool RecurseToChildren => true;
    public override IEnumerable<Control> VisualControls => Content == null ? Enumerable.Empty<Control>() : new[] { Content };

    public override Size Size
    {
        get => base.Size;
        set => base.Size = new Size(Math.Max(value.Width, MinimumSize.Width), Math.Max(value.Height, MinimumSize.Height));
    }
}

public sealed class StandInPanelHandler : StandInContainerHandler<Panel, Control.ICallback>
{
    public StandInPanelHandler(StandInPlatform platform) : base(platform) { }
}

public sealed class StandInLabelHandler : StandInControlHandler<object, Label, Control.ICallback>, Label.IHandler
{
    public StandInLabelHandler(StandInPlatform platform) : base(platform) { }

    public TextAlignment TextAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public WrapMode Wrap { get; set; }
    public TextTrimming Trimming { get; set; }
    public string Text { get; set; }
    public Color TextColor { get; set; }
    public Font Font { get; set; }
    public bool UseMnemonic { get; set; }
    public bool AlwaysShowMnemonic { get; set; }
}

/// <summary>A Drawable paints into a System.Drawing bitmap of its size: Invalidate queues a paint on the UI
/// thread, <see cref="PaintNow"/> paints at once. The last picture is kept in <see cref="LastPicture"/>.</summary>
public sealed class StandInDrawableHandler : StandInContainerHandler<Drawable, Drawable.ICallback>, Drawable.IHandler
{
    private bool _paintQueued;
    private Bitmap _frame;

    public StandInDrawableHandler(StandInPlatform platform) : base(platform) { }

    public bool SupportsCreateGraphics => false;
    public bool CanFocus { get; set; }
    public void Create() { }
    public void Create(bool largeCanvas) { }
    public Graphics CreateGraphics() => throw new NotSupportedException("draw in the Paint event");
    public void CancelTextComposition() { }
    public void CommitTextComposition() { }
    /// <summary>
    /// The region is ignored: the whole control is repainted at once.
    /// </summary>
    public void Update(Rectangle region) => PaintNow();

    /// <summary>The picture drawn by the last paint, or null before the first.</summary>
    public System.Drawing.Bitmap LastPicture => _frame?.ControlObject as System.Drawing.Bitmap;

    public override void Invalidate(bool invalidateChildren)
    {
        if (_paintQueued) return;
        _paintQueued = true;
        Platform.Post(() =>
        {
            _paintQueued = false;
            if (!Widget.IsDisposed) PaintNow();
        });
    }

    public System.Drawing.Bitmap PaintNow()
    {
        var size = Size;
        if (size.Width <= 0 || size.Height <= 0) return null;
        var frame = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgba);
        using (var g = new Graphics(frame))
            Callback.OnPaint(Widget, new PaintEventArgs(g, new RectangleF(0, 0, size.Width, size.Height)));
        // Earlier pictures stay valid for whoever holds them.
        _frame = frame;
        return LastPicture;
    }
}
