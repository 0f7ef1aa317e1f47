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
        ViewerDialogLayout.ApplyChrome(this, "Grup ekle", 420, 230);

        var lblName = new Label { Text = "Grup adı", Dock = DockStyle.Top, Height = 22, ForeColor = ViewerTheme.TextDark };
        _txtName.Dock = DockStyle.Top;
        _txtName.MaxLength = 200;
        ViewerTheme.StyleTextBox(_txtName);
        var lblCode = new Label { Text = "Kod (isteğe bağlı)", Dock = DockStyle.Top, Height = 30, ForeColor = ViewerTheme.TextMuted, TextAlign = System.Drawing.ContentAlignment.BottomLeft };
        _txtCode.Dock = DockStyle.Top;
        _txtCode.MaxLength = 50;
        ViewerTheme.StyleTextBox(_txtCode);

        var footer = ViewerDialogLayout.CreateFooter(this, "Ekle", out var btnOk);
        ViewerIcons.SetButtonMdl2(btnOk, "E109", whiteOnBrand: true);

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
        LeanAppIcon.ApplyTo(this);
    }
}
