/*
 * Tests ViewerConnectionSettings loading and saving through a JSON file, the protected string
 * format for secrets, and how ViewerMyTreeParser turns the server's tree into folders and row
 * labels. The settings are static and read from a file under the local application data folder, so
 * every settings test first calls FreshDataHome to point that folder at an empty temporary
 * directory. A test then writes state, calls Load and checks the properties it reads back. The
 * tree test uses an inline JSON document, so it needs no server.
 */
using System.Text.Json;
using JalteTix.Viewer;

namespace JalteTix.Tests;

public class SettingsAndTreeTests
{
    /// <summary>Points LocalApplicationData (XDG_DATA_HOME under Mono) at a fresh folder and returns the settings file path.</summary>
    internal static string FreshDataHome()
    {
        // A new Guid-named folder per call keeps one test's settings file out of the next test's
        // Load.
        var dir = Path.Combine(Path.GetTempPath(), "jt-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        // The returned path is where the tests expect the settings to live under the new data
        // folder.
        return Path.Combine(dir, "JalteTix", "viewer-settings.json");
    }

    [Fact]
    public void Load_migrates_legacy_address_and_protects_plain_secrets()
    {
        var file = FreshDataHome();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A legacy file with old host URLs and the token and password stored as plain text.
        File.WriteAllText(file, "{\"DefaultHubUrl\":\"https://legacy.orbis.example/remoteHub\",\"SavedApiBaseUrl\":\"https://legacy.orbis.example/\",\"JwtToken\":\"a.b.c\",\"LocalHostAccessPassword\":\"gizli\"}");

        // Load is expected to move both URLs to the new host, keep the hub path and drop the API
        // base's trailing slash, keep the secrets readable, and write the file back.
        ViewerConnectionSettings.Load();

        Assert.Equal("https://connect.orbis.example/remoteHub", ViewerConnectionSettings.DefaultHubUrl);
        Assert.Equal("https://connect.orbis.example", ViewerConnectionSettings.SavedApiBaseUrl);
        Assert.Equal("a.b.c", ViewerConnectionSettings.SavedJwtToken);
        Assert.Equal("gizli", ViewerConnectionSettings.LocalHostAccessPassword);
        // A password without the flag allows password access.
        Assert.True(ViewerConnectionSettings.AllowAccessPasswordForIncoming);
        // Reading the raw file after Load shows that Load itself saved the "D1:" protected form of
        // both secrets and the migrated hub address.
        using var saved = JsonDocument.Parse(File.ReadAllText(file));
        Assert.StartsWith("D1:", saved.RootElement.GetProperty("JwtToken").GetString());
        Assert.StartsWith("D1:", saved.RootElement.GetProperty("LocalHostAccessPassword").GetString());
        Assert.Equal("https://connect.orbis.example/remoteHub", saved.RootElement.GetProperty("DefaultHubUrl").GetString());
    }

    [Fact]
    public void Saved_values_come_back_on_the_next_load()
    {
        FreshDataHome();
        // An address with no scheme and no path comes back as http with /remoteHub appended.
        ViewerConnectionSettings.SaveDefaultHubUrl("127.0.0.1:5085");
        ViewerConnectionSettings.SaveJwtToken(" x.y.z ");
        ViewerConnectionSettings.SaveLocalSessionDigits("12345");
        ViewerConnectionSettings.SaveGeneralOptions(new string('a', 60), false, true);
        // Clearing the token and saving it again must leave the last value, "x.y.z", on the next
        // load.
        ViewerConnectionSettings.SaveJwtToken(null);
        ViewerConnectionSettings.SaveJwtToken("x.y.z");

        ViewerConnectionSettings.Load();

        Assert.Equal("http://127.0.0.1:5085/remoteHub", ViewerConnectionSettings.DefaultHubUrl);
        Assert.Equal("x.y.z", ViewerConnectionSettings.SavedJwtToken);
        // Fewer than six digits clear the ID; the label is capped at 56 characters.
        Assert.Null(ViewerConnectionSettings.LocalSessionDigits);
        Assert.Equal(56, ViewerConnectionSettings.GetViewerLabelForConnection().Length);
    }

    [Fact]
    public void Protected_string_rejects_damaged_values_and_keeps_legacy_text()
    {
        // A "D1:" prefix with an undecodable or empty payload gives null instead of throwing,
        // while unprefixed text is trimmed and returned as legacy plain text.
        Assert.Null(ViewerSettingsProtectedString.UnpackFromJson("D1:not-base64!"));
        Assert.Null(ViewerSettingsProtectedString.UnpackFromJson("D1:"));
        Assert.Equal("plain", ViewerSettingsProtectedString.UnpackFromJson(" plain "));
        // A packed value must not look like legacy text and must round-trip a non-ASCII character.
        var packed = ViewerSettingsProtectedString.PackForJson("sır");
        Assert.False(ViewerSettingsProtectedString.LooksLikeLegacyUnprotected(packed));
        Assert.Equal("sır", ViewerSettingsProtectedString.UnpackFromJson(packed));
    }

    [Fact]
    public void Tree_parser_builds_folders_and_labels()
    {
        // The fixture has a group with a customer that has no machines, an ungrouped customer with
        // a blank name, and recent connections whose ids are numbers, null and a string.
        using var doc = JsonDocument.Parse("""
            {
              "groups": [ { "name": "Merkez", "customers": [
                  { "name": "Kasa", "machines": [
                      { "id": 2, "displayName": "KASA-PC", "stableMachineKey": "k2", "lastSessionDigits": "222 333 444", "online": true },
                      { "id": 3, "displayName": "k3", "stableMachineKey": "k3", "lastSessionDigits": "" } ] },
                  { "name": "Boş", "machines": [] } ] } ],
              "ungroupedCustomers": [ { "name": " ", "machines": [ { "id": 4, "displayName": "#4", "lastSessionDigits": "444555666" } ] } ],
              "myRecentConnections": [
                  { "id": 0, "lastSessionDigits": "999888777", "hasCustomer": false },
                  { "id": 2, "lastSessionDigits": "222333444", "hasCustomer": true },
                  { "id": 0, "lastSessionDigits": "123" },
                  { "id": null, "lastSessionDigits": "777666555" },
                  { "id": "8", "lastSessionDigits": "555444333" } ]
            }
            """);

        var folders = ViewerMyTreeParser.ParseMachineFolders(doc);

        // The folder captions are ordered: the connections folder first, the blank-named customer
        // as "—", then "group — customer"; the customer with no machines gives no folder.
        Assert.Equal(new[] { "Bağlantılarım (Tanımsız)", "—", "Merkez — Kasa" }, folders.Select(f => f.Caption));
        // Ids that are not numbers become 0, so those rows stay in the folder.
        Assert.Equal(new[] { "999888777", "777666555", "555444333" }, folders[0].Machines.Select(m => m.DisplayLabel));
        Assert.All(folders[0].Machines, m => Assert.Equal(0, m.Id));
        // The label is the digits alone; the "#4" display name is not added.
        Assert.Equal("444555666", Assert.Single(folders[1].Machines).DisplayLabel);
        var kasa = folders[2].Machines;
        // Spaces are removed from the digits before the display name is joined with "-", and a
        // machine with empty digits falls back to its display name.
        Assert.Equal(new[] { "222333444-KASA-PC", "k3" }, kasa.Select(m => m.DisplayLabel));
        Assert.True(kasa[0].Online);
        Assert.Equal("222333444", kasa[0].NormalizedDigits);
        // Leading whitespace still matches, but lowercase text without the parenthesized part does
        // not.
        Assert.True(ViewerMyTreeParser.IsMyConnectionsFolder(" Bağlantılarım (Tanımsız)"));
        Assert.False(ViewerMyTreeParser.IsMyConnectionsFolder("bağlantılarım"));
    }
}
