/*
 * Captures the selected screen area on each call and turns what changed since the previous call
 * into encoded frames. A small change gives JPEG regions, a large change gives one full JPEG,
 * sustained heavy change gives H.264 frames, and a still screen gets PNG refinement tiles. Capture
 * drives the flow: it resets the buffers when needed, grabs through DXGI or GDI, diffs 64-pixel
 * tiles against a double-buffered copy, maps dirty areas onto the optionally downscaled output,
 * merges them, then picks the encoding. The refinement queue, the last-change tick and the video
 * streak counters carry state between calls. SetQuality feeds the measured send time back into
 * JPEG quality and video bitrate.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace EndpointPilot;

internal sealed class ScreenFrameCapturer : IDisposable
{
    /// <summary>
    /// Side length in pixels of the squares compared in FindDirtyRegions.
    /// </summary>
    private const int TileSize = 64;
    /// <summary>
    /// ToOutputArea widens scaled dirty areas by ScaleMargin pixels and snaps them outward to a
    /// BlockSize grid.
    /// </summary>
    private const int BlockSize = 16;
    private const int ScaleMargin = 4;
    /// <summary>
    /// Cap on rectangles per frame and in the refinement queue, enforced by MergeAreas.
    /// </summary>
    private const int MaximumRegions = 6;
    /// <summary>
    /// Larger bounds are downscaled into _resized to fit these limits; the Speed preset uses the
    /// smaller pair below.
    /// </summary>
    private const int MaximumCaptureWidth = 2560;
    private const int MaximumCaptureHeight = 1440;
    private const int SpeedCaptureWidth = 1600;
    private const int SpeedCaptureHeight = 900;
    private const long HighJpegQuality = 96L;
    private const long AdaptiveHighJpegQuality = 95L;
    private const long JpegQuality = 92L;
    private const long BalancedJpegQuality = 94L;
    private const long BalancedReducedJpegQuality = 88L;
    private const long LowJpegQuality = 78L;
    private const long FastJpegQuality = 70L;
    private const long LowestJpegQuality = 62L;
    /// <summary>
    /// Refinement tiles are sent only after the screen has been unchanged for at least this long.
    /// </summary>
    private const int RefinementDelayMilliseconds = 150;
    private const int RefineTileWidth = 512;
    private const int RefineTileHeight = 320;
    /// <summary>
    /// The encoder is created for 120 fps, but GetVideoBitrate sizes the budget per 60 frames.
    /// </summary>
    private const int VideoFrameRate = 120;
    private const int BitrateReferenceFrameRate = 60;
    private const int ActivityWindowMilliseconds = 150;
    private const uint ActiveWaitMilliseconds = 16;
    private const double MaximumVideoBitrate = 1e8;
    /// <summary>
    /// Hysteresis for UseVideo: two heavy frames in a row enter video mode, thirty light frames in
    /// a row leave it.
    /// </summary>
    private const int VideoEntryStreak = 2;
    private const int VideoExitStreak = 30;
    /// <summary>
    /// Largest allowed gap between the CPU and GPU NV12 plane averages before GPU conversion is
    /// turned off.
    /// </summary>
    private const double MaximumConversionDifference = 4;

    private readonly StreamingQualityPreset _qualityPreset;
    private readonly int _maximumCaptureWidth;
    private readonly int _maximumCaptureHeight;
    private readonly ImageCodecInfo _jpegEncoder = ImageCodecInfo.GetImageEncoders().First(
        encoder => encoder.FormatID == ImageFormat.Jpeg.Guid);
    /// <summary>
    /// A single quality parameter shared by every JPEG Save, including the parallel ones in
    /// EncodeRegions; SetQuality replaces it.
    /// </summary>
    private readonly EncoderParameters _encoderParameters = new(1);
    private readonly DxgiScreenGrabber _dxgiGrabber = new();
    private readonly GdiScreenGrabber _gdiGrabber = new();
    /// <summary>
    /// Setting ENDPOINTPILOT_CAPTURE to "gdi" in any letter case skips desktop duplication
    /// entirely.
    /// </summary>
    private readonly bool _dxgiDisabled = string.Equals(
        Environment.GetEnvironmentVariable("ENDPOINTPILOT_CAPTURE"), "gdi", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// _capture holds the grab at native size; _resized, when present, is the downscaled image that
    /// actually gets encoded.
    /// </summary>
    private Bitmap? _capture;
    private Bitmap? _resized;
    /// <summary>
    /// Double buffer: CopyPixels fills _currentPixels, diffs it against _previousPixels, then swaps
    /// the two arrays.
    /// </summary>
    private byte[]? _currentPixels;
    private byte[]? _previousPixels;
    private Rectangle _bounds;
    private bool _refinementPending;
    private List<Rectangle> _refineAreas = [];
    private long _quality;
    private long _lastChangeTick;

    private H264Encoder? _videoEncoder;
    private byte[]? _videoPixels;
    private bool _videoMode;
    private bool _videoUnavailable;
    private bool _hardwareEncoderFailed;
    private bool _gpuConversionValidated;
    private bool _fullFrameRequested;
    private int _heavyStreak;
    private int _lightStreak;
    private double _sendMilliseconds;

    public ScreenFrameCapturer(StreamingQualityPreset qualityPreset)
    {
        _qualityPreset = qualityPreset;
        _maximumCaptureWidth = qualityPreset == StreamingQualityPreset.Speed
            ? SpeedCaptureWidth : MaximumCaptureWidth;
        _maximumCaptureHeight = qualityPreset == StreamingQualityPreset.Speed
            ? SpeedCaptureHeight : MaximumCaptureHeight;
        // A send time of zero selects the best JPEG tier of the preset.
        _quality = GetQuality(0);
        _encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, _quality);
    }

    public bool AllowVideo { get; set; }
    public bool UsingDesktopDuplication { get; private set; }

    public void RequestFullFrame() => _fullFrameRequested = true;

    /// <summary>
    /// Called with the latest send time; the bitrate is updated on every call, the JPEG parameter
    /// only when the tier changes.
    /// </summary>
    public void SetQuality(double sendMilliseconds)
    {
        _sendMilliseconds = sendMilliseconds;
        _videoEncoder?.SetBitrate(GetVideoBitrate(_videoEncoder.Size));
        var quality = GetQuality(sendMilliseconds);
        if (quality == _quality) return;
        _quality = quality;
        // The old EncoderParameter is disposed before it is replaced in the shared set.
        _encoderParameters.Param[0].Dispose();
        _encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
    }

    /// <summary>
    /// Example: with the Balanced preset, 50 ms is above 45 and not above 80, so quality 88 is
    /// chosen.
    /// </summary>
    private long GetQuality(double sendMilliseconds)
    {
        return _qualityPreset switch
        {
            StreamingQualityPreset.Quality =>
                sendMilliseconds > 100 ? JpegQuality :
                sendMilliseconds > 60 ? AdaptiveHighJpegQuality : HighJpegQuality,
            StreamingQualityPreset.Speed =>
                sendMilliseconds > 80 ? LowestJpegQuality :
                sendMilliseconds > 45 ? FastJpegQuality : LowJpegQuality,
            _ => sendMilliseconds > 80 ? LowJpegQuality :
                sendMilliseconds > 45 ? BalancedReducedJpegQuality : BalancedJpegQuality
        };
    }

    /// <summary>
    /// Returns an empty list when there is nothing to send this time.
    /// </summary>
    public IReadOnlyList<byte[]> Capture()
    {
        var bounds = RemoteScreens.GetSelectedBounds();
        // The first call, a change of bounds and a full-frame request all rebuild the buffers and
        // force a fresh grab.
        var recreated = _capture is null || _bounds != bounds || _fullFrameRequested;
        if (recreated)
        {
            _fullFrameRequested = false;
            ResetBuffers(bounds);
        }
        // Waiting for a DXGI frame is turned on only shortly after the last screen change. While
        // the screen is idle, polling stays non-blocking.
        _dxgiGrabber.WaitMilliseconds = !recreated &&
            Environment.TickCount64 - _lastChangeTick < ActivityWindowMilliseconds
                ? ActiveWaitMilliseconds : 0;

        var grabStart = Stopwatch.GetTimestamp();
        var grab = GrabScreen(bounds, recreated);
        FrameStats.AddGrab(grabStart, grab == GrabResult.Updated);
        if (FrameStats.Enabled)
        {
            FrameStats.SetContext(
                $"{_qualityPreset}/{(UsingDesktopDuplication ? "DXGI" : "GDI")}/q{_quality}",
                UsingDesktopDuplication ? _dxgiGrabber.RefreshRate : 0);
        }

        // A failed grab sends nothing and leaves the diff buffers untouched.
        if (grab == GrabResult.Failed) return[];
        // The encoder is prepared up front at the aligned output size, so the first video frame
        // does not pay for creation.
        if (recreated && AllowVideo && !_videoUnavailable)
            EnsureVideoEncoder(H264Support.AlignSize((_resized ?? _capture)!.Size));
        var now = Environment.TickCount64;

        var dirty = new List<Rectangle>();
        var copyStart = Stopwatch.GetTimestamp();
        // Pixels are copied and diffed only for an updated grab; DXGI dirty areas serve as a hint
        // that limits which tiles are compared.
        var hasDirtyPixels = grab == GrabResult.Updated &&
            CopyPixels(out dirty, UsingDesktopDuplication ? _dxgiGrabber.DirtyAreas : null);
        if (grab == GrabResult.Updated) FrameStats.AddDiff(copyStart);
        // With no new change, the call continues only when refinement is pending and at least 150
        // ms have passed since the last change.
        if (!hasDirtyPixels && (!_refinementPending || now - _lastChangeTick < RefinementDelayMilliseconds))
            return[];
        var output = _resized ?? _capture!;

        if (hasDirtyPixels)
        {
            _lastChangeTick = now;
            _refinementPending = true;

            // Dirty areas are mapped to output coordinates and merged first, so only those areas
            // are redrawn into _resized.
            var scaled = new List<Rectangle>(dirty.Count);
            foreach (var area in dirty) scaled.Add(ToOutputArea(area, _capture!.Size, output.Size));
            MergeAreas(scaled, MaximumRegions);
            ScaleAreas(scaled);
            var changedPixels = 0L;
            foreach (var area in scaled) changedPixels += (long)area.Width * area.Height;
            if (UseVideo(changedPixels, (long)output.Width * output.Height))
            {
                var videoFrame = EncodeVideo(output);
                if (videoFrame is not null)
                {
                    // After a video frame, the whole output replaces the refinement queue, so a
                    // later still screen is repainted as PNG tiles.
                    _refineAreas = [new Rectangle(Point.Empty, output.Size)];
                    return [videoFrame];
                }
            }
            // Half or more of the output changed, so one full JPEG is sent. Example: on a
            // 1920x1080 output, 1,036,800 or more changed pixels qualify.
            if (changedPixels * 2 >= (long)output.Width * output.Height)
            {
                var fullArea = new Rectangle(Point.Empty, output.Size);
                _refineAreas = [fullArea];
                return [Encode(output, fullArea, false)];
            }
            // Otherwise the sent areas join the refinement queue, merged back down to six
            // rectangles.
            _refineAreas.AddRange(scaled);
            MergeAreas(_refineAreas, MaximumRegions);
            return EncodeRegions(output, scaled);
        }

        // Reaching this point means a still screen past the delay, so video mode and the heavy
        // streak are dropped.
        _videoMode = false;
        _heavyStreak = 0;
        // The Speed preset never sends refinement tiles; the queue is simply cleared.
        if (_qualityPreset == StreamingQualityPreset.Speed || _refineAreas.Count == 0)
        {
            _refinementPending = false;
            _refineAreas = [];
            return [];
        }
        // Only one tile is sent per call, which spreads a large refinement over many calls.
        var tile = TakeRefineTile();
        _refinementPending = _refineAreas.Count > 0;
        return [Encode(output, tile, true)];
    }

    /// <summary>
    /// Cuts at most 512x320 from the first queued area and puts the rest back at the front.
    /// Example: a 1200x500 area at the origin yields tile (0,0,512,320). The strip below,
    /// (0,320,1200,180), is inserted first and the strip to the right, (512,0,688,320), is inserted
    /// ahead of it, so the same row band is finished before moving down.
    /// </summary>
    private Rectangle TakeRefineTile()
    {
        var area = _refineAreas[0];
        _refineAreas.RemoveAt(0);
        var tile = new Rectangle(
            area.Location, new Size(Math.Min(area.Width, RefineTileWidth), Math.Min(area.Height, RefineTileHeight)));
        if (area.Height > tile.Height)
            _refineAreas.Insert(0, new Rectangle(
                area.X, area.Y + tile.Height, area.Width, area.Height - tile.Height));
        if (area.Width > tile.Width)
            _refineAreas.Insert(0, new Rectangle(
                area.X + tile.Width, area.Y, area.Width - tile.Width, tile.Height));
        return tile;
    }

    /// <summary>
    /// H.264 frames form a steady stream at a fixed rate, so video mode is chosen by the amount of
    /// change: it first needs a sustained run of large changes, then takes a long time to fade.
    /// </summary>
    private bool UseVideo(long changedPixels, long totalPixels)
    {
        // Disabling video also clears the mode, so a later enable has to build a fresh heavy
        // streak.
        if (!AllowVideo || _videoUnavailable)
        {
            _videoMode = false;
            _heavyStreak = 0;
            return false;
        }
        if (_videoMode)
        {
            // A frame counts as light when under 1/25 (4%) of the output changed. UseVideo runs
            // only on frames that have changes; an idle screen exits video mode in Capture
            // instead.
            _lightStreak = changedPixels * 25 < totalPixels ? _lightStreak + 1 : 0;
            if (_lightStreak < VideoExitStreak) return true;
            _videoMode = false;
            _heavyStreak = 0;
            return false;
        }
        // A frame counts as heavy when at least 1/16 (6.25%) of the output changed.
        _heavyStreak = changedPixels * 16 >= totalPixels ? _heavyStreak + 1 : 0;
        if (_heavyStreak < VideoEntryStreak) return false;
        _videoMode = true;
        _lightStreak = 0;
        // A key frame on entry gives the stream a self-contained first picture.
        _videoEncoder?.RequestKeyFrame();
        return true;
    }

    private byte[]? EncodeVideo(Bitmap source)
    {
        var start = Stopwatch.GetTimestamp();
        var frame = EncodeVideoCore(source);
        if (frame is not null) FrameStats.AddEncode(start, FrameStats.FrameKind.Video, 1);
        return frame;
    }

    private byte[]? EncodeVideoCore(Bitmap source)
    {
        try
        {
            var size = H264Support.AlignSize(source.Size);
            // If no encoder can be created, video is marked unavailable, which stops further
            // attempts from Capture and UseVideo.
            if (EnsureVideoEncoder(size) is not { } encoder)
            {
                _videoUnavailable = true;
                _videoMode = false;
                return null;
            }
            byte[]? encoded;
            // The GPU path fills the encoder's NV12 buffer straight from DXGI and is used only
            // after GpuConversionMatches approves it; otherwise CPU BGRA pixels are encoded.
            if (UsingDesktopDuplication &&
                _dxgiGrabber.TryConvertToNv12(size, encoder.Nv12Buffer) &&
                GpuConversionMatches(source, size, encoder.Nv12Buffer))
            {
                encoded = encoder.EncodeBuffer();
            }
            else
            {
                var pixels = GetVideoPixels(source, out var stride);
                encoded = encoder.Encode(pixels, stride);
            }
            // No output from the encoder drops video mode, and Capture falls back to JPEG for this
            // frame.
            if (encoded is null)
            {
                _videoMode = false;
                return null;
            }
            return RemoteScreenFrames.EncodeVideo(size, encoded);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            var hardware = _videoEncoder?.IsHardware ?? false;
            DisposeVideoEncoder();
            _hardwareEncoderFailed |= hardware;
            _videoUnavailable = !hardware;
            _videoMode = false;
            return null;
        }
    }

    /// <summary>
    /// The encoder is reused while the aligned size matches and is recreated on any size change.
    /// </summary>
    private H264Encoder? EnsureVideoEncoder(Size size)
    {
        if (_videoEncoder is null || _videoEncoder.Size != size)
        {
            _videoEncoder?.Dispose();
            _videoEncoder = H264Encoder.TryCreate(
                size, VideoFrameRate, GetVideoBitrate(size), !_hardwareEncoderFailed);
        }
        return _videoEncoder;
    }

    /// <summary>
    /// Without downscaling, the source is _capture, whose freshest pixels CopyPixels has just
    /// swapped into _previousPixels. Other bitmaps are locked and copied into the reusable
    /// _videoPixels array.
    /// </summary>
    private byte[] GetVideoPixels(Bitmap source, out int stride)
    {
        if (ReferenceEquals(source, _capture) && _previousPixels is not null)
        {
            stride = source.Width * 4;
            return _previousPixels;
        }
        var data = source.LockBits(
            new Rectangle(Point.Empty, source.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            stride = Math.Abs(data.Stride);
            var length = stride * data.Height;
            if (_videoPixels is null || _videoPixels.Length != length) _videoPixels = new byte[length];
            Marshal.Copy(data.Scan0, _videoPixels, 0, length);
        }
        finally
        {
            source.UnlockBits(data);
        }
        return _videoPixels;
    }

    /// <summary>
    /// A one-time check: it compares average Y, then U (even bytes after the luma plane), then V
    /// (odd bytes). A pass is remembered for good; a failure turns GPU conversion off in the
    /// grabber.
    /// </summary>
    private bool GpuConversionMatches(Bitmap source, Size size, byte[] gpu)
    {
        if (_gpuConversionValidated) return true;
        var pixels = GetVideoPixels(source, out var stride);
        var cpu = new byte[gpu.Length];
        VideoColor.BgraToNv12(pixels, stride, cpu, size.Width, size.Height);
        var lumaSize = size.Width * size.Height;
        if (Math.Abs(Average(cpu, 0, lumaSize, 1) - Average(gpu, 0, lumaSize, 1)) <= MaximumConversionDifference &&
            Math.Abs(Average(cpu, lumaSize, gpu.Length - lumaSize, 2) - Average(gpu, lumaSize, gpu.Length - lumaSize, 2)) <= MaximumConversionDifference &&
            Math.Abs(Average(cpu, lumaSize + 1, gpu.Length - lumaSize - 1, 2) - Average(gpu, lumaSize + 1, gpu.Length - lumaSize - 1, 2)) <= MaximumConversionDifference)
        {
            _gpuConversionValidated = true;
            return true;
        }
        _dxgiGrabber.DisableGpuConversion();
        return false;
    }

    /// <summary>
    /// Averages every step-th byte in the range, stopping at the array end; an empty range yields
    /// 0.
    /// </summary>
    private static double Average(byte[] data, int offset, int length, int step)
    {
        long total = 0;
        var count = 0;
        for (var i = offset; i < offset + length && i < data.Length; i += step)
        {
            total += data[i];
            count++;
        }
        return count == 0 ? 0 : (double)total / count;
    }

    /// <summary>
    /// Example: Balanced at 1920x1080 gives 2,073,600 × 60 × 0.13 = 16,174,080 bits per second at
    /// pressure 1. Above 80 ms the pressure is 0.4, giving 6,469,632; at 8.4 ms or less it is 2.
    /// The result is clamped to 500,000 through 100,000,000.
    /// </summary>
    private int GetVideoBitrate(Size size)
    {
        var bitsPerPixel = _qualityPreset switch
        {
            StreamingQualityPreset.Quality => 0.20,
            StreamingQualityPreset.Speed => 0.06,
            _ => 0.13
        };
        var pressure = _sendMilliseconds > 80 ? 0.4 :
            _sendMilliseconds > 45 ? 0.7 :
            _sendMilliseconds > 8.4 ? 1 : 2;
        return (int)Math.Clamp((double)size.Width * size.Height * BitrateReferenceFrameRate * bitsPerPixel * pressure,
            500000, MaximumVideoBitrate);
    }

    private void DisposeVideoEncoder()
    {
        _videoEncoder?.Dispose();
        _videoEncoder = null;
    }

    /// <summary>
    /// Merges rectangles in place in two phases. The first repeatedly joins any pair whose union is
    /// no more than 125% of the pair's combined area plus 8192 pixels, restarting the scan after
    /// each join. Example: 64x64 squares at (0,0) and (64,0) total 8192, their 128x64 union is
    /// 8192, and the limit is 18432, so they merge. The second phase then joins the least-wasteful
    /// pair until at most max(1, maximum) rectangles remain.
    /// </summary>
    internal static void MergeAreas(List<Rectangle> areas, int maximum)
    {
        bool mergedAny;
        do
        {
            mergedAny = false;
            for (var i = 0; i < areas.Count && !mergedAny; i++)
            {
                for (var j = i + 1; j < areas.Count && !mergedAny; j++)
                {
                    var union = Rectangle.Union(areas[i], areas[j]);
                    var separateArea = Area(areas[i]) + Area(areas[j]);
                    if (Area(union) > separateArea * 5 / 4 + 8192) continue;
                    areas[i] = union;
                    areas.RemoveAt(j);
                    mergedAny = true;
                }
            }
        }
        while (mergedAny);

        while (areas.Count > Math.Max(1, maximum))
        {
            var bestFirst = 0;
            var bestSecond = 1;
            var bestCost = long.MaxValue;
            for (var i = 0; i < areas.Count; i++)
            {
                for (var j = i + 1; j < areas.Count; j++)
                {
                    var cost = Area(Rectangle.Union(areas[i], areas[j])) - Area(areas[i]) - Area(areas[j]);
                    if (cost >= bestCost) continue;
                    bestCost = cost;
                    bestFirst = i;
                    bestSecond = j;
                }
            }
            areas[bestFirst] = Rectangle.Union(areas[bestFirst], areas[bestSecond]);
            areas.RemoveAt(bestSecond);
        }
    }

    private static long Area(Rectangle area) => (long)area.Width * area.Height;

    /// <summary>
    /// A full-frame area is saved bare; any other area gets a region header followed by the cropped
    /// image. PNG is used only for refinement tiles.
    /// </summary>
    private byte[] Encode(Bitmap source, Rectangle area, bool png)
    {
        var start = Stopwatch.GetTimestamp();
        using var output = new MemoryStream();
        if (area.Location.IsEmpty && area.Size == source.Size)
        {
            Save(source, output, png);
        }
        else
        {
            RemoteScreenFrames.WriteRegionHeader(output, area);
            using var piece = source.Clone(area, PixelFormat.Format32bppArgb);
            Save(piece, output, png);
        }
        var frame = output.ToArray();
        FrameStats.AddEncode(start, png ? FrameStats.FrameKind.Png : FrameStats.FrameKind.Jpeg, 1);
        return frame;
    }

    /// <summary>
    /// All pieces are cloned before the parallel JPEG encoding. The results keep the order of
    /// areas, and the finally block disposes whatever clones exist, even if cloning stopped
    /// partway.
    /// </summary>
    private List<byte[]> EncodeRegions(Bitmap source, List<Rectangle> areas)
    {
        if (areas.Count == 1) return [Encode(source, areas[0], false)];
        var start = Stopwatch.GetTimestamp();
        var pieces = new Bitmap[areas.Count];
        var frames = new byte[areas.Count][];
        try
        {
            for (var i = 0; i < areas.Count; i++)
                pieces[i] = source.Clone(areas[i], PixelFormat.Format32bppArgb);
            Parallel.For(0, areas.Count, i =>
            {
                using var memory = new MemoryStream();
                RemoteScreenFrames.WriteRegionHeader(memory, areas[i]);
                Save(pieces[i], memory, false);
                frames[i] = memory.ToArray();
            });
        }
        finally
        {
            foreach (var piece in pieces) piece?.Dispose();
        }
        FrameStats.AddEncode(start, FrameStats.FrameKind.Jpeg, areas.Count);
        return frames.ToList();
    }

    private void Save(Bitmap bitmap, Stream output, bool png)
    {
        if (png)
            bitmap.Save(output, ImageFormat.Png);
        else
            bitmap.Save(output, _jpegEncoder, _encoderParameters);
    }

    /// <summary>
    /// Maps a capture-space rectangle onto the output, widened and grid-snapped so resampling edges
    /// are covered. Example: at scale 0.5, dirty (100,50,200,100) gives left 50-4=46, snapped to
    /// 32; top 25-4=21, snapped to 16; right 150+4=154, rounded to 160; bottom 75+4=79, rounded to
    /// 80.
    /// </summary>
    private static Rectangle ToOutputArea(Rectangle dirty, Size capture, Size output)
    {
        if (output == capture) return dirty;
        var scaleX = (double)output.Width / capture.Width;
        var scaleY = (double)output.Height / capture.Height;
        var left = Math.Max(0, (int)Math.Floor(dirty.Left * scaleX) - ScaleMargin) / BlockSize * BlockSize;
        var top = Math.Max(0, (int)Math.Floor(dirty.Top * scaleY) - ScaleMargin) / BlockSize * BlockSize;
        var right = Math.Min(output.Width, RoundUp((int)Math.Ceiling(dirty.Right * scaleX) + ScaleMargin, BlockSize));
        var bottom = Math.Min(output.Height, RoundUp((int)Math.Ceiling(dirty.Bottom * scaleY) + ScaleMargin, BlockSize));
        return Rectangle.FromLTRB(left, top, right, bottom);
    }

    private static int RoundUp(int value, int multiple) => (value + multiple - 1) / multiple * multiple;

    /// <summary>
    /// Draws the whole capture scaled into _resized but clipped to the union of the areas, so only
    /// those pixels are refreshed. Nothing is drawn when there is no downscale.
    /// </summary>
    private void ScaleAreas(List<Rectangle> areas)
    {
        if (_resized is null || areas.Count == 0) return;
        using var clip = new Region(areas[0]);
        for (var i = 1; i < areas.Count; i++) clip.Union(areas[i]);
        using var graphics = Graphics.FromImage(_resized);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        graphics.SetClip(clip, System.Drawing.Drawing2D.CombineMode.Replace);
        graphics.DrawImage(_capture!, 0, 0, _resized.Width, _resized.Height);
    }

    public void Dispose()
    {
        DisposeVideoEncoder();
        _dxgiGrabber.Dispose();
        _gdiGrabber.Dispose();
        _capture?.Dispose();
        _resized?.Dispose();
        _encoderParameters.Dispose();
    }

    /// <summary>
    /// DXGI is tried first unless disabled, and an Unavailable result falls back to GDI.
    /// UsingDesktopDuplication records which path served this frame.
    /// </summary>
    private GrabResult GrabScreen(Rectangle bounds, bool force)
    {
        if (!_dxgiDisabled)
        {
            var grab = _dxgiGrabber.Grab(bounds, _capture!, force);
            if (grab != GrabResult.Unavailable)
            {
                UsingDesktopDuplication = true;
                return grab;
            }
        }
        UsingDesktopDuplication = false;
        return _gdiGrabber.Grab(bounds, _capture!, force);
    }

    /// <summary>
    /// Drops every piece of per-size state, including refinement, video mode and the encoder,
    /// before allocating new bitmaps. Example: 3840x2160 scales by 2/3 to 2560x1440, or by
    /// 1600/3840 to 1600x900 under Speed.
    /// </summary>
    private void ResetBuffers(Rectangle bounds)
    {
        _capture?.Dispose();
        _resized?.Dispose();
        _resized = null;
        _refinementPending = false;
        _refineAreas = [];
        _videoMode = false;
        _heavyStreak = 0;
        DisposeVideoEncoder();
        _bounds = bounds;
        _capture = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        // Clearing both arrays makes the next CopyPixels report the whole frame as dirty.
        _currentPixels = null;
        _previousPixels = null;
        var scale = Math.Min(
            1.0, Math.Min((double)_maximumCaptureWidth / bounds.Width, (double)_maximumCaptureHeight / bounds.Height));
        if (scale < 1)
            _resized = new Bitmap(
                Math.Max(1, (int)Math.Round(bounds.Width * scale)),
                Math.Max(1, (int)Math.Round(bounds.Height * scale)), PixelFormat.Format32bppArgb);
    }

    /// <summary>
    /// Returns whether anything changed. The fresh frame always ends up in _previousPixels, and the
    /// older array is kept for reuse by the next copy.
    /// </summary>
    private bool CopyPixels(out List<Rectangle> dirty, IReadOnlyList<Rectangle>? hint)
    {
        var capture = _capture!;
        var data = capture.LockBits(
            new Rectangle(Point.Empty, capture.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        int stride;
        int length;
        try
        {
            stride = Math.Abs(data.Stride);
            length = stride * data.Height;
            if (_currentPixels is null || _currentPixels.Length != length)
            {
                _currentPixels = new byte[length];
                // Buffers of a different length cannot be compared, so the previous frame is
                // dropped and the whole frame counts as dirty.
                _previousPixels = null;
            }
            Marshal.Copy(data.Scan0, _currentPixels, 0, length);
        }
        finally
        {
            capture.UnlockBits(data);
        }

        dirty = _previousPixels is null
            ? [new Rectangle(Point.Empty, capture.Size)]
            : FindDirtyRegions(_currentPixels!, _previousPixels, capture.Width, capture.Height, stride, hint);
        var completeFrame = _currentPixels!;
        var reusablePixels = _previousPixels ?? new byte[_currentPixels!.Length];
        _previousPixels = completeFrame;
        _currentPixels = reusablePixels;
        return dirty.Count > 0;
    }

    /// <summary>
    /// Scans rows of tiles, turning each horizontal run of changed tiles into a span. A span whose
    /// left and right tiles exactly match a span in the row above extends that area downward; any
    /// other span starts a new area. Example: tiles 2 to 4 changed in rows 0 and 1 give pixels
    /// (128,0) to (320,128). The areas are clipped to the frame, then merged to at most six.
    /// </summary>
    internal static List<Rectangle> FindDirtyRegions(
        byte[] current, byte[] previous, int width, int height, int stride, IReadOnlyList<Rectangle>? hint = null)
    {
        var tilesX = (width + TileSize - 1) / TileSize;
        var tilesY = (height + TileSize - 1) / TileSize;
        // Areas marked by DXGI narrow the comparison; without them the whole frame is compared.
        var mask = hint is null ? null : BuildTileMask(hint, tilesX, tilesY, width, height);
        bool Differs(int tileX, int tileY) =>
            (mask is null || mask[tileY * tilesX + tileX]) && TileDiffers(current, previous, width, height, stride, tileX, tileY);
        var areas = new List<(int Left, int Right, int Top, int Bottom)>();
        var lastRowAreas = new Dictionary<(int Left, int Right), int>();
        for (var tileY = 0; tileY < tilesY; tileY++)
        {
            var rowAreas = new Dictionary<(int Left, int Right), int>();
            var x = 0;
            while (x < tilesX)
            {
                if (!Differs(x, tileY))
                {
                    x++;
                    continue;
                }
                var left = x;
                while (x + 1 < tilesX && Differs(x + 1, tileY)) x++;
                var span = (left, x);
                if (lastRowAreas.TryGetValue(span, out var index))
                {
                    var area = areas[index];
                    areas[index] = (area.Left, area.Right, area.Top, tileY);
                }
                else
                {
                    index = areas.Count;
                    areas.Add((left, x, tileY, tileY));
                }
                rowAreas[span] = index;
                x++;
            }
            lastRowAreas = rowAreas;
        }

        var dirty = new List<Rectangle>(areas.Count);
        foreach (var area in areas)
        {
            dirty.Add(Rectangle.FromLTRB(
                area.Left * TileSize, area.Top * TileSize,
                Math.Min(width, (area.Right + 1) * TileSize), Math.Min(height, (area.Bottom + 1) * TileSize)));
        }
        MergeAreas(dirty, MaximumRegions);
        return dirty;
    }

    /// <summary>
    /// Marks every tile touched by a hint area after clipping it to the frame; using Right-1 and
    /// Bottom-1 keeps tiles beyond the edge out.
    /// </summary>
    private static bool[]? BuildTileMask(
        IReadOnlyList<Rectangle> areas, int tilesX, int tilesY, int width, int height)
    {
        var mask = new bool[tilesX * tilesY];
        foreach (var raw in areas)
        {
            var area = Rectangle.Intersect(raw, new Rectangle(0, 0, width, height));
            if (area.IsEmpty) continue;
            for (var tileY = area.Top / TileSize; tileY <= (area.Bottom - 1) / TileSize; tileY++)
                for (var tileX = area.Left / TileSize; tileX <= (area.Right - 1) / TileSize; tileX++)
                    mask[tileY * tilesX + tileX] = true;
        }
        return mask;
    }

    /// <summary>
    /// Compares the tile row by row, 4 bytes per pixel, clipped at the right and bottom edges, and
    /// stops at the first differing row.
    /// </summary>
    private static bool TileDiffers(byte[] current, byte[] previous, int width, int height, int stride, int tileX, int tileY)
    {
        var left = tileX * TileSize;
        var widthBytes = (Math.Min(width, left + TileSize) - left) * 4;
        var bottom = Math.Min(height, (tileY + 1) * TileSize);
        for (var y = tileY * TileSize; y < bottom; y++)
        {
            var offset = y * stride + left * 4;
            if (!current.AsSpan(offset, widthBytes).SequenceEqual(previous.AsSpan(offset, widthBytes))) return true;
        }
        return false;
    }
}
