using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Yeni grup (müşteri) ekleme: ad zorunlu, kod isteğe bağlı.</summary>
internal sealed class ViewerAddCustomerForm : Form
{
    private readonly TextBox _txtName = new();
    private readonly TextBox _txtCode = new();

    /// <summary>Kırpılmış ad; boşsa "".</summary>
    public string CustomerName => (_txtName.Text ?? "").Trim();

    /// <summary>Kırpılmış kod; boşsa null.</summary>
    public string? CustomerCode
    {
        get
        {
            var c = (_txtCode.Text ?? "").Trim();
            return c.Length == 0 ? null : c;
        }
    }

    public ViewerAddCustomerForm()
    {
        Text = "Grup ekle";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(420, 230);
        Font = new System.Drawing.Font(ViewerTheme.UiFontFamily, 9F);
        BackColor = ViewerTheme.CardWhite;
        Padding = new Padding(16);

        var lblName = new Label { Text = "Grup adı", Dock = DockStyle.Top, Height = 22, ForeColor = ViewerTheme.TextDark };
        _txtName.Dock = DockStyle.Top;
        _txtName.MaxLength = 200;
        ViewerTheme.StyleTextBox(_txtName);
        var lblCode = new Label { Text = "Kod (isteğe bağlı)", Dock = DockStyle.Top, Height = 30, ForeColor = ViewerTheme.TextMuted, TextAlign = System.Drawing.ContentAlignment.BottomLeft };
        _txtCode.Dock = DockStyle.Top;
        _txtCode.MaxLength = 50;
        ViewerTheme.StyleTextBox(_txtCode);

        var btnOk = new Button { Text = "Ekle", AutoSize = true, MinimumSize = new System.Drawing.Size(88, 32), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "İptal", AutoSize = true, MinimumSize = new System.Drawing.Size(76, 32), DialogResult = DialogResult.Cancel };
        ViewerTheme.StyleCompactFormFooterPrimary(btnOk);
        ViewerTheme.StyleCompactFormFooterSecondary(btnCancel);
        ViewerIcons.SetButtonMdi2(btnOk, "E109", whiteOnBrand: true);
        btnOk.Margin = new Padding(6, 0, 0, 0);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = ViewerTheme.FooterBar, Padding = new Padding(12, 8, 12, 8) };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        flow.Controls.Add(btnOk);
        flow.Controls.Add(btnCancel);
        footer.Controls.Add(flow);

        // Top-docked controls stack in reverse order of adding, so the last added sits on top;
        // the tab order still starts at the name.
        _txtName.TabIndex = 0;
        _txtCode.TabIndex = 1;
        var content = new Panel { Dock = DockStyle.Fill };
        content.Controls.Add(_txtCode);
        content.Controls.Add(lblCode);
        content.Controls.Add(_txtName);
        content.Controls.Add(lblName);
        Controls.Add(content);
        Controls.Add(footer);

        AcceptButton = btnOk;
        CancelButton = btnCancel;
        LeanAppIcon.ApplyTo(this);
    }
}
