using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace EndpointPilot;

/// <summary>
/// Both ends of a remote connection. After the secure handshake the viewer sends its request
/// (kind, own name, command); the host answers with its name and whether unattended access is on;
/// the viewer then sends password attempts (none = ask for consent) until the host answers with
/// the consent byte instead of Rejected. Action requests get one result message after a grant.
/// </summary>
internal sealed partial class RemoteSessionService
{
    private const byte Rejected = 0xFF;
    private const int MaximumPasswordFailures = 5;
    private static readonly TimeSpan PasswordLockout = TimeSpan.FromMinutes(5);
    private readonly object _passwordGate = new();
    private int _passwordFailures;
    private DateTime _passwordLockedUntil;

    private enum RequestKind : byte { Session, FilesOnly, Command, Restart, Shutdown, Update }

    public Func<string, string?>? HostPinLookup { get; set; }
    public Action<string, string>? HostPinSaved { get; set; }

    /// <summary>The rule both callers check: non-empty, one line, at most 2000 characters.</summary>
    public static bool IsValidRemoteCommand(string command)
        => command.Length is > 0 and <= 2000 && command.IndexOfAny(['\r', '\n']) < 0;

    public async Task RunHostAsync(StreamingQualityPreset quality, Func<string, Task<HostConsent>> askConsent,
        Func<string, HostAction, string, Task<bool>> askActionConsent, Func<Task<ForcedUpdatePlan>> planForcedUpdate,
        Func<bool> unattendedEnabled, Func<string?, bool> verifyUnattendedPassword, Action<HostSessionInfo?> setHostSession,
        Action<string> setStatus, RelayEndpoint relay, CancellationToken cancellationToken, bool multiSession = false,
        int directPort = 0)
    {
        using var identity = LoadHostIdentity();
        var (stream, direct) = await DirectConnection.AcceptViewerAsync(relay, directPort, cancellationToken);
        try
        {
            using var channel = await SecureChannel.AcceptAsync(stream, identity, cancellationToken);
            var request = new BinaryReader(new MemoryStream(await channel.ReceiveRequiredAsync()), Encoding.UTF8);
            var kind = (RequestKind)request.ReadByte();
            var name = request.ReadString();
            var command = request.ReadString();
            if (kind > RequestKind.Update)
                throw new InvalidDataException("Pedido desconhecido.");
            if (name.Length == 0)
                name = Loc.T("Computador desconhecido");
            setStatus(Loc.F("{0} está a ligar-se…", name));

            var unattended = unattendedEnabled();
            await channel.SendAsync(Encode(writer => { writer.Write(Environment.MachineName); writer.Write(unattended); }));
            var consent = HostConsent.Declined;
            while (true)
            {
                var attempt = new BinaryReader(new MemoryStream(await channel.ReceiveRequiredAsync()), Encoding.UTF8);
                if (!attempt.ReadBoolean())
                    break;
                setStatus(Loc.T("A verificar a senha…"));
                if (unattended && CheckUnattendedPassword(attempt.ReadString(), verifyUnattendedPassword))
                {
                    consent = HostConsent.Control;
                    setStatus(Loc.F("Ligação autorizada: {0}.", name) + Loc.T(" (acesso sem supervisão)"));
                    break;
                }
                await channel.SendAsync([Rejected]);
                setStatus(Loc.T("Senha incorreta."));
            }

            var verb = Loc.T(kind == RequestKind.Restart ? "reiniciar" : "desligar");
            if (consent == HostConsent.Declined)
            {
                setStatus(kind switch
                {
                    RequestKind.Session => Loc.F("{0} pede para ligar-se.", name),
                    RequestKind.FilesOnly => Loc.F("{0} pede para ligar-se.", name) + Loc.T(" (transferência de ficheiros)"),
                    RequestKind.Command => Loc.F("{0} pede para executar um comando.", name),
                    RequestKind.Update => Loc.F("{0} pede para atualizar o EndpointPilot.", name),
                    _ => Loc.F("{0} pede para {1} este computador.", name, verb)
                });
                consent = kind <= RequestKind.FilesOnly
                    ? await askConsent(name)
                    : await askActionConsent(name, kind switch
                    {
                        RequestKind.Command => HostAction.Command,
                        RequestKind.Restart => HostAction.Restart,
                        RequestKind.Shutdown => HostAction.Shutdown,
                        _ => HostAction.Update
                    }, command) ? HostConsent.Control : HostConsent.Declined;
            }
            await channel.SendAsync([(byte)consent]);
            if (consent == HostConsent.Declined)
            {
                setStatus(Loc.T("Pedido recusado."));
                return;
            }

            switch (kind)
            {
                case RequestKind.Command:
                    setStatus(Loc.T("A executar comando…"));
                    var result = IsValidRemoteCommand(command)
                        ? await RunCommandAsync(command)
                        : new RemoteCommandResult(RemoteCommandOutcome.Failed, -1, string.Empty);
                    setStatus(Loc.T(result.Outcome == RemoteCommandOutcome.Failed ? "Não foi possível iniciar o cmd." : "Comando concluído."));
                    await channel.SendAsync(Encode(writer =>
                    {
                        writer.Write((byte)result.Outcome);
                        writer.Write(result.ExitCode);
                        writer.Write(result.Output);
                    }));
                    break;
                case RequestKind.Restart or RequestKind.Shutdown:
                    var accepted = TryPowerAction(kind == RequestKind.Restart);
                    setStatus(Loc.F(accepted ? "Este computador vai {0}." : "Não foi possível {0} este computador.", verb));
                    await channel.SendAsync([(byte)(accepted ? PowerRequestResult.Accepted : PowerRequestResult.Failed)]);
                    break;
                case RequestKind.Update:
                    setStatus(Loc.T("A aguardar o resultado…"));
                    var plan = await planForcedUpdate();
                    var outcome = plan.State switch
                    {
                        ForcedUpdateState.Available => ForcedUpdateOutcome.Started,
                        ForcedUpdateState.UpToDate => ForcedUpdateOutcome.UpToDate,
                        ForcedUpdateState.Busy => ForcedUpdateOutcome.Busy,
                        _ => ForcedUpdateOutcome.Failed
                    };
                    await channel.SendAsync(Encode(writer => { writer.Write((byte)outcome); writer.Write(plan.Version ?? string.Empty); }));
                    if (outcome == ForcedUpdateOutcome.Started)
                        plan.Begin?.Invoke();
                    else
                        setStatus(outcome == ForcedUpdateOutcome.UpToDate
                            ? Loc.F("O programa de {0} já está atualizado.", Environment.MachineName)
                            : Loc.F("Não foi possível atualizar o programa de {0}.", Environment.MachineName));
                    break;
                default:
                    setStatus(Loc.T(consent == HostConsent.Control ? "Sessão ativa com controlo." : "Sessão ativa apenas com visualização."));
                    await RunHostSessionAsync(channel, quality, name, consent == HostConsent.Control,
                        kind == RequestKind.FilesOnly, direct, setHostSession, setStatus, cancellationToken);
                    setStatus(Loc.T("Sessão terminada."));
                    break;
            }
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested && exception is not OperationCanceledException)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        finally
        {
            stream.Dispose();
        }
    }

