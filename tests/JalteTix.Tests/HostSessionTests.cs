/*
 * Brings up a real AgentHost on the Windows desktop backend and a ViewerHubClient, both on the hub
 * at TestEnv.Hub. xUnit builds a new instance for each test, so each test gets a fresh session id
 * and its own host: InitializeAsync starts the host and DisposeAsync stops it. The host's request
 * handler records the label and secret it was shown, then answers with _approve. Each test makes
 * viewer calls and then polls with TestEnv.WaitUntil for the effect on the sharing side. The
 * effects checked are the cursor, the SendInput log, desktop files, the clipboard, or session rows
 * read back through the API.
 */
using System.Windows.Forms;
using JalteTix.Agent.Backend.Windows;
using JalteTix.AgentCore;
using JalteTix.Viewer;

namespace JalteTix.Tests;

/// <summary>A viewer (ViewerHubClient) and the embedded host (AgentHost over the desktop backend) meeting on the stand-in hub.</summary>
public class HostSessionTests : IAsyncLifetime
{
    private readonly AgentHost _host;
    private readonly ViewerHubClient _viewer = new();
    private readonly string _sid = TestEnv.NewDigits();
    /// <summary>
    /// The handler reads this when the request arrives, so a test that sets it to false before
    /// ConnectAsync gets a refusal.
    /// </summary>
    private bool _approve = true;
    /// <summary>
    /// Stays null when the viewer connects in permission-only mode without a secret.
    /// </summary>
    private string? _secretSeen;
    private string? _labelSeen;

    public HostSessionTests()
    {
        // The log callbacks are no-ops. The backend's UI work runs on TestEnv.Ui through the
        // WinForms scheduler.
        var backend = new WindowsDesktopBackend(new WinFormsUiScheduler(TestEnv.Ui), _ => { });
        _host = new AgentHost(_ => { }, backend);
        _host.IncomingRemoteAccessRequest += (id, label, secret) =>
        {
            _secretSeen = secret;
            _labelSeen = label;
            // The answer is sent fire-and-forget from inside the event handler, without being
            // awaited.
            _ = _host.RespondRemoteAccessRequestAsync(id, _approve);
        };
    }

    /// <summary>
    /// Every test starts with a host registered under _sid with the access password "Parola1".
    /// Second_host_cannot_take_a_live_id and the password test depend on that registration.
    /// </summary>
    public Task InitializeAsync() =>
        _host.StartAsync(TestEnv.Hub, _sid, "Parola1", 5, 640, null, CancellationToken.None, "host-" + _sid, true);

    public async Task DisposeAsync()
    {
        // Host_stop_ends_the_session_for_the_viewer has already stopped the host by this point, so
        // StopAsync must tolerate a second call for that test to pass.
        await _viewer.DisposeAsync();
        await _host.StopAsync();
    }

    /// <summary>
    /// Defaults are no secret, permission-only mode and no sign-in token. The label "Test izleyici"
    /// is what Rejected_request_does_not_connect expects the host to see.
    /// </summary>
    private Task<bool> ConnectAsync(string secret = "", bool permissionOnly = true, string? token = null) =>
        _viewer.ConnectAsync(TestEnv.Hub, _sid, secret, "Test izleyici", "viewer-" + _sid, token, permissionOnly);

    [Fact]
    public async Task Approved_request_streams_the_screen_and_moves_the_pointer_to_the_mapped_desktop_point()
    {
        var size = (W: 0, H: 0);
        byte[]? frame = null;
        _viewer.ScreenSize += (w, h) => size = (w, h);
        _viewer.ScreenFrame += (jpg, _) => frame = jpg;

        Assert.True(await ConnectAsync());
        // A permission-only connect without a secret hands the host a null secret.
        Assert.Null(_secretSeen);
        Assert.True(await TestEnv.WaitUntil(() => frame is not null && size.W > 0));
        // FF D8 is the JPEG start-of-image marker, so the frame must be a JPEG.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, frame!.Take(2));

        var desk = SystemInformation.VirtualScreen;
        // The move is given in frame coordinates, and the host scales it onto the virtual screen.
        // For example, a 1280x720 frame over a 2560x1440 desktop at origin 0,0 maps 640,180 to
        // 1280,360. The long cast keeps the product from overflowing int.
        await _viewer.SendMouseMoveAsync(size.W / 2, size.H / 4);
        var expected = new System.Drawing.Point(desk.X + (int)((long)(size.W / 2) * desk.Width / size.W), desk.Y + (int)((long)(size.H / 4) * desk.Height / size.H));
        Assert.True(await TestEnv.WaitUntil(() => TestEnv.OnUi(() => Cursor.Position) == expected), "cursor at " + TestEnv.OnUi(() => Cursor.Position));
    }

