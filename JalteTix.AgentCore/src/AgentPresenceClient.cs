/*
 * Sends authenticated HTTP presence calls to the server API: a heartbeat POST and a lookup of the
 * last session digits for a machine key. Both share one HttpClient whose base address, bearer
 * token and timeout are set once in the constructor. Dispose releases that client, so no call may
 * follow it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace JalteTix.AgentCore;

/// <summary>Periyodik HTTP presence (SignalR /remoteHub ile çakışmaz; isterse konsol / tray kullanabilir).</summary>
public sealed class AgentPresenceClient : IDisposable
{
    private readonly HttpClient _http;

    public AgentPresenceClient(string apiBaseUrl, string jwtToken)
    {
        var baseUrl = apiBaseUrl.TrimEnd('/') + "/";
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl)
        };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwtToken);
        // Applies to each request; a call that runs past 30 seconds throws instead of returning.
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public void Dispose() => _http.Dispose();

    public async Task SendHeartbeatAsync(
        int? customerId,
        string stableMachineKey,
        string? lastSessionDigits,
        CancellationToken ct = default)
    {
        // Null when the entry assembly or its version is unavailable, and then sent as JSON null.
        var assemblyVer = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        // The anonymous object's property names become the JSON field names. clientInfo is always
        // null and isConnected is always true.
        var body = new
        {
            stableMachineKey,
            customerId,
            lastSessionDigits,
            machineName = Environment.MachineName,
            agentVersion = assemblyVer,
            clientInfo = (string?)null,
            isConnected = true
        };
        using var res = await _http.PostAsJsonAsync("api/presence/heartbeat", body, ct).ConfigureAwait(false);
        // Any non-success status throws HttpRequestException, whereas the session lookup returns
        // null instead.
        res.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Panelde geçmiş oturum kimliği varsa ajan bunu yanıtlayarak aynı sohbet yaşamına girer (Windows servis / istemci).
    /// Başarısız yanıtta veya alan yoksa null.
    /// </summary>
    public async Task<string?> TryGetConnectionSessionDigitsAsync(string stableMachineKey, CancellationToken ct = default)
    {
        // A null or blank key returns null without any request.
        var mk = (stableMachineKey ?? "").Trim();
        if (mk.Length == 0)
            return null;
        // Escaped so characters such as '&' or spaces cannot break the query string.
        var q = Uri.EscapeDataString(mk);
        using var res = await _http.GetAsync($"api/presence/connection-session?stableMachineKey={q}", ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            return null;
        using var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        // A missing field or a non-string value such as JSON null or a number yields null. Network
        // errors and invalid JSON still throw.
        if (!doc.RootElement.TryGetProperty("lastSessionDigits", out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        var s = el.GetString();

        // Whitespace-only digits count as absent.
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
