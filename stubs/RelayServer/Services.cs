/// <summary>Account and update part of the server stand-in: to be written (account issue).</summary>
sealed class Services(ServerOptions options)
{
    public Task HandleAsync(Stream stream) => Task.CompletedTask;
}
