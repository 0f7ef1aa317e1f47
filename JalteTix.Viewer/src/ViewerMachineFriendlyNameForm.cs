/*
 * Modal dialog for editing the name one machine shows in the remote machine list. The caller
 * passes the list label and the current name, shows the dialog, and reads FriendlyNameInput when
 * it returns DialogResult.OK. Both buttons close the dialog through their DialogResult, and Enter
 * and Escape are mapped to them.
 */
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Uzak makine listesi için yalnızca görünen ad (PC). Bağlantı / şifre bu pencerede yok.</summary>
internal sealed class ViewerMachineFriendlyNameForm : Form
{
    /// <summary>
    /// Trimmed text box contents, never null. Blank input yields an empty string, which the hint
    /// presents as removing the custom name.
    /// </summary>
    public string FriendlyNameInput => (_txt.Text ?? "").Trim();

    private readonly TextBox _txt = new();

    public ViewerMachineFriendlyNameForm(string machineListLabel, string currentFriendlyName)
    {
        Text = "Makine görünen adı";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(440, 200);
        Font = new System.Drawing.Font(ViewerTheme.UiFontFamily, 9F);
        BackColor = ViewerTheme.CardWhite;
        Padding = new Padding(16);

        // A blank or whitespace list label is shown as a dash.
        var lblInfo = new Label
        {
            Text = "Makine: " + (string.IsNullOrWhiteSpace(machineListLabel) ? "—" : machineListLabel.Trim()),
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 36,
            ForeColor = ViewerTheme.TextDark,
            Margin = new Padding(0, 0, 0, 8),
        };

        var lblHint = new Label
        {
            Text = "Listede görünecek ad (boş bırakırsanız özel ad kaldırılır, en fazla 200 karakter)",
            Dock = DockStyle.Top,
            Height = 36,
            ForeColor = ViewerTheme.TextMuted,
            Margin = new Padding(0, 0, 0, 6),
        };

        _txt.Dock = DockStyle.Top;
        _txt.Height = 28;
        // Caps input at 200 characters, matching the limit stated in the hint.
        _txt.MaxLength = 200;
        _txt.Margin = new Padding(0, 0, 0, 16);
        _txt.Text = currentFriendlyName ?? "";
        ViewerTheme.StyleTextBox(_txt);

        var btnOk = new Button { Text = "Kaydet", AutoSize = true, MinimumSize = new System.Drawing.Size(88, 32), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "İptal", AutoSize = true, MinimumSize = new System.Drawing.Size(76, 32), DialogResult = DialogResult.Cancel };
        ViewerTheme.StyleCompactFormFooterPrimary(btnOk);
        ViewerTheme.StyleCompactFormFooterSecondary(btnCancel);
        ViewerIcons.SetButtonMdl2(btnOk, "E73E", whiteOnBrand: true);
        ViewerIcons.SetButtonMdl2(btnCancel, ViewerIcons.Mdl2ChromeClose, whiteOnBrand: false);
        btnOk.Margin = new Padding(6, 0, 0, 0);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = ViewerTheme.FooterBar, Padding = new Padding(12, 8, 12, 8) };
        // The right-to-left flow puts the first-added button, Kaydet, at the right edge with İptal
        // to its left; the 6-pixel left margin on Kaydet separates the two.
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
        };
        flow.Controls.Add(btnOk);
        flow.Controls.Add(btnCancel);
        footer.Controls.Add(flow);

        var content = new Panel { Dock = DockStyle.Fill };
        // The last control added docks first, so the top-docked rows are added bottom-up: the
        // machine label ends up on top, the text box below the hint.
        content.Controls.Add(_txt);
        content.Controls.Add(lblHint);
        content.Controls.Add(lblInfo);
        // content is added before footer, so footer takes the bottom 50 pixels and content fills
        // the rest.
        Controls.Add(content);
        Controls.Add(footer);

        AcceptButton = btnOk;
        CancelButton = btnCancel;

        LeanAppIcon.ApplyTo(this);
    }
}
