/*
 * Holds a stream frame size and the virtual-screen bounds as settable properties that are visible
 * only inside this assembly.
 */
namespace JalteTix.AgentCore;

/// <summary>Akış boyutu + sanal ekran sınırları.</summary>
internal sealed class ScreenMetrics
{
    internal int StreamW { get; set; }

    internal int StreamH { get; set; }
    internal int VirtualX { get; set; }

    internal int VirtualY { get; set; }

    internal int VirtualW { get; set; }

    internal int VirtualH { get; set; }
}
