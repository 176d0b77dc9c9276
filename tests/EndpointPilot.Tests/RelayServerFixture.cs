using System.Diagnostics;

namespace EndpointPilot.Tests;

/// <summary>Tests that start the server stand-in share ENDPOINTPILOT_RELAY, so they run one at a time.</summary>
[CollectionDefinition("RelayServer", DisableParallelization = true)]
public class RelayServerCollection;

/// <summary>
/// Runs the server stand-in (stubs/RelayServer, built with the tests) on a free port with the given
/// arguments and points ENDPOINTPILOT_RELAY at it. Restart starts it anew on the same port: new
/// certificate, no tokens, every connection dropped.
/// </summary>
internal sealed class RelayServerFixture : IDisposable
{
    private readonly string[] _arguments;
    private Process _process = null!;

    public RelayServerFixture(params string[] arguments)
    {
        _arguments = arguments;
        Restart();
    }

    public int Port { get; private set; }

    public void Restart()
    {
        if (_process is not null)
        {
            Dispose();
        }
        // bin/<configuration>/net48/ of the tests -> the server's bin/<configuration>/net10.0/.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string server = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName,
            "stubs", "RelayServer", "bin", output.Parent.Name, "net10.0", "RelayServer.dll");
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        start.Arguments = string.Join(" ", new[] { server, "--port", Port.ToString() }.Concat(_arguments).Select(argument => $"\"{argument}\""));
        _process = Process.Start(start)!;
        // Under Mono a started child now and then waits for ever in the runtime's hand-over, before
        // it runs the server: when no port is announced within 30 s, it is ended and started again.
        var announced = _process.StandardOutput.ReadLineAsync();
        if (!announced.Wait(TimeSpan.FromSeconds(30)))
        {
            Restart();
            return;
        }
        Port = int.Parse(announced.Result!.Split(':').Last());
        Environment.SetEnvironmentVariable("ENDPOINTPILOT_RELAY", $"127.0.0.1:{Port}");
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
