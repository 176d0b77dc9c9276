/*
 * Carries one file from host to requester over a message channel. On the host, the static
 * SendAsync checks the path and streams the file as a start header holding a big-endian length and
 * the UTF-8 name, then raw data chunks, then an end or abort message. On the requester, one
 * instance receives those messages through Handle, which runs them one at a time under a lock and
 * passes each to Start, WriteChunk or Finish. An abort, a handled failure or Dispose deletes the
 * partial file. Completion resolves once a transfer ends by any of these paths, so callers can
 * await it instead of tracking messages.
 */
using System.Buffers.Binary;
using System.Text;

namespace EndpointPilot;

// Downloads a host file to the requester: "F{length}{name}" header, "C{bytes}" data chunks, then "E". The requester writes a .part file, verifies the exact length, then moves it into place (overwriting only names it was asked to replace).
internal sealed class RemoteDownload : IDisposable
{
    public const byte RequestMessage = RemoteProtocol.ViewerToHost.DownloadRequest, StartMessage = RemoteProtocol.HostToViewer.DownloadStart,
        ChunkMessage = RemoteProtocol.HostToViewer.DownloadChunk, EndMessage = RemoteProtocol.HostToViewer.DownloadEnd,
        AbortMessage = RemoteProtocol.HostToViewer.DownloadAbort;
    /// <summary>
    /// Each chunk message carries at most this many file bytes plus the one-byte marker, so a 300
    /// KiB file goes out as chunks of 128, 128 and 44 KiB.
    /// </summary>
    private const int ChunkSize = 128 * 1024;
    /// <summary>
    /// A 2 GiB cap. The sender checks it before reading, and the receiver checks it again on the
    /// announced size.
    /// </summary>
    private const long MaximumFileBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// Guards all receiver state below. Handle and Dispose both take it, so a message can't
    /// interleave with cleanup.
    /// </summary>
    private readonly object _sync = new();
    private readonly string _folder;
    /// <summary>
    /// Names the requester asked to overwrite. When this is null, every name collision gets a new
    /// unique name.
    /// </summary>
    private readonly ISet<string>? _replaceNames;
    /// <summary>
    /// Set for each transfer in Start. It tells Finish whether File.Move may overwrite the
    /// destination.
    /// </summary>
    private bool _replacing;
    private readonly Action<string> _statusChanged;
    private readonly Action<long>? _bytesReceived;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not resume inside the
    /// lock that Finish and HandleCore still hold when they resolve it.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private FileStream? _stream;
    /// <summary>
    /// Empty paths mean no transfer is active, and Cleanup deletes a .part file only when _partPath
    /// is set.
    /// </summary>
    private string _name = string.Empty, _partPath = string.Empty, _finalPath = string.Empty;
    private long _expected, _received;
    /// <summary>
    /// Starts at -1, so the first chunk always reports progress, even when it rounds to 0%.
    /// </summary>
    private int _lastPercent = -1;

    /// <param name="bytesReceived">Gets the byte count of each chunk written.</param>
    public RemoteDownload(string folder, ISet<string>? replaceNames, Action<string> statusChanged, Action<long>? bytesReceived)
    {
        _folder = folder;
        _replaceNames = replaceNames;
        _statusChanged = statusChanged;
        _bytesReceived = bytesReceived;
    }

    public Task Completion => _completion.Task;

    /// <summary>
    /// The path follows the request marker as UTF-8 with no length prefix; the message length
    /// bounds it.
    /// </summary>
    public static byte[] EncodeRequest(string path) => Encode(RequestMessage, Encoding.UTF8.GetBytes(path));

    /// <summary>
    /// Accepts any first byte numerically from StartMessage to AbortMessage inclusive, so every
    /// code in that span is treated as a download message.
    /// </summary>
    public static bool IsDownloadMessage(byte[] message) => message.Length > 0 && message[0] is >= StartMessage and <= AbortMessage;

