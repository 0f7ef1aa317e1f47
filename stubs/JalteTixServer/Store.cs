// Stand-in for the program's server (not ours): in-memory accounts, directory, sessions and hub state.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace JalteTixServer;

public sealed class SeedUser
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public int CompanyId { get; set; }
    public string CompanyLegalName { get; set; } = "";
    public bool Active { get; set; } = true;
}

public sealed class SeedGroup
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int CompanyId { get; set; }
}

public sealed class SeedData
{
    public List<SeedUser> Users { get; set; } = [];
    public List<SeedGroup> Groups { get; set; } = [];
}

public sealed record TokenUser(string Email, int CompanyId, string CompanyLegalName);

public sealed class Machine
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public string StableKey { get; set; } = "";
    public string? MachineName { get; set; }
    public string? FriendlyName { get; set; }
    public string? LastSessionDigits { get; set; }
    public int? CustomerId { get; set; }
    public DateTime LastSeenUtc { get; set; }
}

public sealed class Customer
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public string Name { get; set; } = "";
    public string? Code { get; set; }
    public int? GroupId { get; set; }
}

public sealed class SessionRow
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public int CompanyId { get; set; }
    public string SessionDigits { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public string? Note { get; set; }
}

public sealed class HostConn
{
    public string ConnectionId { get; set; } = "";
    public string Sid { get; set; } = "";
    public string? Password { get; set; }
    public bool AllowPassword { get; set; }
    public string? StableKey { get; set; }
    public string? Label { get; set; }
    public int? CompanyId { get; set; }
}

public sealed class ViewerConn
{
    public string ConnectionId { get; set; } = "";
    public string Sid { get; set; } = "";
    public string Label { get; set; } = "";
    public CancellationTokenSource? TimeLimit { get; set; }
}

public sealed class PendingRequest
{
    public string Id { get; set; } = "";
    public string ViewerConnectionId { get; set; } = "";
    public string Sid { get; set; } = "";
    public string ViewerLabel { get; set; } = "";
    public CancellationTokenSource Timeout { get; } = new();
}

