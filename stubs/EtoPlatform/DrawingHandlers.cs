// Stand-in for the Eto platform's drawing handlers (Bitmap, Icon, IconFrame, Graphics, Font, FontFamily,
// GraphicsPath, SolidBrush, Pen): they draw into System.Drawing (libgdiplus) bitmaps.
using Eto.Drawing;
using SD = System.Drawing;
using SD2 = System.Drawing.Drawing2D;

namespace EtoPlatform;

/// <summary>
/// Backs each Eto drawing widget with a System.Drawing object held as its control object. Bitmaps
/// and icon frames use an SD.Bitmap, fonts and families use SD.Font and SD.FontFamily, and brushes
/// use an SD.Brush. Pens use an SD.Pen paired with their Eto brush, and paths use an
/// SD2.GraphicsPath. The Gdi helpers convert colors and matrices, read streams into bitmaps that no
/// longer depend on the stream, and share one string format, so text measured by a font or a
/// graphics matches how it is drawn. The graphics handler casts the control objects made by the
/// other handlers, so the images, pens, brushes, fonts and paths it draws with must come from these
/// handlers.
/// </summary>
internal static class Gdi
{
    internal static SD.Color Color(Color c) => SD.Color.FromArgb(c.ToArgb());
    internal static Color Color(SD.Color c) => Eto.Drawing.Color.FromArgb(c.ToArgb());

    /// <summary>The System.Drawing picture behind an Eto image (an icon draws its largest frame).</summary>
    internal static SD.Image Image(Image image)
    {
        if (image is Icon icon)
            return icon.Frames.OrderByDescending(f => f.PixelSize.Width).Select(f => f.ControlObject).OfType<SD.Image>().FirstOrDefault()
                ?? throw new InvalidOperationException("icon has no frames");
        return image.ControlObject as SD.Image ?? throw new InvalidOperationException("not a stand-in image");
    }

    /// <summary>A 32-bit copy that does not depend on the stream it was read from.</summary>
    internal static SD.Bitmap Read(Stream stream)
    {
        var ms = new MemoryStream();
        stream.CopyTo(ms);
        ms.Position = 0;
        using var decoded = new SD.Bitmap(ms);
        return new SD.Bitmap(decoded);
    }

    // A 1x1 surface for measuring text outside a paint; used under its own lock.
    internal static readonly SD.Graphics Measuring = SD.Graphics.FromImage(new SD.Bitmap(1, 1));

    // One format for measuring and drawing, so measured text fits where it is drawn.
    internal static readonly SD.StringFormat TextFormat = CreateTextFormat();
    private static SD.StringFormat CreateTextFormat()
    {
        var f = (SD.StringFormat)SD.StringFormat.GenericTypographic.Clone();
        f.FormatFlags |= SD.StringFormatFlags.MeasureTrailingSpaces;
        return f;
    }

    internal static SD2.Matrix Matrix(IMatrix m) => new SD2.Matrix(m.Xx, m.Yx, m.Xy, m.Yy, m.X0, m.Y0);
}

public sealed class StandInBitmapHandler : Eto.WidgetHandler<SD.Bitmap, Bitmap>, Bitmap.IHandler
{
    public StandInBitmapHandler() { }
    internal StandInBitmapHandler(SD.Bitmap bitmap) { Control = bitmap; }

