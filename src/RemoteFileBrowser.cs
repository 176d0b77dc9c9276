/*
 * Builds and parses the remote file browser messages, each a one-byte marker followed by UTF-8
 * text. The viewer encodes list, upload-folder and replace-name requests, and the host decodes
 * paths within length bounds. BuildListing turns one folder, the desktop or the drive roots into
 * tab- and newline-separated text. Its first line is OK or ERR, followed by the path and either a
 * truncation flag or the error text, and each later line holds a kind, a size and a name.
 * ParseListing reverses that format on the viewer and returns null for anything it can't recognize
 * as a listing.
 */
using System.Text;

namespace EndpointPilot;

// Remote file browser messages. The host answers a folder request with its immediate entries (names and sizes, folders flagged); an empty request lists the host's drive roots.
internal static class RemoteFileBrowser
{
    public const byte ListFolderMessage = RemoteProtocol.ViewerToHost.ListFolder;
    public const byte SetUploadFolderMessage = RemoteProtocol.ViewerToHost.SetUploadFolder;
    public const byte SetReplaceNamesMessage = RemoteProtocol.ViewerToHost.SetReplaceNames; // Names that should overwrite an existing file instead of being renamed on collision.
    public const byte FolderListingMessage = RemoteProtocol.HostToViewer.FolderListing;
    public const string DesktopRequest = "~";
    /// <summary>
    /// A listing stops after this many entries and marks itself truncated.
    /// </summary>
    private const int MaximumEntries = 5000;
    private const int MaximumPathCharacters = 1024;

    public static byte[] EncodeListRequest(string path) => Encode(ListFolderMessage, path);

    public static byte[] EncodeUploadFolder(string path) => Encode(SetUploadFolderMessage, path);

    /// <summary>
    /// Names are joined with newlines, so a name that itself contains a newline would decode as two
    /// names.
    /// </summary>
    public static byte[] EncodeReplaceNames(IEnumerable<string> names) => Encode(SetReplaceNamesMessage, string.Join('\n', names));

    /// <summary>
    /// Decodes at most 262144 bytes after the marker and drops empty lines, so a marker-only
    /// message gives an empty array.
    /// </summary>
    public static string[] DecodeReplaceNames(byte[] message) => Encoding.UTF8.GetString(message, 1, Math.Min(message.Length - 1, 262144)).Split('\n', StringSplitOptions.RemoveEmptyEntries);

    public static bool IsListing(byte[] message) => message.Length > 0 && message[0] == FolderListingMessage;

    // Host side: bounds the decoded bytes first, then the resulting path length.
    public static string DecodePath(byte[] message)
    {
        // A BMP character takes at most 3 UTF-8 bytes, so 3072 bytes hold at least 1024 characters
        // of such text. A sequence cut at the byte limit decodes as a replacement character.
        string path = Encoding.UTF8.GetString(message, 1, Math.Min(message.Length - 1, 3 * MaximumPathCharacters));
        return path.Length > MaximumPathCharacters ? path[..MaximumPathCharacters] : path;
    }

    public static byte[] BuildListing(string requested)
    {
        // The desktop sentinel is resolved to the host's desktop folder.
        if (requested == DesktopRequest)
        {
            requested = RemoteTransfer.FileReceiver.GetDesktopFolder();
        }
        StringBuilder body = new();
        List<FolderEntry> entries = [];
        bool truncated = false;
        string displayPath;
        try
        {
            if (requested.Length == 0)
            {
                // An empty request enumerates the host's drive roots.
                displayPath = string.Empty;
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    // Drives that are not ready, such as an empty removable drive, are left out.
                    if (drive.IsReady)
                    {
                        entries.Add(new FolderEntry(true, drive.Name, 0));
                    }
                }
            }
            else
            {
                // A relative request resolves against the host's current directory, and the
                // absolute form is what gets echoed back as the listing path.
                displayPath = Path.GetFullPath(requested);
                // Inaccessible entries are skipped instead of failing the listing, and only
                // immediate children are enumerated.
                EnumerationOptions options = new() { IgnoreInaccessible = true, RecurseSubdirectories = false };
                foreach (FileSystemInfo info in new DirectoryInfo(displayPath).EnumerateFileSystemInfos("*", options))
                {
                    // Checked before adding, so at most 5000 entries are listed and the flag is
                    // set only when a 5001st exists.
                    if (entries.Count >= MaximumEntries)
                    {
                        truncated = true;
                        break;
                    }
                    // Anything that is not a FileInfo is listed as a folder with size 0.
                    entries.Add(info is FileInfo file ? new FolderEntry(false, info.Name, SafeLength(file)) : new FolderEntry(true, info.Name, 0));
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Tabs and newlines would corrupt the tab/newline-separated listing framing, so the reason's separators are neutralized before sending back to the requester.
            return Encode(FolderListingMessage, "ERR\t" + requested + "\t" + exception.Message.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '));
        }
        // For a folder holding one 12-byte file a.txt, the body is OK, tab, path, tab, 0, then a
        // line of F, tab, 12, tab, a.txt.
        body.Append("OK\t").Append(displayPath).Append('\t').Append(truncated ? '1' : '0');
        foreach (FolderEntry entry in entries)
        {
            // The name comes last, so tabs inside it survive the three-way split in ParseListing.
            body.Append('\n').Append(entry.IsFolder ? 'D' : 'F').Append('\t').Append(entry.Size).Append('\t').Append(entry.Name);
        }
        return Encode(FolderListingMessage, body.ToString());
    }

    public static FolderListing? ParseListing(byte[] message)
    {
        if (!IsListing(message))
        {
            return null;
        }
        string[] lines = Encoding.UTF8.GetString(message, 1, message.Length - 1).Split('\n');
        string[] header = lines[0].Split('\t');
        if (header[0] == "ERR")
        {
            // An error listing carries no entries and uses a generic reason when the reason field
            // is missing.
            return new FolderListing(header.Length > 1 ? header[1] : string.Empty, header.Length > 2 ? header[2] : "Erro desconhecido.", false, []);
        }
        // An unknown status, or a header missing the path or the truncation field, is treated as
        // no listing.
        if (header[0] != "OK" || header.Length < 3)
        {
            return null;
        }

        List<FolderEntry> entries = new(lines.Length - 1);
        foreach (string line in lines.Skip(1))
        {
            // A limit of 3 keeps any tab inside the name within parts[2].
            string[] parts = line.Split('\t', 3);
            // Only the defined D/F kinds are accepted; anything else is skipped.
            if (parts.Length == 3 && parts[0] is "D" or "F" && long.TryParse(parts[1], out long size))
            {
                entries.Add(new FolderEntry(parts[0] == "D", parts[2], size));
            }
        }
        return new FolderListing(header[1], null, header[2] == "1", entries);
    }

    /// <summary>
    /// A file that can't be measured, for example one deleted after enumeration, is listed with
    /// size 0 instead of failing the listing.
    /// </summary>
    private static long SafeLength(FileInfo file)
    {
        try
        {
            return file.Length;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    private static byte[] Encode(byte type, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text), message = new byte[bytes.Length + 1];
        message[0] = type;
        bytes.CopyTo(message, 1);
        return message;
    }
}

internal readonly record struct FolderEntry(bool IsFolder, string Name, long Size);
internal sealed record FolderListing(string Path, string? Error, bool Truncated, IReadOnlyList<FolderEntry> Entries);
