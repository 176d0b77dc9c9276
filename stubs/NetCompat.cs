// Stand-in: .NET 8 members that net48 and Polyfill lack, as C# 14 extension members, so that the
// program builds for net48 and runs under Mono. Environment.ProcessPath maps to the program's own
// path (Polyfill's answer under Mono would be the mono binary).
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace EndpointPilot
{
    internal static class NetCompat
    {
        extension(Environment)
        {
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
            public static string? ProcessPath => Application.ExecutablePath;
        }

        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(TextBox box)
        {
            public string PlaceholderText { get => ""; set { } }
        }

        extension(string)
        {
            public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
        }

        extension(nint)
        {
            public static nint Zero => 0;
        }

        extension(Marshal)
        {
            public static int QueryInterface(IntPtr pointer, in Guid iid, out IntPtr result)
            {
                Guid copy = iid;
                return Marshal.QueryInterface(pointer, ref copy, out result);
            }
        }

        extension(Path)
        {
            public static bool IsPathFullyQualified(string path) =>
                path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
                || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("/", StringComparison.Ordinal);
        }

        // Control.DeviceDpi (.NET Framework 4.7) is missing from Mono's Windows Forms: 96 there.
        private static readonly bool HasDeviceDpi = typeof(Control).GetProperty("DeviceDpi") is not null;
        public static int Dpi(this Control control) => HasDeviceDpi ? ReadDeviceDpi(control) : 96;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int ReadDeviceDpi(Control control) => control.DeviceDpi;
    }
}
