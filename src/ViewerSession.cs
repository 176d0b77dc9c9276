using System.Threading.Channels;

namespace EndpointPilot;

/// <summary>
/// One outgoing connection as Form1 keeps it: its cancellation, the two queues to the host (input
/// and small control messages never block; file data waits for room), the download and upload
/// slots (the wire formats carry no transfer id) and the windows that show it.
/// </summary>
internal sealed class ViewerSession
{
    private static readonly TimeSpan DownloadInactivity = TimeSpan.FromSeconds(30);
    private readonly CancellationTokenSource _cancellation = new();
    private readonly SemaphoreSlim _downloadSlot = new(1, 1), _fileSendSlot = new(1, 1);
    private readonly string? _contactName;
    private CancellationTokenSource _transfer;
    private CancellationTokenSource? _clipboardDownload;
    private RemoteDownload? _download;
    private int _downloadActivity;
    private string? _hostClipboardFolder;

    public ViewerSession(string address, bool filesOnly, string? contactName)
    {
        Address = address;
        FilesOnly = filesOnly;
        _contactName = contactName;
        _transfer = CancellationTokenSource.CreateLinkedTokenSource(Token);
    }

    public static string HostClipboardRoot { get; } = Path.Combine(Path.GetTempPath(), "EndpointPilot", "HostClipboard");
    public string Address { get; }
    public bool FilesOnly { get; }
    public string? HostName { get; set; }
    public string ContactName => !string.IsNullOrWhiteSpace(_contactName) ? _contactName!
        : !string.IsNullOrWhiteSpace(HostName) ? HostName! : Address;
    public string DisplayName => ContactName == Address ? Address : $"{ContactName} ({Address})";
    public bool Direct { get; internal set; }
    public CancellationToken Token => _cancellation.Token;
    /// <summary>Cancelled by CancelTransfer; the outgoing transfer runs with it.</summary>
    public CancellationToken TransferToken => Volatile.Read(ref _transfer).Token;
    public Channel<byte[]> MouseInputChannel { get; } = Channel.CreateUnbounded<byte[]>();
    public Channel<byte[]> TransferChannel { get; } = Channel.CreateBounded<byte[]>(16);
    public RemoteDesktopViewerForm? Viewer { get; set; }
    public FileTransferForm? FileTransfer { get; set; }
    public bool MouseControlAllowed { get; set; }
    public bool AudioEnabled { get; set; }
    public RemoteAudio Audio { get; internal set; } = null!;
    public byte RemoteCursorId { get; set; }
    public int ScreenCount { get; set; }
    public int SelectedScreen { get; set; }
    public H264Decoder? VideoDecoder { get; set; }
    public bool VideoSynced { get; set; }

    public void Cancel()
    {
        _cancellation.Cancel();
        MouseInputChannel.Writer.TryComplete();
        TransferChannel.Writer.TryComplete();
    }

    public void CancelTransfer()
        => Interlocked.Exchange(ref _transfer, CancellationTokenSource.CreateLinkedTokenSource(Token)).Cancel();

    public void RequestFullFrame() => MouseInputChannel.Writer.TryWrite(ViewerNegotiation.EncodeFullFrameRequest());

    public Task AcquireDownloadSlotAsync(CancellationToken cancellationToken) => _downloadSlot.WaitAsync(cancellationToken);
    public void ReleaseDownloadSlot() => _downloadSlot.Release();
    public Task AcquireFileSendSlotAsync(CancellationToken cancellationToken) => _fileSendSlot.WaitAsync(cancellationToken);
    public void ReleaseFileSendSlot() => _fileSendSlot.Release();

    /// <summary>Receive thread: 0xC3–0xC6 go to the running download, if any.</summary>
    public void HandleDownloadMessage(byte[] message)
    {
        var download = Volatile.Read(ref _download);
        Interlocked.Increment(ref _downloadActivity);
        download?.Handle(message);
    }

    /// <summary>
    /// Asks the host for one file and waits for it; TimeoutException after 30 s without data.
    /// Cancelling (or the timeout) tells the host to stop sending.
    /// </summary>
    public async Task RunDownloadAsync(RemoteDownload download, string remotePath, CancellationToken token)
    {
        Volatile.Write(ref _download, download);
        try
        {
            await MouseInputChannel.Writer.WriteAsync(RemoteDownload.EncodeRequest(remotePath), token);
            while (true)
            {
                var activity = Volatile.Read(ref _downloadActivity);
                if (await Task.WhenAny(download.Completion, Task.Delay(DownloadInactivity, token)) == download.Completion)
                {
                    await download.Completion;
                    return;
                }
                token.ThrowIfCancellationRequested();
                if (activity == Volatile.Read(ref _downloadActivity))
                    throw new TimeoutException();
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or TimeoutException)
        {
            MouseInputChannel.Writer.TryWrite([RemoteProtocol.ViewerToHost.DownloadCancel]);
            throw;
        }
        finally
        {
            Interlocked.CompareExchange(ref _download, null, download);
        }
    }

    /// <summary>A new clipboard reception; the previous one is cancelled.</summary>
    public CancellationTokenSource BeginClipboardDownload()
    {
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(Token);
        try { Interlocked.Exchange(ref _clipboardDownload, cancellation)?.Cancel(); }
        catch (ObjectDisposedException) { }
        return cancellation;
    }

    public bool IsCurrentClipboardDownload(CancellationTokenSource cancellation)
        => ReferenceEquals(Volatile.Read(ref _clipboardDownload), cancellation);

    public void EndClipboardDownload(CancellationTokenSource cancellation)
        => Interlocked.CompareExchange(ref _clipboardDownload, null, cancellation);

    /// <summary>Keeps this folder (its files are on the clipboard) and deletes the one kept before.</summary>
    public void ReplaceHostClipboardFolder(string folder)
    {
        var previous = Interlocked.Exchange(ref _hostClipboardFolder, folder);
        if (previous is not null && previous != folder)
            TryDeleteFolder(previous);
    }

    public static bool TryDeleteFolder(string path)
    {
        try
        {
            Directory.Delete(path, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
