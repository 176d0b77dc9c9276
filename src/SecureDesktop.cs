using System.Runtime.InteropServices;

namespace EndpointPilot;

// Ctrl+Alt+Del for the host (0x51), which Windows only accepts through SendSAS.
internal static class SecureDesktop
{
    public static byte[] EncodeSecureAttention() => [RemoteProtocol.ViewerToHost.SecureAttention];

    // Host side: false when this computer has no SendSAS.
    public static bool TrySendSecureAttention()
    {
        try
        {
            SendSAS(false);
            return true;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("sas.dll")]
    private static extern void SendSAS(bool asUser);
}