    public void Create(string fileName)
    {
        using var s = File.OpenRead(fileName);
        Control = Gdi.Read(s);
    }
    public void Create(Stream stream) => Control = Gdi.Read(stream);
    public void Create(int width, int height, PixelFormat pixelFormat) =>
        Control = new SD.Bitmap(width, height, pixelFormat switch
        {
            PixelFormat.Format24bppRgb => SD.Imaging.PixelFormat.Format24bppRgb,
            PixelFormat.Format32bppRgb => SD.Imaging.PixelFormat.Format32bppRgb,
            _ => SD.Imaging.PixelFormat.Format32bppArgb,
        });
    /// <summary>
    /// The graphics argument is ignored and the bitmap is always 32-bit ARGB, whereas Eto asks the
    /// platform for a bitmap suited to drawing on that graphics.
    /// </summary>
    public void Create(int width, int height, Graphics graphics) => Control = new SD.Bitmap(width, height, SD.Imaging.PixelFormat.Format32bppArgb);
    public void Create(Image image, int width, int height, ImageInterpolation interpolation)
    {
        var bmp = new SD.Bitmap(width, height, SD.Imaging.PixelFormat.Format32bppArgb);
        using (var g = SD.Graphics.FromImage(bmp))
        {
            g.InterpolationMode = StandInGraphicsHandler.Interpolation(interpolation);
            g.DrawImage(Gdi.Image(image), 0, 0, width, height);
        }
        Control = bmp;
    }

    public void Save(Stream stream, ImageFormat format) => Control.Save(stream, Format(format));
    public void Save(string fileName, ImageFormat format) => Control.Save(fileName, Format(format));
    private static SD.Imaging.ImageFormat Format(ImageFormat f) => f switch
    {
        ImageFormat.Jpeg => SD.Imaging.ImageFormat.Jpeg,
        ImageFormat.Bitmap => SD.Imaging.ImageFormat.Bmp,
        ImageFormat.Tiff => SD.Imaging.ImageFormat.Tiff,
        ImageFormat.Gif => SD.Imaging.ImageFormat.Gif,
        _ => SD.Imaging.ImageFormat.Png,
    };

    public Bitmap Clone(Rectangle? rectangle)
    {
        var r = rectangle ?? new Rectangle(0, 0, Control.Width, Control.Height);
        var copy = Control.Clone(new SD.Rectangle(r.X, r.Y, r.Width, r.Height), SD.Imaging.PixelFormat.Format32bppArgb);
        return new Bitmap(new StandInBitmapHandler(copy));
    }

    public Color GetPixel(int x, int y) => Gdi.Color(Control.GetPixel(x, y));
    public Size Size => new Size(Control.Width, Control.Height);

    public BitmapData Lock()
    {
        var data = Control.LockBits(new SD.Rectangle(0, 0, Control.Width, Control.Height),
            SD.Imaging.ImageLockMode.ReadWrite, SD.Imaging.PixelFormat.Format32bppArgb);
        return new StandInBitmapData(Widget, data);
    }

    public void Unlock(BitmapData bitmapData) => Control.UnlockBits((SD.Imaging.BitmapData)bitmapData.ControlObject);
}

/// <summary>Locked 32-bit ARGB pixels: each pixel is one little-endian int, A R G B from high to low byte.</summary>
public sealed class StandInBitmapData : BitmapData
{
    internal StandInBitmapData(Image image, SD.Imaging.BitmapData data)
        : base(image, data.Scan0, data.Stride, 32, data, false) { }

    public override int TranslateArgbToData(int argb) => argb;
    public override int TranslateDataToArgb(int bitmapData) => bitmapData;

    public override Color GetPixel(int x, int y) =>
        Color.FromArgb(System.Runtime.InteropServices.Marshal.ReadInt32(Data, y * ScanWidth + x * 4));

    public override void SetPixel(int x, int y, Color color) =>
        System.Runtime.InteropServices.Marshal.WriteInt32(Data, y * ScanWidth + x * 4, color.ToArgb());
}

public sealed class StandInIconHandler : Eto.WidgetHandler<List<IconFrame>, Icon>, Icon.IHandler
{
    public IEnumerable<IconFrame> Frames => Control;

    /// <summary>
    /// The whole stream becomes one frame at scale 1, so a multi-size icon file gives a single
    /// picture, unlike Eto platforms, which read each size in an icon file as its own frame.
    /// </summary>
    public void Create(Stream stream) => Control = new List<IconFrame> { new IconFrame(1f, new Bitmap(new StandInBitmapHandler(Gdi.Read(stream)))) };
    public void Create(string fileName)
    {
        using var s = File.OpenRead(fileName);
        Create(s);
    }
    public void Create(IEnumerable<IconFrame> frames) => Control = frames.ToList();

