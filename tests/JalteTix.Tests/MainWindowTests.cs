/*
 * Opens the real MainForm on the UI thread after writing a settings file that points it at
 * TestEnv.Hub with the given local digits and optional access password. Controls are then found by
 * type and text, and clicked or read, always through TestEnv.OnUi. A signed-in window gets the
 * same calls as an auto-login from saved credentials, and a window without a token gets the
 * signed-out start. Two tests read the private fields _sessionValidTimer and _connected by
 * reflection, so renaming those fields breaks them. Every window is closed in a finally block.
 */
using System.Reflection;
using System.Windows.Forms;
using JalteTix.Viewer;

namespace JalteTix.Tests;

/// <summary>The main window as Program starts it, pointed at the stand-in through its settings file.</summary>
public class MainWindowTests
{
    private static MainForm Open(string digits, string? token, string accessPassword = "")
    {
        // The settings file's directory is created first, since WriteAllText does not create it.
        // Incoming password access is switched on only when a password is given.
        var file = SettingsAndTreeTests.FreshDataHome();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new
        {
            DefaultHubUrl = TestEnv.Hub,
            LocalSessionDigits = digits,
            LocalHostAccessPassword = accessPassword,
            AllowAccessPasswordForIncoming = accessPassword.Length > 0,
        }));
        // The form is built, prepared and shown on the UI thread because WinForms controls belong
        // to the thread that creates them.
        return TestEnv.OnUi(() =>
        {
            var f = new MainForm();
            if (token is null)
                f.InitialSessionChromeNoSavedToken();
            else
            {
                f.PrepAutoLoginFromSavedCredentials();
                f.BeginLeanApiAfterFirstShown(token, TestEnv.Api, TestEnv.Email);
            }

            f.Show();
            return f;
        });
    }

    private static void Close(Form f) => TestEnv.OnUi(() => { f.Close(); return 0; });

    /// <summary>
    /// Walks every descendant control depth-first, not only direct children, so nested panels are
    /// searched too.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>
    /// First throws when no control matches, which fails the test at once.
    /// </summary>
    private static T Find<T>(Form f, Func<T, bool> match) where T : Control =>
        TestEnv.OnUi(() => All(f).OfType<T>().First(match));

    /// <summary>
    /// Only second-level nodes (the children of top-level nodes) are searched, and they match by
    /// substring.
    /// </summary>
    private static bool TreeHas(TreeView tree, string text) =>
        TestEnv.OnUi(() => tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).Any(n => n.Text.Contains(text)));

    [Fact]
    public async Task Collapse_while_signed_in_opens_the_list_beside_the_window_and_it_follows()
    {
        var f = Open(TestEnv.NewDigits(), await TestEnv.LoginAsync());
        try
        {
            // The label is matched whether it already shows the email or still shows the
            // signing-in text. It must end up as the email, "  ·  ", and the company's legal name.
            var user = Find<Label>(f, l => l.Text.Contains(TestEnv.Email) || l.Text == "Oturum açılıyor…");
            Assert.True(await TestEnv.WaitUntil(() => TestEnv.OnUi(() => user.Text) == TestEnv.Email + "  ·  Anadolu Bilişim Hizmetleri A.Ş."));
            TestEnv.OnUi(() => { Find<Button>(f, b => b.Text == "Daralt").PerformClick(); return 0; });

            // Collapsing must open exactly one machine-list window, placed with its left edge on
            // the main window's right edge.
            var list = TestEnv.OnUi(() => Application.OpenForms.OfType<ViewerMachineListForm>().Single());
            Assert.True(TestEnv.OnUi(() => list.Visible));
            Assert.Equal(TestEnv.OnUi(() => f.Right), TestEnv.OnUi(() => list.Left));
            // The position is read again right after the 40 px move, with no wait, so the list has
            // to follow during the move itself.
            TestEnv.OnUi(() => f.Left += 40);
            Assert.Equal(TestEnv.OnUi(() => f.Right), TestEnv.OnUi(() => list.Left));
        }
        finally
        {
            Close(f);
        }
    }

    [Fact]
    public async Task The_revocation_check_ticks_on_the_window_thread()
    {
        var f = Open(TestEnv.NewDigits(), await TestEnv.LoginAsync());
        try
        {
            // The timer is created only after sign-in, so the test waits until the private field
            // is non-null.
            var field = typeof(MainForm).GetField("_sessionValidTimer", BindingFlags.NonPublic | BindingFlags.Instance)!;
            System.Windows.Forms.Timer? timer = null;
            Assert.True(await TestEnv.WaitUntil(() => (timer = TestEnv.OnUi(() => (System.Windows.Forms.Timer?)field.GetValue(f))) is not null));
            // The 60 s interval is shortened; a timer started off the window thread never ticks.
            var ticked = false;
            TestEnv.OnUi(() =>
            {
                timer!.Tick += (_, _) => ticked = true;
                timer.Interval = 100;
                return 0;
            });
            // Five seconds leaves a wide margin over the 100 ms interval.
            Assert.True(await TestEnv.WaitUntil(() => ticked, 5));
        }
        finally
        {
            Close(f);
        }
    }

    [Fact]
    public async Task A_refusal_stays_in_the_status_while_the_share_runs()
    {
        var f = Open(TestEnv.NewDigits(), null);
        try
        {
            // The status labels are collected once; their text is read again later.
            var status = TestEnv.OnUi(() => All(f).OfType<StatusStrip>().SelectMany(s => s.Items.OfType<ToolStripStatusLabel>()).ToList());
            Assert.True(await TestEnv.WaitUntil(() => TestEnv.OnUi(() => status.Any(l => l.Text.StartsWith("Yerel paylaşım: sunucuya ID ile kayıtlı")))));
            TestEnv.OnUi(() =>
            {
                // The partner id "123" is rejected, and the refusal text must still be in a status
                // label after the delay instead of being overwritten by the share's status
                // updates.
                f.SetPartnerSessionDigitsFromList("123");
                Find<Button>(f, b => b.Text == "Bağlantı kur").PerformClick();
                return 0;
            });
            // Well past the share's 500 ms status tick.
            await Task.Delay(1500);
            Assert.Contains(TestEnv.OnUi(() => status.Select(l => l.Text).ToList()), t => t == "Karşı oturum ID girin.");
        }
        finally
        {
            Close(f);
        }
    }

    [Fact]
    public void Rename_dialog_shows_the_machine_above_the_hint_and_the_name_box()
    {
        var tops = TestEnv.OnUi(() =>
        {
            // The dialog is shown so that layout has run, and the using block disposes it once the
            // three Top values are read.
            using var d = new ViewerMachineFriendlyNameForm("222333444-KASA-PC", "Kasa");
            d.Show();
            var labels = All(d).OfType<Label>().ToList();
            return new[]
            {
                labels.Single(l => l.Text.StartsWith("Makine:")).Top,
                labels.Single(l => l.Text.StartsWith("Listede görünecek ad")).Top,
                All(d).OfType<TextBox>().Single().Top,
            };
        });
        // The tops must already be in ascending order: machine label, then hint label, then name
        // box.
        Assert.Equal(tops.OrderBy(t => t), tops);
    }

    [Fact]
    public async Task A_directory_change_elsewhere_refreshes_the_list_at_once()
    {
        var token = await TestEnv.LoginAsync();
        var f = Open(TestEnv.NewDigits(), token);
        try
        {
            var tree = Find<TreeView>(f, _ => true);
            var user = Find<Label>(f, l => l.Text.Contains(TestEnv.Email) || l.Text == "Oturum açılıyor…");
            Assert.True(await TestEnv.WaitUntil(() => TestEnv.OnUi(() => user.Text).Contains(TestEnv.Email)));
            await Task.Delay(1000);
            var digits = TestEnv.NewDigits();
            using var other = new RemoteApiClient(TestEnv.Api, token);
            // A heartbeat from a second client under the same token registers a new machine for
            // the company, and that machine must appear in the open window's tree within 10
            // seconds.
            await other.SendHeartbeatAsync(null, "elsewhere-" + digits, digits);
            // Well inside the 90 s fallback timer: only MachineDirectoryChanged can bring it this fast.
            Assert.True(await TestEnv.WaitUntil(() => TreeHas(tree, digits), 10));
        }
        finally
        {
            Close(f);
        }
    }

    [Fact]
    public async Task The_right_access_password_is_let_in_without_asking()
    {
        var digits = TestEnv.NewDigits();
        var f = Open(digits, null, "Gizli9");
        // The viewer is disposed at the end of the method, after the finally block has closed the
        // window.
        await using var viewer = new ViewerHubClient();
        try
        {
            Assert.True(await TestEnv.WaitUntil(() =>
                ViewerHubClient.PreviewRemoteSessionConnectAsync(TestEnv.Hub, digits, "v", null).GetAwaiter().GetResult() is { Online: true, AllowAccessPasswordPrompt: true }));
            // The host was started with "Gizli9" and incoming password access on, so a full
            // connect with that password succeeds without any approval step.
            Assert.True(await viewer.ConnectAsync(TestEnv.Hub, digits, "Gizli9", "Test", "v", null, requestPermissionOnly: false));
        }
        finally
        {
            Close(f);
        }
    }

    [Fact]
    public async Task Cancelling_the_end_note_keeps_the_session_and_saving_it_closes_the_window()
    {
        var token = await TestEnv.LoginAsync();
        var digits = TestEnv.NewDigits();
        var f = Open(digits, token, "Gizli9");
        try
        {
            var viewer = new ViewerHubClient();
            Assert.True(await TestEnv.WaitUntil(() =>
                ViewerHubClient.PreviewRemoteSessionConnectAsync(TestEnv.Hub, digits, "v", null).GetAwaiter().GetResult().Online));
            Assert.True(await viewer.ConnectAsync(TestEnv.Hub, digits, "Gizli9", "Test", "v", token, requestPermissionOnly: false));
            // The remote desktop form is built on the UI thread around the already connected
            // viewer and the sign-in token.
            var remote = TestEnv.OnUi(() =>
            {
                var r = new RemoteDesktopForm(f, viewer, digits, "Test", true, TestEnv.Api, token);
                r.Show();
                return r;
            });
            var connected = typeof(RemoteDesktopForm).GetField("_connected", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // Cancel runs first, then OK. Each round clicks the close button and waits for the
            // end-note dialog. Setting DialogResult on that modal dialog closes it with that
            // result.
            foreach (var result in new[] { DialogResult.Cancel, DialogResult.OK })
            {
                TestEnv.OnUi(() => { Find<Button>(remote, b => b.Text == "Oturumu kapat").PerformClick(); return 0; });
                SessionEndNoteForm? note = null;
                Assert.True(await TestEnv.WaitUntil(() => (note = TestEnv.OnUi(() => Application.OpenForms.OfType<SessionEndNoteForm>().FirstOrDefault())) is not null));
                TestEnv.OnUi(() => note!.DialogResult = result);
                if (result == DialogResult.Cancel)
                {
                    // After Cancel, the remote form must still exist and _connected must still be
                    // true half a second later.
                    await Task.Delay(500);
                    Assert.True(TestEnv.OnUi(() => !remote.IsDisposed && (bool)connected.GetValue(remote)!));
                }
            }

            // After OK, the remote form must get disposed, which means the session was closed.
            Assert.True(await TestEnv.WaitUntil(() => TestEnv.OnUi(() => remote.IsDisposed)));
        }
        finally
        {
            Close(f);
        }
    }
}
