using System.Buffers.Binary;
using System.Runtime.InteropServices;
using NAudio;
using NAudio.Wave;

namespace EndpointPilot;

// The host's sound: 0xC9 [sample rate u32 BE, channels] announces 16-bit PCM and 0xC8 carries its
// samples. The host captures what it plays (WASAPI loopback); the viewer plays it from a short
// buffer that drops what arrives when full.
internal sealed class RemoteAudio : IDisposable
{
    private BufferedWaveProvider? _buffer;
    private WaveOutEvent? _output;

    public static bool IsMessage(byte[] message) => message.Length > 0 && message[0] is RemoteProtocol.HostToViewer.AudioData or RemoteProtocol.HostToViewer.AudioFormat;

    public static byte[] EncodeToggle(bool enabled) => [RemoteProtocol.ViewerToHost.ToggleAudio, enabled ? (byte)1 : (byte)0];

    // Host side, for 0x4D on. Dispose the result to stop.
    public static IDisposable? StartCapture(Action<byte[]> send, Action<string> setStatus)
    {
        try
        {
            WasapiLoopbackCapture capture = new();
            byte[] format = [RemoteProtocol.HostToViewer.AudioFormat, 0, 0, 0, 0, (byte)capture.WaveFormat.Channels];
            BinaryPrimitives.WriteUInt32BigEndian(format.AsSpan(1), (uint)capture.WaveFormat.SampleRate);
            send(format);
            // The shared-mode mix format is 32-bit float; it goes out as 16-bit samples.
            capture.DataAvailable += (_, e) =>
            {
                byte[] data = new byte[1 + e.BytesRecorded / 2];
                data[0] = RemoteProtocol.HostToViewer.AudioData;
                for (int i = 0; i < e.BytesRecorded / 4; i++)
                {
                    BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(1 + 2 * i), (short)(Math.Clamp(BitConverter.ToSingle(e.Buffer, 4 * i), -1f, 1f) * short.MaxValue));
                }
                send(data);
            };
            capture.StartRecording();
            return capture;
        }
        catch (Exception exception) when (exception is COMException or DllNotFoundException or NotSupportedException)
        {
            setStatus(Loc.T("Não foi possível transmitir o som."));
            return null;
        }
    }

    // Viewer side, on the receive thread.
    public void Handle(byte[] message)
    {
        if (message[0] == RemoteProtocol.HostToViewer.AudioFormat && message.Length >= 6)
        {
            Dispose();
            _buffer = new BufferedWaveProvider(new WaveFormat((int)BinaryPrimitives.ReadUInt32BigEndian(message.AsSpan(1)), 16, message[5])) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(1) };
            try
            {
                _output = new WaveOutEvent();
                _output.Init(_buffer);
                _output.Play();
            }
            catch (Exception exception) when (exception is MmException or DllNotFoundException)
            {
                // No sound device: the session goes on without sound.
                Dispose();
            }
        }
        else if (message[0] == RemoteProtocol.HostToViewer.AudioData)
        {
            _buffer?.AddSamples(message, 1, message.Length - 1);
        }
    }

    public void Dispose()
    {
        _output?.Dispose();
        _output = null;
        _buffer = null;
    }
}