/// <summary>All server state; every field is read and written under <see cref="Gate"/>.</summary>
public sealed class Store(IWebHostEnvironment env, IConfiguration config,
    IHubContext<RemoteHub> remote, IHubContext<MachineDirectoryHub> directory)
{
    public readonly object Gate = new();

    // Accounts
    private readonly Dictionary<string, TokenUser> _tokens = new(StringComparer.Ordinal);
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    private SeedData _lastSeed = new();

    // Directory and sessions
    public readonly List<Machine> Machines = [];
    public readonly List<Customer> Customers = [];
    public readonly List<SessionRow> Sessions = [];
    public int NextMachineId = 1;
    public int NextCustomerId = 1;
    public long NextSessionId = 1;

    // /remoteHub
    public readonly Dictionary<string, HostConn> HostsBySid = new();
    public readonly Dictionary<string, HostConn> HostsByConnection = new();
    public readonly Dictionary<string, ViewerConn> Viewers = new();
    public readonly Dictionary<string, PendingRequest> Pending = new();
    public readonly Dictionary<string, (string Sid, string Label)> Approved = new();
    public readonly Dictionary<string, CancellationTokenSource> Grace = new();
    public readonly Dictionary<string, SessionRow> RowByConnection = new();

    public IHubContext<RemoteHub> Remote => remote;

    public int MaxSessionMinutes => config.GetValue<int>("MaxSessionMinutes");

    private static readonly JsonSerializerOptions SeedJson = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions TokenJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Reads seed.json afresh; a file that does not parse (mid-edit) keeps the last good copy.</summary>
    public SeedData Seed()
    {
        try
        {
            var text = File.ReadAllText(Path.Combine(env.ContentRootPath, "seed.json"));
            var seed = JsonSerializer.Deserialize<SeedData>(text, SeedJson) ?? new SeedData();
            lock (Gate)
                _lastSeed = seed;
            return seed;
        }
        catch (Exception)
        {
            lock (Gate)
                return _lastSeed;
        }
    }

    public string IssueToken(SeedUser user)
    {
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var header = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var payload = B64(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = user.Email.Trim().ToLowerInvariant(),
            email = user.Email.Trim(),
            companyId = user.CompanyId,
            companyLegalName = user.CompanyLegalName,
            iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        }, TokenJson));
        var signature = B64(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(header + "." + payload)));
        var token = header + "." + payload + "." + signature;
        lock (Gate)
            _tokens[token] = new TokenUser(user.Email.Trim(), user.CompanyId, user.CompanyLegalName);
        return token;
    }

    public static string? TokenOf(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return auth["Bearer ".Length..].Trim();
        var q = ctx.Request.Query["access_token"].ToString();
        return string.IsNullOrWhiteSpace(q) ? null : q.Trim();
    }

    /// <summary>The token's user while the token was issued by this run and the user is active in seed.json.</summary>
    public TokenUser? Authenticate(HttpContext ctx)
    {
        var token = TokenOf(ctx);
        if (token is null)
            return null;
        TokenUser? user;
        lock (Gate)
            _tokens.TryGetValue(token, out user);
        if (user is null)
            return null;
        var seedUser = Seed().Users.FirstOrDefault(u => string.Equals(u.Email.Trim(), user.Email, StringComparison.OrdinalIgnoreCase));
        return seedUser is { Active: true } ? user : null;
    }

    public static string Digits(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    public static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public static bool SameKey(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // ---- helpers below are called with Gate held ----

    public bool IsOnline(Machine m) =>
        m.LastSeenUtc > DateTime.UtcNow.AddMinutes(-2)
        || HostsByConnection.Values.Any(h => SameKey(h.StableKey, m.StableKey));

    /// <summary>The company's machine behind a session id: the registered host's stable key first, else the digits.</summary>
    public Machine? MachineForSid(int companyId, string sid)
    {
        if (HostsBySid.TryGetValue(sid, out var h))
        {
            var byKey = Machines.FirstOrDefault(m => m.CompanyId == companyId && SameKey(m.StableKey, h.StableKey));
            if (byKey is not null)
                return byKey;
        }

        return Machines.Where(m => m.CompanyId == companyId && m.LastSessionDigits == sid)
            .OrderByDescending(m => m.LastSeenUtc).FirstOrDefault();
    }

    public Customer? CustomerOf(Machine? m) =>
        m?.CustomerId is { } cid ? Customers.FirstOrDefault(c => c.Id == cid && c.CompanyId == m.CompanyId) : null;

    public Dictionary<string, object?> MachineJson(Machine m) => new()
    {
        ["id"] = m.Id,
        ["displayName"] = m.FriendlyName ?? m.MachineName ?? "#" + m.Id,
        ["stableMachineKey"] = m.StableKey,
        ["friendlyName"] = m.FriendlyName,
        ["lastSessionDigits"] = m.LastSessionDigits,
        ["online"] = IsOnline(m),
    };

    public SessionRow AddSession(TokenUser user, string sid)
    {
        var row = new SessionRow
        {
            Id = NextSessionId++,
            Email = user.Email,
            CompanyId = user.CompanyId,
            SessionDigits = sid,
            StartedUtc = DateTime.UtcNow,
        };
        Sessions.Add(row);
        return row;
    }

    public static bool Owns(TokenUser user, SessionRow row) =>
        row.CompanyId == user.CompanyId && string.Equals(row.Email, user.Email, StringComparison.OrdinalIgnoreCase);

    public List<string> ViewerIdsOf(string sid) =>
        Viewers.Values.Where(v => v.Sid == sid).Select(v => v.ConnectionId).ToList();

    public List<int> CompaniesWithKey(string? stableKey) =>
        Machines.Where(m => SameKey(m.StableKey, stableKey)).Select(m => m.CompanyId).Distinct().ToList();

    // ---- end of Gate-held helpers ----

    public static string CompanyGroup(int companyId) => "company-" + companyId;

    /// <summary>Tells the companies' /machineDirectoryHub connections to re-read the directory.</summary>
    public async Task NotifyDirectoryAsync(IEnumerable<int> companyIds)
    {
        foreach (var id in companyIds.Distinct())
            await directory.Clients.Group(CompanyGroup(id)).SendAsync("MachineDirectoryChanged");
    }
}
