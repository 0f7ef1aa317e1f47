/*
 * Builds and runs a modal settings dialog for the viewer, with a left navigation column that
 * switches between five stacked pages: General, Profile, Connection, Security and Lean Desk. The
 * constructor loads current values from ViewerConnectionSettings into the editor controls and
 * records a trimmed or resolved snapshot of each one. OnOkClick first checks that the two
 * access-password boxes match. It then compares every editor with its snapshot; when nothing
 * differs the dialog just closes. Otherwise it writes every setting, updates the Windows startup
 * registration, sets the static restart flag and queues ViewerAppRestart.RestartNow. The Profile
 * page is built from the sign-in state and the login/logout callbacks passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JalteTix.AgentCore;

namespace JalteTix.Viewer;

/// <summary>ID bağlantı ayarları — Lean Remote sol navigasyonu (Genel, Profil, …).</summary>
internal sealed class ConnectionSettingsForm : Form
{
    /// <summary>
    /// Set only on the save path of OnOkClick and never cleared by this class except through
    /// TakePendingAppRestart; being static, it outlives the dialog instance that set it.
    /// </summary>
    private static bool _pendingAppRestart;

    /// <summary>
    /// Read-and-clear: the first call after a save returns true and resets the flag, so any later
    /// call returns false until another save sets it again.
    /// </summary>
    public static bool TakePendingAppRestart()
    {
        var v = _pendingAppRestart;
        _pendingAppRestart = false;
        return v;
    }

    /// <summary>
    /// True only when a save actually ran and the incoming-access checkbox differs from its
    /// snapshot; it stays false after Cancel or after an OK with no changes.
    /// </summary>
    public bool HostedAccessPasswordPolicyChanged { get; private set; }

    /// <summary>
    /// Both callbacks receive this form as their argument; when one is null, the matching
    /// Profile-page button is not created at all.
    /// </summary>
    private readonly Action<Form>? _onRequestLogin;
    private readonly Action<Form>? _onRequestLogout;
    /// <summary>
    /// Attaching takes precedence over active: while attaching, the Profile page shows only a
    /// "signing in" note and the dialog opens on General.
    /// </summary>
    private readonly bool _leanSessionAttaching;
    private readonly bool _leanSessionActive;
    private readonly string? _leanSessionDisplayEmail;
    private readonly string? _leanSessionCompanyLegalName;

    private readonly TextBox _txtViewerDisplayName = new();
    private readonly CheckBox _chkStartWithWindows = new();
    private readonly CheckBox _chkNewUserInterface = new();
    private readonly TextBox _txtUrl = new();
    private readonly NumericUpDown _numCustomer = new();
    private readonly TextBox _txtHost1 = new();
    private readonly TextBox _txtHost2 = new();
    private readonly CheckBox _chkIncomingAccessPassword = new();

    /// <summary>Kaydet öncesi görünen taban — değişiklik yoksa kayıt ve yeniden başlatma yapılmaz.</summary>
    private readonly string _snapDisplayNameTrimmed;
    private readonly bool _snapStartWithWindows;
    private readonly bool _snapUseNewUserInterface;
    private readonly string _snapHubResolved;
    private readonly int _snapCustomerId;
    private readonly string _snapHostPasswordTrimmed;
    private readonly bool _snapIncomingAccessPassword;

    private readonly Button _btnOk = new();
    private readonly Button _btnCancel = new();

    private readonly Panel _pageGeneral = new() { BackColor = Color.White, AutoScroll = true };
    private readonly Panel _pageProfile = new() { BackColor = Color.White, AutoScroll = true };
    private readonly Panel _pageConnection = new() { BackColor = Color.White, AutoScroll = true };
    private readonly Panel _pageSecurity = new() { BackColor = Color.White, AutoScroll = true };
    private readonly Panel _pageLeanDesk = new() { BackColor = Color.White, AutoScroll = true };
    /// <summary>
    /// Holds the nav buttons in page order, so list index i is the page id that SelectPage uses.
    /// </summary>
    private readonly List<Button> _navButtons = [];

    public ConnectionSettingsForm(
        bool leanSessionAttaching = false,
        bool leanSessionActive = false,
        string? leanSessionDisplayEmail = null,
        string? leanSessionCompanyLegalName = null,
        Action<Form>? onRequestLogin = null,
        Action<Form>? onRequestLogout = null)
    {
        _onRequestLogin = onRequestLogin;
        _onRequestLogout = onRequestLogout;
        _leanSessionAttaching = leanSessionAttaching;
        _leanSessionActive = leanSessionActive;
        _leanSessionDisplayEmail = leanSessionDisplayEmail;
        // Blank or whitespace-only company names become null, so the Profile page tests only for
        // null or empty before showing the company line.
        _leanSessionCompanyLegalName = string.IsNullOrWhiteSpace(leanSessionCompanyLegalName)
            ? null
            : leanSessionCompanyLegalName.Trim();
        Text = "LEAN — Bağlantı ayarları";
        ClientSize = new Size(760, 520);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font(ViewerTheme.UiFontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point);
        BackColor = ViewerTheme.AppCanvas;

        var g = ViewerConnectionSettings.ViewerDisplayName?.Trim();
        // An empty or whitespace stored name falls back to the machine name, so the field never
        // opens empty.
        _txtViewerDisplayName.Text = string.IsNullOrEmpty(g) ? Environment.MachineName : g!;
        _txtViewerDisplayName.Height = 28;
        ViewerTheme.StyleTextBox(_txtViewerDisplayName);

        _chkStartWithWindows.Checked = ViewerConnectionSettings.StartWithWindows;
        _chkNewUserInterface.Checked = ViewerConnectionSettings.UseNewUserInterface;
        ViewerTheme.StyleCheckBox(_chkStartWithWindows);
        ViewerTheme.StyleCheckBox(_chkNewUserInterface);

        _txtUrl.Height = 28;
        ViewerTheme.StyleTextBox(_txtUrl);
        _txtUrl.Text = LeanHubFieldUi.MaskForDisplay(ViewerConnectionSettings.DefaultHubUrl);
        // Range 0 to int.MaxValue keeps the later (int) casts of Value in range. A stored null
        // customer ID shows as 0, and OnOkClick saves 0 back as null.
        _numCustomer.Minimum = 0;
        _numCustomer.Maximum = int.MaxValue;
        _numCustomer.Value = ViewerConnectionSettings.DefaultCustomerId ?? 0;

        // Both boxes start with the same stored password (null becomes ""), so they match until
        // the user edits one of them.
        var hostP = ViewerConnectionSettings.LocalHostAccessPassword ?? "";
        _txtHost1.UseSystemPasswordChar = true;
        _txtHost2.UseSystemPasswordChar = true;
        _txtHost1.Text = hostP;
        _txtHost2.Text = hostP;
        ViewerTheme.StyleTextBox(_txtHost1);
        ViewerTheme.StyleTextBox(_txtHost2);

        // Trimmed here because OnOkClick compares trimmed text; a trailing space added by the user
        // alone counts as no change.
        _snapDisplayNameTrimmed = (_txtViewerDisplayName.Text ?? "").Trim();
        _snapStartWithWindows = _chkStartWithWindows.Checked;
        _snapUseNewUserInterface = _chkNewUserInterface.Checked;
        _snapHubResolved = LeanHubFieldUi.ResolveSettingsEditorToHub(_txtUrl.Text);
        _snapCustomerId = (int)_numCustomer.Value;
        _snapHostPasswordTrimmed = (_txtHost1.Text ?? "").Trim();

        _chkIncomingAccessPassword.Text =
            "Erişim parolasıyla uzaktan bağlanmaya izin ver (sizin ID'nize bağlanan tarafta «Bağlantı kur»da gizli anahtar alanı açılır; bu bilgisayar paylaşımdayken geçerli)";
        _chkIncomingAccessPassword.AutoSize = true;
        _chkIncomingAccessPassword.MaximumSize = new Size(520, 0);
        _chkIncomingAccessPassword.Checked = ViewerConnectionSettings.AllowAccessPasswordForIncoming;
        ViewerTheme.StyleCheckBox(_chkIncomingAccessPassword);
        // Captured only after the checkbox is loaded, so the snapshot reflects the stored setting
        // rather than the control's default false.
        _snapIncomingAccessPassword = _chkIncomingAccessPassword.Checked;

        // The outer table has two rows: row 0 takes all remaining height for the nav/content area,
        // and row 1 auto-sizes to the footer.
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
        };
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var main = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 1,
            ColumnCount = 3,
            BackColor = ViewerTheme.AppCanvas,
        };
        // Three columns: a fixed 216-pixel sidebar, a 1-pixel divider (sep) and the content area,
        // which takes the rest of the width.
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 216f));
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1f));
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        var nav = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerTheme.SidebarBack,
            Padding = new Padding(0, 16, 0, 0),
        };

        var navList = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8, 0, 8, 0),
            Dock = DockStyle.Fill,
            BackColor = ViewerTheme.SidebarBack,
        };

        var navTexts = new[] { "Genel", "Profil", "Bağlantı", "Güvenlik", "Lean Desk" };
        // One glyph code per entry in navTexts, matched by index; when TryMdl2Surface returns
        // null, the button is shown with text only.
        var navGlyphs = new[] { "E80F", "E77B", "E703", "E72E", "E7F0" };
        for (var i = 0; i < navTexts.Length; i++)
        {
            // In a C# for loop, each lambda captures the single shared variable i, which equals 5
            // once the loop ends. Copying it into id gives each button's click handler its own
            // page number.
            var id = i;
            var b = new Button
            {
                Text = "  " + navTexts[i],
                Tag = i,
                Height = 36,
                Width = 196,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                ImageAlign = ContentAlignment.MiddleLeft,
                Font = new Font(ViewerTheme.UiFontFamily, 8.75f, FontStyle.Regular, GraphicsUnit.Point),
                Padding = new Padding(10, 0, 8, 0),
                Margin = new Padding(0, 0, 0, 2),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand,
            };
            var ico = ViewerIcons.TryMdl2Surface(navGlyphs[i], 0f);
            if (ico != null)
                b.Image = ico;
            b.FlatAppearance.BorderSize = 0;
            b.Click += (_, _) => SelectPage(id);
            navList.Controls.Add(b);
            _navButtons.Add(b);
        }

        // The brand block docks to the bottom of the sidebar, while navList fills the space above
        // it.
        var brand = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = ViewerTheme.SidebarBack,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(16, 8, 8, 12),
        };
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32f));
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        brand.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var logoI = ViewerIcons.TryMdl2Surface("E713", 20f);
        var logo = new PictureBox
        {
            Size = new Size(28, 32),
            SizeMode = PictureBoxSizeMode.CenterImage,
            BackColor = Color.Transparent,
        };
        if (logoI != null)
            logo.Image = logoI;
        var ttl = new Label
        {
            Text = "Bağlantı" + Environment.NewLine + "ayarları",
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = ViewerTheme.Brand,
            Font = new Font(ViewerTheme.UiFontFamily, 12.5f, FontStyle.Bold, GraphicsUnit.Point),
            Dock = DockStyle.Fill,
            Padding = new Padding(4, 0, 0, 0),
        };
        brand.Controls.Add(logo, 0, 0);
        brand.Controls.Add(ttl, 1, 0);

        nav.Controls.Add(navList);
        nav.Controls.Add(brand);

        var sep = new Panel { Dock = DockStyle.Fill, BackColor = ViewerTheme.Divider };

        // All five pages fill the same content panel and overlap; only SelectPage's Visible and
        // BringToFront calls decide which one shows.
        _pageGeneral.Dock = DockStyle.Fill;
        _pageProfile.Dock = DockStyle.Fill;
        _pageConnection.Dock = DockStyle.Fill;
        _pageSecurity.Dock = DockStyle.Fill;
        _pageLeanDesk.Dock = DockStyle.Fill;
        _pageProfile.Visible = false;
        _pageConnection.Visible = false;
        _pageSecurity.Visible = false;
        _pageLeanDesk.Visible = false;

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 20, 24, 12), BackColor = Color.White };
        content.Controls.Add(_pageGeneral);
        content.Controls.Add(_pageProfile);
        content.Controls.Add(_pageConnection);
        content.Controls.Add(_pageSecurity);
        content.Controls.Add(_pageLeanDesk);

        main.Controls.Add(nav, 0, 0);
        main.Controls.Add(sep, 1, 0);
        main.Controls.Add(content, 2, 0);
        page.Controls.Add(main, 0, 0);

        // Because the flow runs right to left, _btnOk (added first) ends up at the far right and
        // _btnCancel sits to its left.
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(20, 8, 20, 16),
            WrapContents = false,
            BackColor = ViewerTheme.FooterBar,
        };
        _btnOk.Text = "Kaydet";
        _btnOk.AutoSize = true;
        _btnOk.MinimumSize = new Size(88, 32);
        ViewerTheme.StyleCompactFormFooterPrimary(_btnOk);
        _btnOk.Margin = new Padding(6, 0, 0, 0);
        _btnOk.Click += OnOkClick;

        _btnCancel.Text = "İptal";
        _btnCancel.AutoSize = true;
        _btnCancel.MinimumSize = new Size(72, 32);
        ViewerTheme.StyleCompactFormFooterSecondary(_btnCancel);
        ViewerIcons.SetButtonMdl2(_btnCancel, ViewerIcons.Mdl2ChromeClose, false);
        _btnCancel.Margin = new Padding(0, 0, 0, 0);
        // Cancel writes nothing and leaves the static restart flag as it was.
        _btnCancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        footer.Controls.Add(_btnOk);
        footer.Controls.Add(_btnCancel);

        var footerHost = new Panel { Dock = DockStyle.Fill, BackColor = ViewerTheme.FooterBar, Height = 60 };
        footerHost.Controls.Add(footer);
        page.Controls.Add(footerHost, 0, 1);
        Controls.Add(page);

        // The Build methods run after the shared controls are created and styled, and they only
        // position and attach them. The Profile page is built once here from the constructor's
        // session flags, so it does not change while the dialog is open.
        BuildGeneralPage();
        BuildProfilePage();
        BuildConnectionPage();
        BuildSecurityPage();
        BuildLeanDeskPage();

        // Runs on first show. For example, active=true and attaching=false opens Profile (1); no
        // session, or a session still attaching, opens General (0).
        Shown += (_, _) => SelectPage(!_leanSessionActive || _leanSessionAttaching ? 0 : 1);
        LeanAppIcon.ApplyTo(this);
    }

    /// <summary>
    /// Order matters. The password check runs before anything else, so a mismatch writes nothing.
    /// The no-change check comes next, so an unchanged OK neither saves nor triggers a restart.
    /// Only then are settings written and the restart scheduled.
    /// </summary>
    private void OnOkClick(object? sender, EventArgs e)
    {
        var h1 = (_txtHost1.Text ?? "").Trim();
        var h2 = (_txtHost2.Text ?? "").Trim();
        // Compared after trimming and case-sensitively. On a mismatch the dialog stays open and
        // jumps to the Security page (id 3), where both boxes are.
        if (!string.Equals(h1, h2, StringComparison.Ordinal))
        {
            MessageBox.Show(
                this,
                "Güvenlik: «Erişim parolası» ve «tekrar» aynı değil.",
                "Parolalar eşleşmiyor",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            SelectPage(3);
            return;
        }

        var hResolvedNow = LeanHubFieldUi.ResolveSettingsEditorToHub(_txtUrl.Text);
        var disp = (_txtViewerDisplayName.Text ?? "").Trim();
        var numCustId = (int)_numCustomer.Value;
        // The hub is compared case-insensitively, while the display name and password are compared
        // exactly. If all seven values equal their snapshots, the dialog closes with OK and
        // nothing is saved.
        if (string.Equals(disp, _snapDisplayNameTrimmed, StringComparison.Ordinal)
            && _chkStartWithWindows.Checked == _snapStartWithWindows
            && _chkNewUserInterface.Checked == _snapUseNewUserInterface
            && string.Equals(hResolvedNow, _snapHubResolved, StringComparison.OrdinalIgnoreCase)
            && numCustId == _snapCustomerId
            && string.Equals(h1, _snapHostPasswordTrimmed, StringComparison.Ordinal)
            && _chkIncomingAccessPassword.Checked == _snapIncomingAccessPassword)
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        // Computed only on this save path, so the property reports a change to this checkbox
        // specifically, even though other settings are also being written.
        HostedAccessPasswordPolicyChanged = _chkIncomingAccessPassword.Checked != _snapIncomingAccessPassword;
        ViewerConnectionSettings.SaveAllowAccessPasswordForIncoming(_chkIncomingAccessPassword.Checked);

        var wantStartup = _chkStartWithWindows.Checked;
        var exe = Application.ExecutablePath;
        // Enabling can fail. In that case the user is warned, and both wantStartup and the
        // checkbox are forced to false, so the value saved next matches the real registration.
        // Disabling ignores its error output.
        if (wantStartup)
        {
            if (!ViewerWindowsStartup.SetEnabled(true, exe, out var err))
            {
                MessageBox.Show(
                    this,
                    "«Windows ile başlat» kaydedilemedi (kayıt defteri ve Başlangıç klasörü).\n\n" +
                    err,
                    "LEAN Viewer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                wantStartup = false;
                _chkStartWithWindows.Checked = false;
            }
        }
        else
        {
            ViewerWindowsStartup.SetEnabled(false, exe, out _);
        }

        ViewerConnectionSettings.SaveGeneralOptions(disp, wantStartup, _chkNewUserInterface.Checked);
        // The password is saved trimmed; an empty result is stored as null rather than "".
        ViewerConnectionSettings.SaveLocalHostAccessPassword(h1.Length == 0 ? null : h1);

        ViewerConnectionSettings.SaveDefaultHubUrl(hResolvedNow);
        // 0 means "no group" and is saved as null, matching how a null ID loads back as 0.
        ViewerConnectionSettings.SaveDefaultCustomerId(numCustId > 0 ? numCustId : null);
        _pendingAppRestart = true;
        DialogResult = DialogResult.OK;
        // RestartNow is posted with BeginInvoke, to the owner's message loop when an owner exists
        // and otherwise to this form's. It therefore runs only after Close and the rest of this
        // click handler have returned, not in the middle of them.
        var ownerRestart = Owner;
        if (ownerRestart != null)
            ownerRestart.BeginInvoke(new Action(ViewerAppRestart.RestartNow));
        else
            BeginInvoke(new Action(ViewerAppRestart.RestartNow));
        Close();
    }

    /// <summary>
    /// Highlights the button whose index equals id and shows the page with that id. An id outside
    /// 0–4 leaves every page hidden and no button highlighted.
    /// </summary>
    private void SelectPage(int id)
    {
        for (var i = 0; i < _navButtons.Count; i++)
        {
            var active = i == id;
            var b = _navButtons[i];
            b.BackColor = active ? Color.White : ViewerTheme.SidebarBack;
            b.ForeColor = active ? ViewerTheme.Brand : ViewerTheme.TextDark;
        }

        _pageGeneral.Visible = id == 0;
        _pageProfile.Visible = id == 1;
        _pageConnection.Visible = id == 2;
        _pageSecurity.Visible = id == 3;
        _pageLeanDesk.Visible = id == 4;
        // BringToFront puts the chosen page on top of the overlapping, fill-docked pages in the
        // content panel.
        if (id == 0)
            _pageGeneral.BringToFront();
        else if (id == 1)
            _pageProfile.BringToFront();
        else if (id == 2)
            _pageConnection.BringToFront();
        else if (id == 3)
            _pageSecurity.BringToFront();
        else
            _pageLeanDesk.BringToFront();
    }

    private void BuildGeneralPage()
    {
        _pageGeneral.Controls.Add(new Label
        {
            Text = "Genel",
            Font = new Font(ViewerTheme.UiFontFamily, 14f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = ViewerTheme.Brand,
            AutoSize = true,
            Location = new Point(0, 0),
        });

        // Fixed-coordinate layout: every control on this page is placed at an absolute Location,
        // and only the bar's width follows the page width.
        var bar = new Panel
        {
            BackColor = Color.FromArgb(243, 243, 244),
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(0, 36),
            Size = new Size(520, 40),
        };
        bar.Controls.Add(new Label
        {
            Text = "LEAN ile çalışmanın önemli seçenekleri",
            ForeColor = ViewerTheme.TextDark,
            AutoSize = true,
            Location = new Point(8, 10),
            Font = new Font(ViewerTheme.UiFontFamily, 9.25f, FontStyle.Regular, GraphicsUnit.Point),
        });
        _pageGeneral.Controls.Add(bar);

        var nameRow = new FlowLayoutPanel
        {
            Location = new Point(0, 90),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        // Tries a second glyph when the first cannot be rendered; when both fail, the row shows
        // only the label.
        var idImg = ViewerIcons.TryMdl2Surface("E946", 20f) ?? ViewerIcons.TryMdl2Surface("E8F2", 20f);
        if (idImg != null)
        {
            nameRow.Controls.Add(new PictureBox
            {
                Image = idImg,
                Size = new Size(24, 24),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 2, 6, 0),
            });
        }

        nameRow.Controls.Add(new Label
        {
            Text = "Ekran adınız",
            ForeColor = ViewerTheme.TextDark,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0),
        });
        _pageGeneral.Controls.Add(nameRow);

        _txtViewerDisplayName.Location = new Point(0, 124);
        _txtViewerDisplayName.Width = 480;
        _pageGeneral.Controls.Add(_txtViewerDisplayName);

        _chkStartWithWindows.Text = "LEAN Viewer'ı Windows ile birlikte başlat";
        _chkStartWithWindows.Location = new Point(0, 168);
        _chkStartWithWindows.AutoSize = true;
        _chkStartWithWindows.Margin = Padding.Empty;
        _pageGeneral.Controls.Add(_chkStartWithWindows);

        _chkNewUserInterface.Text = "Yeni kullanıcı arayüzünü kullanın";
        _chkNewUserInterface.Location = new Point(0, 200);
        _chkNewUserInterface.AutoSize = true;
        _pageGeneral.Controls.Add(_chkNewUserInterface);

        // Keeps the bar 8 pixels narrower than the page, but never narrower than 240. For example,
        // a 600-wide page gives a 592-wide bar, and a 200-wide page gives 240.
        _pageGeneral.Resize += (_, _) =>
        {
            bar.Width = Math.Max(240, _pageGeneral.ClientSize.Width - 8);
        };
    }

    private void BuildProfilePage()
    {
        var title = new Label
        {
            Text = "Profil",
            Font = new Font(ViewerTheme.UiFontFamily, 14f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = ViewerTheme.Brand,
            AutoSize = true,
            Location = new Point(0, 0),
        };
        _pageProfile.Controls.Add(title);

        if (_leanSessionAttaching)
        {
            _pageProfile.Controls.Add(new Label
            {
                Text = "Oturum açılıyor…",
                ForeColor = ViewerTheme.TextSecondary,
                AutoSize = true,
                Location = new Point(0, 40),
            });
            return;
        }

        // LastEmail is the stored address; the session email passed to the constructor takes
        // priority for the name line whenever it is non-blank.
        var email = (ViewerConnectionSettings.LastEmail ?? "").Trim();
        var nameLine = string.IsNullOrWhiteSpace(_leanSessionDisplayEmail)
            ? email
            : _leanSessionDisplayEmail!.Trim();

        if (_leanSessionActive)
        {
            _pageProfile.Controls.Add(new Label
            {
                Text = "Ad / görünen: " + (string.IsNullOrEmpty(nameLine) ? "—" : nameLine),
                ForeColor = ViewerTheme.TextDark,
                AutoSize = true,
                Location = new Point(0, 40),
                MaximumSize = new Size(520, 0),
            });
            // Prefers the stored email, then nameLine, then a dash. For example, a session email
            // "a@x" with an empty LastEmail shows "a@x" on both lines.
            _pageProfile.Controls.Add(new Label
            {
                Text = "Kullanıcı (e-posta): " + (email.Length > 0 ? email : nameLine.Length > 0 ? nameLine : "—"),
                ForeColor = ViewerTheme.TextSecondary,
                AutoSize = true,
                Location = new Point(0, 72),
                MaximumSize = new Size(520, 0),
            });
            var co = _leanSessionCompanyLegalName;
            if (co != null && co.Length > 0)
            {
                _pageProfile.Controls.Add(new Label
                {
                    Text = "Firma: " + co,
                    ForeColor = ViewerTheme.TextSecondary,
                    AutoSize = true,
                    Location = new Point(0, 100),
                    MaximumSize = new Size(520, 0),
                });
            }

            var logOut = _onRequestLogout;
            if (logOut != null)
            {
                // The button sits lower (140 instead of 116) when the company label at y=100 was
                // added, so the two do not overlap.
                var lo = new Button
                {
                    Text = "Oturumu kapat",
                    AutoSize = true,
                    Location = new Point(0, co != null && co.Length > 0 ? 140 : 116),
                    TextImageRelation = TextImageRelation.ImageBeforeText,
                };
                var logOutIc = ViewerIcons.TryMdl2Surface("F3B1", 0f);
                if (logOutIc != null)
                    lo.Image = logOutIc;
                ViewerTheme.StyleProfileAuthOutlineButton(lo, true);
                // The callback receives this form; whatever it does next (closing or refreshing
                // this dialog) is up to the caller's callback.
                lo.Click += (_, _) => logOut(this);
                _pageProfile.Controls.Add(lo);
            }
        }
        else
        {
            _pageProfile.Controls.Add(new Label
            {
                Text = "Oturum açık değil",
                ForeColor = ViewerTheme.TextDark,
                AutoSize = true,
                Location = new Point(0, 40),
                MaximumSize = new Size(520, 0),
            });
            // With a stored email, the hint shows that address; otherwise it explains what signing
            // in is for.
            var hint = email.Length > 0
                ? "Son kayıtlı e-posta: " + email
                : "Sunucu hesabı ile giriş; grup / makine listesi ve yönetim (uzak ID için gerekli değil).";
            _pageProfile.Controls.Add(new Label
            {
                Text = hint,
                ForeColor = ViewerTheme.TextSecondary,
                AutoSize = true,
                Location = new Point(0, 70),
                MaximumSize = new Size(520, 0),
            });
            var doLogin = _onRequestLogin;
            if (doLogin != null)
            {
                var b = new Button
                {
                    Text = "Giriş yap",
                    AutoSize = true,
                    Location = new Point(0, 110),
                    TextImageRelation = TextImageRelation.ImageBeforeText,
                };
                var ln = ViewerIcons.TryMdl2Surface("E77B", 0f);
                if (ln != null)
                    b.Image = ln;
                ViewerTheme.StyleProfileAuthOutlineButton(b, false);
                b.Click += (_, _) => doLogin(this);
                _pageProfile.Controls.Add(b);
            }
        }
    }

    private void BuildConnectionPage()
    {
        _pageConnection.Controls.Add(new Label
        {
            Text = "Bağlantı",
            Font = new Font(ViewerTheme.UiFontFamily, 14f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = ViewerTheme.Brand,
            AutoSize = true,
            Location = new Point(0, 0),
        });

        // The card's fixed height of 148 fits the four stacked controls, which sit at y = 12, 36,
        // 76 and 100 inside it.
        var card = new Panel
        {
            BackColor = ViewerTheme.CardWhite,
            Location = new Point(0, 38),
            Width = 520,
            BorderStyle = BorderStyle.FixedSingle,
        };
        var la = new Label
        {
            Text = "Sunucu adresi (boş = kurulum varsayılanı)",
            ForeColor = ViewerTheme.TextDark,
            AutoSize = true,
            Location = new Point(12, 12),
        };
        _txtUrl.Location = new Point(12, 36);
        _txtUrl.Width = 480;
        var lb = new Label
        {
            Text = "LeanRemote grup ID (0 = yok)",
            ForeColor = ViewerTheme.TextDark,
            AutoSize = true,
            Location = new Point(12, 76),
        };
        _numCustomer.Location = new Point(12, 100);
        card.Controls.Add(la);
        card.Controls.Add(_txtUrl);
        card.Controls.Add(lb);
        card.Controls.Add(_numCustomer);
        card.Height = 148;
        // The card follows the page width with a minimum of 280, and the URL box keeps 12 pixels
        // of margin on each side (24 in total), with a minimum of 200.
        _pageConnection.Resize += (_, _) =>
        {
            card.Width = Math.Max(280, _pageConnection.ClientSize.Width - 8);
            _txtUrl.Width = Math.Max(200, card.ClientSize.Width - 24);
        };
        _pageConnection.Controls.Add(card);
    }

    private void BuildSecurityPage()
    {
        _pageSecurity.Controls.Add(new Label
        {
            Text = "Güvenlik",
            Font = new Font(ViewerTheme.UiFontFamily, 14f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = ViewerTheme.Brand,
            AutoSize = true,
            Location = new Point(0, 0),
        });

        _pageSecurity.Controls.Add(new Label
        {
            Text =
                "Kendi ID'nize uzaktan bağlanan, «Bağlantı kur»da aşağıdaki parolayı girerse sizden onay alınmaz. " +
                "Yanlış veya boş bırakılırsa her seferinde onay penceresi çıkar. Sunucu (RemoteControl:SharedSecret) " +
                "tanımlıysa bu parola aynı olmalı.",
            ForeColor = ViewerTheme.TextSecondary,
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Location = new Point(0, 36),
        });

        var lbl1 = new Label
        {
            Text = "Erişim parolası",
            ForeColor = ViewerTheme.TextDark,
            AutoSize = true,
            Location = new Point(0, 120),
        };
        // Each password box shares a fixed-size flow row with its show-password toggle from
        // ViewerPasswordRevealUi, so the toggle sits directly to the right of the box.
        _txtHost1.Size = new Size(380, 28);
        var flowHost1 = new FlowLayoutPanel
        {
            Location = new Point(0, 144),
            Size = new Size(480, 32),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = false,
        };
        var chk1 = ViewerPasswordRevealUi.CreateShowPasswordToggle(_txtHost1, "Göster");
        flowHost1.Controls.Add(_txtHost1);
        flowHost1.Controls.Add(chk1);

        var lbl2 = new Label
        {
            Text = "Erişim parolası (tekrar)",
            ForeColor = ViewerTheme.TextDark,
            AutoSize = true,
            Location = new Point(0, 188),
        };
        _txtHost2.Size = new Size(380, 28);
        var flowHost2 = new FlowLayoutPanel
        {
            Location = new Point(0, 212),
            Size = new Size(480, 32),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = false,
        };
        var chk2 = ViewerPasswordRevealUi.CreateShowPasswordToggle(_txtHost2, "Göster");
        flowHost2.Controls.Add(_txtHost2);
        flowHost2.Controls.Add(chk2);

        // This checkbox's text, styling and AutoSize/MaximumSize wrapping were set in the
        // constructor; only its position is set here.
        _chkIncomingAccessPassword.Location = new Point(0, 256);

        _pageSecurity.Controls.Add(lbl1);
        _pageSecurity.Controls.Add(flowHost1);
        _pageSecurity.Controls.Add(lbl2);
        _pageSecurity.Controls.Add(flowHost2);
        _pageSecurity.Controls.Add(_chkIncomingAccessPassword);

        // Each row spans the usable width (minimum 240), and each box gets that width minus 96
        // pixels for the toggle, with a minimum of 120. For example, a 500-wide page gives rows of
        // 492 and boxes of 396. A width is only reassigned when it differs by more than 1 pixel.
        _pageSecurity.Resize += (_, _) =>
        {
            var usable = Math.Max(240, _pageSecurity.ClientSize.Width - 8);
            if (Math.Abs(flowHost1.Width - usable) > 1)
                flowHost1.Width = usable;
            if (Math.Abs(flowHost2.Width - usable) > 1)
                flowHost2.Width = usable;

            var pw = Math.Max(120, usable - 96);
            if (Math.Abs(_txtHost1.Width - pw) > 1)
                _txtHost1.Width = pw;
            if (Math.Abs(_txtHost2.Width - pw) > 1)
                _txtHost2.Width = pw;
        };
    }

    private void BuildLeanDeskPage()
    {
        _pageLeanDesk.Controls.Add(new Label
        {
            Text = "Lean Desk",
            Font = new Font(ViewerTheme.UiFontFamily, 14f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = ViewerTheme.Brand,
            AutoSize = true,
            Location = new Point(0, 0),
        });

        // The version comes from the assembly containing this form; when it has none, the label
        // shows a dash.
        var ver = typeof(ConnectionSettingsForm).Assembly.GetName().Version;
        var verStr = ver == null ? "—" : ver.ToString();

        _pageLeanDesk.Controls.Add(new Label
        {
            Text = "Uzak masaüstü oturumu: ekran paylaşımı, kontrol ve bağlantı ayarları bu uygulama üzerinden yönetilir.",
            ForeColor = ViewerTheme.TextSecondary,
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Location = new Point(0, 36),
        });

        _pageLeanDesk.Controls.Add(new Label
        {
            Text = "İstemci sürümü: " + verStr,
            ForeColor = ViewerTheme.TextDark,
            AutoSize = true,
            Location = new Point(0, 96),
            MaximumSize = new Size(520, 0),
        });
    }
}
