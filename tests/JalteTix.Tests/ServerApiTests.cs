/*
 * Runs the program's REST and presence clients against a live server whose address comes from
 * TestEnv, covering sign in, how a token's session state is classified, heartbeats that register a
 * machine, customer creation, assignment and naming, the hub negotiate probe and session start.
 * Each test that writes data makes its own Guid-based machine key, names and random nine-digit
 * IDs, so repeated runs against the same server do not find each other's rows. The two private
 * helpers read back the machine tree that later assertions depend on: one by raw JSON and one
 * through ViewerMyTreeParser.
 */
using JalteTix.AgentCore;
using JalteTix.Viewer;

namespace JalteTix.Tests;

/// <summary>The program's REST clients against the stand-in server.</summary>
public class ServerApiTests
{
    /// <summary>
    /// LoginAsync returns a (token, email, error) tuple: on success the error is null and the token
    /// opens a Valid session; on a wrong password the token is null and the error text is filled.
    /// </summary>
    [Fact]
    public async Task Sign_in_gives_a_valid_token_and_a_wrong_password_the_servers_message()
    {
        var (token, email, error) = await RemoteApiClient.LoginAsync(TestEnv.Api, TestEnv.Email, TestEnv.Password);
        Assert.Null(error);
        Assert.Equal(TestEnv.Email, email);
        using var api = new RemoteApiClient(TestEnv.Api, token!);
        Assert.Equal(RemoteAuthSessionState.Valid, await api.CheckAuthSessionAsync());

        var (badToken, _, badError) = await RemoteApiClient.LoginAsync(TestEnv.Api, TestEnv.Email, "yanlış");
        Assert.Null(badToken);
        Assert.False(string.IsNullOrWhiteSpace(badError));
        // The error must differ from the literal "Giriş başarısız.", which the test name ties to
        // the text coming from the server rather than that fixed string.
        Assert.NotEqual("Giriş başarısız.", badError);
    }

    [Fact]
    public async Task A_token_the_server_does_not_know_is_revoked_and_lists_nothing()
    {
        // A token-shaped string the server does not accept: the session check reports
        // RevokedOrDenied, the tree call returns null and the catalog call reports an error.
        using var api = new RemoteApiClient(TestEnv.Api, "a.eyJzdWIiOiJ4In0.b");
        Assert.Equal(RemoteAuthSessionState.RevokedOrDenied, await api.CheckAuthSessionAsync());
        Assert.Null(await api.GetMyTreeAsync());
        var (_, _, err) = await api.TryGetCatalogAsync();
        Assert.NotNull(err);
    }

    [Fact]
    public async Task Unreachable_server_counts_as_transient()
    {
        // Nothing listens on loopback port 1, so this case separates a failed connection
        // (Transient) from a token the server refuses.
        using var api = new RemoteApiClient("http://127.0.0.1:1", "t");
        Assert.Equal(RemoteAuthSessionState.Transient, await api.CheckAuthSessionAsync());
    }

    [Fact]
    public async Task Heartbeat_puts_the_machine_online_in_the_list_and_its_digits_are_found_by_key()
    {
        var token = await TestEnv.LoginAsync();
        // A fresh key per run makes the machine found later in the tree the one this test
        // registered.
        var key = "test-" + Guid.NewGuid().ToString("N");
        var digits = TestEnv.NewDigits();
        using (var presence = new AgentPresenceClient(TestEnv.Api, token))
        {
            // After one heartbeat the digits can be looked up by the same key, while an unknown
            // key gives null.
            await presence.SendHeartbeatAsync(null, key, digits);
            Assert.Equal(digits, await presence.TryGetConnectionSessionDigitsAsync(key));
            Assert.Null(await presence.TryGetConnectionSessionDigitsAsync("unknown-" + key));
        }

        using var api = new RemoteApiClient(TestEnv.Api, token);
        using var tree = await api.GetMyTreeAsync();
        Assert.NotNull(tree);
        var text = tree!.RootElement.GetRawText();
        Assert.Contains(key, text);
        // The machine is listed under this PC's name.
        var machine = ViewerMyTreeParser.ParseMachineFolders(tree).SelectMany(f => f.Machines).Single(m => m.NormalizedDigits == digits);
        Assert.EndsWith("-" + Environment.MachineName, machine.DisplayLabel);
    }

    [Fact]
    public async Task Heartbeat_without_a_valid_token_throws_for_the_caller_to_catch()
    {
        using var presence = new AgentPresenceClient(TestEnv.Api, "not-a-token");
        // A rejected heartbeat surfaces as HttpRequestException instead of a returned status.
        await Assert.ThrowsAsync<HttpRequestException>(() => presence.SendHeartbeatAsync(null, "k", "123456789"));
    }

