/*
 * Builds and parses the viewer–host clipboard and file-transfer messages, and does the host-side
 * clipboard reads and writes. Sending walks a file or folder into relative names. Each file then
 * becomes a start message, chunks that carry the type byte in front, and an end or abort message,
 * all written to a channel writer, while progress goes to TransferProgress and a status callback.
 * The host packs its copied files into a versioned BinaryWriter manifest, and
 * DecodeHostClipboardFiles reads the fields back in the same order, so the two must change
 * together. Clipboard calls run on a new STA thread through RunStaAsync.
 */
using System.Buffers.Binary;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;

namespace EndpointPilot;

// Clipboard and file messages. An upload is 0x41 [kind (0 file, 1 folder), x, y (u16 BE), length
// (i64 BE), '/'-separated UTF-8 relative name], then 0x42 data chunks and 0x43, or 0x44 to abort.
// The host answers 0x50 with its text (0xCC) or with a manifest of its copied files (0xCD), whose
// entries the viewer then downloads one by one (0x47).
internal static class RemoteTransfer
{
    /// <summary>
    /// Written as the second byte of a manifest; the decoder rejects any other value, so a layout
    /// change needs a new number on both sides.
    /// </summary>
    public const byte ManifestVersion = 1;
    /// <summary>
    /// A chunk message is at most ChunkSize + 1 bytes, the type byte included.
    /// </summary>
    private const int ChunkSize = 128 * 1024;
    /// <summary>
    /// 2 GiB is 2,147,483,648 bytes; larger files are refused when sending and counted, not listed,
    /// in a manifest.
    /// </summary>
    private const long MaximumFileBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>Cap on the items of one sent folder and of one host clipboard manifest.</summary>
    private const int MaximumItems = 5000;
    /// <summary>
    /// Counted in UTF-16 characters of the relative name, not in UTF-8 bytes.
    /// </summary>
    internal const int MaximumNameCharacters = 1024;

    public static bool IsHostClipboardText(byte[] message) => message.Length > 0 && message[0] == RemoteProtocol.HostToViewer.ClipboardText;

    public static bool IsHostClipboardFiles(byte[] message) => message.Length > 0 && message[0] == RemoteProtocol.HostToViewer.ClipboardFiles;

    /// <summary>
    /// Skips the leading type byte; a one-byte message decodes to an empty string.
    /// </summary>
    public static string DecodeHostClipboardText(byte[] message) => Encoding.UTF8.GetString(message, 1, message.Length - 1);

    public static byte[] EncodeClipboardText(string text) => Encode(RemoteProtocol.ViewerToHost.ClipboardText, Encoding.UTF8.GetBytes(text));

    public static byte[] EncodeClipboardTextRequest() => [RemoteProtocol.ViewerToHost.RequestClipboardText];

    public static byte[] EncodeClipboardFilesBegin() => [RemoteProtocol.ViewerToHost.ClipboardFilesBegin];

    /// <summary>
    /// The second byte asks the host to paste (1) or only to store the files (0).
    /// </summary>
    public static byte[] EncodeClipboardFilesEnd(bool paste) => [RemoteProtocol.ViewerToHost.ClipboardFilesEnd, paste ? (byte)1 : (byte)0];

