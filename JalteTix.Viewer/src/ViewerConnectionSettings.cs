/*
 * Keeps the viewer's connection settings in static properties and persists them as indented JSON.
 * Load fills the properties from the file: it normalizes hub URLs, trims text values, unpacks the
 * stored token and access password, and derives defaults for absent fields. It also moves legacy
 * base addresses to the new base and writes the file back when that happens or when a stored
 * secret is reported to be in its legacy form. Each Save method validates its own inputs before
 * WriteFile serializes every property, and both Load and WriteFile swallow all exceptions.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalteTix.Viewer;

/// <summary>
/// Settings are held in static properties and persisted as one JSON file under the user's
/// LocalApplicationData\JalteTix folder. Every Save method rewrites the whole file from the current
/// in-memory values.
/// </summary>
internal static class ViewerConnectionSettings
{
    private const string LegacyBaseUrl = "https://legacy.orbis.example";
    private const string NewBaseUrl = "https://connect.orbis.example";

    /// <summary>
    /// Shape of the JSON file. Every member is nullable, so a field missing from an older file can
    /// be told apart from a stored value.
    /// </summary>
    private sealed class Dto
    {
        public string? DefaultHubUrl { get; set; }
        public string? SavedApiBaseUrl { get; set; }
        public string? LastEmail { get; set; }
        /// <summary>
        /// Like LocalHostAccessPassword, it holds the output of PackForJson rather than the plain
        /// value, and Load unpacks it.
        /// </summary>
        public string? JwtToken { get; set; }
        public int? DefaultCustomerId { get; set; }
        /// <summary>Yerel oturum kimliği (yalnızca rakam).</summary>
        public string? LocalSessionDigits { get; set; }
        public string? LocalHostAccessPassword { get; set; }
        /// <summary>Hub’a giden «viewerLabel» alanı (bu bilgisayarın, karşı tarafın listesinde görünen ad).</summary>
        public string? ViewerDisplayName { get; set; }
        public bool? StartWithWindows { get; set; }
        public bool? UseNewUserInterface { get; set; }
        /// <summary>Gelen bağlantılarda parolayla bağlanma izni.</summary>
        public bool? AllowAccessPasswordForIncoming { get; set; }
        /// <summary>Eski alan.</summary>
        public bool? ShowOutgoingAccessPasswordPrompt { get; set; }
    }

    private static readonly JsonSerializerOptions JsonOpt = new JsonSerializerOptions { WriteIndented = true };

    /// <summary>
    /// Recomputed on each access, so Load and WriteFile always use the same path.
    /// </summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteTix", "viewer-settings.json");

    /// <summary>
    /// Starts at the new base address and keeps it when the file is missing or stores no hub URL.
    /// </summary>
    public static string DefaultHubUrl { get; private set; } = NewBaseUrl;
    public static string? SavedApiBaseUrl { get; private set; }
    public static string? LastEmail { get; private set; }
    public static string? SavedJwtToken { get; private set; }

    /// <summary>Son seçilen müşteri.</summary>
    public static int? DefaultCustomerId { get; private set; }

    public static string? LocalSessionDigits { get; private set; }
    public static string? LocalHostAccessPassword { get; private set; }
    public static string? ViewerDisplayName { get; private set; }
    public static bool StartWithWindows { get; private set; }
    /// <summary>Ana ekran (yeni) varsayılan; devre dışıysa eski sekmeli arayüz.</summary>
    public static bool UseNewUserInterface { get; private set; } = true;
    public static bool AllowAccessPasswordForIncoming { get; private set; }

    public static void Load()
    {
        try
        {
            var p = FilePath;
            // With no file, every property keeps its initializer default.
            if (!File.Exists(p)) return;
            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(p));
            // An empty stored hub URL leaves the default in place rather than clearing it.
            if (!string.IsNullOrEmpty(dto?.DefaultHubUrl))
                DefaultHubUrl = ViewerHubClient.NormalizeHubUrl(dto!.DefaultHubUrl);
            SavedApiBaseUrl = string.IsNullOrWhiteSpace(dto?.SavedApiBaseUrl) ? null : dto!.SavedApiBaseUrl!.TrimEnd('/');
            LastEmail = string.IsNullOrWhiteSpace(dto?.LastEmail) ? null : dto!.LastEmail;
            var jwtRaw = dto?.JwtToken;
            var localPassRaw = dto?.LocalHostAccessPassword;
            SavedJwtToken = string.IsNullOrWhiteSpace(jwtRaw) ? null : ViewerSettingsProtectedString.UnpackFromJson(jwtRaw!.Trim());
            // A null or non-positive id compares false, so DefaultCustomerId keeps its previous
            // value instead of being cleared.
            if (dto?.DefaultCustomerId > 0)
                DefaultCustomerId = dto.DefaultCustomerId;
            LocalSessionDigits = string.IsNullOrWhiteSpace(dto?.LocalSessionDigits) ? null : dto!.LocalSessionDigits!.Trim();
            LocalHostAccessPassword = string.IsNullOrWhiteSpace(localPassRaw)
                ? null
                : ViewerSettingsProtectedString.UnpackFromJson(localPassRaw!.Trim());
            ViewerDisplayName = string.IsNullOrWhiteSpace(dto?.ViewerDisplayName) ? null : dto!.ViewerDisplayName!.Trim();
            // A missing StartWithWindows reads as false and a missing UseNewUserInterface as true,
            // the same as the property initializers.
            StartWithWindows = dto?.StartWithWindows == true;
            UseNewUserInterface = dto?.UseNewUserInterface != false;
            // When the file has no value for this field, it is derived from the password: a stored
            // non-blank password turns it on, and no password turns it off.
            AllowAccessPasswordForIncoming = dto?.AllowAccessPasswordForIncoming ?? (LocalHostAccessPassword ?? "").Trim().Length > 0;
            var needMigrateWrite = false;
            // Any legacy base inside the hub URL is replaced with the new base, the URL is
            // normalized again, and the file is flagged for rewriting.
            if (!string.IsNullOrWhiteSpace(DefaultHubUrl) && DefaultHubUrl.IndexOf(LegacyBaseUrl, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                DefaultHubUrl = ViewerHubClient.NormalizeHubUrl(ReplaceLegacyBase(DefaultHubUrl));
                needMigrateWrite = true;
            }
            if (!string.IsNullOrWhiteSpace(SavedApiBaseUrl) && SavedApiBaseUrl.IndexOf(LegacyBaseUrl, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                SavedApiBaseUrl = ReplaceLegacyBase(SavedApiBaseUrl).TrimEnd('/');
                needMigrateWrite = true;
            }
            // WriteFile packs the token and password through PackForJson again, so a raw value
            // flagged as legacy is stored in packed form during this same load.
            if (needMigrateWrite
                || (ViewerSettingsProtectedString.LooksLikeLegacyUnprotected(jwtRaw) && !string.IsNullOrWhiteSpace(jwtRaw))
                || (ViewerSettingsProtectedString.LooksLikeLegacyUnprotected(localPassRaw) && !string.IsNullOrWhiteSpace(localPassRaw)))
                WriteFile();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Replaces every case-insensitive occurrence of the legacy base with the new base, and
    /// Regex.Escape makes the address match literally. Null or blank input returns an empty string.
    /// </summary>
    private static string ReplaceLegacyBase(string? urlOrBase)
    {
        var s = (urlOrBase ?? "").Trim();
        if (s.Length == 0)
            return s;
        return Regex.Replace(s, Regex.Escape(LegacyBaseUrl), NewBaseUrl, RegexOptions.IgnoreCase);
    }

    public static void SaveDefaultHubUrl(string rawUrl)
    {
        // A blank entry resets the value to the new base address instead of storing an empty URL.
        DefaultHubUrl = string.IsNullOrWhiteSpace(rawUrl)
            ? NewBaseUrl
            : ViewerHubClient.NormalizeHubUrl(rawUrl);
        WriteFile();
    }

    public static void SaveDefaultCustomerId(int? customerId)
    {
        // Zero, negative values and null all clear the saved customer.
        DefaultCustomerId = customerId is > 0 ? customerId : null;
        WriteFile();
    }

    public static void SaveAfterLogin(string apiBaseUrl, string email)
    {
        // Strips every trailing slash, so "host/api//" is stored as "host/api", matching how Load
        // trims the same value.
        SavedApiBaseUrl = apiBaseUrl.TrimEnd('/');
        LastEmail = email.Trim();
        WriteFile();
    }

    /// <summary>Giriş sonrası kullanılabilir sunucu token’ı.</summary>
    public static void SaveJwtToken(string? jwt)
    {
        var t = (jwt ?? "").Trim();
        SavedJwtToken = t.Length > 0 ? t : null;
        WriteFile();
    }

    /// <summary>Viewer’da gösterilen yayın kimliği (en az 6 hane) — ayarlara da düşer.</summary>
    public static void SaveLocalSessionDigits(string? normalizedDigits)
    {
        var t = (normalizedDigits ?? "").Trim();
        // A value shorter than six characters after trimming clears the setting, so "12345" is
        // stored as null. Only the length is checked here.
        LocalSessionDigits = t.Length >= 6 ? t : null;
        WriteFile();
    }

    /// <summary>Gelen bağlantılar için yerel erişim parolası. <c>null</c> / boş = kapalı.</summary>
    public static void SaveLocalHostAccessPassword(string? singlePassword)
    {
        var t = (singlePassword ?? "").Trim();
        // AllowAccessPasswordForIncoming is not changed here; that flag has its own save method.
        LocalHostAccessPassword = t.Length > 0 ? t : null;
        WriteFile();
    }

    public static void SaveGeneralOptions(string viewerDisplayName, bool startWithWindows, bool useNewUserInterface)
    {
        var n = (viewerDisplayName ?? "").Trim();
        ViewerDisplayName = n.Length > 0 ? n : null;
        StartWithWindows = startWithWindows;
        UseNewUserInterface = useNewUserInterface;
        WriteFile();
    }

    public static void SaveAllowAccessPasswordForIncoming(bool allow)
    {
        AllowAccessPasswordForIncoming = allow;
        WriteFile();
    }

    /// <summary>
    /// Falls back to the hub client's recommended name when none is set, and caps a custom name at
    /// 56 characters, so a 60-character name sends only its first 56.
    /// </summary>
    public static string GetViewerLabelForConnection()
    {
        var t = (ViewerDisplayName ?? "").Trim();
        if (t.Length == 0)
            return ViewerHubClient.RecommendedViewerDisplayName();
        return t.Length > 56 ? t.Substring(0, 56) : t;
    }

    /// <summary>
    /// Creates the folder if it is missing, then builds a new Dto from all current properties.
    /// ShowOutgoingAccessPasswordPrompt is never set, so it is written as null. Failures are
    /// swallowed, so the in-memory values stay changed even when the file is not written.
    /// </summary>
    private static void WriteFile()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var dto = new Dto
            {
                DefaultHubUrl = DefaultHubUrl,
                SavedApiBaseUrl = SavedApiBaseUrl,
                LastEmail = LastEmail,
                JwtToken = ViewerSettingsProtectedString.PackForJson(SavedJwtToken),
                DefaultCustomerId = DefaultCustomerId,
                LocalSessionDigits = LocalSessionDigits,
                LocalHostAccessPassword = ViewerSettingsProtectedString.PackForJson(LocalHostAccessPassword),
                ViewerDisplayName = ViewerDisplayName,
                StartWithWindows = StartWithWindows,
                UseNewUserInterface = UseNewUserInterface,
                AllowAccessPasswordForIncoming = AllowAccessPasswordForIncoming
            };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(dto, JsonOpt));
        }
        catch
        {
            // ignore
        }
    }
}
