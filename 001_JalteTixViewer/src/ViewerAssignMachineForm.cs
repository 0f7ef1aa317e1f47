using System.Collections.Generic;
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Makineyi katalogdaki bir gruba (müşteriye) atar.</summary>
internal sealed class ViewerAssignMachineForm : Form
{
    private readonly ListBox _list = new();
    private readonly IReadOnlyList<ViewerCatalogCustomer> _customers;

    /// <summary>Seçilen grubun id'si; seçim yoksa 0.</summary>
    public int SelectedCustomerId => _list.SelectedIndex >= 0 ? _customers[_list.SelectedIndex].Id : 0;

    public ViewerAssignMachineForm(string machineLabel, IReadOnlyList<ViewerCatalogCustomer> customers)
    {
        _customers = customers;
        Text = "Gruba ata";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(440, 340);
        Font = new System.Drawing.Font(ViewerTheme.UiFontFamily, 9F);
        BackColor = ViewerTheme.CardWhite;
        Padding = new Padding(16);

        var lblInfo = new Label
        {
            Text = "Makine: " + (string.IsNullOrWhiteSpace(machineLabel) ? "—" : machineLabel.Trim()),
            Dock = DockStyle.Top,
            Height = 30,
            ForeColor = ViewerTheme.TextDark,
        };

        _list.Dock = DockStyle.Fill;
        _list.IntegralHeight = false;
        foreach (var c in customers)
            _list.Items.Add(c.ListLabel);

        var btnOk = new Button { Text = "Ata", AutoSize = true, MinimumSize = new System.Drawing.Size(88, 32), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "İptal", AutoSize = true, MinimumSize = new System.Drawing.Size(76, 32), DialogResult = DialogResult.Cancel };
        ViewerTheme.StyleCompactFormFooterPrimary(btnOk);
        ViewerTheme.StyleCompactFormFooterSecondary(btnCancel);
        ViewerIcons.SetButtonMdi2(btnOk, "E73E", whiteOnBrand: true);
        btnOk.Margin = new Padding(6, 0, 0, 0);
        _list.DoubleClick += (_, _) =>
        {
            if (_list.SelectedIndex < 0)
                return;
            DialogResult = DialogResult.OK;
            Close();
        };

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = ViewerTheme.FooterBar, Padding = new Padding(12, 8, 12, 8) };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        flow.Controls.Add(btnOk);
        flow.Controls.Add(btnCancel);
        footer.Controls.Add(flow);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 12) };
        content.Controls.Add(_list);
        content.Controls.Add(lblInfo);
        Controls.Add(content);
        Controls.Add(footer);

        AcceptButton = btnOk;
        CancelButton = btnCancel;
        LeanAppIcon.ApplyTo(this);
    }
}
