using System.Drawing;
using System.Drawing.Imaging;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace EndpointPilot;

/// <summary>
/// Captura a tela pela duplicação da área de trabalho (DXGI) e informa as áreas alteradas.
/// Nothing is created before the first Grab. The bounds must be exactly one output; otherwise, and
/// where duplication cannot start, Grab returns Unavailable and GDI serves the grab.
/// </summary>
internal sealed class DxgiScreenGrabber : IScreenGrabber
{
    private const int WaitTimeoutCode = unchecked((int)0x887A0027);
    private const int RetryMilliseconds = 1000;
    private const int RectSize = 16;
    private const int MoveRectSize = 24;

    private readonly List<Rectangle> _dirtyAreas = [];
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _duplication;
    /// <summary>GPU copy of the last desktop image, kept for the NV12 conversion.</summary>
    private ID3D11Texture2D? _frame;
    private ID3D11Texture2D? _staging;
    private GpuNv12Converter? _converter;
    private RawRect[] _dirtyRects = [];
    private OutduplMoveRect[] _moveRects = [];
    private Rectangle _bounds;
    private bool _hasFrame;
    private bool _unsupported;
    private bool _gpuConversionDisabled;
    private long _retryTick;

    public uint WaitMilliseconds { get; set; }
    public int RefreshRate { get; private set; }
    public IReadOnlyList<Rectangle> DirtyAreas => _dirtyAreas;

    public GrabResult Grab(Rectangle bounds, Bitmap target, bool force)
    {
        _dirtyAreas.Clear();
        if (bounds != _bounds)
        {
            ReleaseDuplication();
            _bounds = bounds;
            _retryTick = 0;
        }
        if (_duplication is null && !TryStart()) return GrabResult.Unavailable;
        try
        {
            var acquired = _duplication!.AcquireNextFrame(WaitMilliseconds, out var info, out var resource);
            if (acquired.Code == WaitTimeoutCode) return Unchanged(target, force);
            // Access lost (desktop switch, mode change): duplication starts again on the next grab.
            if (acquired.Failure)
            {
                ReleaseDuplication();
                return GrabResult.Unavailable;
            }
            try
            {
                // A frame with only a pointer update has no new desktop image.
                if (info.LastPresentTime == 0) return Unchanged(target, force);
                using var texture = resource.QueryInterface<ID3D11Texture2D>();
                ReadDirtyAreas(info);
                _context!.CopyResource(_frame!, texture);
                _hasFrame = true;
            }
            finally
            {
                resource.Dispose();
                _duplication.ReleaseFrame();
            }
            return CopyToTarget(target);
        }
        catch (SharpGenException)
        {
            ReleaseDuplication();
            return GrabResult.Unavailable;
        }
    }

    /// <summary>
    /// Without a new frame a forced grab still fills the target from the last image; before the
    /// first image GDI serves it.
    /// </summary>
    private GrabResult Unchanged(Bitmap target, bool force) =>
        !force ? GrabResult.NoChange : _hasFrame ? CopyToTarget(target) : GrabResult.Unavailable;

