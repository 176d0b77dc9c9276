using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace EndpointPilot;

/// <summary>
/// The last frame of each outgoing connection, scaled down to one PNG per access code under
/// LocalApplicationData, shown in the recent connections list. Reading and writing never throw on
/// file errors: a thumbnail is only a picture.
/// </summary>
internal static class ThumbnailStore
{
    private const int ThumbnailWidth = 320;
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EndpointPilot", "thumbnails");

    // Codes are normalized letters and digits, so they are safe file names.
    private static string PathFor(string code) => Path.Combine(Folder, code.ToUpperInvariant() + ".png");

    public static void Save(string code, Image frame)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            using var thumbnail = new Bitmap(frame, ThumbnailWidth, Math.Max(1, frame.Height * ThumbnailWidth / Math.Max(1, frame.Width)));
            thumbnail.Save(PathFor(code), ImageFormat.Png);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ExternalException) { }
    }

    /// <summary>Null when none was saved or the file cannot be read.</summary>
    public static Image? Load(string code)
    {
        try
        {
            var path = PathFor(code);
            if (!File.Exists(path)) return null;
            // Decoded from memory, so the file is not kept open.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or ExternalException)
        {
            return null;
        }
    }
}
