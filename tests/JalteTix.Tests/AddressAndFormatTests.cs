/*
 * Covers the pure helpers that the viewer and the agent share: splitting session digits into
 * groups for display, turning a typed server address into a hub URL or an API base, how the
 * settings field shows and restores the deployment default, and reading company claims from a JWT
 * payload. The assembly-level CollectionBehavior turns off parallel runs for every test class in
 * this assembly, so the hub-backed tests in the other classes run one at a time.
 */
using JalteTix.AgentCore;
using JalteTix.Viewer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalteTix.Tests;

public class AddressAndFormatTests
{
    /// <summary>
    /// Nine digits give three full groups, eight digits leave a short last group ("78"), and both
    /// empty and null give an empty string.
    /// </summary>
    [Theory]
    [InlineData("591277070", "591 277 070")]
    [InlineData("12345678", "123 456 78")]
    [InlineData("", "")]
    [InlineData(null, "")]
    public void FormatSpaced_groups_digits_by_three(string? digits, string expected) =>
        Assert.Equal(expected, ViewerSessionFormatter.FormatSpaced(digits));

    [Fact]
    public void Hub_address_helpers_agree_on_hub_and_api_base()
    {
        Assert.Equal("http://10.0.0.5:5085/remoteHub", ViewerHubClient.NormalizeHubUrl(" 10.0.0.5:5085/ "));
        Assert.Equal("https://srv/App/remoteHub", ViewerHubClient.NormalizeHubUrl("https://srv/App/remoteHub"));
        Assert.Equal("https://srv/App", ViewerHubClient.HubUrlToApiBase("https://srv/App/remoteHub/"));
        Assert.Equal("http://host", ViewerHubClient.HubUrlToApiBase("host"));
        Assert.Equal("", ViewerHubClient.HubUrlToApiBase("  "));
        Assert.Equal("591277070", ViewerHubClient.NormalizeSessionId("591 277-070"));

        // The path "/App/" is kept, and remoteHub is appended after it.
        Assert.True(HubUrlHelper.TryResolve("srv:5085/App/", out var hub, out _));
        Assert.Equal("http://srv:5085/App/remoteHub", hub);
        Assert.True(HubUrlHelper.TryResolve("https://srv/remoteHub", out hub, out _));
        Assert.Equal("https://srv/remoteHub", hub);
    }

    [Fact]
    public void Hub_resolve_rejects_blank_and_invalid_addresses()
    {
        // Both blank input and a scheme with no host fail with a message in err. Only the prefix
        // of the second message is pinned.
        Assert.False(HubUrlHelper.TryResolve("  ", out _, out var err));
        Assert.Equal("Sunucu adresi boş.", err);
        Assert.False(HubUrlHelper.TryResolve("http://", out _, out err));
        Assert.StartsWith("Geçersiz adres.", err);
    }

    [Fact]
    public void Settings_editor_hides_the_deployment_default_and_maps_blank_back_to_it()
    {
        // The default server plus /remoteHub shows as an empty field, and any other value shows
        // trimmed. A blank field maps back to DefaultServerBaseUrl without the /remoteHub suffix.
        Assert.Equal("", LeanHubFieldUi.MaskForDisplay(LeanDeploymentDefaults.DefaultServerBaseUrl + "/remoteHub"));
        Assert.Equal("srv:5085", LeanHubFieldUi.MaskForDisplay(" srv:5085 "));
        Assert.Equal(LeanDeploymentDefaults.DefaultServerBaseUrl, LeanHubFieldUi.ResolveSettingsEditorToHub(" "));
    }

    /// <summary>
    /// Encodes the payload as base64url (padding trimmed, '+' and '/' swapped) between a
    /// placeholder header "h" and signature "s". The readers accept it, so they only parse the
    /// middle part.
    /// </summary>
    private static string Jwt(string payloadJson) =>
        "h." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payloadJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".s";

    [Fact]
    public void Jwt_claim_readers_take_company_from_the_payload()
    {
        // The legal name comes back trimmed, and a companyId sent as the JSON string "12" is still
        // read as 12.
        var jwt = Jwt("{\"sub\":\"1\",\"companyId\":7,\"companyLegalName\":\" Örnek A.Ş. \"}");
        Assert.Equal(7, RemoteApiClient.TryGetCompanyIdFromJwt(jwt));
        Assert.Equal("Örnek A.Ş.", RemoteApiClient.TryGetCompanyLegalNameFromJwt(jwt));
        Assert.Equal(12, RemoteApiClient.TryGetCompanyIdFromJwt(Jwt("{\"companyId\":\"12\"}")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("no-dots")]
    [InlineData("h.@@@.s")]
    [InlineData("h.e30.s")]
    public void Jwt_claim_readers_return_null_for_missing_or_broken_payloads(string? jwt)
    {
        // Each of the four inputs, from null to a well-formed three-part token, must give null
        // from both readers.
        Assert.Null(RemoteApiClient.TryGetCompanyIdFromJwt(jwt));
        Assert.Null(RemoteApiClient.TryGetCompanyLegalNameFromJwt(jwt));
    }
}
