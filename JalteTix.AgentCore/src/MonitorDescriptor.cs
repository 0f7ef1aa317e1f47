/*
 * Immutable monitor record with index, label and size; IsPrimary defaults to false.
 */
using System;

namespace JalteTix.AgentCore;

public readonly record struct MonitorDescriptor(int Index, string Label,
    int Width, int Height, bool IsPrimary = false);
