/*
 * Raises the Windows multimedia timer resolution to 1 ms for as long as a scope returned by Begin
 * stays undisposed. Each scope ends the period at most once, even when disposed repeatedly or from
 * several threads at the same time.
 */
using System.Runtime.InteropServices;

namespace EndpointPilot;

/// <summary>Scoped Windows multimedia timer resolution for realtime media loops.</summary>
internal static class HighResolutionTimer
{
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod", ExactSpelling = true)]
    private static extern uint TimeBeginPeriod(uint milliseconds);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod", ExactSpelling = true)]
    private static extern uint TimeEndPeriod(uint milliseconds);

    /// <summary>Starts one millisecond timer-resolution scope.</summary>
    public static IDisposable Begin()
    {
        TimeBeginPeriod(1);
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) TimeEndPeriod(1);
        }
    }
}
