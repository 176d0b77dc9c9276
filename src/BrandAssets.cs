/*
 * Reads the logo and application icon embedded in this assembly as manifest resources and turns
 * them into GDI+ images and icons sized for windows or the tray.
 */
namespace EndpointPilot;

internal static class BrandAssets
{
    /// <summary>
    /// A missing resource throws InvalidOperationException naming the resource.
    /// </summary>
    private static Stream Open(string name) =>
        System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Recurso não encontrado: " + name);

    public static Image LoadLogo()
    {
        using var stream = Open("logo.png");
        using var source = Image.FromStream(stream);
        // The image is copied into a new Bitmap because an image from Image.FromStream needs its
        // stream kept open; the copy lets both be disposed here.
        return new Bitmap(source);
    }

    public static Icon CreateIcon(Size size)
    {
        using var stream = Open("app.ico");
        return new Icon(stream, size);
    }

    public static Icon CreateWindowIcon() => CreateIcon(SystemInformation.IconSize);
    public static Icon CreateTrayIcon() => CreateIcon(SystemInformation.SmallIconSize);
}
