/*
 * Modal sign-in dialog that exchanges an API base address, an e-mail and a password for a token.
 * The OK button runs TryLoginAsync, which validates the fields and calls
 * RemoteApiClient.LoginAsync. On success it fills JwtToken, ApiBaseUrl and Email, persists the
 * address, e-mail and token through ViewerConnectionSettings, and closes with DialogResult.OK. On
 * failure the dialog stays open and shows a message. Callers read the three properties after
 * ShowDialog returns OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalteTix.Viewer;

internal sealed class ViewerLoginForm : Form
{
    /// <summary>
    /// These three stay null until a login succeeds and are set only by TryLoginAsync.
    /// </summary>
    public string? JwtToken { get; private set; }
    public string? ApiBaseUrl { get; private set; }
    public string? Email { get; private set; }

    private readonly TextBox _txtApiBase = new();
    private readonly TextBox _txtEmail = new();
    private readonly TextBox _txtPassword = new();
    private readonly Label _lblErr = new();
    private readonly Button _btnOk;
    private readonly Button _btnCancel;

    public ViewerLoginForm()
    {
        Text = "LEAN — Giriş";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(500, 560);
        MinimumSize = new System.Drawing.Size(420, 460);
        Font = new System.Drawing.Font(ViewerTheme.UiFontFamily, 9F);
        AutoScaleMode = AutoScaleMode.Dpi;
        LeanAppIcon.ApplyTo(this);

        var header = new Panel { Dock = DockStyle.Top, Height = 90 };
        header.Paint += OnHeaderPaint;
        
        var lblTitle = new Label { Text = "Sunucu hesabı", ForeColor = Color.White, Font = new System.Drawing.Font(ViewerTheme.UiFontFamily, 16F, FontStyle.Bold), AutoSize = true, BackColor = Color.Transparent, Location = new Point(24, 20) };
        var lblSubtitle = new Label
        {
            Text = "E-posta ile giriş — uzak masaüstü (ID) için gerekli değildir.",
            ForeColor = Color.FromArgb(255, 220, 200),
            Font = new System.Drawing.Font(ViewerTheme.UiFontFamily, 9F),
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(24, 52),
            MaximumSize = new Size(450, 0),
        };
        header.Controls.Add(lblTitle);
        header.Controls.Add(lblSubtitle);

        var footBar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 86,
            BackColor = ViewerTheme.WorkspaceBack,
        };
        footBar.Paint += (s, e) =>
        {
            using var gp = new Pen(ViewerTheme.BorderLight, 1f);
            e.Graphics.DrawLine(gp, 0, 0, footBar.ClientSize.Width, 0);
        };

        _btnCancel = new Button { Text = "İptal", DialogResult = DialogResult.Cancel, Size = new System.Drawing.Size(120, 42), TabIndex = 2 };
        ViewerTheme.StyleSecondaryButton(_btnCancel);
        ViewerIcons.SetButtonMdl2(_btnCancel, ViewerIcons.Mdl2ChromeClose, whiteOnBrand: false);
        _btnCancel.Margin = new Padding(0, 0, 14, 0);
        // Cancel closes the dialog through its DialogResult. OK has none, so the form closes only
        // when TryLoginAsync succeeds, and Enter (via AcceptButton) runs the same click handler.
        _btnOk = new Button { Text = "Giriş yap", Size = new System.Drawing.Size(168, 42), TabIndex = 1 };
        ViewerTheme.StylePrimaryButton(_btnOk);
        _btnOk.Padding = new Padding(16, 8, 16, 8);
        _btnOk.Margin = Padding.Empty;
        // ConfigureAwait(true) resumes on the UI thread so the method can update controls, and
        // exceptions from the request are caught inside TryLoginAsync.
        _btnOk.Click += async (_, _) => await TryLoginAsync().ConfigureAwait(true);

        var flow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
        };
        flow.Controls.Add(_btnCancel);
        flow.Controls.Add(_btnOk);
        footBar.Controls.Add(flow);

        // Centres the button row in the footer and does nothing until the footer has a handle. At
        // 96 dpi the row is 120 + 14 + 168 = 302 pixels wide and 42 high, so in a 500 by 86 footer
        // it lands at (99, 22).
        void CenterFooterFlow()
        {
            if (flow.IsDisposed || !footBar.IsHandleCreated)
                return;

            flow.Location = new Point(
                (footBar.ClientSize.Width - flow.Width) / 2,
                (footBar.ClientSize.Height - flow.Height) / 2);
        }

        footBar.Resize += (_, _) => CenterFooterFlow();
        flow.SizeChanged += (_, _) => CenterFooterFlow();

        // Detaches itself on the first Load so centring runs once after initial layout; later
        // centring comes from the resize events.
        void OnLoadCenterFooter(object? s, EventArgs e)
        {
            Load -= OnLoadCenterFooter;
            CenterFooterFlow();
        }

        Load += OnLoadCenterFooter;

        var table = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 7,
            BackColor = ViewerTheme.CardWhite,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        // Rows alternate auto-sized labels and 34-pixel fields for the address, e-mail and
        // password, with the error label in the last row.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        int row = 0;
        table.Controls.Add(MkFieldLabel("API kökü (web siteniz, hub ile aynı olabilir)"), 0, row++);
        // Prefers the address saved by an earlier login, otherwise derives one from the default
        // hub URL.
        _txtApiBase.Text = ViewerConnectionSettings.SavedApiBaseUrl ?? ViewerHubClient.HubUrlToApiBase(ViewerConnectionSettings.DefaultHubUrl);
        _txtApiBase.Dock = DockStyle.Fill;
        _txtApiBase.Margin = Padding.Empty;
        ViewerTheme.StyleTextBox(_txtApiBase);
        table.Controls.Add(_txtApiBase, 0, row++);
        table.Controls.Add(MkFieldLabel("E-posta"), 0, row++);
        _txtEmail.Text = ViewerConnectionSettings.LastEmail ?? "";
        _txtEmail.Dock = DockStyle.Fill;
        _txtEmail.Margin = Padding.Empty;
        ViewerTheme.StyleTextBox(_txtEmail);
        table.Controls.Add(_txtEmail, 0, row++);
        table.Controls.Add(MkFieldLabel("Şifre"), 0, row++);
        _txtPassword.UseSystemPasswordChar = true;
        _txtPassword.Dock = DockStyle.Fill;
        _txtPassword.Margin = Padding.Empty;
        ViewerTheme.StyleTextBox(_txtPassword);
        // The password box takes the remaining width, and the reveal toggle sizes to its content.
        var pwdRow = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
        };
        pwdRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        pwdRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var chkShowPassword = ViewerPasswordRevealUi.CreateShowPasswordToggle(_txtPassword, "Göster");
        pwdRow.Controls.Add(_txtPassword, 0, 0);
        pwdRow.Controls.Add(chkShowPassword, 1, 0);
        table.Controls.Add(pwdRow, 0, row++);
        _lblErr.ForeColor = ViewerTheme.Danger;
        _lblErr.AutoSize = true;
        _lblErr.Margin = new Padding(0, 6, 0, 0);
        _lblErr.MaximumSize = new Size(400, 0);
        table.Controls.Add(_lblErr, 0, row);

        table.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        var card = new Panel
        {
            BackColor = ViewerTheme.CardWhite,
            Padding = new Padding(24, 24, 24, 20),
            BorderStyle = BorderStyle.None,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        card.Paint += (s, e) =>
        {
            var inner = card.ClientRectangle;
            inner.Inflate(-1, -1);
            using var p = new Pen(ViewerTheme.BorderLight, 1f);
            e.Graphics.DrawRectangle(p, inner);
        };
        card.Controls.Add(table);

        // Forces the auto-sizing table to the card's inner width (client width minus padding), so
        // fields stretch sideways while height still follows content. It is skipped while that
        // width is below 1, as before layout.
        void SizeCardToContent()
        {
            if (card.IsDisposed || table.IsDisposed)
                return;

            var inner = card.DisplayRectangle.Width;
            if (inner < 1)
                return;

            table.MinimumSize = new Size(inner, 0);
        }

        card.Resize += (s, e) => SizeCardToContent();

        void OnLoadSizeCard(object? s, EventArgs e)
        {
            Load -= OnLoadSizeCard;
            SizeCardToContent();
        }

        Load += OnLoadSizeCard;

        var bodyHost = new Panel
        {
            BackColor = Color.Transparent,
            Padding = new Padding(20, 16, 20, 8),
            AutoScroll = true,
        };
        bodyHost.Controls.Add(card);

        card.Dock = DockStyle.Top;

        var workspace = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerTheme.WorkspaceBack,
        };
        // bodyHost is added before footBar and header. Docking starts from the last added control,
        // so header and footer take their edges first and bodyHost fills the remaining space.
        workspace.Controls.Add(bodyHost);
        bodyHost.Dock = DockStyle.Fill;
        workspace.Controls.Add(footBar);
        workspace.Controls.Add(header);

        AcceptButton = _btnOk;
        CancelButton = _btnCancel;
        Controls.Add(workspace);
    }

    private static void OnHeaderPaint(object? sender, PaintEventArgs e)
    {
        // Paints a vertical gradient from the theme blue at the top to a fixed orange at the
        // bottom, behind the transparent title labels.
        if (sender is not Panel p) return;
        var r = p.ClientRectangle;
        using var br = new LinearGradientBrush(r, ViewerTheme.TvBlue, Color.FromArgb(255, 115, 28), LinearGradientMode.Vertical);
        e.Graphics.FillRectangle(br, r);
    }

    private static Control MkFieldLabel(string text)
    {
        return new Label
        {
            Text = text,
            ForeColor = ViewerTheme.TextSecondary,
            Font = new System.Drawing.Font(ViewerTheme.UiFontFamily, 8.5F),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4),
        };
    }

    /// <summary>
    /// Trims the address and e-mail but takes the password exactly as typed; any empty field stops
    /// here with a message before a request is sent.
    /// </summary>
    private async Task TryLoginAsync()
    {
        _lblErr.Text = "";
        var api = _txtApiBase.Text.Trim();
        var mail = _txtEmail.Text.Trim();
        var pass = _txtPassword.Text;
        if (api.Length == 0 || mail.Length == 0 || pass.Length == 0)
        {
            _lblErr.Text = "Tüm alanları doldurun.";
            return;
        }

        // Both buttons stay disabled during the request, so Cancel cannot close the dialog
        // mid-login; finally re-enables them unless the form was disposed in the meantime.
        _btnOk.Enabled = false;
        _btnCancel.Enabled = false;
        try
        {
            var (token, em, err) = await RemoteApiClient.LoginAsync(api, mail, pass).ConfigureAwait(true);
            // A null token means the login was refused, so the returned error text is shown, or a
            // generic message if none came back.
            if (token is null)
            {
                _lblErr.Text = err ?? "Giriş başarısız.";
                return;
            }

            JwtToken = token;
            // Trailing slashes are removed before storing, so "host/api/" becomes "host/api".
            // Email prefers the address returned by the server, but the settings keep the e-mail
            // as typed.
            ApiBaseUrl = api.TrimEnd('/');
            Email = em ?? mail;
            ViewerConnectionSettings.SaveAfterLogin(api.TrimEnd('/'), mail);
            ViewerConnectionSettings.SaveJwtToken(token);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Any exception, such as a network failure, is shown by its message and the dialog
            // stays open for another try.
            _lblErr.Text = ex.Message;
        }
        finally
        {
            if (!IsDisposed)
            {
                _btnOk.Enabled = true;
                _btnCancel.Enabled = true;
            }
        }
    }
}
