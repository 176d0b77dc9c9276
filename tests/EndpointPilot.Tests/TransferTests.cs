/*
 * Tests the file, clipboard, download, cursor and audio helpers of the remote session in two ways.
 * First, messages from the sender helpers are fed straight into a FileReceiver or a
 * RemoteDownload. Second, the same messages go through a real host and viewer paired over the
 * relay fixture. An upload starts with a target-folder message and an optional list of names to
 * replace, followed by the file messages. A name that clashes and is not on that list gets a
 * numbered copy such as "b (2).txt". Clipboard reads go through RunStaAsync and are retried. Each
 * class makes its own temp root and deletes it on dispose.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Threading.Channels;

namespace EndpointPilot.Tests;

// The clipboard is one for the whole machine, so these run in the collection of the session tests that use it too.
[Collection("RelayServer")]
public sealed class TransferTests : IDisposable
{
    /// <summary>
    /// A fresh GUID folder for every instance, since xunit builds one instance per test. Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ep-transfer-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    // Now and then Mono's clipboard answers a read wrongly (a garbled text, no files) while another
    // thread handles X events; a second read is right.
    private static async Task<T> ReadClipboardAsync<T>(Func<Task<T>> read, Func<T, bool> expected)
    {
        T value = await read();
        // Makes at most 21 reads. The last value is returned even if it is still unexpected, which
        // leaves the caller's assert to fail.
        for (int attempt = 0; attempt < 20 && !expected(value); attempt++)
            value = await read();
        return value;
    }

    /// <summary>
    /// Runs the real sender into an unbounded channel and returns the queued messages in order, so
    /// a test can replay them into a receiver.
    /// </summary>
    private static async Task<List<byte[]>> SendAsync(params string[] paths)
    {
        Channel<byte[]> channel = Channel.CreateUnbounded<byte[]>();
        // The byte and file totals are measured up front, so the progress can reach 100 percent on
        // the last file.
        var (bytes, files) = await RemoteTransfer.MeasureAsync(paths);
        List<(string, int)> reports = [];
        RemoteTransfer.TransferProgress progress = new(bytes, files, (text, percent) => reports.Add((text, percent)));
        foreach (string path in paths)
            await RemoteTransfer.SendFileAsync(path, 0, 0, channel.Writer, progress);
        // The last report must be the finished message at 100 percent.
        Assert.Equal(("Envio concluído", 100), reports[^1]);
        List<byte[]> messages = [];
        // TryRead drains only what is already queued. Nothing more can arrive, because every send
        // has been awaited.
        while (channel.Reader.TryRead(out byte[]? message))
            messages.Add(message);
        return messages;
    }

    [Fact]
    public async Task FilesAndFoldersUploadIntoTheChosenFolderKeepingClashesUnlessReplaced()
    {
        string source = Folder("source"), target = Folder("target");
        File.WriteAllText(Path.Combine(source, "a.txt"), "new a");
        File.WriteAllText(Path.Combine(source, "b.txt"), "new b");
        Directory.CreateDirectory(Path.Combine(source, "docs", "sub"));
        Directory.CreateDirectory(Path.Combine(source, "docs", "empty"));
        File.WriteAllBytes(Path.Combine(source, "docs", "sub", "big.bin"), new byte[300_000]);
        File.WriteAllText(Path.Combine(target, "a.txt"), "old a");
        File.WriteAllText(Path.Combine(target, "b.txt"), "old b");
        Directory.CreateDirectory(Path.Combine(target, "docs"));
        List<string> statuses = [];
        using RemoteTransfer.FileReceiver receiver = new(statuses.Add, () => { });

        // Handle returns true for a message the receiver takes. The folder message sets where the
        // later files go.
        Assert.True(receiver.Handle(RemoteFileBrowser.EncodeUploadFolder(target)));
        // Only a.txt may overwrite. b.txt and docs clash, so the old items stay and numbered
        // copies are made.
        receiver.Handle(RemoteFileBrowser.EncodeReplaceNames(["a.txt"]));
        foreach (byte[] message in await SendAsync(Path.Combine(source, "a.txt"), Path.Combine(source, "b.txt"), Path.Combine(source, "docs")))
            Assert.True(receiver.Handle(message));

        // a.txt was overwritten. b.txt and the docs folder got numbered copies, and the tree,
        // including the empty subfolder, was rebuilt under docs (2).
        Assert.Equal("new a", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.Equal("old b", File.ReadAllText(Path.Combine(target, "b.txt")));
        Assert.Equal("new b", File.ReadAllText(Path.Combine(target, "b (2).txt")));
        Assert.Equal(300_000, new FileInfo(Path.Combine(target, "docs (2)", "sub", "big.bin")).Length);
        Assert.True(Directory.Exists(Path.Combine(target, "docs (2)", "empty")));
        // No in-progress .part file remains once every message has been handled.
        Assert.Empty(Directory.GetFiles(target, "*.part", SearchOption.AllDirectories));
        Assert.Contains($"\"b (2).txt\" guardado em \"{target}\".", statuses);
        // A screen-select message is not a transfer message, so Handle returns false.
        Assert.False(receiver.Handle(RemoteScreens.EncodeSelect(0)));
    }

    [Fact]
    public async Task AnUploadIntoAFolderThatIsGoneIsRefused()
    {
        string source = Folder("source");
        File.WriteAllText(Path.Combine(source, "a.txt"), "a");
        List<string> statuses = [];
        using RemoteTransfer.FileReceiver receiver = new(statuses.Add, () => { });
        // This folder is never created, so the only status is the "folder is gone" message and
        // nothing is written.
        receiver.Handle(RemoteFileBrowser.EncodeUploadFolder(Path.Combine(_root, "gone")));
        foreach (byte[] message in await SendAsync(Path.Combine(source, "a.txt")))
            receiver.Handle(message);
        Assert.Equal(["A pasta de destino já não existe."], statuses);
    }

    [Fact]
    public async Task AnAbortedUploadLeavesNoPartialFile()
    {
        string source = Folder("source"), target = Folder("target");
        File.WriteAllBytes(Path.Combine(source, "a.bin"), new byte[10]);
        using RemoteTransfer.FileReceiver receiver = new(_ => { }, () => { });
        receiver.Handle(RemoteFileBrowser.EncodeUploadFolder(target));
        List<byte[]> messages = await SendAsync(Path.Combine(source, "a.bin"));
        // After the first two messages, one file already exists in the target: the one being
        // written.
        receiver.Handle(messages[0]);
        receiver.Handle(messages[1]);
        Assert.Single(Directory.GetFiles(target));
        // An abort message removes that unfinished file.
        receiver.Handle([RemoteProtocol.ViewerToHost.FileAbort]);
        Assert.Empty(Directory.GetFiles(target));
    }

    [Fact]
    public async Task AClipboardBundleLandsOnTheHostClipboardAndPastesAgainOnReplay()
    {
        string source = Folder("source");
        File.WriteAllText(Path.Combine(source, "note.txt"), "copied");
        int pastes = 0;
        using RemoteTransfer.FileReceiver receiver = new(_ => { }, () => pastes++);
        // A clipboard bundle is the usual file messages framed by a begin and an end. After the
        // end, the files are on the host clipboard and the paste callback has run.
        receiver.Handle(RemoteTransfer.EncodeClipboardFilesBegin());
        foreach (byte[] message in await SendAsync(Path.Combine(source, "note.txt")))
            receiver.Handle(message);
        receiver.Handle(RemoteTransfer.EncodeClipboardFilesEnd(true));

        string[] files = await ReadClipboardAsync(() => RemoteTransfer.RunStaAsync(() => Clipboard.GetFileDropList()?.Cast<string>().ToArray() ?? []),
            files => files.Length == 1);
        Assert.Equal("copied", File.ReadAllText(Assert.Single(files)));
        Assert.Equal(1, pastes);
        // An empty begin and end pair replays the last bundle. The paste runs a second time and
        // the earlier file still exists.
        receiver.Handle(RemoteTransfer.EncodeClipboardFilesBegin());
        receiver.Handle(RemoteTransfer.EncodeClipboardFilesEnd(true));
        Assert.Equal(2, pastes);
        Assert.True(File.Exists(files[0]));
    }

    [Fact]
    public async Task ClipboardTextGoesToTheHostAndComesBack()
    {
        // Puts the text on the host clipboard, as the host does when a clipboard-text message
        // arrives.
        await RemoteTransfer.SetHostClipboardTextAsync(RemoteTransfer.EncodeClipboardText("olá anfitrião"), _ => { });
        // A null reply or a garbled text means the clipboard is read again.
        byte[]? reply = await ReadClipboardAsync(RemoteTransfer.ReadHostClipboardAsync,
            reply => reply is not null && RemoteTransfer.DecodeHostClipboardText(reply) == "olá anfitrião");
        Assert.True(RemoteTransfer.IsHostClipboardText(reply!));
        Assert.Equal("olá anfitrião", RemoteTransfer.DecodeHostClipboardText(reply!));
    }

    [Fact]
    public async Task HostClipboardFilesBecomeAManifest()
    {
        string source = Folder("copied");
        File.WriteAllText(Path.Combine(source, "one.txt"), "12345");
        Directory.CreateDirectory(Path.Combine(source, "inner"));
        File.WriteAllText(Path.Combine(source, "inner", "two.txt"), "12");
        string single = Path.Combine(_root, "single.txt");
        File.WriteAllText(single, "1");
        // Puts one folder and one single file on the clipboard. The manifest walks the folder into
        // entries.
        await RemoteTransfer.RunStaAsync(() => { Clipboard.SetFileDropList(new StringCollection { source, single }); return 0; });

        byte[]? message = await ReadClipboardAsync(RemoteTransfer.ReadHostClipboardAsync, message => message is not null && RemoteTransfer.IsHostClipboardFiles(message));
        RemoteTransfer.HostClipboardManifest manifest = RemoteTransfer.DecodeHostClipboardFiles(message!);

        // 5 bytes in one.txt, 2 in two.txt and 1 in single.txt make 8; folders add nothing.
        Assert.Equal(8, manifest.TotalBytes);
        Assert.False(manifest.HasOmissions);
        // Each entry holds the index of the clipboard item it came from and a forward-slash path
        // that starts at that item's name. The entries are sorted here so the check does not
        // depend on the order the manifest lists them in.
        Assert.Equal(
            ["0 copied D", "0 copied/inner D", "0 copied/inner/two.txt F", "0 copied/one.txt F", "1 single.txt F"],
            manifest.Entries.Select(e => $"{e.Index} {e.RelativePath} {(e.IsFolder ? 'D' : 'F')}").OrderBy(e => e, StringComparer.Ordinal));
        // HostPath keeps the full path on the host, which the session test later hands to a
        // download.
        Assert.Equal(single, manifest.Entries.Single(e => e.Index == 1).HostPath);
    }

    [Fact]
    public void AManifestOfAnUnknownVersionIsRefused()
    {
        // The byte after the type is the version. Version 2 is flagged as unsupported, while
        // version 1 with a cut-short body decodes as supported but empty.
        Assert.True(RemoteTransfer.DecodeHostClipboardFiles([RemoteProtocol.HostToViewer.ClipboardFiles, 2, 0, 0]).UnsupportedVersion);
        RemoteTransfer.HostClipboardManifest broken = RemoteTransfer.DecodeHostClipboardFiles([RemoteProtocol.HostToViewer.ClipboardFiles, 1, 0, 0]);
        Assert.False(broken.UnsupportedVersion);
        Assert.Empty(broken.Entries);
    }

    [Fact]
    public async Task ADownloadArrivesWithItsBytesCounted()
    {
        string source = Path.Combine(Folder("host"), "report.bin"), target = Folder("viewer");
        // Byte values cycle from 0 to 255, so a chunk written at the wrong offset fails the
        // comparison.
        File.WriteAllBytes(source, Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray());
        long counted = 0;
        using RemoteDownload download = new(target, null, _ => { }, count => counted += count);
        // Each message SendAsync produces is handed straight to Handle. Completion is awaited
        // before the bytes are compared.
        await RemoteDownload.SendAsync(source, message => { download.Handle(message); return Task.CompletedTask; }, CancellationToken.None);
        await download.Completion;
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(target, "report.bin")));
        Assert.Equal(200_000, counted);
    }

    [Fact]
    public async Task ACancelledDownloadLeavesNothingBehind()
    {
        string source = Path.Combine(Folder("host"), "report.bin"), target = Folder("viewer");
        File.WriteAllBytes(source, new byte[400_000]);
        using CancellationTokenSource cancel = new();
        // Not in a using. It is disposed by hand after the cancel, so the final check sees the
        // folder once the download has been torn down.
        RemoteDownload download = new(target, new HashSet<string>(), _ => { }, null);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RemoteDownload.SendAsync(source, message =>
        {
            download.Handle(message);
            // Cancelling after the first message makes SendAsync throw while the download is still
            // partial.
            cancel.Cancel();
            return Task.CompletedTask;
        }, cancel.Token));
        download.Dispose();
        // Nothing is left, not even the partial file.
        Assert.Empty(Directory.GetFileSystemEntries(target));
    }

    [Fact]
    public void AFolderListingNamesItsEntries()
    {
        string folder = Folder("listed");
        File.WriteAllText(Path.Combine(folder, "a.txt"), "abc");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        // Building and then parsing round-trips a listing in the same way host and viewer exchange
        // it.
        FolderListing listing = RemoteFileBrowser.ParseListing(RemoteFileBrowser.BuildListing(folder))!;
        Assert.Equal(folder, listing.Path);
        // A file carries its size and a folder carries zero.
        Assert.Equal([new FolderEntry(false, "a.txt", 3), new FolderEntry(true, "sub", 0)], listing.Entries.OrderBy(e => e.Name));
    }

    [Fact]
    public void FileNamesAreMadeSafeForWindows()
    {
        // Reserved characters become underscores, and the trailing dot and space are dropped.
        Assert.Equal("a_b_.txt", RemoteTransfer.FileReceiver.SanitizeFileName("a<b>.txt. "));
        // A reserved device name gets a leading underscore.
        Assert.Equal("_con.txt", RemoteTransfer.FileReceiver.SanitizeFileName("con.txt"));
        // A name made only of dots becomes a single underscore.
        Assert.Equal("_", RemoteTransfer.FileReceiver.SanitizeFileName(".."));
    }

    [Fact]
    public void AHostCursorIdShowsAsTheSharedCursorAndAnUnknownOneAsTheArrow()
    {
        // Id 1 maps to the shared I-beam instance. An id outside the known set falls back to the
        // arrow.
        Assert.Same(Cursors.IBeam, RemoteCursor.ToCursor(1));
        Assert.Same(Cursors.Arrow, RemoteCursor.ToCursor(200));
    }

    [Fact]
    public void SoundAndSecureAttentionFailQuietlyWhereTheComputerLacksThem()
    {
        List<string> statuses = [];
        // Capture returns null and reports exactly one status instead of throwing.
        Assert.Null(RemoteAudio.StartCapture(_ => { }, statuses.Add));
        Assert.Equal(["Não foi possível transmitir o som."], statuses);
        using RemoteAudio audio = new();
        // A format message and then a data message must be handled without throwing.
        audio.Handle([RemoteProtocol.HostToViewer.AudioFormat, 0, 0, 0xBB, 0x80, 2]);
        audio.Handle([RemoteProtocol.HostToViewer.AudioData, 1, 2, 3, 4]);
        Assert.False(SecureDesktop.TrySendSecureAttention());
    }
}

// A host and a viewer of the program's own session service, paired through the server stand-in.
[Collection("RelayServer")]
public sealed class TransferSessionTests : IDisposable
{
    /// <summary>
    /// Each test gets its own relay fixture, disposed only after host and viewer have ended.
    /// </summary>
    private readonly RelayServerFixture _server = new();
    /// <summary>
    /// Holds the host's messages other than download ones, for Next and AskHostClipboard to take.
    /// </summary>
    private readonly BlockingCollection<byte[]> _received = new();
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ep-session-" + Guid.NewGuid().ToString("N"))).FullName;
    private ViewerSession _session = null!;
    private Task _host = Task.CompletedTask, _viewer = Task.CompletedTask;

    /// <summary>
    /// Cancels the session first, then waits for host and viewer. ContinueWith swallows their
    /// faults, so a failed task cannot stop the server from being disposed or the folder from being
    /// removed.
    /// </summary>
    public void Dispose()
    {
        _session?.Cancel();
        Task.WhenAll(_host, _viewer).ContinueWith(_ => { }).Wait();
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    private async Task ConnectAsync(bool filesOnly = true)
    {
        RemoteSessionService service = new();
        // A code that is unique to each test, so pairings never cross.
        string code = "TRANSFER" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        // The host's callbacks grant HostConsent.Control and answer the rest with false, no-ops or
        // an up-to-date plan, so the session goes ahead without user input.
        _host = service.RunHostAsync(StreamingQualityPreset.Balanced, _ => Task.FromResult(HostConsent.Control), (_, _, _) => Task.FromResult(false),
            () => Task.FromResult(new ForcedUpdatePlan(ForcedUpdateState.UpToDate, "1.0", null!)), () => false, _ => false, _ => { }, _ => { },
            new RelayEndpoint("127.0.0.1", 0, code), CancellationToken.None);
        _session = new ViewerSession(code, filesOnly, null);
        TaskCompletionSource<bool> granted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The viewer keeps retrying while connecting throws HostUnavailableException, up to 200
        // more tries 50 ms apart, since the host may not have reached the relay yet.
        _viewer = Task.Run(async () =>
        {
            for (int attempt = 0; ; attempt++)
                try
                {
                    await service.RunViewerAsync(_session, _ => Task.FromResult<string?>(null), allowed => granted.TrySetResult(allowed), _ => { },
                        _ => Task.CompletedTask, _ => { }, message =>
                        {
                            // Download messages go to the session, and everything else goes to
                            // _received.
                            if (RemoteDownload.IsDownloadMessage(message)) _session.HandleDownloadMessage(message);
                            else _received.Add(message);
                        }, _ => { });
                    return;
                }
                catch (HostUnavailableException) when (attempt < 200) { await Task.Delay(50); }
        });
        // Waits until access is granted, or until the viewer task ends first; the assert then
        // catches a grant that never came or was refused.
        await Task.WhenAny(granted.Task, _viewer);
        Assert.True(granted.Task.IsCompleted && granted.Task.Result);
    }

    // Mono's clipboard now and then answers the host's read wrongly, or as empty; the viewer asks again.
    private byte[] AskHostClipboard(Func<byte[], bool> expected)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            // Every attempt sends the request again, on the mouse input channel.
            _session.MouseInputChannel.Writer.TryWrite(RemoteTransfer.EncodeClipboardTextRequest());
            // Waits two seconds per attempt. A reply that does not match is dropped and asked for
            // again.
            if (_received.TryTake(out byte[]? message, TimeSpan.FromSeconds(2)) && expected(message))
                return message;
        }
        throw new TimeoutException();
    }

    private byte[] Next(Func<byte[], bool> match)
    {
        // Skips unrelated messages, and gives up once 20 seconds pass with no message at all.
        while (_received.TryTake(out byte[]? message, TimeSpan.FromSeconds(20)))
            if (match(message)) return message;
        throw new TimeoutException();
    }

    [Fact]
    public async Task UploadsLandInTheChosenFolderWhoseListingShowsThem()
    {
        string source = Folder("source"), target = Folder("target");
        File.WriteAllText(Path.Combine(source, "a.txt"), "new");
        Directory.CreateDirectory(Path.Combine(source, "docs"));
        File.WriteAllText(Path.Combine(source, "docs", "b.txt"), "b");
        File.WriteAllText(Path.Combine(target, "a.txt"), "old");
        Directory.CreateDirectory(Path.Combine(target, "docs"));
        await ConnectAsync();

        // Uploads go over the transfer channel as the same messages the direct tests replay.
        var writer = _session.TransferChannel.Writer;
        await writer.WriteAsync(RemoteFileBrowser.EncodeUploadFolder(target));
        // No replace list is sent, so both clashes keep the old item and add a numbered copy.
        await RemoteTransfer.SendFileAsync(Path.Combine(source, "a.txt"), 0, 0, writer);
        await RemoteTransfer.SendFileAsync(Path.Combine(source, "docs"), 0, 0, writer);
        // The listing request follows the files on the same channel, so the reply already shows
        // them.
        await writer.WriteAsync(RemoteFileBrowser.EncodeListRequest(target));

        FolderListing listing = RemoteFileBrowser.ParseListing(Next(RemoteFileBrowser.IsListing))!;
        Assert.Equal(["a (2).txt", "a.txt", "docs", "docs (2)"], listing.Entries.Select(entry => entry.Name).OrderBy(name => name, StringComparer.Ordinal));
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a (2).txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(target, "docs (2)", "b.txt")));
    }

    [Fact]
    public async Task ADownloadArrivesAndACancelledOneLeavesNothing()
    {
        string source = Path.Combine(Folder("host"), "big.bin"), whole = Folder("whole"), cancelled = Folder("cancelled");
        // Three million bytes, cycling through 251 values, so the file spans many messages and any
        // misplaced chunk shows up.
        File.WriteAllBytes(source, Enumerable.Range(0, 3_000_000).Select(i => (byte)(i % 251)).ToArray());
        await ConnectAsync();

        using (RemoteDownload download = new(whole, null, _ => { }, null))
            await _session.RunDownloadAsync(download, source, CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(whole, "big.bin")));

        using CancellationTokenSource cancel = new();
        // The count callback cancels on the first bytes received, so the download stops part way
        // through.
        using (RemoteDownload download = new(cancelled, null, _ => { }, _ => cancel.Cancel()))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _session.RunDownloadAsync(download, source, cancel.Token));
        Assert.Empty(Directory.GetFileSystemEntries(cancelled));
    }

    [Fact]
    public async Task ClipboardTextGoesBothWays()
    {
        await ConnectAsync();
        // Mono's clipboard now and then does not take a text set after a file list; the viewer then
        // sends it again, as a user would paste again.
        for (int wait = 0; wait < 100 && await RemoteTransfer.RunStaAsync(Clipboard.GetText) != "do visualizador"; wait++)
        {
            // Resends the text once in every ten polls, roughly every half second.
            if (wait % 10 == 0) _session.MouseInputChannel.Writer.TryWrite(RemoteTransfer.EncodeClipboardText("do visualizador"));
            await Task.Delay(50);
        }
        Assert.Equal("do visualizador", await RemoteTransfer.RunStaAsync(Clipboard.GetText));

        await RemoteTransfer.RunStaAsync(() => RemoteTransfer.TryClipboard(() => Clipboard.SetText("do anfitrião")));
        // The result is not used. The call throws TimeoutException if the text never comes back.
        AskHostClipboard(message => RemoteTransfer.IsHostClipboardText(message) && RemoteTransfer.DecodeHostClipboardText(message) == "do anfitrião");
    }

    [Fact]
    public async Task FilesCopiedOnTheHostReachTheViewersClipboardFolder()
    {
        // The target is a fresh GUID folder under the viewer's clipboard root.
        string copied = Path.Combine(Folder("host"), "copied.txt"), folder = Path.Combine(ViewerSession.HostClipboardRoot, Guid.NewGuid().ToString("N"));
        File.WriteAllText(copied, "do anfitrião");
        await RemoteTransfer.RunStaAsync(() => RemoteTransfer.TryClipboard(() => Clipboard.SetFileDropList(new StringCollection { copied })));
        await ConnectAsync();

        // The manifest names the file by its path on the host, which the download then requests.
        var entry = Assert.Single(RemoteTransfer.DecodeHostClipboardFiles(AskHostClipboard(RemoteTransfer.IsHostClipboardFiles)).Entries);
        Directory.CreateDirectory(folder);
        try
        {
            using (RemoteDownload download = new(folder, null, _ => { }, null))
                await _session.RunDownloadAsync(download, entry.HostPath, CancellationToken.None);
            Assert.Equal("do anfitrião", File.ReadAllText(Path.Combine(folder, entry.RelativePath)));
        }
        finally
        {
            // Runs even when an assert fails.
            ViewerSession.TryDeleteFolder(folder);
        }
    }

    [Fact]
    public async Task ScreenSelectionIsAnsweredWithScreenInfo()
    {
        await ConnectAsync(filesOnly: false);
        // The reply to the first select is taken and dropped. The second select must be answered
        // too, with the screen count and selected index 0.
        _session.MouseInputChannel.Writer.TryWrite(RemoteScreens.EncodeSelect(0));
        Next(message => message[0] == RemoteProtocol.HostToViewer.ScreenInfo);
        _session.MouseInputChannel.Writer.TryWrite(RemoteScreens.EncodeSelect(0));
        Assert.True(RemoteScreens.TryParseInfo(Next(message => message[0] == RemoteProtocol.HostToViewer.ScreenInfo), out int count, out int selected));
        Assert.Equal((Screen.AllScreens.Length, 0), (count, selected));
    }
}
