/*
 * Collects per-phase timings and frame counts from the capture pipeline in static counters and,
 * about once a second, appends one averaged CSV row to a file under the local application data
 * folder. Every entry point returns at once unless the environment switch read into Enabled is
 * exactly "1". The Add methods sum elapsed Stopwatch time under one lock. Only AddGrab and AddSent
 * call FlushIfDue, which writes the row, labels the likely bottleneck and zeroes the counters for
 * the next window. SetContext stores the label and refresh rate that later rows copy.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace EndpointPilot;

/// <summary>
/// Grava resultados por segundo em CSV quando ENDPOINTPILOT_FRAME_STATS=1.
/// Cada coluna de tempo recebe a média da janela; uma mesma linha revela onde a fase dominou.
/// </summary>
internal static class FrameStats
{
    /// <summary>
    /// The Add methods update counters and flush under this lock, so file writes are serialized
    /// too; SetContext writes its two fields without taking it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EndpointPilot",
        "frame-stats.csv");
    /// <summary>
    /// A window only closes on a grab or a send, so it can run past one second.
    /// </summary>
    private const long WindowMilliseconds = 1_000L;
    /// <summary>
    /// Start of the current window in TickCount64 milliseconds; FlushIfDue measures against it and
    /// moves it to the flush time.
    /// </summary>
    private static long _windowStart = Environment.TickCount64;
    private static string _context = string.Empty;
    private static int _refreshRate;
    private static double _grabMs;
    private static int _grabs;
    private static int _idlePolls;
    private static double _diffMs;
    private static int _diffs;
    private static double _encodeMs;
    private static int _jpeg;
    private static int _png;
    private static int _video;
    private static double _sendMs;
    private static int _sent;
    private static long _bytes;
    private static bool _headerWritten;

    /// <summary>
    /// Read once when the class initializes, so changing the variable later has no effect on the
    /// running process.
    /// </summary>
    public static bool Enabled { get; } = string.Equals(
        Environment.GetEnvironmentVariable("ENDPOINTPILOT_FRAME_STATS"),
        "1",
        StringComparison.Ordinal);

    public static void SetContext(string context, int refreshRate = 0)
    {
        if (!Enabled)
            return;
        _context = context;
        _refreshRate = refreshRate;
    }

    public static void AddGrab(long startTimestamp, bool updated)
    {
        if (!Enabled)
            return;
        // The elapsed time is taken before the lock, so time spent waiting on Gate is not counted
        // in the phase.
        double elapsedMs = Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
        lock (Gate)
        {
            // Polls that brought no new frame only raise the idle count, so they add no time and
            // do not lower the capture average.
            if (updated)
            {
                _grabMs += elapsedMs;
                _grabs++;
            }
            else
            {
                _idlePolls++;
            }
            FlushIfDue();
        }
    }

    public static void AddDiff(long startTimestamp)
    {
        if (!Enabled)
            return;
        double elapsedMs = Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
        lock (Gate)
        {
            // Diff and encode samples never flush on their own; their totals wait for the next
            // grab or send to close the window.
            _diffMs += elapsedMs;
            _diffs++;
        }
    }

    internal enum FrameKind
    {
        Jpeg,
        Png,
        Video
    }

    public static void AddEncode(long startTimestamp, FrameKind kind, int count = 1)
    {
        if (!Enabled)
            return;
        double elapsedMs = Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
        lock (Gate)
        {
            // One call can cover several frames through count; its time is added once, and the
            // encode average later divides by the summed counts of all kinds.
            _encodeMs += elapsedMs;
            switch (kind)
            {
                case FrameKind.Jpeg:
                    _jpeg += count;
                    break;
                case FrameKind.Png:
                    _png += count;
                    break;
                // Video and any other value land in the video count.
                default:
                    _video += count;
                    break;
            }
        }
    }

    public static void AddSent(long startTimestamp, int bytes)
    {
        if (!Enabled)
            return;
        double elapsedMs = Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
        lock (Gate)
        {
            _sendMs += elapsedMs;
            _sent++;
            _bytes += bytes;
            FlushIfDue();
        }
    }

    private static void FlushIfDue()
    {
        long now = Environment.TickCount64;
        if (now - _windowStart < WindowMilliseconds)
            return;
        // The real window length is used, so 96 sends over 1,200 ms give 80.0 fps rather than 96.
        double seconds = (now - _windowStart) / 1000.0;
        // A window with neither sends nor updated grabs writes no row, but it is still reset
        // below.
        if (_sent > 0 || _grabs > 0)
        {
            int encoded = _jpeg + _png + _video;
            double fps = _sent / seconds;
            // The invariant culture makes decimals use a point, so numbers never add commas to the
            // CSV; columns follow the header order in Write, and kilobytes per frame is total
            // bytes / 1024 divided by frames sent.
            string line = string.Create(CultureInfo.InvariantCulture, $"{DateTime.Now:HH:mm:ss},{_context},{fps:F1},{Average(_grabMs, _grabs):F2},{Average(_diffMs, _diffs):F2},{Average(_encodeMs, encoded):F2},{Average(_sendMs, _sent):F2},{Average(_bytes / 1024.0, _sent):F1},{_jpeg},{_png},{_video},{_idlePolls},{_refreshRate},{FindLimit(fps, encoded)}");
            Write(line);
        }

        // The reset runs after FindLimit has read the counters; moving it earlier would make every
        // row report zeros.
        _windowStart = now;
        _grabMs = _sendMs = _encodeMs = _diffMs = 0;
        _grabs = _idlePolls = _sent = _video = _png = _jpeg = _diffs = 0;
        _bytes = 0;
    }

    private static double Average(double total, int count) => count == 0 ? 0 : total / count;

    private static string FindLimit(double fps, int encoded)
    {
        // No bottleneck is named at 114 fps or more, or when no grab brought a new frame in this
        // window.
        if (fps >= 114 || _grabs == 0)
            return string.Empty;
        // 1000/120 ≈ 8.33 ms is the per-frame budget at 120 fps; a mean send above it is reported
        // as "rede" before anything else is checked.
        if (Average(_sendMs, _sent) > 1_000.0 / 120)
            return "rede";
        int monitor = _refreshRate;
        // A known refresh rate below 120 Hz takes precedence over the CPU check.
        if (monitor > 0 && monitor < 120)
            return "monitor";
        // Grab time counts toward the cost only when no refresh rate is known; diff 2 ms + encode
        // 5 ms + grab 3 ms = 10 ms, over 8.33, gives "cpu".
        double cost = Average(_diffMs, _diffs) + Average(_encodeMs, encoded) + (_refreshRate == 0 ? Average(_grabMs, _grabs) : 0);
        return cost > 1_000.0 / 120 ? "cpu" : string.Empty;
    }

    private static void Write(string line)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The header is written only when the file is new, so later runs keep appending under
            // the existing header; the flag skips the existence check after the first success.
            if (!_headerWritten)
            {
                if (!File.Exists(FilePath))
                    File.WriteAllText(FilePath,
                        "hora,preset/captura/qualidade,fps_enviados,captura_ms,comparacao_ms,codificacao_ms,envio_ms,kb_por_quadro,jpeg,png,video,esperas_sem_alteracao,hz_monitor,limite" + Environment.NewLine);
                _headerWritten = true;
            }
            // If this append or the directory or header step fails with an IO or access error, the
            // row is dropped and collection continues; other exceptions reach the Add caller.
            File.AppendAllText(FilePath, line + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
    }
}