    // The icon's logical size is that of its 1x frame (else the first).
    public Size Size => (Control.FirstOrDefault(f => f.Scale == 1f) ?? Control.First()).Size;
}

public sealed class StandInIconFrameHandler : IconFrame.IHandler
{
    public object Create(IconFrame frame, Stream stream) => Gdi.Read(stream);
    public object Create(IconFrame frame, Func<Stream> load)
    {
        using var s = load();
        return Gdi.Read(s);
    }
    public object Create(IconFrame frame, Bitmap bitmap) => (SD.Bitmap)bitmap.ControlObject;
    public Bitmap GetBitmap(IconFrame frame) => new Bitmap(new StandInBitmapHandler((SD.Bitmap)frame.ControlObject));
    public Size GetPixelSize(IconFrame frame)
    {
        var b = (SD.Bitmap)frame.ControlObject;
        return new Size(b.Width, b.Height);
    }
}

public sealed class StandInGraphicsHandler : Eto.WidgetHandler<SD.Graphics, Graphics>, Graphics.IHandler
{
    private readonly Stack<SD2.Matrix> _saved = new Stack<SD2.Matrix>();
    private bool _antiAlias;
    private ImageInterpolation _interpolation = ImageInterpolation.Default;
    private PixelOffsetMode _pixelOffset;

    public void CreateFromImage(Bitmap image)
    {
        Control = SD.Graphics.FromImage((SD.Bitmap)image.ControlObject);
        AntiAlias = true;
    }

    public float PointsPerPixel => 72f / Control.DpiX;
    public bool IsRetained => false;

    public bool AntiAlias
    {
        get => _antiAlias;
        set
        {
            _antiAlias = value;
            Control.SmoothingMode = value ? SD2.SmoothingMode.AntiAlias : SD2.SmoothingMode.None;
            Control.TextRenderingHint = value ? SD.Text.TextRenderingHint.AntiAlias : SD.Text.TextRenderingHint.SingleBitPerPixel;
        }
    }

    public ImageInterpolation ImageInterpolation
    {
        get => _interpolation;
        set { _interpolation = value; Control.InterpolationMode = Interpolation(value); }
    }

    internal static SD2.InterpolationMode Interpolation(ImageInterpolation i) => i switch
    {
        ImageInterpolation.None => SD2.InterpolationMode.NearestNeighbor,
        ImageInterpolation.Low => SD2.InterpolationMode.Low,
        ImageInterpolation.Medium => SD2.InterpolationMode.Bilinear,
        ImageInterpolation.High => SD2.InterpolationMode.HighQualityBicubic,
        _ => SD2.InterpolationMode.Default,
    };

    public PixelOffsetMode PixelOffsetMode
    {
        get => _pixelOffset;
        set { _pixelOffset = value; Control.PixelOffsetMode = value == PixelOffsetMode.Half ? SD2.PixelOffsetMode.Half : SD2.PixelOffsetMode.None; }
    }

    private static SD.Pen P(Pen pen) => ((StandInPen)pen.ControlObject).Sd;
    private static SD.Brush B(Brush brush) => (SD.Brush)brush.ControlObject;
    private static SD.PointF[] Points(IEnumerable<PointF> points) => points.Select(p => new SD.PointF(p.X, p.Y)).ToArray();

