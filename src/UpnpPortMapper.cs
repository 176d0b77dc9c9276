using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace EndpointPilot;

/// <summary>
/// Maps the direct port on the router by UPnP: an SSDP search (239.255.255.250:1900) for the
/// WANIPConnection service, then SOAP AddPortMapping / DeletePortMapping on its control URL.
/// </summary>
internal static class UpnpPortMapper
{
    private const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
    private const int TimeoutMs = 2000;
    private static readonly object Gate = new();
    private static string? _controlUrl;
    private static int _externalPort;

    /// <summary>Enabled: maps an external TCP port to port and returns it (0 when no router allowed it).
    /// Disabled: removes the mapping and returns 0. Never throws.</summary>
    public static Task<int> ApplyAsync(bool enabled, int port) => Task.Run(() =>
    {
        lock (Gate)
        {
            Remove();
            try
            {
                if (!enabled || FindRouter() is not (string controlUrl, IPAddress localAddress)) return 0;
                // A port taken on the router by another computer is refused: a few others are tried.
                var random = new Random();
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    int external = attempt == 0 ? port : random.Next(49152, 65536);
                    try
                    {
                        Soap(controlUrl, "AddPortMapping", $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{external}</NewExternalPort>" +
                            $"<NewProtocol>TCP</NewProtocol><NewInternalPort>{port}</NewInternalPort><NewInternalClient>{localAddress}</NewInternalClient>" +
                            "<NewEnabled>1</NewEnabled><NewPortMappingDescription>EndpointPilot</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration>");
                        (_controlUrl, _externalPort) = (controlUrl, external);
                        return external;
                    }
                    catch (WebException exception) when (exception.Response is not null)
                    {
                        // The router answered with a UPnP error: try another port.
                    }
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }
            return 0;
        }
    });

    /// <summary>Removes the mapping made by ApplyAsync, if any; bounded by the request timeout.</summary>
    public static void Remove()
    {
        lock (Gate)
        {
            if (_controlUrl is null) return;
            try
            {
                Soap(_controlUrl, "DeletePortMapping",
                    $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{_externalPort}</NewExternalPort><NewProtocol>TCP</NewProtocol>");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }
            _controlUrl = null;
        }
    }

    // The control URL of the first router that answers within the timeout, and this computer's address
    // towards it; null when the router has no WANIPConnection service.
    private static (string, IPAddress)? FindRouter()
    {
        using var udp = new UdpClient(0);
        udp.Client.ReceiveTimeout = TimeoutMs;
        byte[] search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\n" +
            $"MX: 2\r\nST: {Service}\r\n\r\n");
        udp.Send(search, search.Length, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
        var router = new IPEndPoint(IPAddress.Any, 0);
        // No answer within the timeout throws a SocketException: no router, no mapping.
        Match location = Regex.Match(Encoding.ASCII.GetString(udp.Receive(ref router)), @"^location:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var description = (HttpWebRequest)WebRequest.Create(location.Groups[1].Value);
        description.Timeout = description.ReadWriteTimeout = TimeoutMs;
        string xml;
        using (var response = description.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            xml = reader.ReadToEnd();
        }
        Match control = Regex.Match(xml, Regex.Escape(Service) + @"</serviceType>.*?<controlURL>\s*(.*?)\s*</controlURL>", RegexOptions.Singleline);
        if (!control.Success) return null;
        using var towards = new UdpClient();
        towards.Connect(router.Address, 1900);
        return (new Uri(new Uri(location.Groups[1].Value), control.Groups[1].Value).ToString(),
            ((IPEndPoint)towards.Client.LocalEndPoint!).Address);
    }

    private static void Soap(string controlUrl, string action, string arguments)
    {
        var request = (HttpWebRequest)WebRequest.Create(controlUrl);
        request.Method = "POST";
        request.Timeout = request.ReadWriteTimeout = TimeoutMs;
        request.ContentType = "text/xml; charset=\"utf-8\"";
        request.Headers.Add("SOAPACTION", $"\"{Service}#{action}\"");
        byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            $"s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:{action} xmlns:u=\"{Service}\">{arguments}" +
            $"</u:{action}></s:Body></s:Envelope>");
        using (Stream stream = request.GetRequestStream())
        {
            stream.Write(body, 0, body.Length);
        }
        request.GetResponse().Dispose();
    }
}
