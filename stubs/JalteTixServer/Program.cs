// Stand-in for the program's server (not ours): startup, sign-in, directory and session REST endpoints.
using JalteTixServer;
using MessagePack;
using MessagePack.Resolvers;

const int MaxHubMessage = 16 * 1024 * 1024;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Store>();
builder.Services.AddSignalR()
    .AddMessagePackProtocol(o => o.SerializerOptions = MessagePackSerializerOptions.Standard
        .WithResolver(ContractlessStandardResolver.Instance)
        .WithSecurity(MessagePackSecurity.UntrustedData))
    .AddHubOptions<RemoteHub>(o =>
    {
        o.SupportedProtocols = ["messagepack"];
        o.MaximumReceiveMessageSize = MaxHubMessage;
    })
    .AddHubOptions<MachineDirectoryHub>(o => o.SupportedProtocols = ["json"]);

var app = builder.Build();
var store = app.Services.GetRequiredService<Store>();

static IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);
static IResult NoAuth() => Error(401, "Oturum geçersiz; yeniden giriş yapın.");
static IResult BadBody() => Error(400, "Geçersiz istek.");

static async Task<T?> Body<T>(HttpRequest request) where T : class
{
    try
    {
        return await request.ReadFromJsonAsync<T>();
    }
    catch (Exception)
    {
        return null;
    }
}

// The directory hub needs a valid token (header or access_token), on negotiate and on connect.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/machineDirectoryHub") && store.Authenticate(ctx) is null)
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { error = "Oturum geçersiz; yeniden giriş yapın." });
        return;
    }

    await next();
});

app.MapHub<RemoteHub>("/remoteHub", o =>
{
    o.ApplicationMaxBufferSize = MaxHubMessage;
    o.TransportMaxBufferSize = MaxHubMessage;
});
app.MapHub<MachineDirectoryHub>("/machineDirectoryHub");

// ---- Accounts ----

app.MapPost("api/auth/login", async (HttpContext ctx) =>
{
    var b = await Body<LoginBody>(ctx.Request);
    var email = b?.Email?.Trim() ?? "";
    var user = store.Seed().Users.FirstOrDefault(u => string.Equals(u.Email.Trim(), email, StringComparison.OrdinalIgnoreCase));
    if (user is null || email.Length == 0 || user.Password != (b?.Password ?? ""))
        return Error(401, "E-posta veya parola hatalı.");
    if (!user.Active)
        return Error(401, "Hesap devre dışı.");
    return Results.Ok(new { token = store.IssueToken(user), email = user.Email.Trim() });
});

app.MapGet("api/auth/validate", (HttpContext ctx) =>
    store.Authenticate(ctx) is { } u ? Results.Ok(new { email = u.Email }) : NoAuth());

// ---- Directory ----

app.MapPost("api/presence/heartbeat", async (HttpContext ctx) =>
{
    if (store.Authenticate(ctx) is not { } u)
        return NoAuth();
    var b = await Body<HeartbeatBody>(ctx.Request);
    if (b is null)
        return BadBody();
    var key = Store.Clean(b.StableMachineKey);
    if (key is null)
        return Error(400, "Makine anahtarı gerekli.");

    bool changed;
    int id;
    lock (store.Gate)
    {
        var m = store.Machines.FirstOrDefault(x => x.CompanyId == u.CompanyId && Store.SameKey(x.StableKey, key));
        changed = m is null || !store.IsOnline(m);
        if (m is null)
        {
            m = new Machine { Id = store.NextMachineId++, CompanyId = u.CompanyId, StableKey = key };
            store.Machines.Add(m);
        }

        var digits = Store.Digits(b.LastSessionDigits);
        if (digits.Length > 0 && digits != m.LastSessionDigits)
        {
            m.LastSessionDigits = digits;
            changed = true;
        }

        var name = Store.Clean(b.MachineName) ?? Store.Clean(b.MachineInfo);
        if (name is not null && name != m.MachineName)
        {
            m.MachineName = name;
            changed = true;
        }

        if (b.CustomerId is > 0 && b.CustomerId != m.CustomerId
            && store.Customers.Any(c => c.Id == b.CustomerId && c.CompanyId == u.CompanyId))
        {
            m.CustomerId = b.CustomerId;
            changed = true;
        }

        m.LastSeenUtc = DateTime.UtcNow;
        id = m.Id;
    }

    if (changed)
        await store.NotifyDirectoryAsync([u.CompanyId]);
    return Results.Ok(new { id });
});

app.MapGet("api/presence/connection-session", (HttpContext ctx, string? stableMachineKey) =>
{
    if (store.Authenticate(ctx) is not { } u)
        return NoAuth();
    lock (store.Gate)
    {
        var m = store.Machines.FirstOrDefault(x => x.CompanyId == u.CompanyId && Store.SameKey(x.StableKey, stableMachineKey?.Trim()));
        return m is null
            ? Error(404, "Makine bulunamadı.")
            : Results.Ok(new { lastSessionDigits = m.LastSessionDigits });
    }
});

