namespace JalteTix.Viewer;

/// <summary>Katalogdan dönen viewer müşteri listesi öğesi.</summary>
internal sealed record ViewerCatalogCustomer(
    int Id,
    string Name,
    string Code,
    int? GroupId,
    string GroupName)
{
    /// <summary>Liste etiketi: ad + kod + grup.</summary>
    public string ListLabel
    {
        get
        {
            // A blank code or group also drops its separator, so "Depo", " D7 ", "" gives "Depo
            // (D7)".
            var codePart = string.IsNullOrWhiteSpace(Code) ? "" : $" ({Code.Trim()})";
            var groupPart = string.IsNullOrWhiteSpace(GroupName) ? "" : $" — {GroupName.Trim()}";
            return $"{Name.Trim()}{codePart}{groupPart}";
        }
    }
}
