/*
 * Sets visual styles, GDI text rendering and per-monitor DPI awareness before any form exists.
 */
using System.Windows.Forms;

namespace EndpointPilot;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