app.MapGet("api/my/tree", (HttpContext ctx) =>
{
    if (store.Authenticate(ctx) is not { } u)
        return NoAuth();
    var groups = store.Seed().Groups.Where(g => g.CompanyId == u.CompanyId).ToList();
    lock (store.Gate)
    {
        var machines = store.Machines.Where(m => m.CompanyId == u.CompanyId).OrderBy(m => m.Id).ToList();
        var customers = store.Customers.Where(c => c.CompanyId == u.CompanyId).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        object CustomerJson(Customer c) => new
        {
            name = c.Name,
            machines = machines.Where(m => m.CustomerId == c.Id).Select(store.MachineJson).ToList(),
        };

        var recent = new List<Dictionary<string, object?>>();
        var seen = new HashSet<string>();
        foreach (var row in store.Sessions.Where(r => Store.Owns(u, r)).OrderByDescending(r => r.StartedUtc))
        {
            if (!seen.Add(row.SessionDigits))
                continue;
            var m = store.MachineForSid(u.CompanyId, row.SessionDigits);
            var customer = store.CustomerOf(m);
            var r = m is not null
                ? store.MachineJson(m)
                : new Dictionary<string, object?>
                {
                    ["id"] = 0,
                    ["displayName"] = "",
                    ["stableMachineKey"] = "",
                    ["friendlyName"] = null,
                    ["lastSessionDigits"] = row.SessionDigits,
                    ["online"] = store.HostsBySid.ContainsKey(row.SessionDigits),
                };
            r["hasCustomer"] = customer is not null;
            r["customerName"] = customer?.Name;
            recent.Add(r);
        }

        return Results.Ok(new
        {
            groups = groups.Select(g => new
            {
                name = g.Name,
                customers = customers.Where(c => c.GroupId == g.Id).Select(CustomerJson).ToList(),
            }).ToList(),
            // Machines without a customer travel as a nameless customer, which the viewer lists under "—".
            ungroupedCustomers = customers.Where(c => c.GroupId is null || groups.All(g => g.Id != c.GroupId))
                .Select(CustomerJson)
                .Append(new { name = "", machines = machines.Where(m => m.CustomerId is null).Select(store.MachineJson).ToList() })
                .ToList(),
            myRecentConnections = recent,
        });
    }
});

app.MapGet("api/my/catalog", (HttpContext ctx) =>
{
    if (store.Authenticate(ctx) is not { } u)
        return NoAuth();
    var groups = store.Seed().Groups.Where(g => g.CompanyId == u.CompanyId).ToList();
    lock (store.Gate)
    {
        return Results.Ok(new
        {
            groups = groups.Select(g => new { id = g.Id, name = g.Name }).ToList(),
            customers = store.Customers.Where(c => c.CompanyId == u.CompanyId).Select(c => new
            {
                id = c.Id,
                name = c.Name,
                code = c.Code,
                groupId = c.GroupId,
                groupName = groups.FirstOrDefault(g => g.Id == c.GroupId)?.Name,
            }).ToList(),
        });
    }
});