    private bool TryStart()
    {
        if (_unsupported || Environment.TickCount64 < _retryTick) return false;
        IDXGIFactory1? factory = null;
        try
        {
            if (DXGI.CreateDXGIFactory1(out factory).Failure || factory is null)
            {
                _unsupported = true;
                return false;
            }
            for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++)
                using (adapter)
                    for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var output).Success; outputIndex++)
                        using (output)
                        {
                            var area = output.Description.DesktopCoordinates;
                            if (Rectangle.FromLTRB(area.Left, area.Top, area.Right, area.Bottom) == _bounds)
                                return Start(adapter, output);
                        }
            // The bounds are not one output: GDI serves them until the bounds change.
            _retryTick = long.MaxValue;
            return false;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // DuplicateOutput is refused on the secure desktop and while another program holds too
            // many duplications, so it is tried again a second later.
            ReleaseDuplication();
            _retryTick = Environment.TickCount64 + RetryMilliseconds;
            return false;
        }
        finally
        {
            factory?.Dispose();
        }
    }

    private bool Start(IDXGIAdapter1 adapter, IDXGIOutput output)
    {
        // Video support is needed only by the NV12 conversion; a device without it still captures.
        if (D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.VideoSupport, null,
                out _device, out _context).Failure &&
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.None, null,
                out _device, out _context).Failure)
        {
            _unsupported = true;
            return false;
        }
        using (var output1 = output.QueryInterface<IDXGIOutput1>())
            _duplication = output1.DuplicateOutput(_device);
        var mode = _duplication.Description.ModeDescription;
        // A rotated output gives an image of other proportions than its bounds.
        if (mode.Width != _bounds.Width || mode.Height != _bounds.Height)
        {
            ReleaseDuplication();
            _retryTick = long.MaxValue;
            return false;
        }
        var rate = mode.RefreshRate;
        RefreshRate = rate.Denominator == 0 ? 0 : (int)Math.Round((double)rate.Numerator / rate.Denominator);
        var description = new Texture2DDescription
        {
            Width = (uint)_bounds.Width,
            Height = (uint)_bounds.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget
        };
        _frame = _device.CreateTexture2D(description);
        description.Usage = ResourceUsage.Staging;
        description.BindFlags = BindFlags.None;
        description.CPUAccessFlags = CpuAccessFlags.Read;
        _staging = _device.CreateTexture2D(description);
        return true;
    }

    /// <summary>
    /// Dirty rectangles plus both ends of every move, in output coordinates, which are those of
    /// the bounds. The first image, or one without metadata, counts as changed everywhere.
    /// </summary>
    private void ReadDirtyAreas(OutduplFrameInfo info)
    {
        if (!_hasFrame || info.TotalMetadataBufferSize == 0)
        {
            _dirtyAreas.Add(new Rectangle(Point.Empty, _bounds.Size));
            return;
        }
        var count = (int)info.TotalMetadataBufferSize / RectSize + 1;
        if (_dirtyRects.Length < count)
        {
            _dirtyRects = new RawRect[count];
            _moveRects = new OutduplMoveRect[count];
        }
        _duplication!.GetFrameMoveRects((uint)(_moveRects.Length * MoveRectSize), _moveRects, out var moveBytes).CheckError();
        for (var i = 0; i < moveBytes / MoveRectSize; i++)
        {
            var destination = ToRectangle(_moveRects[i].DestinationRect);
            _dirtyAreas.Add(destination);
            _dirtyAreas.Add(new Rectangle(_moveRects[i].SourcePoint, destination.Size));
        }
        _duplication.GetFrameDirtyRects((uint)(_dirtyRects.Length * RectSize), _dirtyRects, out var dirtyBytes).CheckError();
        for (var i = 0; i < dirtyBytes / RectSize; i++) _dirtyAreas.Add(ToRectangle(_dirtyRects[i]));
    }

    private static Rectangle ToRectangle(RawRect rect) => Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);

    private unsafe GrabResult CopyToTarget(Bitmap target)
    {
        _context!.CopyResource(_staging!, _frame!);
        var mapped = _context.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            var data = target.LockBits(new Rectangle(Point.Empty, target.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Rows of the mapped texture may be padded beyond the width.
                var rowBytes = target.Width * 4;
                for (var y = 0; y < target.Height; y++)
                    Buffer.MemoryCopy((byte*)mapped.DataPointer + (long)y * mapped.RowPitch,
                        (byte*)data.Scan0 + (long)y * data.Stride, rowBytes, rowBytes);
            }
            finally
            {
                target.UnlockBits(data);
            }
        }
        finally
        {
            _context.Unmap(_staging!, 0);
        }
        return GrabResult.Updated;
    }

    /// <summary>NV12 of the last image at the encoder's size, converted on the GPU.</summary>
    public bool TryConvertToNv12(Size size, byte[] nv12)
    {
        if (_gpuConversionDisabled || !_hasFrame) return false;
        try
        {
            if (_converter?.OutputSize != size)
            {
                _converter?.Dispose();
                _converter = null;
                _converter = new GpuNv12Converter(_device!, _context!, _bounds.Size, size);
            }
            _converter.Convert(_frame!, nv12);
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DisableGpuConversion();
            return false;
        }
    }

    public void DisableGpuConversion()
    {
        _gpuConversionDisabled = true;
        _converter?.Dispose();
        _converter = null;
    }

    private void ReleaseDuplication()
    {
        _converter?.Dispose();
        _staging?.Dispose();
        _frame?.Dispose();
        _duplication?.Dispose();
        _context?.Dispose();
        _device?.Dispose();
        _converter = null;
        _staging = _frame = null;
        _duplication = null;
        _context = null;
        _device = null;
        _hasFrame = false;
        RefreshRate = 0;
    }

    public void Dispose() => ReleaseDuplication();
}