    /// <summary>
    /// Runs one connection of the session; the caller reconnects on IOException within its window.
    /// </summary>
    public async Task<HostConsent> RunViewerAsync(ViewerSession session,
        Func<bool, Task<string?>> requestPassword,
        Action<bool> controlGranted,
        Action<string> hostNameReceived,
        Func<IReadOnlyList<byte[]>, Task> displayFrames,
        Action<byte> cursorChanged,
        Action<byte[]> messageReceived,
        Action<string> setStatus)
    {
        var token = session.Token;
        try
        {
            var (channel, consent, direct) = await OpenAsync(session.Address,
                session.FilesOnly ? RequestKind.FilesOnly : RequestKind.Session, string.Empty,
                requestPassword, hostNameReceived, setStatus, token);
            using (channel)
            {
                session.Direct = direct;
                if (consent == HostConsent.Declined)
                    return consent;
                controlGranted(consent == HostConsent.Control);
                await RunViewerLinkAsync(session, channel, displayFrames, cursorChanged, messageReceived);
                return consent;
            }
        }
        catch (Exception exception) when (token.IsCancellationRequested && exception is not OperationCanceledException)
        {
            throw new OperationCanceledException(token);
        }
    }

    public async Task<RemoteCommandResult> RequestRemoteCommandAsync(string code, string command,
        Func<bool, Task<string?>> requestPassword, Action<string> setStatus, CancellationToken cancellationToken)
    {
        var reply = await RequestActionAsync(code, RequestKind.Command, command, requestPassword, setStatus, cancellationToken);
        if (reply is null)
            return new RemoteCommandResult(RemoteCommandOutcome.Declined, 0, string.Empty);
        return new RemoteCommandResult((RemoteCommandOutcome)reply.ReadByte(), reply.ReadInt32(), reply.ReadString());
    }

    public async Task<PowerRequestResult> RequestPowerActionAsync(string code, HostAction action,
        Func<bool, Task<string?>> requestPassword, Action<string> setStatus, CancellationToken cancellationToken)
    {
        var reply = await RequestActionAsync(code, action == HostAction.Restart ? RequestKind.Restart : RequestKind.Shutdown,
            string.Empty, requestPassword, setStatus, cancellationToken);
        return reply is null ? PowerRequestResult.Declined : (PowerRequestResult)reply.ReadByte();
    }

