using System.Runtime.InteropServices;

namespace EndpointPilot;

// While the viewer locks it (0x4A), the host's own mouse does nothing: a low-level mouse hook drops
// physical input and lets the session's injected input through.
internal static class HostMouseBlocker
{
    private const int LowLevelMouseHook = 14, InjectedFlag = 1;
    private static readonly HookProcedure Procedure = Filter;
    private static readonly object Sync = new();
    private static volatile bool _locked;
    private static bool _hooked;

    public static byte[] EncodeLock(bool locked) => [RemoteProtocol.ViewerToHost.LockHostMouse, locked ? (byte)1 : (byte)0];

    public static void SetLocked(bool locked)
    {
        lock (Sync)
        {
            _locked = locked;
            if (!locked || _hooked)
            {
                return;
            }
            _hooked = true;
            // The hook and the Win32 message loop it needs stay on their thread; unlocked, the hook
            // drops nothing. Not Application.Run: under Mono a second Windows Forms loop takes the
            // main window's X events.
            using ManualResetEventSlim ready = new();
            new Thread(() =>
            {
                SetWindowsHookEx(LowLevelMouseHook, Procedure, GetModuleHandle(null), 0);
                ready.Set();
                var message = new byte[48]; // MSG
                while (GetMessage(message, 0, 0, 0) > 0)
                {
                }
            }) { IsBackground = true }.Start();
            ready.Wait();
        }
    }

    // MSLLHOOKSTRUCT.flags sits at offset 12.
    private static nint Filter(int code, nint message, nint data) =>
        _locked && code >= 0 && (Marshal.ReadInt32(data, 12) & InjectedFlag) == 0 ? 1 : CallNextHookEx(0, code, message, data);

    private delegate nint HookProcedure(int code, nint message, nint data);

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
    private static extern nint SetWindowsHookEx(int hookType, HookProcedure procedure, nint module, int threadId);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessage(byte[] message, nint window, int firstMessage, int lastMessage);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);
}