    // Layout after the version byte (BinaryWriter): truncated, too-large count, total bytes, entry
    // count, then per entry its index, relative path, folder flag and host path.
    public static HostClipboardManifest DecodeHostClipboardFiles(byte[] message)
    {
        if (message.Length < 2 || message[1] != ManifestVersion)
        {
            return new HostClipboardManifest { UnsupportedVersion = true };
        }
        try
        {
            using BinaryReader reader = new(new MemoryStream(message, 2, message.Length - 2), Encoding.UTF8);
            // Object initializers run in written order, so the reads follow the writer: bool,
            // Int32, Int64.
            HostClipboardManifest manifest = new() { Truncated = reader.ReadBoolean(), TooLargeFiles = reader.ReadInt32(), TotalBytes = reader.ReadInt64() };
            // Clamping keeps a negative or huge count from allocating a large array; a count of
            // 9000 reads only the first 5000 entries.
            HostClipboardManifest.Entry[] entries = new HostClipboardManifest.Entry[Math.Clamp(reader.ReadInt32(), 0, MaximumItems)];
            for (int i = 0; i < entries.Length; i++)
            {
                // Arguments are evaluated left to right, matching the written order Index,
                // RelativePath, IsFolder, HostPath.
                entries[i] = new(reader.ReadInt32(), reader.ReadString(), reader.ReadBoolean(), reader.ReadString());
            }
            manifest.Entries = entries;
            return manifest;
        }
        catch (Exception exception) when (exception is IOException or FormatException)
        {
            // A short message (EndOfStreamException is an IOException) or a bad string length
            // gives an empty manifest that is not flagged as UnsupportedVersion.
            return new HostClipboardManifest();
        }
    }

    // Host side, for 0x50: the copied files as a manifest, else the text; null when the clipboard
    // holds neither or another program has it open.
    public static Task<byte[]?> ReadHostClipboardAsync() => RunStaAsync(() =>
    {
        // Files win over text when the clipboard holds both.
        try
        {
            // Mono can report a file list that it then reads as null: that counts as no files.
            return Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList() is { } files ? EncodeManifest(files)
                : Clipboard.ContainsText() ? Encode(RemoteProtocol.HostToViewer.ClipboardText, Encoding.UTF8.GetBytes(Clipboard.GetText()))
                : null;
        }
        catch (ExternalException)
        {
            return null;
        }
    });

    // Host side, for 0x40.
    public static async Task SetHostClipboardTextAsync(byte[] message, Action<string> setStatus)
    {
        string text = DecodeHostClipboardText(message);
        // Empty text and text over a million UTF-16 characters are dropped without any status.
        if (text.Length is 0 or > 1_000_000)
        {
            return;
        }
        // Status is reported only for an ExternalException; other exceptions from the clipboard
        // call fault the returned task.
        if (!await RunStaAsync(() => TryClipboard(() => Clipboard.SetText(text))).ConfigureAwait(false))
        {
            setStatus(Loc.T("Não foi possível copiar o texto."));
        }
    }

    /// <summary>
    /// Totals come from the same Walk used by sending, each path cut at MaximumItems + 1 items;
    /// folders are dropped by OfType and files that no longer exist are skipped.
    /// </summary>
    public static Task<(long TotalBytes, int TotalFiles)> MeasureAsync(IEnumerable<string> paths) => Task.Run(() =>
    {
        long bytes = 0;
        int files = 0;
        foreach (FileInfo file in paths.SelectMany(path => Walk(path).Take(MaximumItems + 1)).Select(item => item.Item).OfType<FileInfo>().Where(file => file.Exists))
        {
            bytes += file.Length;
            files++;
        }
        return (bytes, files);
    });

