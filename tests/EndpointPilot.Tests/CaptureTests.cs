/*
 * Checks screen capture where H.264 and desktop duplication are not available. ScreenFrameCapturer
 * first sends one full JPEG frame. Next it sends changed areas as JPEG region frames, and then,
 * once the screen is still, a PNG tile. The codec and DXGI factories report that they are
 * unavailable, and the GDI grabber fails for an area past the screen's corner.
 */
using System.Drawing;

namespace EndpointPilot.Tests;

public class CaptureTests
{
    private static readonly byte[] Jpeg = [0xFF, 0xD8], Png = [0x89, (byte)'P', (byte)'N', (byte)'G'];

    /// <summary>
    /// Compares the bytes from offset with the signature. A frame too short to hold them compares
    /// unequal, so it gives false.
    /// </summary>
    private static bool Starts(byte[] frame, int offset, byte[] signature) =>
        frame.Skip(offset).Take(signature.Length).SequenceEqual(signature);

    private static void Paint(Form form, Color color)
    {
        form.BackColor = color;
        form.Refresh();
        // Twenty rounds of message pumping with 10 ms sleeps give the new colour about 200 ms to
        // reach the screen before the next capture.
        for (var i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
    }

    [Fact]
    public void ScreenChangeIsSentAsJpegRegionsThenRefinedToPngWithoutVideo()
    {
        using var form = new Form
        {
            StartPosition = FormStartPosition.Manual, FormBorderStyle = FormBorderStyle.None,
            Location = new Point(100, 100), Size = new Size(400, 300), ShowInTaskbar = false
        };
        form.Show();
        Paint(form, Color.Red);
        using var capturer = new ScreenFrameCapturer(StreamingQualityPreset.Balanced) { AllowVideo = true };

        // The first capture is a single full frame, with no region header ahead of its JPEG bytes.
        var first = capturer.Capture();
        Assert.True(Starts(Assert.Single(first), 0, Jpeg));

        // Over 1/16 of the screen changes twice in a row: video would start, but H.264 is missing here.
        Paint(form, Color.Blue);
        var regions = capturer.Capture();
        Assert.NotEmpty(regions);
        Assert.All(regions, frame =>
        {
            Assert.True(RemoteScreenFrames.TryParseRegion(frame, out var area));
            // Each region must touch the form's 400 by 300 area at (100, 100), the only part of
            // the screen that changed.
            Assert.True(area.IntersectsWith(new Rectangle(100, 100, 400, 300)));
            Assert.True(Starts(frame, RemoteScreenFrames.RegionHeaderSize, Jpeg));
        });
        Assert.False(capturer.UsingDesktopDuplication);

        // With nothing changed since, the next capture is one region tile whose payload is PNG
        // instead of JPEG.
        Thread.Sleep(200);
        var tile = Assert.Single(capturer.Capture());
        Assert.True(RemoteScreenFrames.IsRegion(tile));
        Assert.True(Starts(tile, RemoteScreenFrames.RegionHeaderSize, Png));

        // After RequestFullFrame the next capture is again a single full JPEG frame with no region
        // header.
        capturer.RequestFullFrame();
        Assert.True(Starts(Assert.Single(capturer.Capture()), 0, Jpeg));
    }

    [Fact]
    public void CodecsAndDesktopDuplicationAreUnavailableHere()
    {
        Assert.Null(H264Encoder.TryCreate(new Size(641, 480), 30, 1_000_000));
        Assert.Null(H264Decoder.TryCreate());
        Assert.False(H264Support.IsDecoderAvailable());
        using var grabber = new DxgiScreenGrabber();
        using var target = new Bitmap(64, 64);
        Assert.Equal(GrabResult.Unavailable, grabber.Grab(new Rectangle(0, 0, 64, 64), target, true));
        // The NV12 buffer holds a full-size luma plane plus half as much chroma: 64 × 64 × 3 / 2 =
        // 6144 bytes.
        Assert.False(grabber.TryConvertToNv12(new Size(64, 64), new byte[64 * 64 * 3 / 2]));
    }

    [Fact]
    public void GdiGrabOfAnAreaOffTheScreenFails()
    {
        // Reading the screens starts WinForms' X11 driver, whose error handler turns X's BadMatch into an exception.
        var screen = RemoteScreens.GetSelectedBounds();
        using var grabber = new GdiScreenGrabber();
        using var target = new Bitmap(32, 32);
        Assert.Equal(GrabResult.Updated, grabber.Grab(new Rectangle(screen.Location, target.Size), target, false));
        // A rectangle starting at the screen's right and bottom edges lies wholly off it, and the
        // grab reports Failed instead of throwing.
        Assert.Equal(GrabResult.Failed, grabber.Grab(new Rectangle(screen.Right, screen.Bottom, 32, 32), target, false));
    }
}