    public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) => Control.DrawLine(P(pen), startx, starty, endx, endy);
    public void DrawLines(Pen pen, IEnumerable<PointF> points) => Control.DrawLines(P(pen), Points(points));
    public void DrawPolygon(Pen pen, IEnumerable<PointF> points) => Control.DrawPolygon(P(pen), Points(points));
    public void DrawRectangle(Pen pen, float x, float y, float width, float height) => Control.DrawRectangle(P(pen), x, y, width, height);
    public void FillRectangle(Brush brush, float x, float y, float width, float height) => Control.FillRectangle(B(brush), x, y, width, height);
    public void FillEllipse(Brush brush, float x, float y, float width, float height) => Control.FillEllipse(B(brush), x, y, width, height);
    public void DrawEllipse(Pen pen, float x, float y, float width, float height) => Control.DrawEllipse(P(pen), x, y, width, height);
    public void DrawArc(Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle) =>
        Control.DrawArc(P(pen), x, y, width, height, startAngle, sweepAngle);
    public void FillPie(Brush brush, float x, float y, float width, float height, float startAngle, float sweepAngle) =>
        Control.FillPie(B(brush), x, y, width, height, startAngle, sweepAngle);
    public void FillPath(Brush brush, IGraphicsPath path) => Control.FillPath(B(brush), (SD2.GraphicsPath)path.ControlObject);
    public void DrawPath(Pen pen, IGraphicsPath path) => Control.DrawPath(P(pen), (SD2.GraphicsPath)path.ControlObject);

    public void DrawImage(Image image, float x, float y)
    {
        var img = Gdi.Image(image);
        Control.DrawImage(img, x, y, img.Width, img.Height);
    }
    public void DrawImage(Image image, float x, float y, float width, float height) => Control.DrawImage(Gdi.Image(image), x, y, width, height);
    public void DrawImage(Image image, RectangleF source, RectangleF destination) =>
        Control.DrawImage(Gdi.Image(image), new SD.RectangleF(destination.X, destination.Y, destination.Width, destination.Height),
            new SD.RectangleF(source.X, source.Y, source.Width, source.Height), SD.GraphicsUnit.Pixel);

    public void DrawText(Font font, Brush brush, float x, float y, string text) =>
        Control.DrawString(text, (SD.Font)font.ControlObject, B(brush), x, y, Gdi.TextFormat);
    public void DrawText(FormattedText formattedText, PointF location) =>
        DrawText(formattedText.Font, formattedText.ForegroundBrush, location.X, location.Y, formattedText.Text);
    public SizeF MeasureString(Font font, string text)
    {
        var s = Control.MeasureString(text ?? "", (SD.Font)font.ControlObject, SD.PointF.Empty, Gdi.TextFormat);
        return new SizeF(s.Width, s.Height);
    }

    public void Flush() => Control.Flush();

    public void TranslateTransform(float offsetX, float offsetY) => Control.TranslateTransform(offsetX, offsetY);
    public void RotateTransform(float angle) => Control.RotateTransform(angle);
    public void ScaleTransform(float scaleX, float scaleY) => Control.ScaleTransform(scaleX, scaleY);
    public void MultiplyTransform(IMatrix matrix)
    {
        using var m = Gdi.Matrix(matrix);
        Control.MultiplyTransform(m);
    }
    public void SaveTransform() => _saved.Push(Control.Transform);
    public void RestoreTransform() { if (_saved.Count > 0) Control.Transform = _saved.Pop(); }
    /// <summary>
    /// Eto returns the graphics' current transform as a matrix; this stub always throws, so code
    /// that reads the transform this way fails here.
    /// </summary>
    public IMatrix CurrentTransform => throw new NotSupportedException("matrices are not part of the stand-in platform");

    public RectangleF ClipBounds
    {
        get { var c = Control.ClipBounds; return new RectangleF(c.X, c.Y, c.Width, c.Height); }
    }
    public void SetClip(RectangleF rectangle) => Control.SetClip(new SD.RectangleF(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
    public void SetClip(IGraphicsPath path) => Control.SetClip((SD2.GraphicsPath)path.ControlObject);
    public void ResetClip() => Control.ResetClip();
    public void Clear(SolidBrush brush)
    {
        // Clear replaces the pixels (alpha included) rather than painting over them.
        var mode = Control.CompositingMode;
        Control.CompositingMode = SD2.CompositingMode.SourceCopy;
        Control.FillRectangle(brush == null ? SD.Brushes.Transparent : B(brush), Control.ClipBounds);
        Control.CompositingMode = mode;
    }
}

public sealed class StandInFontFamilyHandler : Eto.WidgetHandler<SD.FontFamily, FontFamily>, FontFamily.IHandler
{
    public StandInFontFamilyHandler() { }
    internal StandInFontFamilyHandler(SD.FontFamily family) { Control = family; Name = family.Name; }

    public string Name { get; private set; }
    public string LocalizedName => Name;
    /// <summary>
    /// Always empty in this stub, whereas Eto lists the typefaces the family provides.
    /// </summary>
    public IEnumerable<FontTypeface> Typefaces => Enumerable.Empty<FontTypeface>();

    // A family that is not installed draws with the system's substitute, as fontconfig does.
    public void Create(string familyName)
    {
        Name = familyName;
        Control = familyName?.ToLowerInvariant() switch
        {
            FontFamilies.SansFamilyName => SD.FontFamily.GenericSansSerif,
            FontFamilies.SerifFamilyName => SD.FontFamily.GenericSerif,
            FontFamilies.MonospaceFamilyName => SD.FontFamily.GenericMonospace,
            _ => Installed(familyName) ?? SD.FontFamily.GenericSansSerif,
        };
    }

    private static SD.FontFamily Installed(string name)
    {
        try { return new SD.FontFamily(name); }
        catch (ArgumentException) { return null; }
    }

    public void CreateFromFiles(IEnumerable<string> fileNames)
    {
        var collection = new SD.Text.PrivateFontCollection();
        foreach (var f in fileNames) collection.AddFontFile(f);
        Control = collection.Families.First();
        Name = Control.Name;
    }

    /// <summary>
    /// Eto can build a family from font data in streams; this stub always throws.
    /// </summary>
    public void CreateFromStreams(IEnumerable<Stream> streams) =>
        throw new NotSupportedException("fonts from streams are not part of the stand-in platform");
}

public sealed class StandInFontHandler : Eto.WidgetHandler<SD.Font, Font>, Font.IHandler
{
    private FontFamily _family;

    public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration)
    {
        _family = family;
        FontStyle = style;
        FontDecoration = decoration;
        Control = new SD.Font((SD.FontFamily)family.ControlObject, size, Style(style, decoration), SD.GraphicsUnit.Point);
    }

    /// <summary>
    /// Every system font maps to the generic sans family at 9 points unless a size is given, and
    /// only Bold and TitleBar are bold, whereas Eto asks the platform for its actual system fonts.
    /// </summary>
    public void Create(SystemFont systemFont, float? size, FontDecoration decoration) =>
        Create(new FontFamily(FontFamilies.SansFamilyName), size ?? 9f,
            systemFont is SystemFont.Bold or SystemFont.TitleBar ? FontStyle.Bold : FontStyle.None, decoration);

    public void Create(FontTypeface typeface, float size, FontDecoration decoration) =>
        Create(typeface.Family, size, typeface.FontStyle, decoration);

    private static SD.FontStyle Style(FontStyle style, FontDecoration decoration)
    {
        var s = SD.FontStyle.Regular;
        if (style.HasFlag(FontStyle.Bold)) s |= SD.FontStyle.Bold;
        if (style.HasFlag(FontStyle.Italic)) s |= SD.FontStyle.Italic;
        if (decoration.HasFlag(FontDecoration.Underline)) s |= SD.FontStyle.Underline;
        if (decoration.HasFlag(FontDecoration.Strikethrough)) s |= SD.FontStyle.Strikeout;
        return s;
    }

    public SizeF MeasureString(string text)
    {
        lock (Gdi.Measuring)
        {
            var s = Gdi.Measuring.MeasureString(text ?? "", Control, SD.PointF.Empty, Gdi.TextFormat);
            return new SizeF(s.Width, s.Height);
        }
    }

    // Metrics in pixels (96 per inch) from the family's design units.
    private float Em => Control.SizeInPoints * 96f / 72f;
    private float Design(int units) => Em * units / Control.FontFamily.GetEmHeight(Control.Style);
    public float Ascent => Design(Control.FontFamily.GetCellAscent(Control.Style));
    public float Descent => Design(Control.FontFamily.GetCellDescent(Control.Style));
    public float LineHeight => Design(Control.FontFamily.GetLineSpacing(Control.Style));
    public float Leading => LineHeight - Ascent - Descent;
    public float Baseline => Leading + Ascent;
    public float XHeight
    {
        get
        {
            using var path = new SD2.GraphicsPath();
            path.AddString("x", Control.FontFamily, (int)Control.Style, Em, SD.PointF.Empty, Gdi.TextFormat);
            return path.GetBounds().Height;
        }
    }
    public float UnderlinePosition => Descent / 2f;
    public float UnderlineThickness => Math.Max(1f, Em / 14f);

    public float Size => Control.SizeInPoints;
    public string FamilyName => _family?.Name ?? Control.FontFamily.Name;
    public FontStyle FontStyle { get; private set; }
    public FontDecoration FontDecoration { get; private set; }
    public FontFamily Family => _family;
    /// <summary>
    /// Eto returns the font's typeface; this stub always throws.
    /// </summary>
    public FontTypeface Typeface => throw new NotSupportedException("typefaces are not part of the stand-in platform");
}