    // Sends a file, or a folder with everything under it (the folder entries first), as relative
    // names. x, y is the drop point on the host screen (0-65535); (0, 0) means the folder set by 0x46.
    public static async Task SendFileAsync(string path, ushort x, ushort y, ChannelWriter<byte[]> writer, TransferProgress? progress = null, Action<string>? setStatus = null, CancellationToken token = default)
    {
        List<(FileSystemInfo Item, string Name)> items;
        try
        {
            // Walk is lazy, so ToList forces the whole directory scan onto the thread pool; taking
            // one item past the limit detects an oversized folder without walking all of it.
            items = await Task.Run(() => Walk(path).Take(MaximumItems + 1).ToList(), token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            setStatus?.Invoke(Loc.F("Não foi possível ler a pasta \"{0}\".", Path.GetFileName(path)));
            return;
        }
        // Walk yields nothing only when the path has no file name, as for a drive root.
        if (items.Count == 0)
        {
            setStatus?.Invoke(Loc.T("Não é possível enviar uma unidade inteira."));
            return;
        }
        // An oversized folder sends nothing at all, not even its first items.
        if (items.Count > MaximumItems)
        {
            setStatus?.Invoke(Loc.F("A pasta \"{0}\" tem itens a mais para enviar.", items[0].Name));
            return;
        }
        foreach ((FileSystemInfo item, string name) in items)
        {
            // Children's names start with their folder's name, so when a folder name is too long,
            // everything under it is skipped as well.
            if (name.Length > MaximumNameCharacters)
            {
                setStatus?.Invoke(Loc.F("O nome de \"{0}\" é demasiado longo.", item.Name));
            }
            else if (item is FileInfo file)
            {
                await SendOneFileAsync(file, name, x, y, writer, progress, setStatus, token).ConfigureAwait(false);
            }
            else
            {
                // A folder start carries kind 1 and length 0, and no chunks or end message follow
                // it.
                await writer.WriteAsync(EncodeStart(1, x, y, 0, name), token).ConfigureAwait(false);
            }
        }
        // Single files already reported their own completion in SendOneFileAsync.
        if (items[0].Item is DirectoryInfo)
        {
            setStatus?.Invoke(Loc.F("Pasta \"{0}\" enviada.", items[0].Name));
        }
    }

    private static async Task SendOneFileAsync(FileInfo file, string name, ushort x, ushort y, ChannelWriter<byte[]> writer, TransferProgress? progress, Action<string>? setStatus, CancellationToken token)
    {
        // The file may have disappeared since the walk listed it.
        if (!file.Exists)
        {
            setStatus?.Invoke(Loc.F("\"{0}\" não foi encontrado.", file.Name));
            return;
        }
        if (file.Length > MaximumFileBytes)
        {
            setStatus?.Invoke(Loc.F("\"{0}\" é demasiado grande (máximo {1} GB).", file.Name, 2));
            return;
        }
        FileStream stream;
        try
        {
            // Sharing read, write and delete lets the file open while other programs use it, which
            // is why the sent length is checked against the announced one.
            stream = new(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 80 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            setStatus?.Invoke(Loc.F("Não foi possível ler \"{0}\".", file.Name));
            return;
        }
        using (stream)
        {
            progress?.StartFile(file.Name);
            // FileInfo caches Length after its first read, so the length announced here is the one
            // later compared with sent.
            await writer.WriteAsync(EncodeStart(0, x, y, file.Length, name), token).ConfigureAwait(false);
            long sent = 0;
            int lastPercent = -1;
            try
            {
                while (true)
                {
                    // A fresh array each time: the channel still holds the previous one.
                    byte[] chunk = new byte[ChunkSize + 1];
                    // Reading at offset 1 leaves index 0 free for the type byte, so no copy is
                    // needed.
                    int read = await stream.ReadAsync(chunk, 1, ChunkSize, token).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }
                    chunk[0] = RemoteProtocol.ViewerToHost.FileChunk;
                    // Trims the last, shorter chunk; a full chunk keeps its size.
                    Array.Resize(ref chunk, read + 1);
                    await writer.WriteAsync(chunk, token).ConfigureAwait(false);
                    sent += read;
                    progress?.AddBytes(read);
                    // For a 307,200-byte file, the first 131,072-byte chunk gives 13,107,200 /
                    // 307,200 = 42%. Math.Max covers a file announced as empty that grew while
                    // being read.
                    int percent = (int)(sent * 100 / Math.Max(1, file.Length));
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        setStatus?.Invoke(Loc.F("A enviar \"{0}\" ({1}%)…", file.Name, percent));
                    }
                }
            }
            catch (IOException) when (!token.IsCancellationRequested)
            {
                // After an abort the host discards the partial file; progress EndFile is not
                // called.
                await writer.WriteAsync([RemoteProtocol.ViewerToHost.FileAbort], token).ConfigureAwait(false);
                setStatus?.Invoke(Loc.F("Não foi possível enviar \"{0}\".", file.Name));
                return;
            }
            // A file that changed length after the start message is aborted, never ended short.
            if (sent != file.Length)
            {
                await writer.WriteAsync([RemoteProtocol.ViewerToHost.FileAbort], token).ConfigureAwait(false);
                setStatus?.Invoke(Loc.F("\"{0}\" foi alterado durante o envio. Envie novamente.", file.Name));
                return;
            }
            await writer.WriteAsync([RemoteProtocol.ViewerToHost.FileEnd], token).ConfigureAwait(false);
            // EndFile runs only for a file sent whole.
            progress?.EndFile();
            setStatus?.Invoke(Loc.F("\"{0}\" enviado.", file.Name));
        }
    }