    [Fact]
    public async Task Rejected_request_does_not_connect()
    {
        _approve = false;
        var asked = System.Diagnostics.Stopwatch.StartNew();
        // A refusal makes ConnectAsync return false rather than throw.
        Assert.False(await ConnectAsync());
        // The host saw the request, and the answer came well before the server's 120 s approval timeout.
        Assert.Equal("Test izleyici", _labelSeen);
        Assert.True(asked.Elapsed < TimeSpan.FromSeconds(30), "answered after " + asked.Elapsed);
    }

    [Fact]
    public async Task Keys_characters_clicks_and_wheel_steps_reach_the_sharing_side_as_SendInput()
    {
        // stubs/user32 appends one line per input to this file.
        var log = Path.Combine(Path.GetTempPath(), "sendinput-" + _sid + ".log");
        // The variable is set for the whole process. The finally block clears it and deletes the
        // log so that later tests write no lines there.
        Environment.SetEnvironmentVariable("JALTETIX_SENDINPUT_LOG", log);
        try
        {
            Assert.True(await ConnectAsync());
            // Left arrow gives KEYEVENTF_EXTENDEDKEY (0x1) on press and adds KEYUP (0x2) on
            // release. 'ş' is U+015F, sent as wScan 0x15f with KEYEVENTF_UNICODE (0x4). Button 2
            // becomes a right down/up (0x8, 0x10), and the wheel becomes MOUSEEVENTF_WHEEL (0x800)
            // with mouseData -120.
            await _viewer.SendKeyEventAsync(0x25, true); // left arrow: an extended key
            await _viewer.SendKeyEventAsync(0x25, false);
            await _viewer.SendUnicodeTypeCharAsync('ş');
            await _viewer.SendMouseButtonAsync(2, true);
            await _viewer.SendMouseButtonAsync(2, false);
            await _viewer.SendMouseWheelAsync(-120);
            var expected = new[]
            {
                "keyboard wVk=0x25 wScan=0x0 dwFlags=0x1",
                "keyboard wVk=0x25 wScan=0x0 dwFlags=0x3",
                "keyboard wVk=0x0 wScan=0x15f dwFlags=0x4",
                "keyboard wVk=0x0 wScan=0x15f dwFlags=0x6",
                "mouse dx=0 dy=0 mouseData=0 dwFlags=0x8",
                "mouse dx=0 dy=0 mouseData=0 dwFlags=0x10",
                "mouse dx=0 dy=0 mouseData=-120 dwFlags=0x800",
            };
            string[] lines = Array.Empty<string>();
            // Polling stops early on an exact match or once too many lines exist. While the file
            // is missing, the last lines read are kept. The Assert.Equal that follows shows the
            // full difference on failure.
            await TestEnv.WaitUntil(() => (lines = File.Exists(log) ? File.ReadAllLines(log) : lines).Length > expected.Length || lines.SequenceEqual(expected));
            Assert.Equal(expected, lines);
        }
        finally
        {
            Environment.SetEnvironmentVariable("JALTETIX_SENDINPUT_LOG", null);
            File.Delete(log);
        }
    }

    [Fact]
    public async Task A_dropped_connection_comes_back_and_joins_the_session_again()
    {
        // The relay forwards to the API port. The viewer connects through it rather than through
        // TestEnv.Hub, so DropAll cuts only this viewer's connection and forces a reconnect.
        using var relay = new TcpRelay(new Uri(TestEnv.Api).Port);
        var back = false;
        _viewer.Reconnected += () => back = true;
        Assert.True(await _viewer.ConnectAsync($"http://127.0.0.1:{relay.Port}/remoteHub", _sid, "", "Test izleyici", "viewer-" + _sid, null, true));
        relay.DropAll();
        // Reconnecting is given up to 30 seconds.
        Assert.True(await TestEnv.WaitUntil(() => back, 30));
    }

