/*
 * Round-trips the byte formats of RemoteScreenFrames and RemoteScreens and checks how
 * FrameBatchQueue drops backlog. A region frame is the header written by WriteRegionHeader
 * followed by the image bytes. A video frame carries its picture size, and screen info carries a
 * count and a selected index.
 */
using System.Drawing;

namespace EndpointPilot.Tests;

public class FrameFormatTests
{
    /// <summary>
    /// Builds a region frame the way the capturer does: the header for the area first, then the
    /// payload bytes unchanged.
    /// </summary>
    private static byte[] Region(Rectangle area, params byte[] payload)
    {
        using var stream = new MemoryStream();
        RemoteScreenFrames.WriteRegionHeader(stream, area);
        stream.Write(payload, 0, payload.Length);
        return stream.ToArray();
    }

    [Fact]
    public void RegionAndVideoHeadersRoundTrip()
    {
        var region = Region(new Rectangle(64, 128, 512, 320), 0xFF, 0xD8);
        Assert.True(RemoteScreenFrames.TryParseRegion(region, out var area));
        Assert.Equal(new Rectangle(64, 128, 512, 320), area);
        // Region frames count as timed frames.
        Assert.True(RemoteScreenFrames.IsTimed(region));
        // A region with zero width is rejected when parsed.
        Assert.False(RemoteScreenFrames.TryParseRegion(Region(new Rectangle(1, 1, 0, 5), 1), out _));

        var video = RemoteScreenFrames.EncodeVideo(new Size(1920, 1080), [0, 0, 1, 0x65]);
        Assert.True(RemoteScreenFrames.TryParseVideo(video, out var size));
        Assert.Equal(new Size(1920, 1080), size);
        Assert.False(RemoteScreenFrames.IsRegion(video));
        // A video frame with zero width is likewise rejected.
        Assert.False(RemoteScreenFrames.TryParseVideo(RemoteScreenFrames.EncodeVideo(new Size(0, 4), [1]), out _));
    }

    [Fact]
    public void ScreenInfoRoundTripsAndRejectsASelectionPastTheCount()
    {
        Assert.True(RemoteScreens.TryParseInfo(RemoteScreens.EncodeInfo(3, 2), out var count, out var selected));
        Assert.Equal((3, 2), (count, selected));
        // The selected index must be below the count: (3, 2) parses, (2, 2) does not, and a count
        // of zero is refused.
        Assert.False(RemoteScreens.TryParseInfo(RemoteScreens.EncodeInfo(2, 2), out _, out _));
        Assert.False(RemoteScreens.TryParseInfo(RemoteScreens.EncodeInfo(0, 0), out _, out _));
        Assert.Equal(new byte[] { RemoteScreens.SelectMessage, 1 }, RemoteScreens.EncodeSelect(1));
    }

    [Fact]
    public async Task QueueDropsToTheLatestFullFrame()
    {
        var queue = new FrameBatchQueue();
        byte[] full = [0xFF, 0xD8, 1];
        // Add returns true only when it drops something. The region queued before the full frame
        // is superseded, so the batch holds only the full frame.
        Assert.False(queue.Add(Region(new Rectangle(0, 0, 8, 8), 1)));
        Assert.False(queue.Add(full));
        Assert.Same(full, Assert.Single((await queue.TakeAsync(CancellationToken.None))!));

        // An overflowing backlog is dropped; partial frames wait for the next full frame.
        var dropped = false;
        // The loop adds 121 regions with no full frame to end them; at some point the backlog
        // overflows and Add reports a drop.
        for (var i = 0; i <= 120; i++) dropped = queue.Add(Region(new Rectangle(0, 0, 8, 8), 1));
        Assert.True(dropped);
        // A video frame added after the overflow also reports a drop. In the batch it appears as
        // the VideoGap marker ahead of the next full frame.
        Assert.True(queue.Add(RemoteScreenFrames.EncodeVideo(new Size(8, 8), [1])));
        Assert.False(queue.Add(full));
        // Completing with an exception still hands out the queued batch first; only the following
        // TakeAsync throws.
        queue.Complete(new IOException());
        var batch = (await queue.TakeAsync(CancellationToken.None))!;
        Assert.Equal(new[] { RemoteScreenFrames.VideoGap, full }, batch);
        await Assert.ThrowsAsync<IOException>(() => queue.TakeAsync(CancellationToken.None));
    }
}
