using System.Diagnostics.CodeAnalysis;

namespace EndpointPilot;

/// <summary>The relay server's address and the access code of a host behind it.</summary>
internal sealed class RelayEndpoint
{
    private const string DefaultHost = "203.0.113.10";
    private const int DefaultPort = 45892;

    /// <summary>ENDPOINTPILOT_RELAY (host:port) points the relay address at another machine.</summary>
    public RelayEndpoint(string host, int port, string code)
    {
        string? relay = Environment.GetEnvironmentVariable("ENDPOINTPILOT_RELAY");
        int colon = relay?.LastIndexOf(':') ?? -1;
        if (colon > 0 && int.TryParse(relay!.Substring(colon + 1), out int relayPort))
        {
            (host, port) = (relay.Substring(0, colon), relayPort);
        }
        Host = host;
        Port = port;
        Code = code.Trim().ToUpperInvariant();
    }

    public string Host { get; }
    public int Port { get; }

    /// <summary>Normalized access code: trimmed, upper case.</summary>
    public string Code { get; }

    /// <summary>The server's own address, for calls that name no host (ping, account, updates).</summary>
    public static RelayEndpoint Server => new(DefaultHost, DefaultPort, string.Empty);

    /// <summary>Parses an access code of 8 to 32 ASCII letters and digits.</summary>
    public static bool TryCreate(string? address, [NotNullWhen(true)] out RelayEndpoint? endpoint)
    {
        string code = address?.Trim() ?? string.Empty;
        endpoint = code.Length is >= 8 and <= 32 && code.All(char.IsAsciiLetterOrDigit)
            ? new RelayEndpoint(DefaultHost, DefaultPort, code)
            : null;
        return endpoint is not null;
    }
}
