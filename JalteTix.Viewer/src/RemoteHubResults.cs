namespace JalteTix.Viewer;

/// <summary>Hub ön kontrolü: hedef çevrimiçi mi, erişim parolası sorulabilir mi.</summary>
public sealed class RemoteSessionPreviewResult
{
    public bool Online { get; set; }
    public bool AllowAccessPasswordPrompt { get; set; }
    public string? Message { get; set; }
}

/// <summary>Erişim parolası doğrulama sonucu.</summary>
public sealed class RemoteAccessVerifyResult
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
}

/// <summary>Bağlantı isteği başlatma sonucu.</summary>
public sealed class RemoteAccessBeginResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>JWT oturum denetimi sonucu.</summary>
internal enum RemoteAuthSessionState
{
    Valid,
    RevokedOrDenied,
    Transient,
}

/// <summary>Katalogdan dönen grup öğesi.</summary>
internal sealed record ViewerCatalogGroup(int Id, string Name);