    // Host side: streams the chosen file and sends an abort message instead of the end marker on failure.
    public static async Task SendAsync(string path, Func<byte[], Task> send, CancellationToken cancellationToken)
    {
        try
        {
            // Only absolute paths are served, since a relative path would resolve against the host
            // process's current directory.
            if (!Path.IsPathFullyQualified(path))
            {
                await AbortAsync("Caminho inválido.").ConfigureAwait(false);
                return;
            }
            FileInfo info = new(path);
            if (!info.Exists)
            {
                await AbortAsync("O ficheiro não existe no anfitrião.").ConfigureAwait(false);
                return;
            }
            // This check runs before anything is sent, so an oversized file yields only an abort
            // and never a header.
            if (info.Length > MaximumFileBytes)
            {
                await AbortAsync("O ficheiro excede o limite de tamanho permitido.").ConfigureAwait(false);
                return;
            }
            using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 80 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Header layout: byte 0 is the marker, bytes 1 to 8 hold the length as a big-endian
            // Int64, and the UTF-8 name follows. For a file named a.txt the header is 9 + 5 = 14
            // bytes.
            byte[] name = Encoding.UTF8.GetBytes(info.Name), header = new byte[9 + name.Length];
            header[0] = StartMessage;
            BinaryPrimitives.WriteInt64BigEndian(header.AsSpan(1, 8), info.Length);
            name.CopyTo(header, 9);
            await send(header).ConfigureAwait(false);

            byte[] buffer = new byte[ChunkSize];
            long sent = 0;
            while (true)
            {
                int read = await file.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                // Each frame gets its own array, because buffer is reused by the next read.
                byte[] frame = new byte[read + 1];
                frame[0] = ChunkMessage;
                buffer.AsSpan(0, read).CopyTo(frame.AsSpan(1));
                await send(frame).ConfigureAwait(false);
                sent += read;
            }
            // The file stays open to other writers and to deletion, so it can grow or shrink
            // mid-read. A count that differs from the announced length ends the transfer with an
            // abort instead of the end marker.
            if (sent != info.Length)
            {
                await AbortAsync("O ficheiro foi alterado durante a transferência.").ConfigureAwait(false);
                return;
            }
            await send([EndMessage]).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or ArgumentException or NotSupportedException || exception is IOException and not EndOfStreamException && !cancellationToken.IsCancellationRequested)
        {
            // Expected file-system failures become an abort for the requester. IOException is
            // handled this way only while no cancellation is requested, and EndOfStreamException
            // never is; those cases propagate.
            await AbortAsync(exception.Message).ConfigureAwait(false);
        }

        async Task AbortAsync(string reason)
        {
            try
            {
                // Send failures here are swallowed, so an abort over a broken or closed channel
                // ends SendAsync quietly.
                await send(Encode(AbortMessage, Encoding.UTF8.GetBytes(reason))).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Receiver entry point. The message must be non-empty, since byte 0 is read without a length
    /// check, and unknown markers are ignored.
    /// </summary>
    public void Handle(byte[] message)
    {
        lock (_sync)
        {
            HandleCore(message);
        }
    }

    private void HandleCore(byte[] message)
    {
        try
        {
            switch (message[0])
            {
                case StartMessage: Start(message); break;
                case ChunkMessage: WriteChunk(message); break;
                case EndMessage: Finish(); break;
                // The abort payload is the host's reason text, and the partial file is deleted
                // before the reason is reported.
                case AbortMessage:
                    Cleanup();
                    _statusChanged("Não foi possível receber o ficheiro: " + Encoding.UTF8.GetString(message, 1, message.Length - 1));
                    _completion.TrySetResult();
                    break;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A malformed or failing transfer is reported and resolved like an abort. Other
            // exception types escape Handle and leave Completion pending.
            Cleanup();
            _statusChanged("Falha ao receber o ficheiro: " + exception.Message);
            _completion.TrySetResult();
        }
    }

    /// <summary>
    /// TrySetResult ignores repeat calls, so disposing after a finished transfer only releases
    /// resources.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            Cleanup();
        }
        _completion.TrySetResult();
    }

    private void Start(byte[] message)
    {
        // A new header discards any transfer still in progress, together with its .part file.
        Cleanup();
        // The minimum is the marker, 8 length bytes and one name byte.
        if (message.Length < 10)
        {
            throw new InvalidDataException("Cabeçalho de ficheiro inválido.");
        }
        long size = BinaryPrimitives.ReadInt64BigEndian(message.AsSpan(1, 8));
        if (size is < 0 or > MaximumFileBytes)
        {
            throw new InvalidDataException("Tamanho de ficheiro inválido.");
        }
        // The name is decoded from at most 400 bytes and passed through the receiver's sanitizer
        // before it is combined with the folder.
        _name = RemoteTransfer.FileReceiver.SanitizeFileName(Encoding.UTF8.GetString(message, 9, Math.Min(message.Length - 9, 400)));
        // Overwrites only when the sanitized name was listed for replacement and such a file
        // already exists; otherwise a unique path avoids touching existing files.
        _replacing = _replaceNames?.Contains(_name) == true && File.Exists(Path.Combine(_folder, _name));
        _finalPath = _replacing ? Path.Combine(_folder, _name) : RemoteTransfer.FileReceiver.GetUniquePath(_folder, _name);
        // FileMode.Create truncates any stale .part file left at this path.
        _partPath = _finalPath + ".part";
        _stream = new FileStream(_partPath, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024);
        _expected = size;
        _received = 0;
        _lastPercent = -1;
        _statusChanged($"A receber \"{Path.GetFileName(_finalPath)}\" (0%)...");
    }

    private void WriteChunk(byte[] message)
    {
        if (_stream is null)
        {
            return;
        }
        // The count is updated before writing, so a chunk that would pass the announced size is
        // rejected unwritten. Expecting 10 bytes, chunks of 6 and 6 reach 12 and throw.
        _received += message.Length - 1;
        if (_received > _expected)
        {
            throw new InvalidDataException("O ficheiro recebido excede o tamanho anunciado.");
        }
        _stream.Write(message, 1, message.Length - 1);
        _bytesReceived?.Invoke(message.Length - 1);
        // Integer division, so 50 of 200 bytes gives 25. An empty file would show 100 instead of
        // dividing by zero.
        int percent = _expected == 0 ? 100 : (int)(_received * 100 / _expected);
        // Status fires only when the whole percentage changes, which caps it at about 101 updates
        // per file whatever the chunk count.
        if (percent != _lastPercent)
        {
            _lastPercent = percent;
            _statusChanged($"A receber \"{Path.GetFileName(_finalPath)}\" ({percent}%)...");
        }
    }

    private void Finish()
    {
        // An end marker with no active transfer is ignored.
        if (_stream is null)
        {
            return;
        }
        // A short transfer throws here, and the catch in HandleCore then deletes the .part file.
        if (_received != _expected)
        {
            throw new InvalidDataException("O ficheiro recebido está incompleto.");
        }
        // The stream is closed before the move because it was opened with FileShare.None.
        _stream.Dispose();
        _stream = null;
        // Re-checks the target, since a file may have appeared there during the transfer. In that
        // case a fresh unique name is taken unless replacing was approved.
        string destination = _replacing || !File.Exists(_finalPath) ? _finalPath : RemoteTransfer.FileReceiver.GetUniquePath(_folder, Path.GetFileName(_finalPath));
        File.Move(_partPath, destination, _replacing);
        // Clearing the paths keeps a later Cleanup from deleting anything after the move.
        _partPath = _finalPath = string.Empty;
        _statusChanged($"\"{Path.GetFileName(destination)}\" recebido em \"{_folder}\".");
        _completion.TrySetResult();
    }

    private void Cleanup()
    {
        _stream?.Dispose();
        _stream = null;
        if (!string.IsNullOrEmpty(_partPath))
        {
            // Delete failures are swallowed, so the state below is always reset.
            try
            {
                File.Delete(_partPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
        _partPath = _finalPath = string.Empty;
    }

    /// <summary>
    /// Prefixes the payload with its one-byte type.
    /// </summary>
    private static byte[] Encode(byte type, byte[] payload)
    {
        byte[] message = new byte[payload.Length + 1];
        message[0] = type;
        payload.CopyTo(message, 1);
        return message;
    }
}
