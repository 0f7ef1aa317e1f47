namespace JalteTix.Viewer;

/// <summary>
/// Tree node'larının Tag'inde taşınan, makinenin viewer için gerekli
/// özetini tutan record.
/// </summary>
internal sealed record MachineTreeNodeTag(
    long MachineId,
    string NormalizedDigits,
    string LabelForStatus,
    string? FriendlyName);
