/*
 * A small borderless, topmost window that does not take focus and stands in for a collapsed panel.
 * It paints a rounded card with a layered shadow, an icon and a hint text. A click runs the
 * restore callback, and a drag moves the window instead. The hint and the dark or light theme come
 * from static host style set by SetHostStyle, and the constructor reads them once and sizes the
 * window from the measured text. On show, size and location changes, ApplyIconShape repaints the
 * same card into a pixel mask and uses it to fit the window to the painted card.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoAIRender.UI;

/// <summary>
/// 折叠为悬浮图标后露出来的小把手，完全自绘的 Eto 窗体：
///   1. 一个四角圆角、带柔和阴影的卡片（Transparent 窗口背景）；
///   2. 卡片内的图标，缺省时退回手绘方块标；
///   3. 右侧的提示小字"点击展开"。
///
/// 这里不用 Dialog，直接用 Eto.Forms.Form。
/// </summary>
internal sealed class CollapsePill : Form
{
    private readonly Action _restore;      // 点击 = 展开恢复原窗口

    private PointF _pressLocal;            // 按下时鼠标在控件内的坐标
    private bool _dragging;                // 是否处于拖动态
    private bool _moved;                   // 是否发生过真正的拖动（区别点击）
    private bool _hover;                   // 鼠标是否悬停在卡片上

    private bool _alphaShaped;             // 真逐像素 alpha 剪形已生效（跳过窗口区域剪形）
    private long _lastBlurHealMs;          // 上一次关闭 BlurBehind 的时点（防抖）
    /// <summary>
    /// Minimum gap between repeated blur-behind disables while ApplyIconShape keeps firing at an
    /// unchanged width, for example on every LocationChanged during a drag.
    /// </summary>
    private const int BlurHealIntervalMs = 500;

    // 卡片绘制参数
    private const int ShadowPad = 20;            // 卡片四周留出来给阴影的空间
    private const int BarHeight = 40;            // 卡片高
    private const float CornerRadius = 7f;       // 圆角半径
    private const int PadLeft = 7;               // 图标距卡片左边
    private const int LogoSize = 26;             // 图标（DrawImage 缩放）
    private const int GapIconText = 8;           // 图标与文字的间距
    private const int PadRight = 13;             // 文本距右边
    private const float TextSize = 9.5f;
    /// <summary>
    /// Clamp range for the measured hint width used in the constructor.
    /// </summary>
    private const int MinTextWidth = 52;
    private const int MaxTextWidth = 190;
    private const int MaxHintChars = 40;         // 文案长度安全上限
    /// <summary>
    /// A pixel belongs to the mask in RenderMask when its alpha, on Eto's 0 to 1 scale, is at least
    /// this value.
    /// </summary>
    private const float ShapeAlpha = 0.5f;          // 阈值
    private const double MinShapeCoverage = 0.2;    // 掩码覆盖面至少此比例，防止渲染失败时把窗剪得过小
    private const string PillIconResource = "RhinoAIRender.Resources.pill-icon.png";

    /// <summary>
    /// Filled lazily by PillImage: _pillImageLoaded records that the load was attempted, and
    /// _pillImageStream keeps the buffer the bitmap was created from.
    /// </summary>
    private static Image _pillImage;
    private static bool _pillImageLoaded;
    private static MemoryStream _pillImageStream;

    // ── 悬浮卡片（胶囊）专属的风格偏好 ──
    private static string _hostHint;
    private static bool _hostDark;
    /// <summary>
    /// Until SetHostStyle runs, new pills use the localized default hint and the light theme; all
    /// three fields are guarded by _styleLock.
    /// </summary>
    private static bool _hostStyleKnown;

    // Win32 互操作
    private const int RGN_OR = 2;
    /// <summary>
    /// RGN_OR is the union mode for CombineRgn; these two values are the error and empty-region
    /// results that CombineRgn and GetRgnBox return.
    /// </summary>
    private const int RGN_ERROR = 0;
    private const int RGN_NULL = 1;

    /// <summary>
    /// DisableBlurBehind sets both flags, so DWM applies both the enable value and the (null) blur
    /// region.
    /// </summary>
    private const int DWM_BB_ENABLE = 0x00000001;
    private const int DWM_BB_BLURREGION = 0x00000002;

    /// <summary>
    /// Fixed at construction: hint text, theme, font, clamped text width, and the full window size
    /// in logical units with the shadow margin included.
    /// </summary>
    private readonly string _text;
    private readonly bool _dark;
    private readonly Font _font;
    private readonly int _textW;
    private readonly int _pillW;
    private readonly int _pillH;
    /// <summary>
    /// The shadow is drawn as 18 stacked rounded rectangles shifted down by 2.5 units, so it sits
    /// mostly below the card.
    /// </summary>
    private const float ShadowOffsetY = 2.5f;
    private const int ShadowLayers = 18;

    /// <summary>
    /// GDI and user32 calls used to build and apply a window region from the mask. Once
    /// SetWindowRgn accepts a region, the system owns it and it must not be deleted here.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "CreateRectRgn")]
    private static extern IntPtr CreateRectRgn(int l, int t, int r, int b);

    [DllImport("gdi32.dll", EntryPoint = "CombineRgn")]
    private static extern int CombineRgn(IntPtr dst, IntPtr a, IntPtr b, int mode);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("gdi32.dll", EntryPoint = "GetRgnBox")]
    private static extern int GetRgnBox(IntPtr hRgn, out RECT rect);

    [DllImport("user32.dll", EntryPoint = "SetWindowRgn")]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    /// <summary>
    /// Used only to turn blur-behind off; a zero HRESULT counts as success.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmEnableBlurBehindWindow")]
    private static extern int DwmEnableBlurBehindWindow(IntPtr hWnd, ref DWM_BLURBEHIND bb);

    /// <summary>
    /// Stores the hint and theme for pills created afterwards; an existing pill keeps the values it
    /// read in its constructor. Any theme other than "dark" (compared case-insensitively) means
    /// light.
    /// </summary>
    internal static void SetHostStyle(string hint, string theme)
    {
        lock (_styleLock)
        {
            _hostHint = SanitizeHint(hint);
            _hostDark = string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase);
            _hostStyleKnown = true;
        }
    }

    /// <summary>
    /// Trims the input, drops control characters and caps it at MaxHintChars. For example, a tab
    /// between "Go" and "now" is dropped, giving "Gonow". Returns null for blank input or when
    /// nothing is left.
    /// </summary>
    private static string SanitizeHint(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        var sb = new StringBuilder(MaxHintChars);
        string trimmed = s.Trim();
        foreach (char ch in trimmed)
        {
            if (char.IsControl(ch))
            {
                continue;
            }

            sb.Append(ch);
            // Stops after 40 kept characters, and the final Trim then removes any space left at
            // the end of the cut.
            if (sb.Length >= MaxHintChars)
            {
                break;
            }
        }

        string result = sb.ToString().Trim();
        return result.Length != 0 ? result : null;
    }

    /// <summary>
    /// Chooses the hint from the UI culture name. zh names containing hant, tw, hk or mo get the
    /// traditional text, other zh names get the simplified text, and all others get English. For
    /// example, zh-TW gives traditional, zh-CN simplified, and the invariant culture's empty name
    /// English.
    /// </summary>
    private static string DefaultHint()
    {
        string culture;
        try
        {
            culture = CultureInfo.CurrentUICulture.Name;
        }
        catch
        {
            culture = "en";
        }

        // Lowercased so that zh-Hant and zh-hant match the same checks.
        culture = (culture ?? "en").ToLowerInvariant();
        if (culture.StartsWith("zh", StringComparison.Ordinal))
        {
            bool traditional = culture.Contains("hant") || culture.Contains("tw")
                || culture.Contains("hk") || culture.Contains("mo");
            return traditional ? "點擊展開" : "点击展开";
        }

        return "Click to expand";
    }

    /// <summary>
    /// Ordered font family names tried by BuildFont; text containing CJK characters gets a separate
    /// list that ends in Segoe UI.
    /// </summary>
    private static string[] FontCandidates(bool cjk)
    {
        if (!cjk)
        {
            return new[] { "Segoe UI", "Arial" };
        }

        return new[] { "Microsoft YaHei UI", "Microsoft YaHei", "PingFang SC", "Segoe UI" };
    }

    /// <summary>
    /// Window-rect width in pixels that ApplyIconShape last shaped for; -1 makes the first call
    /// shape.
    /// </summary>
    private int _shapedPx = -1;

    /// <summary>
    /// Reads the host style under the lock once, then derives font, text width and window size
    /// before any painting, because PaintPill and RenderMask both depend on these fields.
    /// </summary>
    public CollapsePill(Point location, Action restore)
    {
        _restore = restore;

        string hint;
        bool dark;
        lock (_styleLock)
        {
            hint = _hostStyleKnown ? _hostHint : null;
            dark = _hostStyleKnown && _hostDark;
        }

        _text = hint ?? DefaultHint();
        _dark = dark;
        _font = BuildFont(_text);
        // The measured width is clamped to 52..190 and rounded up: a measurement of 100.2 gives
        // 101, and 47.3 gives 52.
        _textW = (int)Math.Ceiling((double)Math.Max(MinTextWidth, Math.Min(MaxTextWidth, MeasureText(_font, _text))));
        // Shadow margin on both sides, plus left padding, icon, gap, text and right padding. With
        // a text width of 101 this is 40+7+26+8+101+13 = 195, and the height is 40+40 = 80.
        _pillW = ShadowPad * 2 + PadLeft + LogoSize + GapIconText + _textW + PadRight;
        _pillH = BarHeight + ShadowPad * 2;

        WindowStyle = WindowStyle.None;
        Topmost = true;
        Resizable = false;
        Maximizable = false;
        Minimizable = false;
        ShowInTaskbar = false;
        // Not activated when shown, so the pill does not take focus from the window that is
        // active.
        ShowActivated = false;
        Size = new Size(_pillW, _pillH);
        Location = location;
        // The background is transparent so that only the painted card and shadow appear; the
        // window shape is then cut in ApplyIconShape.
        BackgroundColor = Colors.Transparent;

        var surface = new Drawable { Size = new Size(_pillW, _pillH) };
        surface.Paint += (s, e) => PaintPill(e.Graphics);
        // A repaint is requested only when the hover state actually flips; hover changes the bar,
        // border and shadow colors.
        surface.MouseEnter += (s, e) =>
        {
            if (!_hover)
            {
                _hover = true;
                surface.Invalidate();
            }
        };
        surface.MouseLeave += (s, e) =>
        {
            if (_hover)
            {
                _hover = false;
                surface.Invalidate();
            }
        };
        // A press only starts a possible drag; OnSurfaceMouseMove decides whether it becomes one
        // by setting _moved.
        surface.MouseDown += (s, e) =>
        {
            _dragging = true;
            _moved = false;
            _pressLocal = e.Location;
        };
        surface.MouseMove += OnSurfaceMouseMove;
        // A release without movement past the threshold counts as a click and runs the restore
        // callback; any exception it throws is swallowed inside this handler.
        surface.MouseUp += (s, e) =>
        {
            bool wasDragging = _dragging;
            _dragging = false;
            if (wasDragging && !_moved)
            {
                try
                {
                    _restore?.Invoke();
                }
                catch
                {
                }
            }
        };

        Content = surface;
        // Reshapes on show and on every size or location change; ApplyIconShape skips the costly
        // work while the pixel width stays the same.
        Shown += (s, e) => ApplyIconShape();
        SizeChanged += (s, e) => ApplyIconShape();
        LocationChanged += (s, e) => ApplyIconShape();
    }

    /// <summary>
    /// Returns the first candidate font whose construction does not throw, then the system default
    /// at the same size, otherwise null. A null font makes PaintPill skip the text and makes
    /// MeasureText fall back to its estimate.
    /// </summary>
    private static Font BuildFont(string text)
    {
        foreach (string name in FontCandidates(HasCjk(text)))
        {
            try
            {
                return new Font(name, TextSize, FontStyle.None, FontDecoration.None);
            }
            catch
            {
            }
        }

        try
        {
            return SystemFonts.Default(TextSize, FontDecoration.None);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True if any character lies in the range U+2E80..U+9FFF.
    /// </summary>
    private static bool HasCjk(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return false;
        }

        foreach (char ch in s)
        {
            if (ch >= '\u2E80' && ch <= '\u9FFF')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Measures the text on a throwaway 1x1 bitmap and adds 1 to the width. With no font, or if
    /// measuring fails, it estimates 14 per character for CJK text and 7.5 otherwise: four CJK
    /// characters give 56, and "Click to expand" gives 112.5.
    /// </summary>
    private static float MeasureText(Font font, string text)
    {
        if (font != null)
        {
            try
            {
                using (var bmp = new Bitmap(1, 1, PixelFormat.Format32bppRgba))
                using (var g = new Graphics(bmp))
                {
                    SizeF size = g.MeasureString(font, text);
                    return size.Width + 1f;
                }
            }
            catch
            {
            }
        }

        return HasCjk(text) ? text.Length * 14f : text.Length * 7.5f;
    }

    /// <summary>
    /// Card fill; hovering makes it slightly lighter in both themes.
    /// </summary>
    private Color BarColor
    {
        get
        {
            if (!_dark)
            {
                return _hover ? new Color(1f, 1f, 1f, 1f) : new Color(0.992f, 0.992f, 0.996f, 1f);
            }

            return _hover ? new Color(0.149f, 0.153f, 0.18f, 1f) : new Color(0.11f, 0.114f, 0.137f, 1f);
        }
    }

    /// <summary>
    /// Hairline border, black on light and white on dark, with a higher alpha while hovered.
    /// </summary>
    private Color BorderColor
    {
        get
        {
            if (!_dark)
            {
                return _hover ? new Color(0f, 0f, 0f, 0.1f) : new Color(0f, 0f, 0f, 0.06f);
            }

            return _hover ? new Color(1f, 1f, 1f, 0.11f) : new Color(1f, 1f, 1f, 0.07f);
        }
    }

    private Color TextColor
    {
        get
        {
            return _dark ? new Color(0.678f, 0.69f, 0.753f, 1f) : new Color(0.361f, 0.369f, 0.42f, 1f);
        }
    }

    /// <summary>阴影整体强度，悬停时略强。</summary>
    private float ShadowStrength
    {
        get { return _hover ? 0.032f : 0.024f; }
    }

    /// <summary>
    /// Paints in logical pill units. RenderMask calls this again on a scaled bitmap, so everything
    /// drawn here also determines the window shape.
    /// </summary>
    private void PaintPill(Graphics g)
    {
        g.AntiAlias = true;
        g.ImageInterpolation = ImageInterpolation.High;

        // 卡片本体，阴影只往下多沉
        RectangleF bar = new RectangleF(ShadowPad, ShadowPad, _pillW - ShadowPad * 2, BarHeight);

        // ── 平坦阴影 ──
        for (int i = ShadowLayers - 1; i >= 0; i--)
        {
            // Layers go from outermost to innermost. At i=17 a layer spreads 18 units with alpha
            // 0.024*(1/18)^2, about 0.000074; at i=0 it spreads 1 unit at the full 0.024. The
            // overlapping fills build up, so the shadow darkens toward the card.
            float spread = i + 1f;
            float fade = i / (float)ShadowLayers;
            float layerAlpha = ShadowStrength * (1f - fade) * (1f - fade);
            var layerRect = new RectangleF(
                bar.X - spread,
                bar.Y - spread + ShadowOffsetY,
                bar.Width + spread * 2f,
                bar.Height + spread * 2f);
            var col = new Color(0f, 0f, 0f, layerAlpha);
            try
            {
                // The corner radius grows with the spread so each layer stays concentric with the
                // card; a layer that fails to draw is skipped.
                g.FillPath(col, GraphicsPath.GetRoundRect(layerRect, CornerRadius + spread));
            }
            catch
            {
            }
        }

        // ── 主卡片本体 ──
        try
        {
            g.FillPath(BarColor, GraphicsPath.GetRoundRect(bar, CornerRadius));
            // Inset by half a unit so the stroke's centre sits just inside the card edge.
            var borderRect = new RectangleF(bar.X + 0.5f, bar.Y + 0.5f, bar.Width - 1f, bar.Height - 1f);
            g.DrawPath(BorderColor, GraphicsPath.GetRoundRect(borderRect, CornerRadius - 0.5f));
        }
        catch
        {
            // If rounded paths fail, falls back to a plain rectangle with no border.
            g.FillRectangle(BarColor, bar);
        }

        // The icon box is 26 units square and inset 7 from the card's left and top; 7+26+7 = 40
        // equals BarHeight, so the icon is vertically centred.
        RectangleF mark = new RectangleF(bar.X + PadLeft, bar.Y + PadLeft, LogoSize, LogoSize);
        // Tries the embedded pill image, then the window icon, and draws the fallback mark only
        // when both are missing or fail to draw.
        if (!TryDrawImage(g, SafePillImage(), mark) &&
            !TryDrawImage(g, SafeWindowIcon(), mark))
        {
            DrawFallbackMark(g, mark);
        }

        if (_font != null && !string.IsNullOrEmpty(_text))
        {
            try
            {
                SizeF sz = g.MeasureString(_font, _text);
                float textStart = mark.Right + GapIconText; // 图标右缘 + 间距
                // The text starts at 20+7+26+8 = 61, matching the widths added up for _pillW, and
                // is centred vertically using its measured height.
                g.DrawText(
                    _font,
                    TextColor,
                    textStart,
                    bar.Y + (bar.Height - sz.Height) / 2f,
                    _text);
            }
            catch
            {
                /* 文字绘制失败时卡片依旧可用。 */
            }
        }
    }

    /// <summary>
    /// Uses the largest scale that fits src inside box while keeping its aspect ratio, then centres
    /// the result. For example, 64x32 into 26x26 gives a scale of 0.40625, a 26x13 rectangle offset
    /// 6.5 down.
    /// </summary>
    private static RectangleF FitCentered(Size src, RectangleF box)
    {
        float scale = Math.Min(box.Width / src.Width, box.Height / src.Height);
        float w = src.Width * scale;
        float h = src.Height * scale;
        return new RectangleF(
            box.X + (box.Width - w) / 2f,
            box.Y + (box.Height - h) / 2f,
            w,
            h);
    }

    /// <summary>
    /// Falls back to 1x1 when the size cannot be read or is not positive, so FitCentered never
    /// divides by zero.
    /// </summary>
    private static Size ImageSizeOf(Image img)
    {
        try
        {
            var sz = img.Size;
            if (sz.Width > 0 && sz.Height > 0)
            {
                return sz;
            }
        }
        catch
        {
        }

        return new Size(1, 1);
    }

    /// <summary>
    /// Loads the PNG once; a missing resource or a failure leaves null, and the load is not
    /// retried.
    /// </summary>
    private static Image PillImage
    {
        get
        {
            if (_pillImageLoaded)
            {
                return _pillImage;
            }

            _pillImageLoaded = true;
            try
            {
                using (var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(PillIconResource))
                {
                    if (stream != null)
                    {
                        // Bitmap 可能延迟读取，因此保留缓冲区
                        var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        ms.Position = 0;
                        _pillImageStream = ms;
                        _pillImage = new Bitmap(ms);
                    }
                }
            }
            catch
            {
                _pillImage = null;
            }

            return _pillImage;
        }
    }

    /// <summary>
    /// Turns any exception from the lazy loader into null so painting can move on to the next icon
    /// source.
    /// </summary>
    private static Image SafePillImage()
    {
        try
        {
            return PillImage;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same as SafePillImage, but for the shared window icon.
    /// </summary>
    private static Image SafeWindowIcon()
    {
        try
        {
            return AppIcon.Window;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false for a null image or any drawing failure so the caller can try the next source.
    /// </summary>
    private static bool TryDrawImage(Graphics g, Image img, RectangleF box)
    {
        if (img == null)
        {
            return false;
        }

        try
        {
            g.DrawImage(img, FitCentered(ImageSizeOf(img), box));
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ── 备选图标 ──
    private static void DrawFallbackMark(Graphics g, RectangleF box)
    {
        try
        {
            g.FillPath(BrandBlue, GraphicsPath.GetRoundRect(box, box.Height * 0.28f));
        }
        catch
        {
            g.FillRectangle(BrandBlue, box);
        }

        try
        {
            using (var font = new Font("Segoe UI", box.Height * 0.42f, FontStyle.Bold, FontDecoration.None))
            {
                SizeF size = g.MeasureString(font, "AI");
                g.DrawText(font, Colors.White, box.X + (box.Width - size.Width) / 2f, box.Y + (box.Height - size.Height) / 2f, "AI");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fits the window to the painted card at its current pixel size. At a new width it renders the
    /// mask. If rendering fails or covers under 20% of the window, it clears any region. Otherwise
    /// it first tries disabling DWM blur-behind and relies on per-pixel alpha with no region; only
    /// if that call fails does it apply a GDI region built from the mask.
    /// </summary>
    private void ApplyIconShape()
    {
        try
        {
            IntPtr hwnd = NativeHandle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            if (!GetWindowRect(hwnd, out RECT rect))
            {
                return;
            }

            // GetWindowRect gives the on-screen size, which RenderMask scales to from the logical
            // _pillW and _pillH; sizes outside 1..4096 are ignored.
            int widthPx = rect.Right - rect.Left;
            int heightPx = rect.Bottom - rect.Top;
            if (widthPx <= 0 || heightPx <= 0 || widthPx > 4096 || heightPx > 4096)
            {
                return;
            }

            // At an unchanged width nothing is re-rendered. On the alpha path, blur-behind is
            // disabled again at most every 500 ms. The initial value of 0 lets the first repeat
            // run at once, and the now < last check resets the timer if the tick value goes
            // backwards.
            if (widthPx == _shapedPx)
            {
                if (_alphaShaped)
                {
                    long now = Environment.TickCount64;
                    if (now - _lastBlurHealMs >= BlurHealIntervalMs || now < _lastBlurHealMs)
                    {
                        _lastBlurHealMs = now;
                        DisableBlurBehind(hwnd);
                    }
                }
                return;
            }

            // Recorded before rendering, so a failed attempt at this width is not repeated until
            // the width changes.
            _shapedPx = widthPx;
            _alphaShaped = false;

            bool[] mask = RenderMask(widthPx, heightPx);
            // A 195x80 window, for example, needs at least 3120 covered pixels; below that, or
            // with no mask, the region is reset so the whole window shows.
            if (mask == null || Covered(mask) < (long)((double)widthPx * heightPx * MinShapeCoverage))
            {
                SetWindowRgn(hwnd, IntPtr.Zero, true);
                return;
            }

            // Success here means per-pixel alpha already shows the shape, so any earlier region is
            // cleared rather than cutting the shape a second time.
            if (DisableBlurBehind(hwnd))
            {
                _alphaShaped = true;
                SetWindowRgn(hwnd, IntPtr.Zero, true);
                return;
            }

            IntPtr region = BuildRegion(mask, widthPx, heightPx);
            if (region == IntPtr.Zero)
            {
                SetWindowRgn(hwnd, IntPtr.Zero, true);
                return;
            }

            // On success the system owns the region; it is deleted here only when SetWindowRgn
            // fails.
            if (SetWindowRgn(hwnd, region, true) == 0)
            {
                DeleteObject(region);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sends DWM a blur-behind setting with enable false and a null blur region. Returns true on
    /// S_OK (0), and false on any other result or if the call throws.
    /// </summary>
    private static bool DisableBlurBehind(IntPtr hwnd)
    {
        try
        {
            var bb = new DWM_BLURBEHIND
            {
                dwFlags = DWM_BB_ENABLE | DWM_BB_BLURREGION,
                fEnable = false,
                hRgnBlur = IntPtr.Zero,
                fTransitionOnMaximized = false
            };
            return DwmEnableBlurBehindWindow(hwnd, ref bb) == 0;
        }
        catch
        {
            return false;
        }
    }

    private static long Covered(bool[] mask)
    {
        long count = 0;
        foreach (bool covered in mask)
        {
            if (covered)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Repaints the pill into an RGBA bitmap at the window's pixel size, scaled from logical units
    /// (195 units into 293 px is a factor of about 1.5). The mask is row-major, indexed y*w+x. The
    /// stacked shadow reaches at most about 0.16 alpha (0.21 hovered), below 0.5, so the mask
    /// follows the card rather than its shadow. Returns null on any failure.
    /// </summary>
    private bool[] RenderMask(int w, int h)
    {
        try
        {
            bool[] mask = new bool[w * h];
            using (Bitmap frame = new Bitmap(w, h, PixelFormat.Format32bppRgba))
            {
                using (Graphics g = new Graphics(frame))
                {
                    g.ScaleTransform((float)w / _pillW, (float)h / _pillH);
                    PaintPill(g);
                }

                using (var ai = frame.Lock())
                {
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                            mask[y * w + x] = ai.GetPixel(x, y).A >= ShapeAlpha;
                }
            }
            return mask;
        }
        catch { return null; }
    }

    /// <summary>
    /// Unions one 1-pixel-tall rectangle per horizontal run of covered pixels; a row 0110111, for
    /// example, adds [1,3) and [4,7). Each run region is deleted right after it is combined. Any
    /// failure deletes the accumulated region and returns zero, as does a result with no runs or an
    /// empty box; otherwise the caller owns the returned region.
    /// </summary>
    private static IntPtr BuildRegion(bool[] mask, int w, int h)
    {
        IntPtr region = IntPtr.Zero;
        try
        {
            region = CreateRectRgn(0, 0, 0, 0);
            if (region == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            int runs = 0;
            for (int y = 0; y < h; y++)
            {
                int x = 0;
                while (x < w)
                {
                    if (!mask[y * w + x])
                    {
                        x++;
                        continue;
                    }

                    int start = x;
                    while (x < w && mask[y * w + x])
                    {
                        x++;
                    }

                    IntPtr run = CreateRectRgn(start, y, x, y + 1);
                    if (run == IntPtr.Zero)
                    {
                        DeleteObject(region);
                        return IntPtr.Zero;
                    }

                    int result = CombineRgn(region, region, run, RGN_OR);
                    DeleteObject(run);
                    if (result == RGN_ERROR)
                    {
                        DeleteObject(region);
                        return IntPtr.Zero;
                    }

                    runs++;
                }
            }

            if (runs == 0 || IsEmptyRegion(region))
            {
                DeleteObject(region);
                return IntPtr.Zero;
            }

            return region;
        }
        catch
        {
            if (region != IntPtr.Zero)
            {
                DeleteObject(region);
            }

            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Counts as empty when GetRgnBox fails, reports a null region, or returns a box with no width
    /// or height; an exception also counts as empty.
    /// </summary>
    private static bool IsEmptyRegion(IntPtr rgn)
    {
        try
        {
            int kind = GetRgnBox(rgn, out RECT box);
            if (kind == RGN_ERROR || kind == RGN_NULL)
            {
                return true;
            }

            return box.Right <= box.Left || box.Bottom <= box.Top;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Only the per-instance font is released; the static images stay cached for pills created
    /// later.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _font?.Dispose();
            }
            catch
            {
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Fill color for the drawn fallback mark.
    /// </summary>
    private static readonly Color BrandBlue = Color.FromArgb(20, 0x5D, 0xED, 0xFF);

    /// <summary>
    /// Guards the static host style fields shared by SetHostStyle and the constructor.
    /// </summary>
    private static readonly object _styleLock = new object();

    /// <summary>
    /// Moves the window by the cursor's offset from the press point; since the window then follows
    /// the cursor, the press point stays under it. The first move must reach a combined distance of
    /// 4: dx 2, dy 1 (3) is still a click, while dx 3, dy 1 (4) starts the drag.
    /// </summary>
    private void OnSurfaceMouseMove(object s, MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        float dx = e.Location.X - _pressLocal.X;
        float dy = e.Location.Y - _pressLocal.Y;
        if (!_moved && (Math.Abs(dx) + Math.Abs(dy)) < 4f)   // 小位移阈值，区分「点击」与「拖动」
        {
            return;
        }

        _moved = true;
        // Casting to int drops the fractional part of each delta.
        Location = new Point((int)(Location.X + dx), (int)(Location.Y + dy));
    }

    /// <summary>
    /// Laid out to match Win32 DWM_BLURBEHIND; the bool fields use the default 4-byte BOOL
    /// marshaling.
    /// </summary>
    private struct DWM_BLURBEHIND
    {
        public int dwFlags;
        public bool fEnable;
        public IntPtr hRgnBlur;
        public bool fTransitionOnMaximized;
    }

    /// <summary>
    /// Win32 RECT in pixels; Right and Bottom are exclusive, so Right minus Left is the width.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
