using System.Collections.Generic;

namespace JalteTix.AgentCore;

/// <summary>
/// Anlık pano içeriği.
/// </summary>
public readonly record struct ClipboardSnapshot(
    string? UnicodeText,
    IReadOnlyList<string> FilePathsAbsolute);
