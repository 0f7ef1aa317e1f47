/*
 * Shows small borderless, always-on-top notices in the owner window's bottom-right corner. Each
 * public helper fills in a fixed title and message and shows an unowned toast. The toast closes
 * five seconds after it appears, or earlier when clicked. The reconnecting toast has no timer; it
 * is returned to the caller, who must show it and close it. The owner's bounds are read once, at
 * construction, so the toast does not follow the owner if the owner moves later.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Uzak pencerenin sağ altında kısa süre görünen bilgi kutusu; «yeniden bağlanıyor» kutusu kapatılana dek kalır.</summary>
internal sealed class ViewerConnectionToastForm : Form
{
    private const int AutoCloseMs = 5000;

    private ViewerConnectionToastForm(Form owner, string title, string message, bool autoClose)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = ViewerTheme.RemoteChrome;
        Padding = new Padding(14, 10, 14, 10);
        Size = new Size(340, 92);
        Font = new Font(ViewerTheme.UiFontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point);

        var lblTitle = new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = 24,
            ForeColor = Color.White,
            Font = new Font(ViewerTheme.UiFontFamily, 10f, FontStyle.Bold, GraphicsUnit.Point),
        };
        var lblMessage = new Label { Text = message, Dock = DockStyle.Fill, ForeColor = Color.Gainsboro };
        Controls.Add(lblMessage);
        Controls.Add(lblTitle);

        // The toast sits in the owner's bottom-right corner.
        var area = owner.Bounds;
        // Math.Max keeps the toast inside the owner's left and top edges. Example: owner bounds
        // (100,100,300,120) give Right−340−24 = 36, so X becomes 100, and Bottom−92−48 = 80, so Y
        // becomes 100.
        Location = new Point(Math.Max(area.Left, area.Right - Width - 24), Math.Max(area.Top, area.Bottom - Height - 48));

        if (autoClose)
        {
            var timer = new System.Windows.Forms.Timer { Interval = AutoCloseMs };
            timer.Tick += (_, _) =>
            {
                // The timer is disposed on its first tick, so it closes the toast only once.
                timer.Dispose();
                Close();
            };
            // The timer starts on Shown rather than in the constructor, so the five seconds count
            // from when the toast actually appears.
            Shown += (_, _) => timer.Start();
        }

        Click += (_, _) => Close();
        // The message label fills most of the form and takes clicks itself, so it needs its own
        // close handler. The title label has none.
        lblMessage.Click += (_, _) => Close();
    }

    private static void ShowToast(Form owner, string title, string message)
    {
        // Once the owner is disposed, the call does nothing.
        if (owner.IsDisposed)
            return;
        // Not owned: the remote window usually closes right after, and the toast must outlive it.
        new ViewerConnectionToastForm(owner, title, message, autoClose: true).Show();
    }

    public static void ShowRemoteDisconnected(Form owner) =>
        ShowToast(owner, "Bağlantı kesildi", "Uzak bilgisayarla bağlantı kesildi.");

    public static void ShowSessionTerminatedByHost(Form owner) =>
        ShowToast(owner, "Oturum sonlandı", "Uzak bilgisayar oturumu sonlandırdı.");

    public static void ShowSessionTimeLimitReached(Form owner, int minutes) =>
        ShowToast(owner, "Süre doldu", $"Oturum süre sınırı doldu ({minutes} dakika).");

    /// <summary>
    /// A null or blank detail falls back to a generic message.
    /// </summary>
    public static void ShowHubConnectionLost(Form owner, string? detail) =>
        ShowToast(owner, "Sunucu bağlantısı kesildi", string.IsNullOrWhiteSpace(detail) ? "Sunucuyla bağlantı kurulamıyor." : detail!);

    public static void ShowViewerCountIncreased(Form owner, int count) =>
        ShowToast(owner, "Yeni görüntüleyici", $"Bu oturuma başka bir görüntüleyici katıldı (toplam {count}).");

    /// <summary>Kendiliğinden kapanmaz; çağıran gösterir ve bağlantı dönünce kapatır.</summary>
    public static ViewerConnectionToastForm CreateReconnectingToast(Form owner) =>
        new(owner, "Yeniden bağlanıyor", "Bağlantı kesildi; tekrar bağlanılıyor…", autoClose: false);
}