    public async Task<ForcedUpdateResult> RequestForcedUpdateAsync(string code, Func<bool, Task<string?>> requestPassword,
        Action<string> setStatus, CancellationToken cancellationToken)
    {
        var reply = await RequestActionAsync(code, RequestKind.Update, string.Empty, requestPassword, setStatus, cancellationToken);
        return reply is null
            ? new ForcedUpdateResult(ForcedUpdateOutcome.Declined, string.Empty)
            : new ForcedUpdateResult((ForcedUpdateOutcome)reply.ReadByte(), reply.ReadString());
    }

    /// <summary>The host's result message after a grant, or null when the host declined.</summary>
    private async Task<BinaryReader?> RequestActionAsync(string code, RequestKind kind, string command,
        Func<bool, Task<string?>> requestPassword, Action<string> setStatus, CancellationToken cancellationToken)
    {
        try
        {
            var (channel, consent, _) = await OpenAsync(code, kind, command, requestPassword, null, setStatus, cancellationToken);
            using (channel)
                return consent == HostConsent.Declined
                    ? null
                    : new BinaryReader(new MemoryStream(await channel.ReceiveRequiredAsync()), Encoding.UTF8);
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested && exception is not OperationCanceledException)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    private async Task<(SecureChannel Channel, HostConsent Consent, bool Direct)> OpenAsync(string code, RequestKind kind,
        string command, Func<bool, Task<string?>> requestPassword, Action<string>? hostNameReceived, Action<string> setStatus,
        CancellationToken cancellationToken)
    {
        if (!RelayEndpoint.TryCreate(code, out var relay))
            throw new ArgumentException(code, nameof(code));
        var (stream, direct) = await DirectConnection.ConnectToHostAsync(relay, cancellationToken);
        SecureChannel? channel = null;
        try
        {
            channel = await SecureChannel.ConnectAsync(stream, relay.Code, HostPinLookup, HostPinSaved, cancellationToken);
            await channel.SendAsync(Encode(writer =>
            {
                writer.Write((byte)kind);
                writer.Write(Environment.MachineName);
                writer.Write(command);
            }));
            var info = new BinaryReader(new MemoryStream(await channel.ReceiveRequiredAsync()), Encoding.UTF8);
            // Read even when nobody takes the name (action requests): the flag comes after it.
            var hostName = info.ReadString();
            hostNameReceived?.Invoke(hostName);
            var password = info.ReadBoolean() ? await requestPassword(false) : null;
            setStatus(Loc.T("A aguardar autorização…"));
            while (true)
            {
                await channel.SendAsync(Encode(writer =>
                {
                    writer.Write(password is not null);
                    writer.Write(password ?? string.Empty);
                }));
                var reply = await channel.ReceiveRequiredAsync();
                if (reply[0] != Rejected)
                    return (channel, (HostConsent)reply[0], direct);
                password = await requestPassword(true);
            }
        }
        catch
        {
            channel?.Dispose();
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Five wrong passwords lock unattended access for five minutes; every attempt then fails.</summary>
    private bool CheckUnattendedPassword(string password, Func<string?, bool> verify)
    {
        lock (_passwordGate)
        {
            if (DateTime.UtcNow < _passwordLockedUntil)
                return false;
            if (verify(password))
            {
                _passwordFailures = 0;
                return true;
            }
            if (++_passwordFailures >= MaximumPasswordFailures)
            {
                _passwordFailures = 0;
                _passwordLockedUntil = DateTime.UtcNow + PasswordLockout;
            }
            return false;
        }
    }

    /// <summary>
    /// The host's persisted RSA key in "Identity" under the machine-wide data folder, else under
    /// the user's when the machine-wide one cannot be written. A key file that cannot be read is
    /// refused rather than replaced, so viewers are never silently shown a new identity.
    /// </summary>
    internal static RSA LoadHostIdentity()
    {
        Exception? failure = null;
        var path = string.Empty;
        foreach (var root in new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            path = Path.Combine(Environment.GetFolderPath(root), "EndpointPilot", "Identity", "host.key");
            var rsa = new RSACryptoServiceProvider(2048);
            try
            {
                if (File.Exists(path))
                {
                    rsa.FromXmlString(File.ReadAllText(path));
                    return rsa;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, rsa.ToXmlString(true));
                return rsa;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                rsa.Dispose();
                failure = exception;
            }
            catch (Exception exception) when (exception is CryptographicException or XmlException or FormatException)
            {
                rsa.Dispose();
                throw new HostIdentityUnavailableException(path, exception);
            }
        }
        throw new HostIdentityUnavailableException(path, failure!);
    }

    private static byte[] Encode(Action<BinaryWriter> write)
    {
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, Encoding.UTF8))
            write(writer);
        return buffer.ToArray();
    }
}
