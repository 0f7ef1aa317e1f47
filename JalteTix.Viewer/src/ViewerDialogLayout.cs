/*
 * Shared layout for small modal dialogs. ApplyChrome sets a fixed, non-resizable frame centred on
 * the parent, with the given client size. CreateFooter builds the bottom button bar, hands back
 * the primary button through out, and sets Cancel as the form's CancelButton. The dialogs shown
 * add the footer after their fill-docked content, so it docks to the bottom first.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Küçük iletişim kutularının ortak çerçevesi ve «Tamam / İptal» alt çubuğu.</summary>
internal static class ViewerDialogLayout
{
    public static void ApplyChrome(Form f, string title, int width, int height)
    {
        f.Text = title;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.StartPosition = FormStartPosition.CenterParent;
        f.MinimizeBox = false;
        f.MaximizeBox = false;
        f.ShowInTaskbar = false;
        f.AutoScaleMode = AutoScaleMode.Dpi;
        f.ClientSize = new Size(width, height);
        f.Font = new Font(ViewerTheme.UiFontFamily, 9F);
        f.BackColor = ViewerTheme.CardWhite;
        f.Padding = new Padding(16);
    }

    /// <summary>Alt çubuk: birincil düğme en sağda, «İptal» solunda; Esc «İptal»e bağlanır.</summary>
    public static Panel CreateFooter(Form f, string okText, out Button ok)
    {
        // Because the button carries DialogResult.OK, clicking it closes a modal dialog with OK,
        // with no click handler needed.
        ok = new Button { Text = okText, AutoSize = true, MinimumSize = new Size(88, 32), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "İptal", AutoSize = true, MinimumSize = new Size(76, 32), DialogResult = DialogResult.Cancel };
        ViewerTheme.StyleCompactFormFooterPrimary(ok);
        ViewerTheme.StyleCompactFormFooterSecondary(cancel);
        ok.Margin = new Padding(6, 0, 0, 0);
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = ViewerTheme.FooterBar, Padding = new Padding(12, 8, 12, 8) };
        // RightToLeft flow puts the first-added control at the far right, so OK ends up rightmost
        // with Cancel to its left. OK's 6-pixel left margin keeps the two apart.
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        flow.Controls.Add(ok);
        flow.Controls.Add(cancel);
        footer.Controls.Add(flow);
        // This is what makes Esc close the dialog with Cancel. AcceptButton is left for each
        // caller to set.
        f.CancelButton = cancel;
        return footer;
    }
}
