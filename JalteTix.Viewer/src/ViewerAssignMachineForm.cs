/*
 * A picker dialog that lists the given customers by ListLabel, in the order they come. After OK,
 * the caller reads SelectedCustomerId, which maps the selected row back to a customer by that same
 * index.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Makineyi katalogdaki bir gruba (müşteriye) atar.</summary>
internal sealed class ViewerAssignMachineForm : Form
{
    private readonly ListBox _list = new();
    /// <summary>
    /// The list holds only the label strings, so a row index is valid here only while both stay in
    /// the same order.
    /// </summary>
    private readonly IReadOnlyList<ViewerCatalogCustomer> _customers;

    /// <summary>Seçilen grubun id'si; seçim yoksa 0.</summary>
    public int SelectedCustomerId => _list.SelectedIndex >= 0 ? _customers[_list.SelectedIndex].Id : 0;

    public ViewerAssignMachineForm(string machineLabel, IReadOnlyList<ViewerCatalogCustomer> customers)
    {
        _customers = customers;
        ViewerDialogLayout.ApplyChrome(this, "Gruba ata", 440, 340);

        // A blank or whitespace-only machine label is shown as a dash.
        var lblInfo = new Label
        {
            Text = "Makine: " + (string.IsNullOrWhiteSpace(machineLabel) ? "—" : machineLabel.Trim()),
            Dock = DockStyle.Top,
            Height = 30,
            ForeColor = ViewerTheme.TextDark,
        };

        _list.Dock = DockStyle.Fill;
        // With IntegralHeight off, the fill-docked list takes exactly the height left to it
        // instead of snapping to whole rows.
        _list.IntegralHeight = false;
        // Rows go in the same order as customers, so SelectedCustomerId can index _customers
        // directly. With an empty list nothing can be picked, and the ID stays 0.
        foreach (var c in customers)
            _list.Items.Add(c.ListLabel);

        var footer = ViewerDialogLayout.CreateFooter(this, "Ata", out var btnOk);
        ViewerIcons.SetButtonMdl2(btnOk, "E73E", whiteOnBrand: true);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 12) };
        content.Controls.Add(_list);
        content.Controls.Add(lblInfo);
        Controls.Add(content);
        Controls.Add(footer);

        // Enter presses Ata, which closes the dialog with OK. The ID is 0 if no row was selected.
        AcceptButton = btnOk;
        LeanAppIcon.ApplyTo(this);
    }
}