app.MapPost("api/my/customers", async (HttpContext ctx) =>
{
    if (store.Authenticate(ctx) is not { } u)
        return NoAuth();
    var b = await Body<CustomerBody>(ctx.Request);
    if (b is null)
        return BadBody();
    var name = Store.Clean(b.Name);
    if (name is null)
        return Error(400, "Müşteri adı boş olamaz.");
    var group = b.GroupId is { } gid ? store.Seed().Groups.FirstOrDefault(g => g.Id == gid && g.CompanyId == u.CompanyId) : null;
    if (b.GroupId is not null && group is null)
        return Error(404, "Grup bulunamadı.");
    var code = Store.Clean(b.Code);

    Customer c;
    lock (store.Gate)
    {
        if (code is not null && store.Customers.Any(x => x.CompanyId == u.CompanyId && string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "Bu müşteri kodu zaten kullanılıyor.");
        c = new Customer { Id = store.NextCustomerId++, CompanyId = u.CompanyId, Name = name, Code = code, GroupId = group?.Id };
        store.Customers.Add(c);
    }

    await store.NotifyDirectoryAsync([u.CompanyId]);
    return Results.Json(new { id = c.Id, name = c.Name, code = c.Code, groupId = c.GroupId, groupName = group?.Name }, statusCode: 201);
});

app.MapPost("api/my/machines/{id:int}/customer", async (HttpContext ctx, int id) =>
{
    if (store.Authenticate(ctx) is not { } u)
        return NoAuth();
    var b = await Body<MachineCustomerBody>(ctx.Request);
    if (b is null)
        return BadBody();
    lock (store.Gate)
    {
        var m = store.Machines.FirstOrDefault(x => x.Id == id && x.CompanyId == u.CompanyId);
        if (m is null)
            return Error(404, "Makine bulunamadı.");
        if (!store.Customers.Any(c => c.Id == b.CustomerId && c.CompanyId == u.CompanyId))
            return Error(404, "Müşteri bulunamadı.");
        m.CustomerId = b.CustomerId;
    }

    await store.NotifyDirectoryAsync([u.CompanyId]);
    return Results.Ok(new { id, customerId = b.CustomerId });
});

app.MapPost("api/my/machines/{id:int}/friendly-name", async (HttpContext ctx, int id) =>
{
    if (store.Authenticate(ctx) is not { } u)
        return NoAuth();
    var b = await Body<FriendlyNameBody>(ctx.Request);
    if (b is null)
        return BadBody();
    var name = Store.Clean(b.FriendlyName);
    if (name is { Length: > 200 })
        return Error(400, "Görünen ad en fazla 200 karakter olabilir.");
    lock (store.Gate)
    {
        var m = store.Machines.FirstOrDefault(x => x.Id == id && x.CompanyId == u.CompanyId);
        if (m is null)
            return Error(404, "Makine bulunamadı.");
        m.FriendlyName = name;
    }

    await store.NotifyDirectoryAsync([u.CompanyId]);
    return Results.Ok(new { id, friendlyName = name });
});

// ---- Sessions ----

app.MapGet("api/remote-control/max-session-minutes", () =>
    store.MaxSessionMinutes is var n and > 0
        ? Results.Ok(new { maxSessionMinutes = n })
        : Error(404, "Seans süre sınırı tanımlı değil."));

app.MapPost("api/sessions/start", async (HttpContext ctx) =>
{
    if (store.Authenticate(ctx) is not { } u)
        return NoAuth();
    var b = await Body<SessionStartBody>(ctx.Request);
    if (b is null)
        return BadBody();
    var sid = Store.Digits(b.SessionDigits);
    SessionRow row;
    bool hasCustomer;
    lock (store.Gate)
    {
        if (sid.Length == 0 || !store.HostsBySid.ContainsKey(sid))
            return Error(404, "Bu oturum ID'sinde çevrimiçi cihaz yok.");
        row = store.AddSession(u, sid);
        hasCustomer = store.CustomerOf(store.MachineForSid(u.CompanyId, sid)) is not null;
    }

    await store.NotifyDirectoryAsync([u.CompanyId]);
    return Results.Ok(new { sessionId = row.Id, targetHasCustomer = hasCustomer });
});

app.MapPost("api/sessions/{id:long}/end", async (HttpContext ctx, long id) =>
{
    if (store.Authenticate(ctx) is not { } u)
        return NoAuth();
    var b = await Body<NoteBody>(ctx.Request) ?? new NoteBody(null);
    lock (store.Gate)
    {
        var row = store.Sessions.FirstOrDefault(r => r.Id == id && Store.Owns(u, r));
        if (row is null)
            return Error(404, "Seans bulunamadı.");
        if (row.EndedUtc is not null)
            return Error(409, "Seans zaten sonlandırılmış.");
        row.EndedUtc = DateTime.UtcNow;
        row.Note = Store.Clean(b.Note) ?? row.Note;
        return Results.Ok(new { id });
    }
});

app.MapPut("api/sessions/{id:long}/note", async (HttpContext ctx, long id) =>
{
    if (store.Authenticate(ctx) is not { } u)
        return NoAuth();
    var b = await Body<NoteBody>(ctx.Request);
    if (b is null)
        return BadBody();
    lock (store.Gate)
    {
        var row = store.Sessions.FirstOrDefault(r => r.Id == id && Store.Owns(u, r));
        if (row is null)
            return Error(404, "Seans bulunamadı.");
        row.Note = Store.Clean(b.Note);
        return Results.Ok(new { id });
    }
});

app.MapGet("api/sessions/mine", (HttpContext ctx) =>
{
    if (store.Authenticate(ctx) is not { } u)
        return NoAuth();
    lock (store.Gate)
    {
        return Results.Ok(store.Sessions.Where(r => Store.Owns(u, r)).OrderByDescending(r => r.Id).Select(r => new
        {
            id = r.Id,
            sessionDigits = r.SessionDigits,
            startedUtc = r.StartedUtc,
            endedUtc = r.EndedUtc,
            note = r.Note,
        }).ToList());
    }
});

app.Run();

internal sealed record LoginBody(string? Email, string? Password);
internal sealed record HeartbeatBody(string? StableMachineKey, int? CustomerId, string? LastSessionDigits, string? MachineName, string? MachineInfo);
internal sealed record CustomerBody(string? Name, string? Code, int? GroupId);
internal sealed record MachineCustomerBody(int CustomerId);
internal sealed record FriendlyNameBody(string? FriendlyName);
internal sealed record SessionStartBody(string? SessionDigits);
internal sealed record NoteBody(string? Note);
