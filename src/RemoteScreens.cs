/*
 * Tracks the local monitor layout and a shared selected-screen index, and encodes the small byte
 * messages that report or change that selection. The layout is read from the system at most about
 * once a second and stored in a static field. The index is stored separately, so it can point past
 * the current screen count. It is clamped against a fresh or cached layout each time it is read.
 * Mouse input is packed into a fixed seven-byte big-endian payload.
 */
using System.Buffers.Binary;
using System.Drawing;

namespace EndpointPilot;

internal static class RemoteScreens
{
    public const byte SelectMessage = RemoteProtocol.ViewerToHost.SelectScreen, InfoMessage = RemoteProtocol.HostToViewer.ScreenInfo;
    /// <summary>
    /// Layouts older than one second are rebuilt. Capping at 16 screens keeps the count and index
    /// within a single byte.
    /// </summary>
    private const int LayoutLifetimeMilliseconds = 1000, MaximumScreens = 16;
    private sealed record Layout(Rectangle[] Bounds, int PrimaryIndex, long Tick);
    private static Layout? _layout;
    private static int _selectedIndex;

    public static bool IsInfo(byte[] message) => message.Length == 3 && message[0] == InfoMessage;
    /// <summary>
    /// The byte casts truncate anything above 255. Counts from the layout never exceed 16.
    /// </summary>
    public static byte[] EncodeInfo(int count, int selected) => [InfoMessage, (byte)count, (byte)selected];
    public static byte[] EncodeSelect(int index) => [SelectMessage, (byte)index];
    public static bool TryParseInfo(byte[] message, out int count, out int selected)
    {
        count = selected = 0;
        // Rejects a zero count and a selection outside the count. For example, [Info, 3, 3] fails,
        // while [Info, 3, 2] yields count 3 and selected 2.
        if (!IsInfo(message) || message[1] == 0 || message[2] >= message[1]) return false;
        count = message[1];
        selected = message[2];
        return true;
    }
    public static void Reset()
    {
        // Passes true so the primary index comes from the current screens rather than a cached
        // layout.
        Volatile.Write(ref _selectedIndex, GetLayout(true).PrimaryIndex);
    }
    public static void Select(int index)
    {
        Volatile.Write(ref _selectedIndex, index);
    }
    public static (int Count, int Selected) GetState()
    {
        var layout = GetLayout();
        return (layout.Bounds.Length, GetSelectedIndex(layout));
    }
    public static Rectangle GetSelectedBounds()
    {
        var layout = GetLayout();
        return layout.Bounds[GetSelectedIndex(layout)];
    }
    private static int GetSelectedIndex(Layout layout)
    {
        // Select accepts any int, so the stored index is clamped at read time. For example, 5 with
        // two screens gives 1, and -1 gives 0.
        return Math.Clamp(Volatile.Read(ref _selectedIndex), 0, layout.Bounds.Length - 1);
    }

    private static Layout GetLayout(bool refresh = false)
    {
        var layout = Volatile.Read(ref _layout);
        if (!refresh && layout is not null && Environment.TickCount64 - layout.Tick < LayoutLifetimeMilliseconds)
            return layout;

        // Sorting by the trailing display number keeps indices stable between refreshes. Names
        // without trailing digits sort last.
        var screens = Screen.AllScreens.OrderBy(screen => GetDisplayNumber(screen.DeviceName))
            .Take(MaximumScreens).ToArray();
        if (screens.Length == 0) throw new InvalidOperationException("Não foi possível localizar a tela principal.");

        var primaryIndex = Array.FindIndex(screens, screen => screen.Primary);
        // Falls back to index 0 when no screen reports itself as primary.
        var result = new Layout(screens.Select(screen => screen.Bounds).ToArray(), Math.Max(primaryIndex, 0), Environment.TickCount64);
        Volatile.Write(ref _layout, result);
        return result;
    }

    private static int GetDisplayNumber(string deviceName)
    {
        // Walks back over trailing digits, so a name ending "DISPLAY12" yields 12. Digits too long
        // for an int fail to parse and give int.MaxValue.
        var start = deviceName.Length;
        while (start > 0 && char.IsDigit(deviceName[start - 1])) start--;
        return start < deviceName.Length && int.TryParse(deviceName.AsSpan(start), out var number)
            ? number
            : int.MaxValue;
    }
}

internal readonly record struct RemoteMouseInput(RemoteMouseAction Action, ushort X, ushort Y, short WheelDelta)
{
    public byte[] Encode()
    {
        // The layout is action byte, X and Y as unsigned 16-bit, then the signed wheel delta.
        byte[] payload = new byte[7];
        payload[0] = (byte)Action;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(1, 2), X);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(3, 2), Y);
        BinaryPrimitives.WriteInt16BigEndian(payload.AsSpan(5, 2), WheelDelta);
        return payload;
    }
}
