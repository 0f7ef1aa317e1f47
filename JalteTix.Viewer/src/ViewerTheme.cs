/*
 * Holds the viewer's fixed palette, its font family and the styling helpers for its controls.
 * Several colours reuse others: Brand is TvBlue, WorkspaceBack is AppCanvas, and Divider is
 * BorderLight. Most button styles go through the private Flat helper, which sets flat style, the
 * colours, a one-pixel border, a new Segoe UI font and a hand cursor. The public variants differ
 * only in the colours, size and weight they pass, plus a few extra properties. Each style call and
 * each font factory creates a new Font object.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Görüntüleyicinin ortak renkleri, yazıtipi ve düğme / metin kutusu stilleri.</summary>
internal static class ViewerTheme
{
    public const string UiFontFamily = "Segoe UI";

    public static readonly Color TvBlue = Color.FromArgb(0, 94, 184);
    public static readonly Color TvBlueHover = Color.FromArgb(30, 120, 210);
    public static readonly Color Brand = TvBlue;
    public static readonly Color AppCanvas = Color.FromArgb(240, 242, 245);
    public static readonly Color WorkspaceBack = AppCanvas;
    public static readonly Color SidebarBack = Color.FromArgb(246, 247, 249);
    public static readonly Color CardWhite = Color.White;
    public static readonly Color CardInnerGray = Color.FromArgb(247, 248, 250);
    public static readonly Color BorderLight = Color.FromArgb(218, 222, 228);
    public static readonly Color Divider = BorderLight;
    public static readonly Color FooterBar = Color.FromArgb(232, 235, 240);
    public static readonly Color TextDark = Color.FromArgb(33, 37, 41);
    public static readonly Color TextSecondary = Color.FromArgb(73, 80, 87);
    public static readonly Color TextMuted = Color.FromArgb(108, 117, 125);
    public static readonly Color ReadyGreen = Color.FromArgb(40, 167, 69);
    public static readonly Color Danger = Color.FromArgb(200, 35, 51);
    public static readonly Color RemoteChrome = Color.FromArgb(37, 40, 45);

    public static Font CreateGroupsPanelTitleFont() => new(UiFontFamily, 11f, FontStyle.Bold, GraphicsUnit.Point);

    public static Font CreateGroupsPanelTreeFont() => new(UiFontFamily, 9.5f, FontStyle.Regular, GraphicsUnit.Point);

    /// <summary>Durum çubuğundaki yeşil «hazır» noktası.</summary>
    public static Image CreateReadyStatusDot(int size)
    {
        // The 32-bit ARGB format keeps the area around the dot transparent.
        var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        using var br = new SolidBrush(ReadyGreen);
        // The one-pixel inset stops the anti-aliased edge from being clipped. For size 12 the
        // circle is drawn at (1,1) with a diameter of 10. A size of 2 or less gives a zero or
        // negative diameter.
        g.FillEllipse(br, 1, 1, size - 2, size - 2);
        // The graphics object and brush are disposed here, while the bitmap is returned for the
        // caller to keep.
        return bmp;
    }

    public static void StyleTextBox(TextBox t)
    {
        t.BorderStyle = BorderStyle.FixedSingle;
        t.BackColor = Color.White;
        t.ForeColor = TextDark;
    }

    public static void StylePartnerIdHero(TextBox t)
    {
        t.BorderStyle = BorderStyle.None;
        t.BackColor = Color.White;
        t.ForeColor = TextDark;
        // With no border and an 18-point bold font, the ID box reads as large text on the white
        // background.
        t.Font = new Font(UiFontFamily, 18f, FontStyle.Bold, GraphicsUnit.Point);
    }

    public static void StyleCheckBox(CheckBox c)
    {
        c.ForeColor = TextDark;
        c.Font = new Font(UiFontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point);
    }

    public static void StyleCardSectionTitle(Label l)
    {
        l.ForeColor = TextDark;
        l.Font = new Font(UiFontFamily, 12f, FontStyle.Bold, GraphicsUnit.Point);
    }

    public static void StyleSubtleCaption(Label l)
    {
        l.ForeColor = TextMuted;
        l.Font = new Font(UiFontFamily, 8.5f, FontStyle.Regular, GraphicsUnit.Point);
    }

    /// <summary>Düz (flat) düğme: zemin, yazı ve kenar rengi.</summary>
    private static void Flat(ButtonBase b, Color back, Color fore, Color border, float fontSize = 9f, FontStyle style = FontStyle.Regular)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = back;
        b.ForeColor = fore;
        b.FlatAppearance.BorderColor = border;
        // A one-pixel border in the given colour. When the border colour matches the back colour,
        // as in the primary and danger styles, the border blends into the fill.
        b.FlatAppearance.BorderSize = 1;
        b.Font = new Font(UiFontFamily, fontSize, style, GraphicsUnit.Point);
        b.Cursor = Cursors.Hand;
        // Turning this off makes the button paint the BackColor set above instead of the system
        // style.
        b.UseVisualStyleBackColor = false;
    }

    public static void StylePrimaryButton(Button b) => Flat(b, TvBlue, Color.White, TvBlue, 9.5f, FontStyle.Bold);

    public static void StyleSecondaryButton(Button b) => Flat(b, Color.White, TextDark, BorderLight, 9.5f);

    public static void StyleDangerButton(Button b) => Flat(b, Danger, Color.White, Danger, 9.5f, FontStyle.Bold);

    public static void StyleConnectProminentButton(Button b) => Flat(b, TvBlue, Color.White, TvBlue, 12f, FontStyle.Bold);

    public static void StyleCompactSecondaryButton(Button b) => Flat(b, Color.White, TextDark, BorderLight);

    public static void StyleCompactHeaderBarTextButton(Button b)
    {
        Flat(b, TvBlue, Color.White, TvBlue);
        // Only this header style sets a hover colour; the other flat buttons keep the default
        // hover.
        b.FlatAppearance.MouseOverBackColor = TvBlueHover;
        b.AutoSize = true;
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
        b.Margin = new Padding(4, 8, 4, 0);
    }

    public static void StyleCompactFormFooterPrimary(Button b)
    {
        // The footer variants reuse the full primary and secondary styles and only add
        // ImageBeforeText, so an icon set on the button sits to the left of its text.
        StylePrimaryButton(b);
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
    }

    public static void StyleCompactFormFooterSecondary(Button b)
    {
        StyleSecondaryButton(b);
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
    }

    /// <summary>Uzak penceredeki ekran sekmesi; seçili olan marka renginde.</summary>
    public static void StyleScreenTabStripButton(Button b, bool selected) =>
        Flat(b, selected ? TvBlue : RemoteChrome, Color.White, selected ? TvBlue : TextSecondary, 8.5f, selected ? FontStyle.Bold : FontStyle.Regular);

    /// <summary>Profil sayfasındaki giriş / çıkış düğmesi: çıkış kırmızı, giriş marka renginde çerçeveli.</summary>
    public static void StyleProfileAuthOutlineButton(Button b, bool isSignOut)
    {
        // Text and border share one colour over a white fill: Danger for sign-out, TvBlue
        // otherwise.
        var c = isSignOut ? Danger : TvBlue;
        Flat(b, Color.White, c, c, 9.5f, FontStyle.Bold);
    }
}
