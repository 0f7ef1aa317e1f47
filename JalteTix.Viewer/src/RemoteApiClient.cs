/*
 * Wraps the Viewer's HTTP calls to a REST backend. Static helpers build a short-lived HttpClient
 * for calls made before an instance exists (login, the session-minute cap) and read claims from a
 * JWT locally. Instances share one HttpClient with a fixed base address and Bearer header for
 * heartbeats, remote-session start and end, notes, auth checks, catalog reads and customer or
 * machine edits. Responses are read with JsonDocument; most methods turn a non-success status or a
 * missing field into null, false or an error string, while TryReadErrorAsync extracts server error
 * text with a status-based fallback.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTix.Viewer;

/// <summary>JWT ile seans başlat/bitir, presence heartbeat ve katalog istekleri.</summary>
internal sealed class RemoteApiClient : IDisposable
{
    /// <summary>
    /// Created once per instance and released by Dispose; every instance call shares its base
    /// address, Bearer header and 35-second timeout.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>Oturum açarken verilen JWT (Viewer API istekleri).</summary>
    public string JwtToken { get; }

    public RemoteApiClient(string apiBaseUrl, string jwtToken)
    {
        // The trimmed token is what goes into the Authorization header and what
        // TryCreateCustomerAsync later decodes for companyId.
        JwtToken = jwtToken.Trim();
        var baseUri = apiBaseUrl.TrimEnd('/') + "/";
        _http = new HttpClient { BaseAddress = new Uri(baseUri) };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", JwtToken);
        _http.Timeout = TimeSpan.FromSeconds(35);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>Abonelik seans tavanı (dakika); token opsiyonel. Hata / eksik alanda null.</summary>
    public static async Task<int?> TryGetMaxRemoteSessionMinutesAsync(string apiBaseUrl, string? bearerJwt, CancellationToken ct = default)
    {
        // A null or blank base URL returns null before any HttpClient is created.
        var baseTrim = (apiBaseUrl ?? "").Trim();
        if (baseTrim.Length == 0)
            return null;

        var baseUri = baseTrim.TrimEnd('/') + "/";
        using var http = new HttpClient { BaseAddress = new Uri(baseUri) };
        http.Timeout = TimeSpan.FromSeconds(10);
        // The token is optional: the header is added only for a non-blank value, so the request
        // can be sent anonymously.
        if (!string.IsNullOrWhiteSpace(bearerJwt))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerJwt.Trim());
        using var res = await http.GetAsync("api/remote-control/max-session-minutes", ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            return null;
        using var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        // Only a JSON number counts; a string such as "30", a null or a missing property all yield
        // null.
        if (!doc.RootElement.TryGetProperty("maxSessionMinutes", out var mm) || mm.ValueKind != JsonValueKind.Number)
            return null;
        return mm.GetInt32();
    }

    /// <summary>
    /// On success Token holds the JWT and Error is null; on failure Token and Email are null and
    /// Error carries the server text or a default message.
    /// </summary>
    public static async Task<(string? Token, string? Email, string? Error)> LoginAsync(
        string apiBaseUrl,
        string email,
        string password,
        CancellationToken ct = default)
    {
        var baseUri = apiBaseUrl.TrimEnd('/') + "/";
        using var http = new HttpClient { BaseAddress = new Uri(baseUri) };
        http.Timeout = TimeSpan.FromSeconds(25);
        using var res = await http.PostAsJsonAsync("api/auth/login", new { email, password }, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            var err = await TryReadErrorAsync(res).ConfigureAwait(false);
            // The default message applies when TryReadErrorAsync yields null, which happens for
            // non-success codes below 400 when the body has no usable error field.
            return (null, null, err ?? "Giriş başarısız.");
        }

        using var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var root = doc.RootElement;
        var token = root.TryGetProperty("token", out var tEl) ? tEl.GetString() : null;
        var em = root.TryGetProperty("email", out var eEl) ? eEl.GetString() : null;
        // A 2xx response without a non-empty "token" still returns an error, so callers can test
        // Error alone.
        return (token, em, string.IsNullOrEmpty(token) ? "Token alınamadı." : null);
    }

    /// <summary>
    /// Looks for a string "error", then "title", then "detail" (the ProblemDetails fields); an
    /// empty or non-JSON body, or a body without these fields, ends in the status-code fallback.
    /// </summary>
    private static async Task<string?> TryReadErrorAsync(HttpResponseMessage res)
    {
        try
        {
            using var s = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(s).ConfigureAwait(false);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString();
            if (root.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String)
                return t.GetString();
            if (root.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String)
                return d.GetString();
        }
        catch
        {
            /* ignore */
        }

        return HttpStatusFallback(res);
    }

    /// <summary>
    /// Known codes get fixed Turkish messages; any other code of 400 or more becomes "HTTP {code}",
    /// e.g. 500 gives "HTTP 500"; below 400 the result is null so the caller's own default message
    /// is used.
    /// </summary>
    private static string? HttpStatusFallback(HttpResponseMessage res) =>
        (int)res.StatusCode switch
        {
            401 => "Oturum geçersiz; yeniden giriş yapın.",
            403 => "Sunucu erişimi reddetti (403).",
            404 => "Kayıt bulunamadı (404).",
            405 => "HTTP 405 — sunucu bu isteği kabul etmiyor (Viewer güncel mi?).",
            409 => "Çakışma (409); aynı kod veya kayıt var.",
            var c when c >= 400 => $"HTTP {c}",
            _ => null,
        };

    /// <summary>
    /// Unlike most calls here, a non-success status throws HttpRequestException through
    /// EnsureSuccessStatusCode, so callers must catch it.
    /// </summary>
    public async Task SendHeartbeatAsync(int? customerId, string stableMachineKey, string? lastSessionDigits, CancellationToken ct = default)
    {
        // machineName is always sent as null, machineInfo is the OS version string, and
        // remoteClientVersion is the executing assembly's version, or null when it has none.
        var body = new
        {
            stableMachineKey,
            customerId,
            lastSessionDigits,
            machineInfo = Environment.OSVersion.ToString(),
            machineName = (string?)null,
            remoteClientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
        };
        using var res = await _http.PostAsJsonAsync("api/presence/heartbeat", body, ct).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
    }

    public async Task<string?> TryGetConnectionSessionDigitsAsync(string stableMachineKey, CancellationToken ct = default)
    {
        var sk = (stableMachineKey ?? "").Trim();
        if (sk.Length == 0)
            return null;
        // Escaping keeps a key containing characters such as '&', '+' or spaces intact as a single
        // query value.
        var q = Uri.EscapeDataString(sk);
        using var res = await _http.GetAsync($"api/presence/connection-session?stableMachineKey={q}", ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            return null;
        using var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        // Only a non-blank string is accepted and it is returned trimmed; a missing, non-string or
        // blank value gives null.
        if (!doc.RootElement.TryGetProperty("lastSessionDigits", out var ld) || ld.ValueKind != JsonValueKind.String)
            return null;
        var v = ld.GetString();
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    /// <summary>Seans başlat: erişim kodu ile makineyi bulur. Başarısızsa / parse edilemezse null.</summary>
    public async Task<RemoteSessionStartResult?> TryStartRemoteSessionAsync(string normalizedSessionDigits, CancellationToken ct = default)
    {
        // PostAsJsonAsync uses web defaults with camelCase naming, so SessionDigits and
        // LocalProcessId go out as "sessionDigits" and "localProcessId".
        var body = new
        {
            customerId = (long?)null,
            SessionDigits = normalizedSessionDigits,
            LocalProcessId = (string?)null,
        };
        using var res = await _http.PostAsJsonAsync("api/sessions/start", body, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            return null;
        using var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var root = doc.RootElement;

        // JsonElement property lookup is case-sensitive, so both spellings are tried; the first
        // one holding an Int64 wins, and if neither does the method returns null.
        foreach (var key in new[] { "sessionId", "SessionId" })
        {
            if (!root.TryGetProperty(key, out var idEl) || !idEl.TryGetInt64(out var raw))
                continue;

            // Defaults to true: only an explicit JSON false clears it, so a missing, null or
            // non-boolean targetHasCustomer leaves it true.
            var hasCust = true;
            if (root.TryGetProperty("targetHasCustomer", out var tg))
            {
                if (tg.ValueKind == JsonValueKind.False)
                    hasCust = false;
                else if (tg.ValueKind == JsonValueKind.True)
                    hasCust = true;
            }

            return new RemoteSessionStartResult(raw, hasCust);
        }

        return null;
    }

    /// <summary>Seans bitince API ile kapatır; 409 da başarı sayılır.</summary>
    public async Task<bool> EndRemoteSessionAsync(long sessionRowId, string? note, CancellationToken ct = default)
    {
        try
        {
            using var res = await _http
                .PostAsJsonAsync($"api/sessions/{sessionRowId}/end", new { note }, ct)
                .ConfigureAwait(false);
            // A 409 Conflict returns true just like any 2xx status; any exception, including
            // cancellation or a timeout, returns false.
            if (res.StatusCode == System.Net.HttpStatusCode.Conflict)
                return true;
            return res.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Kullanıcının seans listesi: <c>GET /api/sessions/mine</c>.</summary>
    public async Task<JsonDocument?> GetMySessionsAsync(CancellationToken ct = default)
    {
        // The returned JsonDocument belongs to the caller, who must dispose it; the response
        // itself is disposed when the method returns.
        using var res = await _http.GetAsync("api/sessions/mine", ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            return null;
        using var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>Tamamlanan seans için özet not.</summary>
    public async Task<bool> UpdateSessionNoteAsync(long sessionId, string? note, CancellationToken ct = default)
    {
        // Returns true only for a 2xx status; network failures propagate as exceptions.
        using var res = await _http.PutAsJsonAsync($"api/sessions/{sessionId}/note", new { note }, ct).ConfigureAwait(false);
        return res.IsSuccessStatusCode;
    }

    /// <summary>Oturum hâlâ geçerli mi; 401/403 farklı ele alınır.</summary>
    public async Task<RemoteAuthSessionState> CheckAuthSessionAsync(CancellationToken ct = default)
    {
        // Three outcomes: 2xx gives Valid, 401 or 403 gives RevokedOrDenied, and any other status
        // or exception gives Transient, so a network failure or timeout is never reported as a
        // revoked session.
        try
        {
#pragma warning disable CA1849
            using var res = await _http.GetAsync("api/auth/validate", ct).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
                return RemoteAuthSessionState.Valid;
            if (res.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return RemoteAuthSessionState.RevokedOrDenied;
            return RemoteAuthSessionState.Transient;
#pragma warning restore CA1849
        }
        catch
        {
            return RemoteAuthSessionState.Transient;
        }
    }

    /// <summary>
    /// Same contract as GetMySessionsAsync: null on a non-success status, otherwise a caller-owned
    /// JsonDocument.
    /// </summary>
    public async Task<JsonDocument?> GetMyTreeAsync(CancellationToken ct = default)
    {
        using var res = await _http.GetAsync("api/my/tree", ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            return null;
        using var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>Viewer gruplama için düz liste (<c>/api/my/catalog</c>). Başarısızsa boş listeler ve hata metni döner.</summary>
    public async Task<(IReadOnlyList<ViewerCatalogGroup> Groups, IReadOnlyList<ViewerCatalogCustomer> Customers, string? Error)> TryGetCatalogAsync(
        CancellationToken ct = default)
    {
        using var res = await _http.GetAsync("api/my/catalog", ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            var err = await TryReadErrorAsync(res).ConfigureAwait(false);
            // On failure both lists are empty and Error carries the server text or a default
            // message; on success Error is null.
            return ([], [], err ?? "Katalog alınamadı.");
        }

        using var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var root = doc.RootElement;
        var groups = new List<ViewerCatalogGroup>();
        if (root.TryGetProperty("groups", out var gArr) && gArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var g in gArr.EnumerateArray())
            {
                // Entries without an Int32 "id" are skipped; a missing or non-string name becomes
                // "".
                if (!g.TryGetProperty("id", out var idEl) || !idEl.TryGetInt32(out var id))
                    continue;
                var name = g.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String
                    ? nm.GetString() ?? "" : "";
                groups.Add(new ViewerCatalogGroup(id, name));
            }
        }

        var customers = new List<ViewerCatalogCustomer>();
        if (root.TryGetProperty("customers", out var cArr) && cArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in cArr.EnumerateArray())
            {
                if (!c.TryGetProperty("id", out var cidEl) || !cidEl.TryGetInt32(out var cid))
                    continue;
                // Customer name is trimmed and never null; code becomes null when missing,
                // non-string or blank.
                var cname = c.TryGetProperty("name", out var cn) && cn.ValueKind == JsonValueKind.String
                    ? (cn.GetString() ?? "").Trim() : "";
                string? ccode = null;
                if (c.TryGetProperty("code", out var coEl) && coEl.ValueKind == JsonValueKind.String)
                {
                    var s = coEl.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                        ccode = s.Trim();
                }

                int? cgrpId = null;
                // groupId is kept only when it is a JSON number that fits Int32: 7 gives 7, while
                // null or "7" gives null.
                if (c.TryGetProperty("groupId", out var grpEl) && grpEl.ValueKind == JsonValueKind.Number
                    && grpEl.TryGetInt32(out var gvl))
                    cgrpId = gvl;
                string? cgrpName = null;
                if (c.TryGetProperty("groupName", out var grpNm) && grpNm.ValueKind == JsonValueKind.String)
                {
                    var gnm = grpNm.GetString();
                    if (!string.IsNullOrWhiteSpace(gnm))
                        cgrpName = gnm.Trim();
                }
                customers.Add(new ViewerCatalogCustomer(cid, cname, ccode, cgrpId, cgrpName));
            }
        }

        return (groups, customers, null);
    }

    /// <summary>POST /api/my/customers — opsiyonel grupId. Başarısızsa abonelik/yetki kaynaklı hata metni.</summary>
    public async Task<(bool Ok, string? Error)> TryCreateCustomerAsync(
        string name,
        string? code,
        int? groupId = null,
        CancellationToken ct = default)
    {
        // The companyId claim is read from the stored token; when it exists it is added to the
        // body, otherwise the body carries no companyId property at all.
        var companyHint = TryGetCompanyIdFromJwt(JwtToken);
        // The object cast gives both anonymous types a common type so the conditional expression
        // compiles.
        var createCustomerJson = companyHint.HasValue
            ? (object)new { name, code, groupId, companyId = companyHint.Value }
            : new { name, code, groupId };

        var res = await _http.PostAsJsonAsync("api/my/customers", createCustomerJson, ct).ConfigureAwait(false);
        try
        {
            if (res.IsSuccessStatusCode)
                return (true, null);
            var err = await TryReadErrorAsync(res).ConfigureAwait(false);
            return (false, err ?? "Grup eklenemedi.");
        }
        finally
        {
            // The finally block disposes the response on both return paths, as a using declaration
            // would.
            res.Dispose();
        }
    }

    /// <summary>JWT gövdesindeki firma kimliği (<c>companyId</c>).</summary>
    public static int? TryGetCompanyIdFromJwt(string? jwt)
    {
        // Reads only the JWT payload, the second dot-separated segment; a blank token or one
        // without a dot returns null.
        if (string.IsNullOrWhiteSpace(jwt))
            return null;
        var parts = jwt.Split('.');
        if (parts.Length < 2)
            return null;

        // Base64url is turned into standard Base64 by mapping '-' to '+' and '_' to '/' and
        // restoring the stripped padding: a remainder of 2 adds "==" and 3 adds "=", so 22
        // characters become 24; a remainder of 1 is left for FromBase64String to reject.
        var b64 = parts[1].Replace('-', '+').Replace('_', '/');
        switch (b64.Length % 4)
        {
            case 2:
                b64 += "==";
                break;
            case 3:
                b64 += "=";
                break;
        }

        byte[] payloadBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(b64);
        }
        catch
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));
            if (!doc.RootElement.TryGetProperty("companyId", out var cidEl))
                return null;
            // Accepts a number or a numeric string: 42 and "42" both give 42, "abc" gives null,
            // and a non-integral number throws inside the try and gives null.
            if (cidEl.ValueKind == JsonValueKind.String)
                return int.TryParse(cidEl.GetString(), out var cidS) ? cidS : null;
            if (cidEl.ValueKind == JsonValueKind.Number)
                return cidEl.GetInt32();
        }
        catch
        {
            /* ignore */
        }

        return null;
    }

    /// <summary>JWT&apos;deki <c>companyLegalName</c> (varsa).</summary>
    public static string? TryGetCompanyLegalNameFromJwt(string? jwt)
    {
        // Decodes the payload the same way as TryGetCompanyIdFromJwt, but reads the
        // "companyLegalName" claim.
        if (string.IsNullOrWhiteSpace(jwt))
            return null;
        var parts = jwt.Split('.');
        if (parts.Length < 2)
            return null;

        var b64 = parts[1].Replace('-', '+').Replace('_', '/');
        switch (b64.Length % 4)
        {
            case 2:
                b64 += "==";
                break;
            case 3:
                b64 += "=";
                break;
        }

        byte[] payloadBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(b64);
        }
        catch
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));
            // Only a non-blank string claim is returned, trimmed; any decoding or parsing failure
            // gives null.
            if (!doc.RootElement.TryGetProperty("companyLegalName", out var ln) || ln.ValueKind != JsonValueKind.String)
                return null;
            var s = ln.GetString();
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }
        catch
        {
            return null;
        }
    }

    public async Task<(bool Ok, string? Error)> TryAssignMachineCustomerAsync(
        long machineId,
        int customerId,
        CancellationToken ct = default)
    {
        // Returns (true, null) on 2xx; otherwise the server's error text or a default message.
        using var res = await _http.PostAsJsonAsync($"api/my/machines/{machineId}/customer", new { customerId }, ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
            return (true, null);
        var err = await TryReadErrorAsync(res).ConfigureAwait(false);
        return (false, err ?? "Atama yapılamadı.");
    }

    public async Task<(bool Ok, string? Error)> TrySetMachineFriendlyNameAsync(
        long machineId,
        string? friendlyName,
        CancellationToken ct = default)
    {
        // A null friendlyName is sent as a JSON null.
        using var res = await _http.PostAsJsonAsync($"api/my/machines/{machineId}/friendly-name", new { friendlyName }, ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
            return (true, null);
        var err = await TryReadErrorAsync(res).ConfigureAwait(false);
        return (false, err ?? "Görünen ad güncellenemedi.");
    }
}