    [Fact]
    public async Task Groups_assignment_and_display_name_show_in_the_parsed_list()
    {
        var token = await TestEnv.LoginAsync();
        using var api = new RemoteApiClient(TestEnv.Api, token);
        var key = "test-" + Guid.NewGuid().ToString("N");
        var digits = TestEnv.NewDigits();
        // RemoteApiClient can also send the heartbeat, so the machine exists under this account
        // before it is assigned.
        await api.SendHeartbeatAsync(null, key, digits);
        var name = "Şube " + Guid.NewGuid().ToString("N").Substring(0, 6);
        var code = "K" + Guid.NewGuid().ToString("N").Substring(0, 6);

        // A new customer gives (true, null); reusing the code under another name fails with a
        // message, and a blank name is refused.
        Assert.Equal((true, (string?)null), await api.TryCreateCustomerAsync(name, code));
        var (dupOk, dupErr) = await api.TryCreateCustomerAsync(name + " 2", code);
        Assert.False(dupOk);
        Assert.False(string.IsNullOrWhiteSpace(dupErr));
        var (blankOk, _) = await api.TryCreateCustomerAsync(" ", null);
        Assert.False(blankOk);

        // The catalog tuple's third item is the error; Single also proves the name is not
        // duplicated.
        var (_, customers, catErr) = await api.TryGetCatalogAsync();
        Assert.Null(catErr);
        var customer = Assert.Single(customers, c => c.Name == name);
        Assert.Equal(code, customer.Code);

        var machineId = await FindMachineIdAsync(api, key);
        Assert.Equal((true, (string?)null), await api.TryAssignMachineCustomerAsync(machineId, customer.Id));
        Assert.Equal((true, (string?)null), await api.TrySetMachineFriendlyNameAsync(machineId, "Kasa"));
        // The row is read back through the parser, so the folder caption is the customer name and
        // the label is digits joined to the friendly name with "-".
        var row = await FindRowAsync(api, digits);
        Assert.Equal(name, row.Folder);
        Assert.Equal(digits + "-Kasa", row.Label);

        // An empty name removes the custom one; a machine or group that does not exist is refused.
        Assert.Equal((true, (string?)null), await api.TrySetMachineFriendlyNameAsync(machineId, null));
        Assert.DoesNotContain("Kasa", (await FindRowAsync(api, digits)).Label);
        // A 201-character name is refused, as are the largest possible machine ID and customer ID,
        // which these tests treat as IDs that do not exist.
        Assert.False((await api.TrySetMachineFriendlyNameAsync(machineId, new string('x', 201))).Ok);
        Assert.False((await api.TryAssignMachineCustomerAsync(long.MaxValue, customer.Id)).Ok);
        Assert.False((await api.TryAssignMachineCustomerAsync(machineId, int.MaxValue)).Ok);
    }

    /// <summary>
    /// Walks ungrouped customers and then every group's customers, matching each machine's
    /// stableMachineKey, and throws with the whole tree text so a failed lookup shows what the
    /// server returned.
    /// </summary>
    private static async Task<long> FindMachineIdAsync(RemoteApiClient api, string key)
    {
        using var tree = await api.GetMyTreeAsync();
        var json = System.Text.Json.JsonDocument.Parse(tree!.RootElement.GetRawText());
        foreach (var c in json.RootElement.GetProperty("ungroupedCustomers").EnumerateArray()
                     .Concat(json.RootElement.GetProperty("groups").EnumerateArray().SelectMany(g => g.GetProperty("customers").EnumerateArray())))
            foreach (var m in c.GetProperty("machines").EnumerateArray())
                if (m.GetProperty("stableMachineKey").GetString() == key)
                    return m.GetProperty("id").GetInt64();
        throw new InvalidOperationException("machine not in the tree: " + tree.RootElement.GetRawText());
    }

    /// <summary>
    /// Returns the folder caption and display label of the first parsed machine whose normalized
    /// digits match, or throws.
    /// </summary>
    private static async Task<(string Folder, string Label)> FindRowAsync(RemoteApiClient api, string digits)
    {
        using var tree = await api.GetMyTreeAsync();
        foreach (var f in ViewerMyTreeParser.ParseMachineFolders(tree!))
            foreach (var m in f.Machines)
                if (m.NormalizedDigits == digits)
                    return (f.Caption, m.DisplayLabel);
        throw new InvalidOperationException("row not found");
    }

    [Fact]
    public async Task Negotiate_probe_reports_the_hubs_answer()
    {
        // The probe returns the HTTP status code and a space before the body: 200 with a
        // connectionId for the hub and 404 for a path that is not one.
        var text = await HubNegotiateProbe.TryNegotiateAsync(TestEnv.Hub);
        Assert.StartsWith("200 ", text);
        Assert.Contains("connectionId", text);
        Assert.StartsWith("404 ", await HubNegotiateProbe.TryNegotiateAsync(TestEnv.Api + "/noHub"));
    }

    [Fact]
    public async Task Session_limit_and_start_without_a_host_answer_null()
    {
        // With a null second argument the session limit comes back null, and starting a session
        // for random digits that no host has announced also gives null.
        Assert.Null(await RemoteApiClient.TryGetMaxRemoteSessionMinutesAsync(TestEnv.Api, null));
        using var api = new RemoteApiClient(TestEnv.Api, await TestEnv.LoginAsync());
        Assert.Null(await api.TryStartRemoteSessionAsync(TestEnv.NewDigits()));
    }
}
