using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace EndpointPilot.Tests;

/// <summary>
/// Builds and starts the server stand-in (stubs/RelayServer) once for the whole test run on a free port,
/// and points ENDPOINTPILOT_RELAY at it (RelayEndpoint reads it). Tests of other areas that need accounts
/// or an update file add the server's arguments (--user name:password, --update file version) to Arguments.
/// </summary>
internal static class RelayServerFixture
{
    private static readonly string[] Arguments = [];
    private static readonly Lazy<int> LazyPort = new(() => Start());

    public static int Port => LazyPort.Value;

    private static int Start([CallerFilePath] string sourcePath = "")
    {
        string project = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourcePath)!, "../../stubs/RelayServer"));
        using (Process build = Run("build -nologo -v q \"" + project + "\""))
        {
            string output = build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            if (build.ExitCode != 0) throw new InvalidOperationException(output);
        }
        Process server = Run($"\"{project}/bin/Debug/net10.0/RelayServer.dll\" --port 0 " +
            string.Join(" ", Arguments.Select(argument => "\"" + argument + "\"")));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        AppDomain.CurrentDomain.DomainUnload += (_, _) => server.Kill();
        string? line;
        while ((line = server.StandardOutput.ReadLine()) is not null && !line.StartsWith("listening on")) { }
        _ = server.StandardOutput.ReadToEndAsync();
        int port = int.Parse(line!.Substring(line.LastIndexOf(':') + 1));
        Environment.SetEnvironmentVariable("ENDPOINTPILOT_RELAY", "127.0.0.1:" + port);
        return port;
    }

    private static Process Run(string arguments) => Process.Start(new ProcessStartInfo("dotnet", arguments)
    {
        UseShellExecute = false,
        RedirectStandardOutput = true,
    })!;
}