    [Fact]
    public async Task Access_password_is_checked_before_the_host_is_asked()
    {
        // The preview must report the host as online and allow a password prompt, because
        // InitializeAsync registered a password with the last StartAsync argument true.
        var preview = await ViewerHubClient.PreviewRemoteSessionConnectAsync(TestEnv.Hub, _sid, "v", null);
        Assert.True(preview.Online);
        Assert.True(preview.AllowAccessPasswordPrompt);
        Assert.False((await ViewerHubClient.VerifyRemoteAccessSecretAsync(TestEnv.Hub, _sid, "yanlış", "v", null)).Ok);
        Assert.True((await ViewerHubClient.VerifyRemoteAccessSecretAsync(TestEnv.Hub, _sid, "Parola1", "v", null)).Ok);
        // In full mode a wrong password fails to connect and the right one succeeds. The host sees
        // the password both as the request's secret and as ConnectionSecret.
        Assert.False(await ConnectAsync("yanlış", permissionOnly: false));
        Assert.True(await ConnectAsync("Parola1", permissionOnly: false));
        Assert.Equal("Parola1", _secretSeen);
        Assert.Equal("Parola1", _host.ConnectionSecret);

        // A freshly drawn id has no host registered, so the preview reports it offline.
        var offline = await ViewerHubClient.PreviewRemoteSessionConnectAsync(TestEnv.Hub, TestEnv.NewDigits(), "v", null);
        Assert.False(offline.Online);
    }

    [Fact]
    public async Task Second_host_cannot_take_a_live_id()
    {
        var other = new AgentHost(_ => { }, new WindowsDesktopBackend(new WinFormsUiScheduler(TestEnv.Ui), _ => { }));
        // Starting a second host on the same live id must throw InvalidOperationException and
        // leave that host not running.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            other.StartAsync(TestEnv.Hub, _sid, null, 5, 640, null, CancellationToken.None, "other", false));
        Assert.False(other.IsRunning);
    }

    [Fact]
    public async Task Uploaded_file_lands_on_the_sharing_desktop_under_a_free_name()
    {
        Assert.True(await ConnectAsync());
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var name = "yukleme-" + _sid + ".txt";
        var src = Path.Combine(Path.GetTempPath(), name);
        File.WriteAllText(src, "merhaba dünya");
        Directory.CreateDirectory(desktop);
        // A file with the same name already on the desktop forces the upload to take the " (2)"
        // name. The original content "eski" must stay untouched.
        File.WriteAllText(Path.Combine(desktop, name), "eski");
        var arrived = Path.Combine(desktop, "yukleme-" + _sid + " (2).txt");
        try
        {
            Assert.True(await _viewer.SendFileToAgentAsync(src, null));
            Assert.True(await TestEnv.WaitUntil(() => File.Exists(arrived) && File.ReadAllText(arrived) == "merhaba dünya"));
            Assert.Equal("eski", File.ReadAllText(Path.Combine(desktop, name)));
        }
        finally
        {
            File.Delete(Path.Combine(desktop, name));
            File.Delete(arrived);
        }
    }

    [Fact]
    public async Task Clipboard_text_goes_both_ways()
    {
        string? back = null;
        _viewer.RemoteClipboardText += t => back = t;
        Assert.True(await ConnectAsync());
        await _viewer.SendClipboardTextToAgentAsync("uzak pano " + _sid);
        // The clipboard read runs on the UI thread through TestEnv.OnUi.
        Assert.True(await TestEnv.WaitUntil(() => TestEnv.OnUi(Clipboard.GetText) == "uzak pano " + _sid));
        // The host does not echo what the viewer set; what is copied there comes back.
        await Task.Delay(2500);
        Assert.Null(back);
        // OnUi takes a function and returns its value, so lambdas that do something for its effect
        // return a dummy 0.
        TestEnv.OnUi(() => { Clipboard.SetText("yerel " + _sid); return 0; });
        Assert.True(await TestEnv.WaitUntil(() => back == "yerel " + _sid));
    }

