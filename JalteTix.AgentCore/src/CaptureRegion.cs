/*
 * Immutable labelled rectangle described by position (X, Y) and size (Width, Height).
 */
namespace JalteTix.AgentCore;

public readonly record struct CaptureRegion(int X, int Y, int Width, int Height,
    string Label);
