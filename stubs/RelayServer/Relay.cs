/// <summary>Relay part of the server stand-in: to be written (transport issue).</summary>
sealed class Relay
{
    public Task HandleAsync(Stream stream, System.Net.Sockets.TcpClient client) => Task.CompletedTask;
}
