using System.Text.Json;

namespace EndpointPilot;

/// <summary>
/// Publishes what the secure-desktop (login screen) component needs to share this computer while
/// the user's session is not in front: the access code, quality, direct port and unattended access.
/// It writes only into the folder that the component's installation created (with its own access
/// rights), so nothing is exported on a computer without the component. Never throws.
/// </summary>
internal static class LoginScreenConfig
{
    private static readonly object Gate = new();

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EndpointPilot", "LoginScreen");

    public static void Publish(AppSettings settings)
    {
        try
        {
            lock (Gate)
            {
                if (!Directory.Exists(Folder)) return;
                string json = JsonSerializer.Serialize(new
                {
                    settings.RelayCode,
                    settings.StreamingQuality,
                    settings.DirectConnectionEnabled,
                    settings.DirectConnectionPort,
                    settings.UnattendedAccessEnabled,
                    settings.UnattendedAccessPasswordHash,
                });
                File.WriteAllText(Path.Combine(Folder, "config.json"), json);
            }
        }
        catch (Exception) { }
    }
}