public sealed class StandInGraphicsPathHandler : GraphicsPath.IHandler
{
    private readonly SD2.GraphicsPath _path;
    private PointF _current;
    private bool _startNext;

    public StandInGraphicsPathHandler() : this(new SD2.GraphicsPath()) { }
    private StandInGraphicsPathHandler(SD2.GraphicsPath path) { _path = path; }

    public object ControlObject => _path;
    public RectangleF Bounds { get { var b = _path.GetBounds(); return new RectangleF(b.X, b.Y, b.Width, b.Height); } }
    public FillMode FillMode
    {
        get => _path.FillMode == SD2.FillMode.Winding ? FillMode.Winding : FillMode.Alternate;
        set => _path.FillMode = value == FillMode.Winding ? SD2.FillMode.Winding : SD2.FillMode.Alternate;
    }
    public bool IsEmpty => _path.PointCount == 0;
    public PointF CurrentPoint => _current;

    private void Begin()
    {
        if (!_startNext) return;
        _path.StartFigure();
        _startNext = false;
    }

    private void Track()
    {
        if (_path.PointCount == 0) return;
        var last = _path.PathPoints[_path.PointCount - 1];
        _current = new PointF(last.X, last.Y);
    }

    public void MoveTo(float x, float y) { _startNext = true; _current = new PointF(x, y); }
    public void LineTo(float x, float y) { Begin(); _path.AddLine(_current.X, _current.Y, x, y); _current = new PointF(x, y); }
    public void AddLine(float startX, float startY, float endX, float endY) { Begin(); _path.AddLine(startX, startY, endX, endY); _current = new PointF(endX, endY); }
    public void AddLines(IEnumerable<PointF> points)
    {
        var pts = points.Select(p => new SD.PointF(p.X, p.Y)).ToArray();
        if (pts.Length == 0) return;
        Begin();
        _path.AddLines(pts);
        Track();
    }
    public void AddArc(float x, float y, float width, float height, float startAngle, float sweepAngle)
    {
        Begin();
        _path.AddArc(x, y, width, height, startAngle, sweepAngle);
        Track();
    }
    public void AddBezier(PointF start, PointF control1, PointF control2, PointF end)
    {
        Begin();
        _path.AddBezier(start.X, start.Y, control1.X, control1.Y, control2.X, control2.Y, end.X, end.Y);
        _current = end;
    }
    public void AddCurve(IEnumerable<PointF> points, float tension)
    {
        Begin();
        _path.AddCurve(points.Select(p => new SD.PointF(p.X, p.Y)).ToArray(), tension);
        Track();
    }
    public void AddEllipse(float x, float y, float width, float height) { _path.AddEllipse(x, y, width, height); _startNext = true; }
    public void AddRectangle(float x, float y, float width, float height) { _path.AddRectangle(new SD.RectangleF(x, y, width, height)); _startNext = true; }
    public void AddPath(IGraphicsPath path, bool connect)
    {
        _path.AddPath((SD2.GraphicsPath)path.ControlObject, connect);
        Track();
    }
    public void Transform(IMatrix matrix)
    {
        using var m = Gdi.Matrix(matrix);
        _path.Transform(m);
        Track();
    }
    public void StartFigure() { _path.StartFigure(); _startNext = false; }
    public void CloseFigure() { _path.CloseFigure(); _startNext = true; }
    public IGraphicsPath Clone() => new StandInGraphicsPathHandler((SD2.GraphicsPath)_path.Clone()) { _current = _current, _startNext = _startNext };
    public bool FillContains(PointF point) => _path.IsVisible(point.X, point.Y);
    public bool StrokeContains(Pen pen, PointF point) => _path.IsOutlineVisible(point.X, point.Y, ((StandInPen)pen.ControlObject).Sd);
    public void Dispose() => _path.Dispose();
}

