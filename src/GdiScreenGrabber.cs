using System.Drawing;
using System.Runtime.InteropServices;

namespace EndpointPilot;

/// <summary>Copia a área da tela com GDI; cada captura é um quadro completo.</summary>
internal sealed class GdiScreenGrabber : IScreenGrabber
{
    public IReadOnlyList<Rectangle> DirtyAreas { get; } = [];

    public GrabResult Grab(Rectangle bounds, Bitmap target, bool force)
    {
        try
        {
            using var graphics = Graphics.FromImage(target);
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            return GrabResult.Updated;
        }
        // The secure desktop, a UAC prompt or a locked session deny the copy; under Mono an area
        // off the X screen gives "XGetImage returned NULL".
        catch (Exception exception) when (exception is ExternalException or InvalidOperationException)
        {
            return GrabResult.Failed;
        }
    }

    public void Dispose() { }
}