    [Fact]
    public async Task Pasted_files_arrive_together_on_the_sharing_clipboard()
    {
        Assert.True(await ConnectAsync());
        // Two temp files are sent together. The test waits until the sharing clipboard's file-drop
        // list holds exactly two entries, then compares names and contents.
        var sources = new[] { "a", "b" }.Select(n => Path.Combine(Path.GetTempPath(), $"pano-{n}-{_sid}.txt")).ToArray();
        foreach (var f in sources)
            File.WriteAllText(f, "içerik " + f);
        string[] arrived = Array.Empty<string>();
        try
        {
            Assert.True(await _viewer.SendClipboardFilesToAgentAsync(sources, null));
            Assert.True(await TestEnv.WaitUntil(() =>
                (arrived = TestEnv.OnUi(() => Clipboard.GetFileDropList()?.Cast<string>().ToArray() ?? Array.Empty<string>())).Length == 2));
            Assert.Equal(sources.Select(Path.GetFileName), arrived.Select(Path.GetFileName));
            Assert.Equal(sources.Select(File.ReadAllText), arrived.Select(File.ReadAllText));
        }
        finally
        {
            // Only the copies that arrived are deleted here.
            foreach (var f in arrived)
                File.Delete(f);
        }
    }

    [Fact]
    public async Task Files_copied_on_the_sharing_side_come_back_in_chunks()
    {
        string? name = null;
        var received = new List<byte>();
        var done = false;
        _viewer.DownloadBegin += (_, n, _) => name = n;
        // The chunks are base64 strings. done becomes true at the first chunk flagged last, and |=
        // keeps it true.
        _viewer.DownloadChunk += (_, _, b64, last) =>
        {
            received.AddRange(Convert.FromBase64String(b64));
            done |= last;
        };
        Assert.True(await ConnectAsync());
        // The first clipboard read after a viewer joins is only the baseline.
        await Task.Delay(2500);
        var file = Path.Combine(Path.GetTempPath(), "indir-" + _sid + ".bin");
        // The 300,000 bytes hold the pattern 0..255 repeated, so any reordered or lost chunk
        // changes the reassembled bytes.
        File.WriteAllBytes(file, Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());
        TestEnv.OnUi(() =>
        {
            Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { file });
            return 0;
        });
        Assert.True(await TestEnv.WaitUntil(() => done));
        Assert.Equal(Path.GetFileName(file), name);
        Assert.Equal(File.ReadAllBytes(file), received.ToArray());
    }

    [Fact]
    public async Task Input_lock_comes_back_not_applied()
    {
        string? notApplied = null;
        _viewer.LocalPhysicalInputBlockNotApplied += m => notApplied = m;
        Assert.True(await ConnectAsync());
        // The request itself must succeed (true), while the host must still report back a
        // non-empty reason why the block was not applied.
        Assert.True(await _viewer.SendSetLocalPhysicalInputBlockedAsync(true));
        Assert.True(await TestEnv.WaitUntil(() => !string.IsNullOrEmpty(notApplied)));
    }

    [Fact]
    public async Task Host_stop_ends_the_session_for_the_viewer()
    {
        var ended = false;
        _viewer.SessionTerminatedByHost += () => ended = true;
        Assert.True(await ConnectAsync());
        // Stopping the host must end its running state and raise SessionTerminatedByHost on the
        // connected viewer.
        await _host.StopAsync();
        Assert.False(_host.IsRunning);
        Assert.True(await TestEnv.WaitUntil(() => ended));
    }

    [Fact]
    public async Task Signed_in_session_is_logged_with_its_note()
    {
        // Connecting with a sign-in token makes the session get logged, and the row id arrives
        // through ConnectionSessionLogged. The test then submits the end note and polls the user's
        // sessions through the API until that row carries the note.
        var token = await TestEnv.LoginAsync();
        long row = 0;
        _viewer.ConnectionSessionLogged += (id, _) => row = id;
        Assert.True(await ConnectAsync(token: token));
        Assert.True(await TestEnv.WaitUntil(() => row > 0));
        var note = "not " + _sid;
        Assert.True(await _viewer.SubmitConnectionSessionEndAsync(note));
        using var api = new RemoteApiClient(TestEnv.Api, token);
        Assert.True(await TestEnv.WaitUntil(() =>
        {
            // WaitUntil takes a synchronous predicate, so the call blocks here. Each poll's
            // JsonDocument is disposed.
            using var mine = api.GetMySessionsAsync().GetAwaiter().GetResult();
            return mine!.RootElement.EnumerateArray().Any(s => s.GetProperty("id").GetInt64() == row && s.GetProperty("note").GetString() == note);
        }));
    }
}
