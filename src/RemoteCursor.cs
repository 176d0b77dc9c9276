using System.Runtime.InteropServices;

namespace EndpointPilot;

// The host's pointer shape as one byte (0xC0): the index of the matching system cursor, 0 (arrow)
// for any other shape.
internal static class RemoteCursor
{
    private static readonly Cursor[] Shapes = [Cursors.Arrow, Cursors.IBeam, Cursors.WaitCursor, Cursors.AppStarting, Cursors.Cross, Cursors.Hand, Cursors.SizeAll, Cursors.SizeNS, Cursors.SizeWE, Cursors.SizeNWSE, Cursors.SizeNESW, Cursors.No, Cursors.Help, Cursors.UpArrow];
    /// <summary>The IDC_* ids of Shapes, in the same order.</summary>
    private static readonly int[] SystemCursorIds = [32512, 32513, 32514, 32650, 32515, 32649, 32646, 32645, 32644, 32642, 32643, 32648, 32651, 32516];

    public static Cursor ToCursor(byte cursorId) => cursorId < Shapes.Length ? Shapes[cursorId] : Cursors.Arrow;

    // Host side, polled by the session.
    public static byte GetCurrentId()
    {
        CursorInfo info = new() { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info))
        {
            return 0;
        }
        int index = Array.FindIndex(SystemCursorIds, id => LoadCursor(0, id) == info.Handle);
        return (byte)Math.Max(0, index);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size, Flags;
        public nint Handle;
        public int X, Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll", EntryPoint = "LoadCursorW")]
    private static extern nint LoadCursor(nint instance, nint cursorName);
}
