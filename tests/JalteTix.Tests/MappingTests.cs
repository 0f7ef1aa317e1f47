/*
 * Checks how AgentHost.MapStreamToDesktop turns a point in the streamed frame into desktop
 * coordinates from ScreenMetrics, with clamping and with no stream size set.
 */
using JalteTix.AgentCore;

namespace JalteTix.Tests;

public class MappingTests
{
    [Fact]
    public void Stream_points_outside_the_frame_clamp_to_the_captured_region()
    {
        var m = new ScreenMetrics { StreamW = 100, StreamH = 50, VirtualX = 1000, VirtualY = 10, VirtualW = 200, VirtualH = 100 };
        Assert.Equal((1000, 10), AgentHost.MapStreamToDesktop(m, -5, -5));
        // The expected values fit clamping to the last frame pixel (99, 49), doubling for the
        // 200/100 scale and adding the origin: 1000+198, 10+98.
        Assert.Equal((1198, 108), AgentHost.MapStreamToDesktop(m, 500, 500));
    }

    [Fact]
    public void Without_a_frame_the_stream_is_the_desktop_itself()
    {
        var m = new ScreenMetrics { VirtualX = -1920, VirtualY = 0, VirtualW = 3840, VirtualH = 1080 };
        // With no stream size the point is only shifted by the virtual origin: -1920+20 = -1900.
        Assert.Equal((-1900, 30), AgentHost.MapStreamToDesktop(m, 20, 30));
        Assert.Equal((7, 8), AgentHost.MapStreamToDesktop(new ScreenMetrics(), 7, 8));
    }
}
