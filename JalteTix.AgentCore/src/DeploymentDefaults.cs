/*
 * Turns a user-entered server address into a SignalR hub URL ending in /remoteHub and provides
 * settings-UI helpers around the deployment default. MatchesDeploymentDefault resolves both values
 * through TryResolve, so different spellings of the same address count as equal. MaskForDisplay
 * shows the default as blank, and ResolveSettingsEditorToHub turns blank input back into the
 * default.
 */
using System.Net.Http;

namespace JalteTix.AgentCore;

/// <summary>Şirket sunucu varsayılanı — ajan sunucu kökü.</summary>
public static class LeanDeploymentDefaults
{
    public const string DefaultServerBaseUrl = "https://remote.example";
}

/// <summary>SignalR /remoteHub adresi üretir (ajan + masaüstü istemci).</summary>
public static class HubUrlHelper
{
    public static bool TryResolve(string raw, out string hubUrl, out string errorMessage)
    {
        hubUrl = "";
        errorMessage = "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            errorMessage = "Sunucu adresi boş.";
            return false;
        }

        var s = raw.Trim();
        if (s.IndexOf("://", StringComparison.Ordinal) < 0)
            s = "http://" + s;

        if (!Uri.TryCreate(s, UriKind.Absolute, out _))
        {
            errorMessage = "Geçersiz adres. Örnek: 192.168.2.19:5085 veya https://sunucu/Uygulama (TLS için https:// yazın)";
            return false;
        }

        var ub = new UriBuilder(s);
        // Dropping the trailing slash turns a root path "/" into "" and "/App/" into "/App".
        var path = (ub.Path ?? "/").TrimEnd('/');
        if (path.EndsWith("/remoteHub", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("remoteHub", StringComparison.OrdinalIgnoreCase))
        {
            if (path.Length == 0 || path[0] != '/')
                path = "/" + path;
            ub.Path = path;
            hubUrl = ub.Uri.ToString().TrimEnd('/');
            return true;
        }

        ub.Path = string.IsNullOrEmpty(path) ? "/remoteHub" : path + "/remoteHub";
        hubUrl = ub.Uri.ToString().TrimEnd('/');
        return true;
    }
}

/// <summary>Agent ayar UI ve dağıtım sabitleriyle uyumlu gösterim/normalizasyon.</summary>
public static class LeanHubFieldUi
{
    public static bool MatchesDeploymentDefault(string? storedRaw)
    {
        // An empty or blank stored value counts as the default.
        if (string.IsNullOrWhiteSpace(storedRaw))
            return true;
        var t = storedRaw.Trim();
        if (HubUrlHelper.TryResolve(t, out var a, out _) && HubUrlHelper.TryResolve(LeanDeploymentDefaults.DefaultServerBaseUrl, out var b, out _))
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // Reached when either value fails to resolve, and falls back to a trimmed,
        // case-insensitive text comparison.
        return string.Equals(t, LeanDeploymentDefaults.DefaultServerBaseUrl.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static string MaskForDisplay(string? storedRaw)
    {
        if (!MatchesDeploymentDefault(storedRaw))
            return storedRaw!.Trim();
        return "";
    }

    /// <summary>Kullanıcı boş bıraktıysa ajan varsayılanı.</summary>
    public static string ResolveSettingsEditorToHub(string? editorText) =>
        !string.IsNullOrWhiteSpace(editorText) ? editorText!.Trim() : LeanDeploymentDefaults.DefaultServerBaseUrl;
}
