using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace EndpointPilot;

// Captures the selected monitor and emits tile-aligned changed regions. Changes are sent as JPEG
// and later refined with lossless PNG tiles, so codec artefacts do not remain on static text.
internal sealed class ScreenFrameCapturer : IDisposable {
  private const int TileSize = 64;
  private const int BlockSize = 16;
  private const int ScaleMargin = 4; // rounds scaled regions out to whole source pixels
  private const int MaximumRegions = 6;
  private const int MaximumCaptureWidth = 2560; // caps adaptive CPU and bandwidth use
  private const int MaximumCaptureHeight = 1440;
  private const int SpeedCaptureWidth = 1600;
  private const int SpeedCaptureHeight = 900;
  private const long HighJpegQuality = 96L;
  private const long AdaptiveHighJpegQuality = 95L;
  private const long JpegQuality = 92L;
  private const long ReducedJpegQuality = 85L;
  private const long LowJpegQuality = 78L;
  private const long FastJpegQuality = 70L;
  private const long LowestJpegQuality = 62L;
  private const int RefinementDelayMilliseconds = 150;
  // Refinement re-encodes changed areas in tiles of this size, so one quality pass is spread over
  // several small frames instead of one large one.
  private const int RefineTileWidth = 512;
  private const int RefineTileHeight = 320;
  private const int VideoFrameRate = 30;
  private const int VideoEntryStreak = 3;
  private const int VideoExitStreak = 15;
  private readonly StreamingQualityPreset _qualityPreset;
  private readonly int _maximumCaptureWidth;
  private readonly int _maximumCaptureHeight;
  private Bitmap _capture;
  private Bitmap? _resized;
  private byte[] _currentPixels = Array.Empty<byte>();
  private byte[]? _previousPixels;
  private Rectangle _bounds;
  private bool _refinementPending;
  private long _quality;
  private long _lastChangeTick;
  private H264Encoder? _videoEncoder;
  private byte[] _videoPixels = Array.Empty<byte>();
  private bool _videoMode;
  private bool _videoUnavailable;
  private bool _fullFrameRequested;
  private int _heavyStreak;
  private int _lightStreak;
  private double _sendMilliseconds;
  private readonly ImageCodecInfo _jpegEncoder = ImageCodecInfo.GetImageEncoders().First(encoder =>
      encoder.FormatID == ImageFormat.Jpeg.Guid);
  private readonly EncoderParameters _encoderParameters = new EncoderParameters(1);
  private List<Rectangle> _refineAreas = new List<Rectangle>();

