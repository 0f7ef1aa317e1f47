using System.Windows.Forms;
using JalteTix.Viewer;

namespace JalteTix.Tests;

/// <summary>The main window as Program starts it, pointed at the stand-in through its settings file.</summary>
public class MainWindowTests
{
    private static MainForm Open(string digits, string? token, string accessPassword = "")
    {
        var file = SettingsAndTreeTests.FreshDataHome();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new
        {
            DefaultHubUrl = TestEnv.Hub,
            LocalSessionDigits = digits,
            LocalHostAccessPassword = accessPassword,
            AllowAccessPasswordForIncoming = accessPassword.Length > 0,
        }));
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

    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    private static T Find<T>(Form f, Func<T, bool> match) where T : Control =>
        TestEnv.OnUi(() => All(f).OfType<T>().First(match));

    private static bool TreeHas(TreeView tree, string text) =>
        TestEnv.OnUi(() => tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).Any(n => n.Text.Contains(text)));

    [Fact]
    public async Task Collapse_while_signed_in_opens_the_list_beside_the_window_and_it_follows()
    {
        var f = Open(TestEnv.NewDigits(), await TestEnv.LoginAsync());
        try
        {
            var user = Find<Label>(f, l => l.Text.Contains(TestEnv.Email) || l.Text == "Oturum açılıyor…");
            Assert.True(await TestEnv.WaitUntil(() => TestEnv.OnUi(() => user.Text) == TestEnv.Email + "  ·  Anadolu Bilişim Hizmetleri A.Ş."));
            TestEnv.OnUi(() => { Find<Button>(f, b => b.Text == "Daralt").PerformClick(); return 0; });

            var list = TestEnv.OnUi(() => Application.OpenForms.OfType<ViewerMachineListForm>().Single());
            Assert.True(TestEnv.OnUi(() => list.Visible));
            Assert.Equal(TestEnv.OnUi(() => f.Right), TestEnv.OnUi(() => list.Left));
            TestEnv.OnUi(() => f.Left += 40);
            Assert.Equal(TestEnv.OnUi(() => f.Right), TestEnv.OnUi(() => list.Left));
        }
        finally
        {
            Close(f);
        }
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
        await using var viewer = new ViewerHubClient();
        try
        {
            Assert.True(await TestEnv.WaitUntil(() =>
                ViewerHubClient.PreviewRemoteSessionConnectAsync(TestEnv.Hub, digits, "v", null).GetAwaiter().GetResult() is { Online: true, AllowAccessPasswordPrompt: true }));
            Assert.True(await viewer.ConnectAsync(TestEnv.Hub, digits, "Gizli9", "Test", "v", null, requestPermissionOnly: false));
        }
        finally
        {
            Close(f);
        }
    }
}
