using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Oturum kapanırken sunucu kaydına yazılacak isteğe bağlı not.</summary>
internal sealed class SessionEndNoteForm : Form
{
    private readonly TextBox _txt = new();

    /// <summary>Kırpılmış not; boşsa null.</summary>
    public string? NoteTrimmedOrNull
    {
        get
        {
            var t = (_txt.Text ?? "").Trim();
            return t.Length == 0 ? null : t;
        }
    }

    public SessionEndNoteForm(string? initialNote)
    {
        Text = "Oturum notu";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(460, 240);
        Font = new System.Drawing.Font(ViewerTheme.UiFontFamily, 9F);
        BackColor = ViewerTheme.CardWhite;
        Padding = new Padding(16);

        var lblHint = new Label
        {
            Text = "Oturum kapanıyor. Kayda eklenecek notu yazın (isteğe bağlı):",
            Dock = DockStyle.Top,
            Height = 32,
            ForeColor = ViewerTheme.TextDark,
        };

        _txt.Dock = DockStyle.Fill;
        _txt.Multiline = true;
        _txt.ScrollBars = ScrollBars.Vertical;
        _txt.Text = initialNote ?? "";
        ViewerTheme.StyleTextBox(_txt);

        var btnOk = new Button { Text = "Kaydet ve kapat", AutoSize = true, MinimumSize = new System.Drawing.Size(88, 32), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "İptal", AutoSize = true, MinimumSize = new System.Drawing.Size(76, 32), DialogResult = DialogResult.Cancel };
        ViewerTheme.StyleCompactFormFooterPrimary(btnOk);
        ViewerTheme.StyleCompactFormFooterSecondary(btnCancel);
        btnOk.Margin = new Padding(6, 0, 0, 0);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = ViewerTheme.FooterBar, Padding = new Padding(12, 8, 12, 8) };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        flow.Controls.Add(btnOk);
        flow.Controls.Add(btnCancel);
        footer.Controls.Add(flow);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 12) };
        content.Controls.Add(_txt);
        content.Controls.Add(lblHint);
        Controls.Add(content);
        Controls.Add(footer);

        // Enter adds a line in the note, so only Esc is bound.
        CancelButton = btnCancel;
        LeanAppIcon.ApplyTo(this);
    }
}
