/*
 * A diagnostic check that POSTs "{}" to the hub's negotiate endpoint using its own client with a
 * 20-second timeout. It returns the status code, the reason phrase and a body preview as one
 * string.
 */
namespace JalteTix.AgentCore;

using System.Net.Http;
using System.Text;

/// <summary>Teşhis: hub URL üzerinde negotiate denemesi.</summary>
public static class HubNegotiateProbe
{
    public static async Task<string> TryNegotiateAsync(string hubUrl, CancellationToken ct = default)
    {
        var neg = hubUrl.TrimEnd('/') + "/negotiate?negotiateVersion=1";
        using var handler = new HttpClientHandler();

        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        using var content = new StringContent("{}", Encoding.UTF8, "application/json");
        // A failing status is reported rather than thrown; network errors and timeouts still
        // throw.
        using var resp = await client.PostAsync(neg, content, ct).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Bodies longer than 200 characters are cut to 200 and followed by an ellipsis.
        var preview = body.Length <= 200 ? body : body.Substring(0, 200) + "…";
        return $"{(int)resp.StatusCode} {resp.ReasonPhrase}\n{preview}";
    }
}