public sealed class StandInSolidBrushHandler : SolidBrush.IHandler
{
    public object Create(Color color) => new SD.SolidBrush(Gdi.Color(color));
    public Color GetColor(SolidBrush widget) => Gdi.Color(((SD.SolidBrush)widget.ControlObject).Color);
    public void SetColor(SolidBrush widget, Color color) => ((SD.SolidBrush)widget.ControlObject).Color = Gdi.Color(color);
}

/// <summary>A System.Drawing pen with the Eto brush it was made from.</summary>
internal sealed record StandInPen(SD.Pen Sd, Brush Brush);

public sealed class StandInPenHandler : Pen.IHandler
{
    private static SD.Pen P(Pen widget) => ((StandInPen)widget.ControlObject).Sd;

    public object Create(Brush brush, float thickness) => new StandInPen(new SD.Pen((SD.Brush)brush.ControlObject, thickness), brush);
    public Brush GetBrush(Pen widget) => ((StandInPen)widget.ControlObject).Brush;
    public float GetThickness(Pen widget) => P(widget).Width;
    public void SetThickness(Pen widget, float thickness) => P(widget).Width = thickness;
    public PenLineJoin GetLineJoin(Pen widget) => P(widget).LineJoin switch
    {
        SD2.LineJoin.Round => PenLineJoin.Round,
        SD2.LineJoin.Bevel => PenLineJoin.Bevel,
        _ => PenLineJoin.Miter,
    };
    public void SetLineJoin(Pen widget, PenLineJoin lineJoin) => P(widget).LineJoin = lineJoin switch
    {
        PenLineJoin.Round => SD2.LineJoin.Round,
        PenLineJoin.Bevel => SD2.LineJoin.Bevel,
        _ => SD2.LineJoin.Miter,
    };
    public PenLineCap GetLineCap(Pen widget) => P(widget).StartCap switch
    {
        SD2.LineCap.Round => PenLineCap.Round,
        SD2.LineCap.Square => PenLineCap.Square,
        _ => PenLineCap.Butt,
    };
    public void SetLineCap(Pen widget, PenLineCap lineCap)
    {
        var cap = lineCap switch { PenLineCap.Round => SD2.LineCap.Round, PenLineCap.Square => SD2.LineCap.Square, _ => SD2.LineCap.Flat };
        P(widget).SetLineCap(cap, cap, SD2.DashCap.Flat);
    }
    public float GetMiterLimit(Pen widget) => P(widget).MiterLimit;
    public void SetMiterLimit(Pen widget, float miterLimit) => P(widget).MiterLimit = miterLimit;
    public void SetDashStyle(Pen widget, DashStyle dashStyle)
    {
        var pen = P(widget);
        if (dashStyle == null || dashStyle.IsSolid) { pen.DashStyle = SD2.DashStyle.Solid; return; }
        pen.DashPattern = dashStyle.Dashes;
        pen.DashOffset = dashStyle.Offset;
    }
}
