using System.Threading.Channels;

namespace EndpointPilot;

// Viewer side of a granted session: frames to the display loop, the rest to Form1, and the two
// outgoing channels (input first) to the host.
internal sealed partial class RemoteSessionService
{
    /// <summary>Without any message for this long (the host sends keep-alives) the link is lost.</summary>
    private static readonly TimeSpan LinkTimeout = TimeSpan.FromSeconds(10);

    private static async Task RunViewerLinkAsync(ViewerSession session, SecureChannel channel,
        Func<IReadOnlyList<byte[]>, Task> displayFrames, Action<byte> cursorChanged, Action<byte[]> messageReceived)
    {
        session.VideoSynced = false;
        await channel.SendAsync(ViewerNegotiation.EncodeSupport(H264Support.IsDecoderAvailable()));
        if (session.AudioEnabled)
            await channel.SendAsync(RemoteAudio.EncodeToggle(true));
        var queue = new FrameBatchQueue();
        using var link = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        using var watchdog = new System.Threading.Timer(_ => channel.Dispose(), null, LinkTimeout, Timeout.InfiniteTimeSpan);
        session.Audio = new RemoteAudio();
        var display = Task.Run(async () =>
        {
            while (await queue.TakeAsync(link.Token) is { } batch)
                await displayFrames(batch);
        });
        var send = SendLoopAsync(session, channel, link.Token);
        try
        {
            while (true)
            {
                var message = await channel.ReceiveRequiredAsync();
                watchdog.Change(LinkTimeout, Timeout.InfiniteTimeSpan);
                if (message.Length == 0)
                    continue;
                if (RemoteScreenFrames.IsRegion(message) || RemoteScreenFrames.IsVideo(message)
                    || message[0] is RemoteProtocol.JpegImageStart or RemoteProtocol.PngImageStart)
                {
                    if (queue.Add(message))
                        session.RequestFullFrame();
                }
                else if (message[0] == RemoteProtocol.HostToViewer.CursorChanged && message.Length > 1)
                    cursorChanged(message[1]);
                else if (message[0] == RemoteProtocol.HostToViewer.SessionEnded)
                    session.Cancel();           // as when the viewer's own user ends it
                else if (message[0] != RemoteProtocol.HostToViewer.KeepAlive)
                    messageReceived(message);
            }
        }
        catch (Exception exception)
        {
            queue.Complete(exception);
            throw;
        }
        finally
        {
            link.Cancel();
            try { await Task.WhenAll(display, send); }
            catch (Exception) when (session.Token.IsCancellationRequested || link.IsCancellationRequested) { }
            session.Audio.Dispose();
            session.VideoDecoder?.Dispose();
            session.VideoDecoder = null;
        }
    }

    private static async Task SendLoopAsync(ViewerSession session, SecureChannel channel, CancellationToken cancellationToken)
    {
        var input = session.MouseInputChannel.Reader;
        var transfer = session.TransferChannel.Reader;
        Task<bool>? inputReady = null, transferReady = null;
        try
        {
            while (true)
            {
                if (input.TryRead(out var message) || transfer.TryRead(out message))
                {
                    await channel.SendAsync(message, cancellationToken);
                    continue;
                }
                inputReady ??= input.WaitToReadAsync(cancellationToken).AsTask();
                transferReady ??= transfer.WaitToReadAsync(cancellationToken).AsTask();
                var ready = await Task.WhenAny(inputReady, transferReady);
                if (!await ready)
                    return;                  // the session was cancelled
                if (ready == inputReady) inputReady = null; else transferReady = null;
            }
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            channel.Dispose();
            throw;
        }
    }
}
