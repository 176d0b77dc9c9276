/*
 * Converts a BGRA Direct3D 11 texture into a tightly packed NV12 byte array with the device's
 * video processor, which does the color conversion and any scaling. The constructor checks that
 * the processor accepts BGRA input and NV12 output. It then builds a GPU target texture, a
 * CPU-readable staging twin and the fixed stream and output settings. Convert blits the source
 * into the target, copies it to staging, maps it and strips the row padding into the caller's
 * buffer. The input view is cached per source texture, so reusing one texture avoids building a
 * view each frame.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace EndpointPilot;

/// <summary>Converte a textura BGRA do capturador em NV12, com a cor e o redimensionamento na GPU.</summary>
internal sealed class GpuNv12Converter : IDisposable
{
    private readonly ID3D11VideoDevice _videoDevice;
    private readonly ID3D11VideoContext _videoContext;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11VideoProcessorEnumerator _enumerator;
    private readonly ID3D11VideoProcessor _processor;
    private readonly ID3D11Texture2D _output;
    private readonly ID3D11Texture2D _staging;
    private readonly ID3D11VideoProcessorOutputView _outputView;
    /// <summary>
    /// The source texture that the cached input view was built for, compared by reference in
    /// Convert.
    /// </summary>
    private ID3D11Texture2D? _inputTexture;
    private ID3D11VideoProcessorInputView? _inputView;

    public GpuNv12Converter(ID3D11Device device, ID3D11DeviceContext context, Size inputSize, Size outputSize)
    {
        _context = context;
        Device = device;
        InputSize = inputSize;
        OutputSize = outputSize;
        // The video interfaces come from the given device and context, so Convert expects source
        // textures created on that same device.
        _videoDevice = device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = context.QueryInterface<ID3D11VideoContext>();
        // Input and output are both declared progressive at 120/1 with the given sizes; the
        // enumerator and its format checks are based on this description.
        var content = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(120, 1),
            InputWidth = (uint)inputSize.Width,
            InputHeight = (uint)inputSize.Height,
            OutputFrameRate = new Rational(120, 1),
            OutputWidth = (uint)outputSize.Width,
            OutputHeight = (uint)outputSize.Height,
            Usage = VideoUsage.OptimalSpeed
        };
        _enumerator = _videoDevice.CreateVideoProcessorEnumerator(content);
        // Both checks must pass; otherwise the objects created so far are released and the
        // constructor throws.
        if (!_enumerator.CheckVideoProcessorFormat(Format.NV12).HasFlag(VideoProcessorFormatSupport.Output) ||
            !_enumerator.CheckVideoProcessorFormat(Format.B8G8R8A8_UNorm).HasFlag(VideoProcessorFormatSupport.Input))
        {
            _enumerator.Dispose();
            _videoContext.Dispose();
            _videoDevice.Dispose();
            throw new NotSupportedException("O dispositivo não converte BGRA para NV12.");
        }

        _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);
        // The processor renders into this default-usage NV12 texture, which the CPU cannot map, so
        // a separate staging texture is read instead.
        _output = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)outputSize.Width,
            Height = (uint)outputSize.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget
        });
        // Same size and format as the target, but with CPU read access; it is used only as the
        // copy that Map reads.
        _staging = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)outputSize.Width,
            Height = (uint)outputSize.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read
        });
        _outputView = _videoDevice.CreateVideoProcessorOutputView(_output, _enumerator,
            new VideoProcessorOutputViewDescription
            {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
            });
        // The stream and output color spaces are identical except Nominal_Range, which is set to 1
        // on the output only.
        var colorSpace = new VideoProcessorColorSpace
        {
            Usage = 0,
            RGB_Range = 0,
            YCbCr_Matrix = 0,
            YCbCr_xvYCC = 0,
            Nominal_Range = 0
        };
        _videoContext.VideoProcessorSetStreamColorSpace(_processor, 0, colorSpace);
        var outputColor = colorSpace;
        outputColor.Nominal_Range = 1;
        _videoContext.VideoProcessorSetOutputColorSpace(_processor, outputColor);

        // The destination and output rectangles always cover the whole NV12 frame.
        var fullTarget = new Vortice.RawRect(0, 0, outputSize.Width, outputSize.Height);
        // Scaling happens only when the output is more than one pixel smaller in some dimension;
        // otherwise the source is cropped to the output size. Input 1921x1081 with output
        // 1920x1080 takes the top-left 1920x1080 unscaled, while 1920x1080 to 1280x720 scales the
        // whole input.
        var source = outputSize.Width < inputSize.Width - 1 || outputSize.Height < inputSize.Height - 1
            ? new Vortice.RawRect(0, 0, inputSize.Width, inputSize.Height)
            : fullTarget;

        _videoContext.VideoProcessorSetStreamSourceRect(_processor, 0, true, source);
        _videoContext.VideoProcessorSetStreamDestRect(_processor, 0, true, fullTarget);
        _videoContext.VideoProcessorSetOutputTargetRect(_processor, true, fullTarget);
        _videoContext.VideoProcessorSetStreamFrameFormat(_processor, 0, VideoFrameFormat.Progressive);
        // Stream 0 is marked progressive and its automatic processing is switched off, leaving the
        // blit to convert format and scale.
        _videoContext.VideoProcessorSetStreamAutoProcessingMode(_processor, 0, false);
    }

    public ID3D11Device Device { get; }
    /// <summary>Área real da captura.</summary>
    public Size InputSize { get; }
    public Size OutputSize { get; }

    /// <summary>
    /// nv12 must hold at least width*height*3/2 bytes for OutputSize; 1920x1080 needs 3,110,400:
    /// 2,073,600 of luma followed by 1,036,800 of interleaved chroma.
    /// </summary>
    public void Convert(ID3D11Texture2D source, byte[] nv12)
    {
        if (!ReferenceEquals(_inputTexture, source))
        {
            // A different source texture invalidates the old view, which is disposed before a view
            // for the new texture replaces it.
            _inputView?.Dispose();
            _inputView = _videoDevice.CreateVideoProcessorInputView(source, _enumerator,
                new VideoProcessorInputViewDescription
                {
                    FourCC = 0,
                    ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 }
                });
            _inputTexture = source;
        }

        var stream = new VideoProcessorStream { Enable = true, InputSurface = _inputView! };
        // A single enabled stream is blitted for output frame 0, converting and scaling into
        // _output on the GPU.
        _videoContext.VideoProcessorBlt(_processor, _outputView, 0, 1, new[] { stream });
        // Mapping the staging copy for read waits until the GPU work queued above has finished, so
        // the bytes read are from this frame.
        _context.CopyResource(_staging, _output);
        int width = OutputSize.Width, height = OutputSize.Height;
        var mapped = _context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // RowPitch can be larger than width because of row padding, so each row is copied on
            // its own into a buffer whose stride is exactly width.
            int pitch = (int)mapped.RowPitch;
            for (int line = 0; line < height; line++)
                Marshal.Copy(mapped.DataPointer + line * pitch, nv12, line * width, width);
            // The UV plane is read as starting right after the luma rows, at pitch*height, with
            // half as many rows of width interleaved bytes each.
            var uv = mapped.DataPointer + pitch * height;
            int destination = width * height;
            for (int line = 0; line < height / 2; line++)
                Marshal.Copy(uv + line * pitch, nv12, destination + line * width, width);
        }
        finally
        {
            // Unmap runs even if a copy throws, so the staging texture can be mapped again on the
            // next frame.
            _context.Unmap(_staging, 0);
        }
    }

    public void Dispose()
    {
        // Only interfaces this class obtained or created are released; the device and context
        // passed to the constructor are not disposed.
        _inputView?.Dispose();
        _outputView.Dispose();
        _staging.Dispose();
        _output.Dispose();
        _processor.Dispose();
        _enumerator.Dispose();
        _videoContext.Dispose();
        _videoDevice.Dispose();
    }
}
