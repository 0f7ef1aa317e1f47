/*
 * Shows a small modal dialog that either collects a secret key for a password-based connection or
 * only asks the remote side for approval. It reports the choice through EnteredSecret,
 * RequestPermissionOnly and DialogResult. The constructor builds one of two layouts from
 * showAccessPasswordField and wires each button to set those properties before closing. In the
 * password layout, the Connect button and the Enter key both go through OnConnectClickAsync, which
 * can await a caller-supplied verifier and keeps the dialog open with an error message when the
 * verifier rejects the key.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Anydesk tarzı küçük pencere: anahtar zorunlu değil.</summary>
internal sealed class ViewerConnectDialog : Form
{
    /// <summary>
    /// Holds the secret key, but it is placed on the form only in the password layout; in the other
    /// layout it stays empty and is never read.
    /// </summary>
    private readonly TextBox _txt = new TextBox();
    /// <summary>
    /// Shows verifier failures under the key row; it is hidden at the start of each attempt and
    /// shown only when a verify call returns a non-OK result.
    /// </summary>
    private readonly Label _lblError = new Label();
    private readonly bool _showAccessPasswordField;
    /// <summary>
    /// Optional async check run on the typed key before accepting it; when it is null, any typed
    /// text, even an empty one, is accepted as is.
    /// </summary>
    private readonly Func<string, Task<RemoteAccessVerifyResult>>? _verifyBeforeConnect;

    /// <summary>
    /// Set to the typed text only when Connect succeeds; the permission, request and cancel paths
    /// all leave it null.
    /// </summary>
    public string? EnteredSecret { get; private set; }

    /// <summary>Doğru gizli anahtarı bilmiyorsanız: karşı tarafa yalnızca onay penceresi açılır; anahtar gönderilmez.</summary>
    public bool RequestPermissionOnly { get; private set; }

    /// <summary>
    /// Callers read EnteredSecret and RequestPermissionOnly after the dialog closes with
    /// DialogResult.OK; Cancel resets them to null and false.
    /// </summary>
    public ViewerConnectDialog(bool showAccessPasswordField, Func<string, Task<RemoteAccessVerifyResult>>? verifyBeforeConnectWithPassword = null)
    {
        _showAccessPasswordField = showAccessPasswordField;
        // The verifier is kept only in the password layout, because OnConnectClickAsync returns
        // early in the other layout and would never call it.
        _verifyBeforeConnect = showAccessPasswordField ? verifyBeforeConnectWithPassword : null;

        Text = "Orbis — Uzak bağlantı";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font(ViewerTheme.UiFontFamily, 9F, FontStyle.Regular, GraphicsUnit.Point);
        BackColor = ViewerTheme.AppCanvas;
        LeanAppIcon.ApplyTo(this);

        _lblError.ForeColor = Color.FromArgb(200, 60, 40);
        _lblError.AutoSize = true;
        _lblError.Visible = false;
        // A zero maximum height with a 400-pixel width lets the auto-sized label wrap a long
        // message onto more lines instead of growing wider.
        _lblError.MaximumSize = new Size(400, 0);
        _lblError.Margin = new Padding(0, 4, 0, 0);

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Padding = new Padding(16, 12, 16, 6) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The four auto-sized rows hold the hint, the key caption, the key input row and the error
        // label; the other layout needs only the hint row.
        if (showAccessPasswordField)
        {
            table.RowCount = 4;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        else
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        var hint = new Label
        {
            Text = showAccessPasswordField
                ? "Gizli anahtarı doğru girin; yanlışsa istek gitmez. Doğru parolayı bilmediğiniz tarafta onay penceresi için «Bağlantı izni iste»ye basın."
                : "Karşı bilgisayarda bağlantı penceresi açılır; onaylarsanız bağlantı kurulur. Gizli anahtar girmek için karşı tarafta (uzak bilgisayar / ajan) «Erişim parolasıyla bağlantıya izin ver» açık olmalıdır.",
            ForeColor = ViewerTheme.TextDark,
            AutoSize = true,
            MaximumSize = new Size(400, 0)
        };

        int tableRow = 0;
        table.Controls.Add(hint, 0, tableRow++);
        if (showAccessPasswordField)
        {
            // The taller client area leaves room for the three extra rows above the footer bar.
            ClientSize = new Size(460, 310);
            var lblSecret = new Label
            {
                Text = "Gizli anahtar:",
                ForeColor = ViewerTheme.TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0)
            };
            _txt.UseSystemPasswordChar = true;
            _txt.Width = 320;
            _txt.Height = 28;
            _txt.Margin = new Padding(0, 0, 0, 0);
            ViewerTheme.StyleTextBox(_txt);
            // The flow panel does not wrap, so the key box and its show toggle stay side by side
            // on one line.
            var rowSecret = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false
            };
            var chkShow = ViewerPasswordRevealUi.CreateShowPasswordToggle(_txt, "Göster");
            rowSecret.Controls.Add(_txt);
            rowSecret.Controls.Add(chkShow);
            table.Controls.Add(lblSecret, 0, tableRow++);
            table.Controls.Add(rowSecret, 0, tableRow++);
            table.Controls.Add(_lblError, 0, tableRow++);
        }
        else
        {
            ClientSize = new Size(440, 150);
        }

        table.Dock = DockStyle.Fill;
            var cancel = new Button { Text = "İptal", AutoSize = true, MinimumSize = new Size(80, 32) };
            var btnPermission = new Button { Text = "Bağlantı izni iste", AutoSize = true, MinimumSize = new Size(140, 32) };
            var ok = new Button { Text = showAccessPasswordField ? "Bağlan" : "İstek gönder", AutoSize = true, MinimumSize = new Size(92, 32) };
            ViewerTheme.StyleCompactFormFooterPrimary(ok);
            ViewerTheme.StyleCompactFormFooterSecondary(cancel);
            ViewerTheme.StyleCompactFormFooterSecondary(btnPermission);
            ViewerIcons.SetButtonMdl2(ok, "E703", whiteOnBrand: true);
            ViewerIcons.SetButtonMdl2(cancel, ViewerIcons.Mdl2ChromeClose, whiteOnBrand: false);
            ok.Margin = new Padding(6, 0, 0, 0);
            btnPermission.Margin = new Padding(6, 0, 0, 0);

            if (showAccessPasswordField)
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which is needed
                // because the handler updates controls and closes the form.
                ok.Click += async (_, _) => await OnConnectClickAsync(ok, btnPermission, cancel).ConfigureAwait(true);

                // Skips the key entirely: the caller gets RequestPermissionOnly with no secret,
                // whatever was typed into the box.
                btnPermission.Click += (_, _) =>
                {
                    RequestPermissionOnly = true;
                    EnteredSecret = null;
                    _lblError.Visible = false;
                    DialogResult = DialogResult.OK;
                    Close();
                };
            }
            else
            {
                // Without the key field, the primary button is itself the permission request, so
                // it sets the same result as the permission button does in the password layout.
                ok.Click += (_, _) =>
                {
                    EnteredSecret = null;
                    RequestPermissionOnly = true;
                    DialogResult = DialogResult.OK;
                    Close();
                };
                // AcceptButton is set only here; in the password layout Enter is handled by the
                // text box, so it runs the async verify instead of closing at once.
                AcceptButton = ok;
            }

            cancel.Click += (_, _) =>
            {
                RequestPermissionOnly = false;
                EnteredSecret = null;
                DialogResult = DialogResult.Cancel;
                Close();
            };

            // In a RightToLeft flow the first control added sits at the right edge, so from right
            // to left the order is permission (when present), the primary button, then Cancel.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = false,
                Height = 56,
                WrapContents = true,
                Padding = new Padding(12, 6, 12, 8),
                BackColor = ViewerTheme.FooterBar
            };
            if (showAccessPasswordField)
                buttons.Controls.Add(btnPermission);
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            // The footer is added after the fill table, so it docks to the bottom first and the
            // table takes the remaining area.
            Controls.Add(table);
            Controls.Add(buttons);
            CancelButton = cancel;
            if (showAccessPasswordField)
            {
                _txt.KeyDown += (_, e) =>
                {
                    if (e.KeyCode == Keys.Return)
                    {
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                        // The key is marked handled so Enter does not reach the text box; the
                        // returned task is discarded because this event handler cannot await it.
                        _ = OnConnectClickAsync(ok, btnPermission, cancel);
                    }
                };
            }
            // Focus is set on Shown because the controls must be visible before they can take it.
            Shown += (_, _) =>
            {
                if (showAccessPasswordField)
                    _txt.Focus();
                else
                    ok.Focus();
            };
    }

    /// <summary>
    /// With no verifier it accepts the text at once. Otherwise it disables the inputs and awaits
    /// the verifier. On success it closes with the secret; on failure it shows the returned
    /// message, or a default when that message is blank, and leaves the dialog open for another
    /// try.
    /// </summary>
    private async Task OnConnectClickAsync(Button ok, Button btnPermission, Button cancel)
    {
        if (!_showAccessPasswordField)
            return;

        _lblError.Visible = false;
        if (_verifyBeforeConnect == null)
        {
            EnteredSecret = _txt.Text;
            RequestPermissionOnly = false;
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        // Disables every input control so that a second click, or an Enter in the now disabled
        // box, cannot start a parallel verify while one is pending. Each control is checked for
        // disposal and any exception is swallowed, because the form may be closing.
        void SetBusy(bool b)
        {
            try
            {
                if (ok.IsDisposed)
                    return;
                ok.Enabled = !b;
                if (!btnPermission.IsDisposed)
                    btnPermission.Enabled = !b;
                if (!cancel.IsDisposed)
                    cancel.Enabled = !b;
                if (!_txt.IsDisposed)
                    _txt.Enabled = !b;
            }
            catch
            {
                /* ignore */
            }
        }

        SetBusy(true);
        try
        {
            var r = await _verifyBeforeConnect(_txt.Text).ConfigureAwait(true);
            if (r.Ok)
            {
                EnteredSecret = _txt.Text;
                RequestPermissionOnly = false;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            if (!IsDisposed)
            {
                _lblError.Text = string.IsNullOrWhiteSpace(r.Message) ? "Gizli anahtar hatalı." : r.Message;
                _lblError.Visible = true;
            }
        }
        finally
        {
            // Re-enables the inputs after a rejected key and also when the verifier throws, in
            // which case the exception then leaves this method.
            if (!IsDisposed)
                SetBusy(false);
        }
    }

}