  public ScreenFrameCapturer(StreamingQualityPreset qualityPreset) {
    _qualityPreset = qualityPreset;
    _maximumCaptureWidth = qualityPreset == StreamingQualityPreset.Speed
        ? SpeedCaptureWidth
        : MaximumCaptureWidth;
    _maximumCaptureHeight = qualityPreset == StreamingQualityPreset.Speed
        ? SpeedCaptureHeight
        : MaximumCaptureHeight;
    // A send time of zero selects the highest JPEG tier of the preset.
    _quality = GetQuality(0);
    _encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, _quality);
  }

  public bool AllowVideo { get; set; }

  public void RequestFullFrame() {
    _fullFrameRequested = true;
  }

  public void SetQuality(double sendMilliseconds) {
    _sendMilliseconds = sendMilliseconds;
    // The video bitrate follows every send-time update, even when the JPEG quality tier does not
    // change.
    _videoEncoder?.SetBitrate(GetVideoBitrate(_videoEncoder.Size));
    var quality = GetQuality(sendMilliseconds);
    if (quality == _quality) {
      return;
    }

    _quality = quality;
    // The old parameter is disposed before it is replaced, because EncoderParameters holds it
    // until it is disposed itself.
    _encoderParameters.Param[0].Dispose();
    _encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
  }

  /// <summary>
  /// Slower measured sends step the JPEG quality down. The thresholds are 60 and 100 ms for
  /// Quality, and 45 and 80 ms for the other presets.
  /// </summary>
  private long GetQuality(double sendMilliseconds) {
    return _qualityPreset switch {
      StreamingQualityPreset.Quality => sendMilliseconds > 100
          ? JpegQuality
          : sendMilliseconds > 60 ? AdaptiveHighJpegQuality : HighJpegQuality,
      StreamingQualityPreset.Speed => sendMilliseconds > 80
          ? LowestJpegQuality
          : sendMilliseconds > 45 ? FastJpegQuality : LowJpegQuality,
      _ => sendMilliseconds > 80
          ? LowJpegQuality
          : sendMilliseconds > 45 ? ReducedJpegQuality : JpegQuality,
    };
  }

  // Returns the frames to send this tick. The list is usually empty; a change yields JPEG regions
  // (or a video frame), and once the screen has settled the changed areas are re-sent as PNG tiles.
  public IReadOnlyList<byte[]> Capture() {
    var bounds = RemoteScreens.GetSelectedBounds();
    // RequestFullFrame is honoured by rebuilding the buffers, which drops the previous pixels so
    // the next diff reports the whole screen.
    if (_capture == null || _bounds != bounds || _fullFrameRequested) {
      _fullFrameRequested = false;
      ResetBuffers(bounds);
    }

    try {
      using var graphics = Graphics.FromImage(_capture!);
      graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
    } catch (ExternalException) {
      // The secure desktop or UAC prompt can temporarily deny screen duplication.
      return Array.Empty<byte[]>();
    }

    var now = Environment.TickCount64;
    var changed = CopyPixels(out var dirty);
    // With no change, frames are sent only while refinement is pending and the screen has been
    // still for at least RefinementDelayMilliseconds since the last change.
    if (!changed && (!_refinementPending || now - _lastChangeTick < RefinementDelayMilliseconds)) {
      return Array.Empty<byte[]>();
    }

    var output = GetOutputBitmap();
    if (changed) {
      _lastChangeTick = now;
      _refinementPending = true;
      var regions = new List<Rectangle>(dirty.Count);
      foreach (var area in dirty) {
        regions.Add(ToOutputArea(area, _capture!.Size, output.Size));
      }

      MergeAreas(regions, MaximumRegions);
      long changedPixels = 0;
      foreach (var area in regions) {
        changedPixels += (long)area.Width * area.Height;
      }

      if (UseVideo(changedPixels, (long)output.Width * output.Height)) {
        if (EncodeVideo(output) is { } video) {
          // A video frame is lossy over the whole output, so the whole output is queued for
          // refinement.
          _refineAreas = new List<Rectangle> { new Rectangle(Point.Empty, output.Size) };
          return new[] { video };
        }
      }

      // A change covering at least half of the output is sent as one full frame.
      if (changedPixels * 2 >= (long)output.Width * output.Height) {
        var full = new Rectangle(Point.Empty, output.Size);
        _refineAreas = new List<Rectangle> { full };
        return new[] { Encode(output, full, false) };
      }

      // Pending refinement areas accumulate across changes and are re-merged to keep at most
      // MaximumRegions.
      _refineAreas.AddRange(regions);
      MergeAreas(_refineAreas, MaximumRegions);
      return regions.Select(area => Encode(output, area, false)).ToList();
    }

    // Reaching here means the capture was unchanged, so video mode ends and the entry streak
    // restarts.
    _videoMode = false;
    _heavyStreak = 0;
    // The Speed preset never sends PNG refinement, so the queue is dropped instead of drained.
    if (_qualityPreset == StreamingQualityPreset.Speed || _refineAreas.Count == 0) {
      _refinementPending = false;
      _refineAreas = new List<Rectangle>();
      return Array.Empty<byte[]>();
    }

    var refine = TakeRefineTile();
    // Exactly one refinement tile is sent per unchanged tick, and pending stays true until the
    // queue is empty.
    _refinementPending = _refineAreas.Count > 0;
    return new[] { Encode(output, refine, true) };
  }

  // Takes one refinement tile off the front of the queue. Remainders go back to the front so an
  // area is finished before the next one is started.
  private Rectangle TakeRefineTile() {
    var area = _refineAreas[0];
    _refineAreas.RemoveAt(0);
    // For a 1200x700 area this takes 512x320 at the area origin. The 1200x380 strip below is
    // inserted first, and the 688x320 strip to the right is then inserted ahead of it, so the rest
    // of the same row is refined next.
    var rect = new Rectangle(area.Location, new Size(
        Math.Min(area.Width, RefineTileWidth), Math.Min(area.Height, RefineTileHeight)));
    if (area.Height > rect.Height) {
      _refineAreas.Insert(0, new Rectangle(area.X, area.Y + rect.Height,
          area.Width, area.Height - rect.Height));
    }
    if (area.Width > rect.Width) {
      _refineAreas.Insert(0, new Rectangle(area.X + rect.Width, area.Y,
          area.Width - rect.Width, rect.Height));
    }
    return rect;
  }

  private bool UseVideo(long changedPixels, long totalPixels) {
    if (!AllowVideo || _videoUnavailable) {
      _videoMode = false;
      _heavyStreak = 0;
      return false;
    }

    if (_videoMode) {
      // In video mode, exit needs VideoExitStreak consecutive changed captures touching under 1/20
      // of the output. Unchanged captures leave video mode through Capture instead.
      _lightStreak = changedPixels * 20 < totalPixels ? _lightStreak + 1 : 0;
      if (_lightStreak < VideoExitStreak) {
        return true;
      }

      _videoMode = false;
      _heavyStreak = 0;
      return false;
    }

    // Entry needs VideoEntryStreak consecutive changed captures each covering at least a quarter
    // of the output.
    _heavyStreak = changedPixels * 4 >= totalPixels ? _heavyStreak + 1 : 0;
    if (_heavyStreak < VideoEntryStreak) {
      return false;
    }

    _videoMode = true;
    _lightStreak = 0;
    // The first frame after entering video mode must be decodable on its own.
    _videoEncoder?.RequestKeyFrame();
    return true;
  }

  private byte[]? EncodeVideo(Bitmap source) {
    try {
      // The encoder works on an aligned size, so it is recreated whenever that aligned size
      // changes.
      var size = H264Support.AlignSize(source.Size);
      if (_videoEncoder == null || _videoEncoder.Size != size) {
        _videoEncoder?.Dispose();
        _videoEncoder = H264Encoder.TryCreate(size, VideoFrameRate, GetVideoBitrate(size));
        if (_videoEncoder == null) {
          // A failed creation sets _videoUnavailable, and UseVideo then refuses video for this
          // capturer.
          _videoUnavailable = true;
          _videoMode = false;
          return null;
        }
      }

      var data = source.LockBits(new Rectangle(Point.Empty, source.Size),
          ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      int stride;
      try {
        stride = Math.Abs(data.Stride);
        var length = stride * data.Height;
        if (_videoPixels.Length != length) {
          _videoPixels = new byte[length];
        }

        Marshal.Copy(data.Scan0, _videoPixels, 0, length);
      } finally {
        source.UnlockBits(data);
      }

      var encodedBytes = _videoEncoder.Encode(_videoPixels, stride);
      if (encodedBytes == null) {
        _videoMode = false;
        return null;
      }

      return RemoteScreenFrames.EncodeVideo(size, encodedBytes);
    } catch (Exception exception) when (exception is not OutOfMemoryException) {
      DisposeVideoEncoder();
      _videoUnavailable = true;
      _videoMode = false;
      return null;
    }
  }

  private int GetVideoBitrate(Size size) {
    var bitsPerPixel = _qualityPreset switch {
      StreamingQualityPreset.Quality => 0.16,
      StreamingQualityPreset.Speed => 0.06,
      _ => 0.10,
    };
    var pressure = _sendMilliseconds switch {
      > 80 => 0.4,
      > 45 => 0.7,
      _ => 1,
    };
    // For example, 2560x1440 at 30 fps with the default preset and fast sends gives
    // 2560*1440*30*0.10 = 11,059,200 bit/s. The result is clamped to 0.5 to 20 Mbit/s.
    return (int)Math.Clamp((double)size.Width * size.Height * VideoFrameRate * bitsPerPixel * pressure, 500_000, 20_000_000);
  }

  private void DisposeVideoEncoder() {
    _videoEncoder?.Dispose();
    _videoEncoder = null;
  }

  // Merges overlapping or nearby changed regions, then bounds their number. Bounding is about
  // JPEG-work density rather than network cost: many small regions on one heartbeat can starve the
  // UI thread even though their combined byte count is small.
  internal static void MergeAreas(List<Rectangle> areas, int maximum) {
    bool merged;
    do {
      merged = false;
      // Each pass stops at the first merge and rescans, because a merged rectangle can now absorb
      // areas it missed before.
      for (var index = 0; index < areas.Count && !merged; index++) {
        for (var other = index + 1; other < areas.Count && !merged; other++) {
          var union = Rectangle.Union(areas[index], areas[other]);
          var separateArea = Area(areas[index]) + Area(areas[other]);
          // Two areas merge when their union wastes little: at most 1.25 times their summed area
          // plus 8192 pixels, which is two 64x64 tiles. Two adjacent 64x64 tiles merge because the
          // union equals the sum.
          if (Area(union) <= separateArea * 5 / 4 + 8192) {
            areas[index] = union;
            areas.RemoveAt(other);
            merged = true;
          }
        }
      }
    } while (merged);

    // A maximum of zero or less is treated as one. The pair whose union adds the least extra area
    // is merged until the count fits.
    while (areas.Count > Math.Max(1, maximum)) {
      var bestFirst = 0;
      var bestSecond = 1;
      var wastedArea = long.MaxValue;
      for (var index = 0; index < areas.Count; index++) {
        for (var other = index + 1; other < areas.Count; other++) {
          var extraArea = Area(Rectangle.Union(areas[index], areas[other])) - Area(areas[index]) - Area(areas[other]);
          if (extraArea < wastedArea) {
            wastedArea = extraArea;
            bestFirst = index;
            bestSecond = other;
          }
        }
      }

      areas[bestFirst] = Rectangle.Union(areas[bestFirst], areas[bestSecond]);
      areas.RemoveAt(bestSecond);
    }
  }

  private static long Area(Rectangle area) => (long)area.Width * area.Height;

  private byte[] Encode(Bitmap source, Rectangle area, bool png) {
    using var stream = new MemoryStream();
    // A full-output area is saved without a region header, which is how a whole frame differs from
    // a region.
    if (area.Location.IsEmpty && area.Size == source.Size) {
      Save(source, stream, png);
    } else {
      RemoteScreenFrames.WriteRegionHeader(stream, area);
      // Encode only this rectangle.
      using var region = source.Clone(area, PixelFormat.Format32bppArgb);
      Save(region, stream, png);
    }

    return stream.ToArray();
  }

  private void Save(Bitmap bitmap, Stream output, bool png) {
    if (png) {
      bitmap.Save(output, ImageFormat.Png);
      return;
    }

    bitmap.Save(output, _jpegEncoder, _encoderParameters);
  }

  private static Rectangle ToOutputArea(Rectangle dirty, Size capture, Size output) {
    if (output == capture) {
      return dirty;
    }

    var scaleX = (double)output.Width / capture.Width;
    var scaleY = (double)output.Height / capture.Height;
    // Edges are scaled, pushed out by ScaleMargin and snapped outward to 16-pixel blocks. With a
    // 3840-wide capture scaled to 2560, a dirty span of 640 to 704 becomes 426 to 470, then 422 to
    // 474, then 416 to 480.
    var left = Math.Max(0, (int)Math.Floor(dirty.Left * scaleX) - ScaleMargin) / BlockSize * BlockSize;
    var top = Math.Max(0, (int)Math.Floor(dirty.Top * scaleY) - ScaleMargin) / BlockSize * BlockSize;
    var right = Math.Min(output.Width, RoundUp((int)Math.Ceiling(dirty.Right * scaleX) + ScaleMargin, BlockSize));
    var bottom = Math.Min(output.Height, RoundUp((int)Math.Ceiling(dirty.Bottom * scaleY) + ScaleMargin, BlockSize));
    return Rectangle.FromLTRB(left, top, right, bottom);
  }

  private static int RoundUp(int value, int multiple) => (value + multiple - 1) / multiple * multiple;

  private Bitmap GetOutputBitmap() {
    if (_resized == null) {
      return _capture!;
    }

    using var graphics = Graphics.FromImage(_resized);
    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
    graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
    graphics.DrawImage(_capture!, 0, 0, _resized.Width, _resized.Height);
    return _resized;
  }

  public void Dispose() {
    DisposeVideoEncoder();
    _capture?.Dispose();
    _resized?.Dispose();
    _encoderParameters.Dispose();
  }

  private void ResetBuffers(Rectangle bounds) {
    _capture?.Dispose();
    _resized?.Dispose();
    _resized = null;
    // A new monitor or size makes queued areas, video state and the encoder invalid, so all of
    // them are cleared together.
    _refinementPending = false;
    _refineAreas = new List<Rectangle>();
    _videoMode = false;
    _heavyStreak = 0;
    DisposeVideoEncoder();
    _bounds = bounds;
    _capture = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
    _currentPixels = Array.Empty<byte>();
    _previousPixels = null;

    // Scaling keeps the aspect ratio and never enlarges. A 3840x2160 monitor becomes 2560x1440, or
    // 1600x900 with the Speed preset.
    var scale = Math.Min(1, Math.Min(
        (double)_maximumCaptureWidth / bounds.Width,
        (double)_maximumCaptureHeight / bounds.Height));
    if (scale < 1) {
      _resized = new Bitmap(
          Math.Max(1, (int)Math.Round(bounds.Width * scale)),
          Math.Max(1, (int)Math.Round(bounds.Height * scale)),
          PixelFormat.Format32bppArgb);
    }
  }

  private bool CopyPixels(out List<Rectangle> dirty) {
    var capture = _capture!;
    var data = capture.LockBits(new Rectangle(Point.Empty, capture.Size), ImageLockMode.ReadOnly,
        PixelFormat.Format32bppArgb);
    int length;
    int stride;
    try {
      stride = Math.Abs(data.Stride);
      length = stride * data.Height;
      // A changed buffer length makes the old pixels incomparable, so the next result is one
      // full-frame region.
      if (_currentPixels.Length != length) {
        _currentPixels = new byte[length];
        _previousPixels = null;
      }

      Marshal.Copy(data.Scan0, _currentPixels, 0, length);
    } finally {
      capture.UnlockBits(data);
    }

    dirty = _previousPixels == null
        ? new List<Rectangle> { new Rectangle(Point.Empty, capture.Size) }
        : FindDirtyRegions(_currentPixels, _previousPixels, capture.Width, capture.Height, stride);

    // Swap the buffers so the next capture reuses the older array.
    var previous = _currentPixels;
    // Without a previous buffer, a fresh array of the same length is allocated for the next
    // capture.
    _currentPixels = _previousPixels ?? new byte[_currentPixels.Length];
    _previousPixels = previous;
    return dirty.Count > 0;
  }

  // 64-pixel tiles are compared with span equality; changed horizontal runs are merged into
  // vertical bounding boxes.
  internal static List<Rectangle> FindDirtyRegions(byte[] current, byte[] previous, int width, int height, int stride) {
    var tilesX = (width + TileSize - 1) / TileSize;
    var tilesY = (height + TileSize - 1) / TileSize;
    var open = new List<(int Left, int Right, int Top, int Bottom)>();
    var openByRun = new Dictionary<(int Left, int Right), int>();
    for (var tileY = 0; tileY < tilesY; tileY++) {
      // Only runs found in this tile row are carried forward, so a row gap or any change in a
      // run's left or right edge starts a new box.
      var nextOpen = new Dictionary<(int Left, int Right), int>();
      for (var left = 0; left < tilesX;) {
        if (!TileDiffers(current, previous, width, height, stride, left, tileY)) {
          left++;
          continue;
        }

        var right = left;
        while (right + 1 < tilesX && TileDiffers(current, previous, width, height, stride, right + 1, tileY)) {
          right++;
        }

        var key = (left, right);
        // A run extends an open box only when its tile span matches exactly.
        if (openByRun.TryGetValue(key, out var index)) {
          open[index] = (open[index].Left, open[index].Right, open[index].Top, tileY);
        } else {
          index = open.Count;
          open.Add((left, right, tileY, tileY));
        }
        nextOpen[key] = index;

        left = right + 1;
      }

      openByRun = nextOpen;
    }

    var regions = new List<Rectangle>(open.Count);
    foreach (var area in open) {
      regions.Add(Rectangle.FromLTRB(
        area.Left * TileSize,
        area.Top * TileSize,
        Math.Min(width, (area.Right + 1) * TileSize),
        Math.Min(height, (area.Bottom + 1) * TileSize)));
    }

    MergeAreas(regions, MaximumRegions);
    return regions;
  }

  private static bool TileDiffers(byte[] current, byte[] previous, int width, int height, int stride, int tileX, int tileY) {
    var left = tileX * TileSize;
    // Only width*4 bytes per row are compared, skipping stride padding. Edge tiles are clipped to
    // the image width and height.
    var rowBytes = (Math.Min(width, left + TileSize) - left) * 4;
    var bottom = Math.Min(height, (tileY + 1) * TileSize);
    for (var y = tileY * TileSize; y < bottom; y++) {
      var offset = y * stride + left * 4;
      if (!current.AsSpan(offset, rowBytes).SequenceEqual(previous.AsSpan(offset, rowBytes))) {
        return true;
      }
    }

    return false;
  }
}
