/*
 * Produces the small bitmaps the viewer shows on buttons and in its machine list, and attaches
 * them to WinForms buttons. Toolbar images are rendered once from system icons and cached in
 * static fields, while icon-font glyphs and status icons are drawn fresh on each call. Every
 * helper that sets a button image disposes the image the button held before. Because of that,
 * cached bitmaps are copied before they are attached. Glyph rendering returns null instead of
 * throwing, and the button then keeps its current image.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace JalteTix.Viewer;

internal static class ViewerIcons
{
    private const int ToolbarPx = 20;
    private const int SidebarPx = 18;
    private const int HeaderBarIconBoxPx = 20;
    private const int ContentIconBoxPx = 18;

    public const string Mdl2ChromeClose = "E8BB";

    /// <summary>
    /// Lazily filled caches, one per toolbar property, each holding the single shared bitmap that
    /// property returns, so callers must not dispose it.
    /// </summary>
    private static Bitmap? _tbConnect, _tbDisconnect, _tbFile, _tbClipboard, _tbPaste;

    /// <summary>
    /// Renders a system icon onto a transparent 32-bit ARGB square. It first asks the icon for its
    /// image nearest to the requested size. If building that resized Icon throws, it draws the
    /// original icon scaled into the same square.
    /// </summary>
    private static Bitmap IconToBitmapNeutral(System.Drawing.Icon source, int size)
    {
        var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        bmp.SetResolution(96f, 96f);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.CompositingMode = CompositingMode.SourceOver;
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            try
            {
                using var sized = new Icon(source, size, size);
                g.DrawIcon(sized, new Rectangle(0, 0, size, size));
            }
            catch
            {
                g.DrawIcon(source, new Rectangle(0, 0, size, size));
            }
        }

        return bmp;
    }

    /// <summary>
    /// Each toolbar property builds its bitmap on first read and returns that same instance
    /// afterwards.
    /// </summary>
    public static Bitmap ToolbarConnect => _tbConnect ??= IconToBitmapNeutral(SystemIcons.Shield, ToolbarPx);

    public static Bitmap ToolbarDisconnect => _tbDisconnect ??= IconToBitmapNeutral(SystemIcons.Error, ToolbarPx);

    public static Bitmap ToolbarFile => _tbFile ??= IconToBitmapNeutral(SystemIcons.Application, ToolbarPx);

    public static Bitmap ToolbarClipboard => _tbClipboard ??= IconToBitmapNeutral(SystemIcons.Asterisk, ToolbarPx);

    public static Bitmap ToolbarPaste => _tbPaste ??= IconToBitmapNeutral(SystemIcons.Information, ToolbarPx);

    /// <summary>Mavi dolgu üzerinde siyah alfa görünmesin diye beyaz çizgi/doluluk (yalnızca mavi buton için).</summary>
    public static Bitmap ForBluePrimaryButton(System.Drawing.Image neutralSrc)
    {
        using var tmp = new Bitmap(neutralSrc);
        var w = tmp.Width;
        var h = tmp.Height;
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        // Keeps only the alpha shape: pixels with alpha below 30 become fully transparent and the
        // rest turn white at their own alpha. For example, ARGB (200, 0, 0, 0) becomes (200, 255,
        // 255, 255), while (20, 10, 10, 10) becomes transparent.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var c = tmp.GetPixel(x, y);
                if (c.A < 30)
                    bmp.SetPixel(x, y, Color.Transparent);
                else
                    bmp.SetPixel(x, y, Color.FromArgb(c.A, 255, 255, 255));
            }

        return bmp;
    }

    public static void ApplyToToolbarButton(Button b, System.Drawing.Image src)
    {
        // The button owns its image, so the previous one is disposed and a copy of src is stored;
        // a cached source such as ToolbarConnect therefore survives the next call.
        b.Image?.Dispose();
        b.Image = new Bitmap(src);
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
        b.ImageAlign = ContentAlignment.MiddleLeft;
        b.TextAlign = ContentAlignment.MiddleCenter;
        b.MinimumSize = new Size(96, 34);
    }

    /// <summary>İkon 18 px'e indirilir (kenar çubuğu butonları).</summary>
    public static void ApplyToSidebarButton(Button b, System.Drawing.Image src)
    {
        // Rescales src into an 18 by 18 temporary, then stores a copy of it on the button; src
        // itself is left untouched.
        using var s = new Bitmap(src, new Size(SidebarPx, SidebarPx));
        b.Image?.Dispose();
        b.Image = new Bitmap(s);
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
        b.ImageAlign = ContentAlignment.MiddleLeft;
        b.Padding = new Padding(10, 8, 10, 8);
    }

    /// <summary>Segoe MDL2 (ikon yazıtipi) ile beyaz ikon — mavi zemin üzeri.</summary>
    /// <param name="mdl2Hex">4 haneli hex, örn. E8BB.</param>
    public static Image? TryMdl2HeaderWhite(string mdl2Hex, float fontSize = 0)
    {
        // Any rendering exception becomes null so callers can fall back, and a positive fontSize
        // overrides the size derived from the box.
        try
        {
            return TryMdl2OnColor(mdl2Hex, fontSize > 0 ? fontSize : ScaleMdl2FontForBox(HeaderBarIconBoxPx), Color.White, HeaderBarIconBoxPx);
        }
        catch
        {
            return null;
        }
    }

    public static Image? TryMdl2Surface(string mdl2Hex, float fontSize = 0)
    {
        try
        {
            return TryMdl2OnColor(mdl2Hex, fontSize > 0 ? fontSize : ScaleMdl2FontForBox(ContentIconBoxPx), Color.FromArgb(50, 50, 50), ContentIconBoxPx);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Font size in points is 52% of the box with a floor of 8.5: a 20-pixel box gives 10.4 pt, an
    /// 18-pixel box gives 9.36 pt, and the floor only applies below about 16.35 pixels.
    /// </summary>
    private static float ScaleMdl2FontForBox(int boxPx) => Math.Max(8.5f, boxPx * 0.52f);

    private static Image? TryMdl2OnColor(string mdl2Hex, float fontSize, Color fg, int box)
    {
        // Rejects empty or non-hex text and values outside one UTF-16 unit. For example, "1F600"
        // parses to 0x1F600 and fails the upper bound, while "FFFFFFFF" parses to -1 and fails the
        // lower one.
        if (string.IsNullOrEmpty(mdl2Hex) || !int.TryParse(mdl2Hex, System.Globalization.NumberStyles.HexNumber, null, out var u) || u is < 0 or > 0xFFFF)
            return null;
        // GDI+ substitutes another family when the named font is missing, so comparing the
        // resolved name detects that case and returns null.
        using var font = new Font("Segoe MDL2 Assets", fontSize, FontStyle.Regular, GraphicsUnit.Point);
        if (!string.Equals(font.Name, "Segoe MDL2 Assets", StringComparison.Ordinal))
            return null;
        var ch = (char)u;
        var s = ch.ToString();
        var bmp = new Bitmap(Math.Max(2, box), Math.Max(2, box), PixelFormat.Format32bppArgb);
        bmp.SetResolution(96f, 96f);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.CompositingMode = CompositingMode.SourceOver;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            using var br = new SolidBrush(fg);
            using var fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
            fmt.Alignment = StringAlignment.Center;
            fmt.LineAlignment = StringAlignment.Center;
            fmt.FormatFlags |= StringFormatFlags.FitBlackBox;
            g.DrawString(s, font, br, new RectangleF(0, 0, bmp.Width, bmp.Height), fmt);
        }

        return bmp;
    }

    public static Bitmap CreateMachineListStatusIcon(int boxPx, bool online) => DrawMachineListStatusBitmap(boxPx, online);

    /// <summary>
    /// Draws a monitor: a filled, outlined screen over the top 46% inside a padding, a stand, a
    /// base line, and a ringed green dot in the lower-right corner when online. For size 20 this
    /// gives pad 1.6, a 16.8 by 9.2 screen at (1.6, 1.6), pen 2, a stand from y 11.3 to 17.9, a
    /// base from x 6.2 to 13.8 and a 9.6-wide dot at (10.9, 10.9).
    /// </summary>
    private static Bitmap DrawMachineListStatusBitmap(int size, bool online)
    {
        var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        bmp.SetResolution(96f, 96f);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.Clear(Color.Transparent);
            var pad = Math.Max(0.5f, size * 0.08f);
            var screenW = size - 2f * pad;
            var screenH = size * 0.46f;
            var screenX = pad;
            var screenY = pad;
            Color fill, stroke;
            if (online)
            {
                fill = ViewerTheme.TvBlueHover;
                stroke = ViewerTheme.TvBlue;
            }
            else
            {
                fill = Color.FromArgb(178, 178, 178);
                stroke = Color.FromArgb(118, 118, 118);
            }

            var penWidth = Math.Max(1f, size * 0.1f);
            using (var br = new SolidBrush(fill))
                g.FillRectangle(br, screenX, screenY, screenW, screenH);

            using (var pen = new Pen(stroke, penWidth))
            {
                g.DrawRectangle(pen, screenX, screenY, screenW, screenH);
                var midX = size * 0.5f;
                var standTop = screenY + screenH + 0.5f;
                var standBottom = size - pad - 0.5f;
                g.DrawLine(pen, midX, standTop, midX, standBottom);
                var baseW = size * 0.38f;
                g.DrawLine(pen, midX - baseW * 0.5f, standBottom, midX + baseW * 0.5f, standBottom);
            }

            if (online)
            {
                var dot = Math.Max(4f, size * 0.48f);
                var dotX = size - dot + 0.5f;
                var dotY = size - dot + 0.5f;
                using var dotBrush = new SolidBrush(ViewerTheme.ReadyGreen);
                g.FillEllipse(dotBrush, dotX, dotY, dot, dot);
                using var ring = new Pen(Color.FromArgb(230, 255, 230), Math.Max(0.75f, size * 0.06f));
                g.DrawEllipse(ring, dotX, dotY, dot, dot);
            }
        }

        return bmp;
    }

    /// <summary>
    /// When the glyph cannot be made, the button keeps its current image; otherwise the old image
    /// is disposed and the new one is owned by the button.
    /// </summary>
    public static void SetButtonMdl2(Button b, string mdl2Hex, bool whiteOnBrand)
    {
        var img = whiteOnBrand ? TryMdl2HeaderWhite(mdl2Hex) : TryMdl2Surface(mdl2Hex);
        if (img is null)
            return;
        b.Image?.Dispose();
        b.Image = img;
    }
}
