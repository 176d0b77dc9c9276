/*
 * Implementations are disposable, so whoever creates a grabber owns it and must dispose it.
 */
using System.Drawing;

namespace EndpointPilot;

/// <summary>
/// Frame source for the remote session: captures screen bounds into a target bitmap.
/// </summary>
internal interface IScreenGrabber : IDisposable
{
    IReadOnlyList<Rectangle> DirtyAreas { get; }

    GrabResult Grab(Rectangle bounds, Bitmap target, bool force);
}
