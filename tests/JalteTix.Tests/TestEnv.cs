using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using JalteTix.Viewer;

namespace JalteTix.Tests;

/// <summary>The stand-in server the README's test command starts, and one WinForms UI thread for the whole run.</summary>
internal static class TestEnv
{
    public static string Api =>
        Environment.GetEnvironmentVariable("JALTETIX_TEST_SERVER")?.TrimEnd('/')
        ?? throw new InvalidOperationException("JALTETIX_TEST_SERVER is not set: run tests/run.sh.");

    public static string Hub => Api + "/remoteHub";

    public const string Email = "ayse.yilmaz@anadolubilisim.com.tr";
    public const string Password = "Ayse.1234";

    public static async Task<string> LoginAsync()
    {
        var (token, _, error) = await RemoteApiClient.LoginAsync(Api, Email, Password);
        Assert.Null(error);
        return token!;
    }

    public static string NewDigits() => new Random(Guid.NewGuid().GetHashCode()).Next(100_000_000, 999_999_999).ToString();

    private static readonly Lazy<Control> UiControl = new(() =>
    {
        Control? c = null;
        Exception? failed = null;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            try
            {
                c = new Control();
                c.CreateControl();
            }
            catch (Exception ex)
            {
                // Mono now and then cannot open the X display here; the run then fails at once instead of hanging.
                failed = ex;
            }

            ready.Set();
            if (failed is null)
                Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return failed is null ? c! : throw new InvalidOperationException("The test UI thread did not start.", failed);
    });

    /// <summary>A control on the UI thread, for WinFormsUiScheduler.</summary>
    public static Control Ui => UiControl.Value;

    public static T OnUi<T>(Func<T> f) => (T)Ui.Invoke(f);

    /// <summary>Polls until the condition holds or the time is up.</summary>
    public static async Task<bool> WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (condition())
                return true;
            await Task.Delay(100);
        }

        return condition();
    }
}

/// <summary>Forwards loopback connections to the stand-in and can cut all of them at once, as a network drop would.</summary>
internal sealed class TcpRelay : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<TcpClient> _open = new();

    public TcpRelay(int targetPort)
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient a;
                try
                {
                    a = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var b = new TcpClient();
                await b.ConnectAsync(IPAddress.Loopback, targetPort);
                lock (_open)
                    _open.AddRange(new[] { a, b });
                _ = a.GetStream().CopyToAsync(b.GetStream()).ContinueWith(_ => b.Close());
                _ = b.GetStream().CopyToAsync(a.GetStream()).ContinueWith(_ => a.Close());
            }
        });
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void DropAll()
    {
        lock (_open)
        {
            foreach (var c in _open)
                c.Close();
            _open.Clear();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        DropAll();
    }
}