    private static byte[] EncodeStart(byte kind, ushort x, ushort y, long length, string name)
    {
        // The header is 14 bytes: type, kind, x at 2, y at 4, length at 6 to 13, then the name;
        // "a/b.txt" makes a 21-byte message.
        byte[] nameBytes = Encoding.UTF8.GetBytes(name), message = new byte[14 + nameBytes.Length];
        message[0] = RemoteProtocol.ViewerToHost.FileStart;
        message[1] = kind;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), x);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), y);
        BinaryPrimitives.WriteInt64BigEndian(message.AsSpan(6), length);
        nameBytes.CopyTo(message, 14);
        return message;
    }

    // Host side: every copied item gets its own index; files over 2 GiB are counted and left out.
    private static byte[] EncodeManifest(StringCollection paths)
    {
        List<HostClipboardManifest.Entry> entries = [];
        int tooLarge = 0;
        long total = 0;
        bool truncated = false;
        // index is the position in the clipboard list, shared by every entry walked from that
        // item.
        for (int index = 0; index < paths.Count && !truncated; index++)
        {
            foreach ((FileSystemInfo item, string name) in Walk(paths[index]!))
            {
                // Missing files are skipped without being counted; only existing oversized ones
                // raise tooLarge.
                if (item is FileInfo file && (!file.Exists || file.Length > MaximumFileBytes))
                {
                    tooLarge += file.Exists ? 1 : 0;
                    continue;
                }
                // truncated becomes true only when another item arrives after 5000 entries; the
                // break ends this item and the outer loop condition ends the rest, so exactly 5000
                // items is not truncated.
                if (truncated = entries.Count == MaximumItems)
                {
                    break;
                }
                // Folders add nothing to the total.
                total += (item as FileInfo)?.Length ?? 0;
                entries.Add(new(index, name, item is DirectoryInfo, item.FullName));
            }
        }
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream, Encoding.UTF8);
        // The decoder checks the version at offset 1 and starts reading after it, so these writes
        // must keep this order.
        writer.Write(RemoteProtocol.HostToViewer.ClipboardFiles);
        writer.Write(ManifestVersion);
        writer.Write(truncated);
        writer.Write(tooLarge);
        writer.Write(total);
        writer.Write(entries.Count);
        foreach (HostClipboardManifest.Entry entry in entries)
        {
            writer.Write(entry.Index);
            writer.Write(entry.RelativePath);
            writer.Write(entry.IsFolder);
            writer.Write(entry.HostPath);
        }
        // Flushes the writer so all bytes are in the stream before ToArray.
        writer.Flush();
        return stream.ToArray();
    }

    // The item itself with its own name, then (for a folder) everything under it, a folder before
    // its contents. A drive root yields nothing.
    private static IEnumerable<(FileSystemInfo Item, string Name)> Walk(string path)
    {
        // Trimming separators makes GetFileName return the last segment: "C:\Docs\" gives "Docs",
        // while "C:\" gives an empty name.
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), name = Path.GetFileName(full);
        if (name.Length == 0)
        {
            yield break;
        }
        // Anything that is not an existing directory, a missing path included, is yielded as a
        // file; callers check Exists.
        if (!Directory.Exists(full))
        {
            yield return (new FileInfo(full), name);
            yield break;
        }
        yield return (new DirectoryInfo(full), name);
        foreach (FileSystemInfo item in new DirectoryInfo(full).EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true }))
        {
            // The root name is joined to the path suffix with '/' separators: root "C:\Docs" and
            // item "C:\Docs\sub\a.txt" give "Docs/sub/a.txt".
            yield return (item, name + item.FullName[full.Length..].Replace('\\', '/'));
        }
    }

    /// <summary>
    /// Only ExternalException is caught; other exceptions propagate.
    /// </summary>
    internal static bool TryClipboard(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    // The clipboard needs an STA thread.
    internal static Task<T> RunStaAsync<T>(Func<T> work)
    {
        // Running continuations asynchronously keeps awaiting code from continuing on the
        // short-lived STA thread.
        TaskCompletionSource<T> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new(() =>
        {
            try
            {
                // Exceptions from the work go into the task instead of ending the thread
                // unhandled.
                result.SetResult(work());
            }
            catch (Exception exception)
            {
                result.SetException(exception);
            }
        }) { IsBackground = true };
        // The apartment state must be set before Start; being a background thread, it does not
        // keep the process alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return result.Task;
    }

    private static byte[] Encode(byte type, byte[] payload)
    {
        // The message is the type byte followed by a copy of the payload.
        byte[] message = new byte[payload.Length + 1];
        message[0] = type;
        payload.CopyTo(message, 1);
        return message;
    }

    // The receiver lives in namespace RemoteTransfer (FileReceiver.cs), which FileTransferForm imports.
    internal sealed class FileReceiver(Action<string> setStatus, Action paste) : global::RemoteTransfer.FileReceiver(setStatus, paste);

    internal sealed class HostClipboardManifest
    {
        public bool UnsupportedVersion { get; init; }
        public bool Truncated { get; init; }
        public int TooLargeFiles { get; init; }
        public long TotalBytes { get; init; }
        public Entry[] Entries { get; set; } = [];
        /// <summary>
        /// True when the host left out oversized files or stopped at the item cap.
        /// </summary>
        public bool HasOmissions => TooLargeFiles > 0 || Truncated;

        /// <summary>Entries sharing an Index form one copied item.</summary>
        internal sealed record Entry(int Index, string RelativePath, bool IsFolder, string HostPath);
    }

    // Progress of one send over all its files, reported as text and percent from any thread.
    internal sealed class TransferProgress(long totalBytes, int totalFiles, Action<string, int> report)
    {
        private long _sentBytes;
        private int _files, _lastPercent = -1;
        private string _text = string.Empty;

        internal void StartFile(string name)
        {
            _files++;
            // The counter appears only when the send has more than one file.
            _text = totalFiles > 1 ? Loc.F("A enviar \"{0}\" ({1}/{2})", name, _files, totalFiles) : Loc.F("A enviar \"{0}\"", name);
            // The percent reported is stored so AddBytes reports again only when it changes.
            report(_text, _lastPercent = Percent());
        }

        internal void AddBytes(int count)
        {
            _sentBytes += count;
            if (Percent() != _lastPercent)
            {
                report(_text, _lastPercent = Percent());
            }
        }

        internal void EndFile()
        {
            // The final report comes when the number of started files reaches totalFiles.
            if (_files >= totalFiles)
            {
                report(Loc.T("Envio concluído"), 100);
            }
        }

        /// <summary>
        /// Capped at 99 so that only EndFile reports 100. With no bytes in total, files started
        /// count instead: the third of four gives (3 - 1) * 100 / 4 = 50.
        /// </summary>
        private int Percent() => (int)Math.Min(99, totalBytes > 0 ? _sentBytes * 100 / totalBytes : (_files - 1) * 100L / Math.Max(1, totalFiles));
    }
}
