namespace EndpointPilot.Tests;

// A host and a viewer of the program's own session service, paired by code through the relay.
[Collection("RelayServer")]
public class SessionTests : IDisposable
{
    private static int _codeCounter;
    private readonly RelayServerFixture _server = new();
    private readonly List<string> _statuses = [];

    public void Dispose() => _server.Dispose();

    static SessionTests()
    {
        // cmd.exe is the stand-in under stubs/.
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "stubs", "cmd.exe")))
            folder = Path.GetDirectoryName(folder)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    private static string NewCode() => $"SESSIONTEST{Interlocked.Increment(ref _codeCounter)}{Environment.TickCount % 100000}";

    private Task RunHost(RemoteSessionService service, string code, HostConsent consent, Func<string?, bool>? verify = null,
        Action<HostSessionInfo?>? setHostSession = null)
        => service.RunHostAsync(StreamingQualityPreset.Balanced, _ => Task.FromResult(consent),
            (_, _, _) => Task.FromResult(consent != HostConsent.Declined),
            () => Task.FromResult(new ForcedUpdatePlan(ForcedUpdateState.UpToDate, "1.0", null!)),
            () => verify is not null, verify ?? (_ => false), setHostSession ?? (_ => { }),
            status => { lock (_statuses) _statuses.Add(status); }, new RelayEndpoint("127.0.0.1", 0, code), CancellationToken.None);

    // The host registers at the relay a moment after it starts.
    private static async Task<T> Retry<T>(Func<Task<T>> connect)
    {
        for (var attempt = 0; ; attempt++)
            try { return await connect(); }
            catch (HostUnavailableException) when (attempt < 200) { await Task.Delay(50); }
    }

    private static Task<HostConsent> RunViewer(RemoteSessionService service, ViewerSession session,
        Func<bool, Task<string?>>? password = null, Action<bool>? granted = null, Func<IReadOnlyList<byte[]>, Task>? frames = null)
        => Retry(() => service.RunViewerAsync(session, password ?? (_ => Task.FromResult<string?>(null)), granted ?? (_ => { }),
            _ => { }, frames ?? (_ => Task.CompletedTask), _ => { }, _ => { }, _ => { }));

    private static Task<PowerRequestResult> RequestRestart(RemoteSessionService service, string code)
        => Retry(() => service.RequestPowerActionAsync(code, HostAction.Restart, _ => Task.FromResult<string?>(null), _ => { },
            CancellationToken.None));

    [Fact]
    public async Task ConsentDecidesWhetherTheViewerRunsAndWhetherItsClicksAreInjected()
    {
        var injected = new List<RemoteSessionService.NativeInput>();
        RemoteSessionService.InjectInput = inputs => { lock (injected) injected.AddRange(inputs); return (uint)inputs.Length; };
        foreach (var consent in new[] { HostConsent.Declined, HostConsent.ViewOnly, HostConsent.Control })
        {
            var service = new RemoteSessionService();
            var code = NewCode();
            var sessions = new List<HostSessionInfo?>();
            var host = RunHost(service, code, consent, setHostSession: sessions.Add);
            var session = new ViewerSession(code, false, null);
            bool? granted = null;
            var viewer = RunViewer(service, session, granted: allowed => granted = allowed);
            if (consent == HostConsent.Declined)
            {
                Assert.Equal(HostConsent.Declined, await viewer);
                await host;
                Assert.Null(granted);
                Assert.Contains(Loc.T("Pedido recusado."), _statuses);
                continue;
            }
            while (granted is null) await Task.Delay(20);
            session.MouseInputChannel.Writer.TryWrite(new RemoteMouseInput(RemoteMouseAction.LeftButtonDown, 100, 100, 0).Encode());
            for (var wait = 0; wait < 50 && injected.Count == 0; wait++) await Task.Delay(20);
            session.Cancel();
            await Assert.ThrowsAsync<OperationCanceledException>(() => viewer);
            await host;
            Assert.Equal(Loc.T("Sessão terminada."), _statuses.Last());
            Assert.Equal(consent == HostConsent.Control, granted);
            Assert.Equal(consent == HostConsent.Control, injected.Any(input => (input.Mouse.Flags & 0x0002) != 0));
            // The button the viewer left pressed is released when the session ends.
            Assert.Equal(consent == HostConsent.Control, injected.Any(input => (input.Mouse.Flags & 0x0004) != 0));
            Assert.Equal(consent == HostConsent.Control, sessions[0]!.ControlAllowed);
            Assert.Null(sessions[1]);
        }
    }

    [Fact]
    public async Task AWrongUnattendedPasswordIsAskedAgainAndTheRightOneGrantsControl()
    {
        var service = new RemoteSessionService();
        var code = NewCode();
        var host = RunHost(service, code, HostConsent.Declined, password => password == "certa");
        var asked = new List<bool>();
        var session = new ViewerSession(code, false, null);
        bool? granted = null;
        var viewer = RunViewer(service, session, rejected =>
        {
            asked.Add(rejected);
            return Task.FromResult<string?>(rejected ? "certa" : "errada");
        }, allowed => granted = allowed);
        while (granted is null) await Task.Delay(20);
        session.Cancel();
        await Assert.ThrowsAsync<OperationCanceledException>(() => viewer);
        await host;
        Assert.Equal([false, true], asked);
        Assert.True(granted);
        Assert.Contains(Loc.T("Senha incorreta."), _statuses);
        Assert.Contains(Loc.F("Ligação autorizada: {0}.", Environment.MachineName) + Loc.T(" (acesso sem supervisão)"), _statuses);
    }

    [Fact]
    public async Task FiveWrongPasswordsLockUnattendedAccessEvenForTheRightOne()
    {
        var service = new RemoteSessionService();
        var code = NewCode();
        var verified = 0;
        var host = RunHost(service, code, HostConsent.Declined, password => { verified++; return password == "certa"; });
        var attempts = 0;
        var result = await RunViewer(service, new ViewerSession(code, false, null),
            _ => Task.FromResult(++attempts switch { <= 5 => "errada", 6 => "certa", _ => (string?)null }));
        await host;
        Assert.Equal(HostConsent.Declined, result);     // after the lockout it fell back to the consent dialog
        Assert.Equal(7, attempts);
        Assert.Equal(5, verified);
    }

    [Fact]
    public async Task AChangedHostIdentityIsRefusedUntilItsPinIsSaved()
    {
        var service = new RemoteSessionService();
        var code = NewCode();
        string? saved = null;
        service.HostPinSaved = (_, pin) => saved = pin;
        var host = RunHost(service, code, HostConsent.Declined);
        Assert.Equal(PowerRequestResult.Declined, await RequestRestart(service, code));
        await host;
        Assert.NotNull(saved);

        service.HostPinLookup = _ => "00:11:22";
        host = RunHost(service, code, HostConsent.Declined);
        var changed = await Assert.ThrowsAsync<HostIdentityChangedException>(() => RequestRestart(service, code));
        await Assert.ThrowsAnyAsync<IOException>(() => host);
        Assert.Equal(saved, changed.ActualPin);

        service.HostPinLookup = _ => saved;
        host = RunHost(service, code, HostConsent.Declined);
        Assert.Equal(PowerRequestResult.Declined, await RequestRestart(service, code));
        await host;
    }

    [Fact]
    public async Task AnotherProtocolVersionIsRefused()
    {
        var code = NewCode();
        var host = RunHost(new RemoteSessionService(), code, HostConsent.Control);
        Assert.True(RelayEndpoint.TryCreate(code, out var relay));
        var (stream, _) = await Retry(() => DirectConnection.ConnectToHostAsync(relay!, CancellationToken.None));
        using (stream)
        {
            await stream.WriteAsync([2], 0, 1);
            var error = await Assert.ThrowsAsync<ProtocolVersionException>(() => host);
            Assert.Equal(2, error.RemoteVersion);
        }
    }

    [Fact]
    public async Task ACommandReturnsItsOutputAndExitCodeAndALongOneTimesOut()
    {
        var service = new RemoteSessionService();
        var code = NewCode();
        async Task<RemoteCommandResult> Run(string command)
        {
            var host = RunHost(service, code, HostConsent.Control);
            var result = await Retry(() => service.RequestRemoteCommandAsync(code, command, _ => Task.FromResult<string?>(null),
                _ => { }, CancellationToken.None));
            await host;
            return result;
        }

        var done = await Run("echo olá && exit 3");
        Assert.Equal(RemoteCommandOutcome.Completed, done.Outcome);
        Assert.Equal(3, done.ExitCode);
        Assert.Contains("olá", done.Output);

        RemoteSessionService.CommandTimeout = TimeSpan.FromSeconds(1);
        try { Assert.Equal(RemoteCommandOutcome.TimedOut, (await Run("sleep 5")).Outcome); }
        finally { RemoteSessionService.CommandTimeout = TimeSpan.FromSeconds(60); }
    }

    [Fact]
    public async Task AChangedScreenAreaReachesTheViewerAsRegionFrames()
    {
        var service = new RemoteSessionService();
        var code = NewCode();
        var host = RunHost(service, code, HostConsent.ViewOnly);
        var session = new ViewerSession(code, false, null);
        var frames = new List<byte[]>();
        var viewer = RunViewer(service, session, frames: batch => { lock (frames) frames.AddRange(batch); return Task.CompletedTask; });
        for (var wait = 0; wait < 200 && frames.Count == 0; wait++) await Task.Delay(50);

        // A small window opens on the host's screen.
        var shown = new TaskCompletionSource<Form>();
        var thread = new Thread(() =>
        {
            using var form = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 200, 150), BackColor = Color.Red };
            form.Shown += (_, _) => shown.SetResult(form);
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        var window = await shown.Task;
        try
        {
            for (var wait = 0; wait < 200 && !frames.Skip(1).Any(RemoteScreenFrames.IsRegion); wait++) await Task.Delay(50);
            Assert.Contains(frames.Skip(1), RemoteScreenFrames.IsRegion);
        }
        finally
        {
            window.Invoke(window.Close);
            session.Cancel();
            await Assert.ThrowsAsync<OperationCanceledException>(() => viewer);
            await host;
        }
    }
}

public class ViewerFormTests
{
    [Fact]
    public void RegionsWithoutAPictureAskForAFullFrameAndOthersKeepThePictureAroundThem()
    {
        var requested = 0;
        using var form = new RemoteDesktopViewerForm(true, _ => { }, _ => { }, (_, _) => { }, (_, _, _) => { }, _ => { }, _ => { },
            false, _ => { }, () => { }, () => { }, () => { }, () => { });
        form.ApplyFrame(null, [(new Rectangle(0, 0, 10, 10), new Bitmap(10, 10))], () => requested++);
        var full = new Bitmap(100, 80);
        using (var graphics = Graphics.FromImage(full)) graphics.Clear(Color.Red);
        form.ApplyFrame(full, [], () => requested++);
        form.ApplyFrame(null, [(new Rectangle(0, 0, 10, 10), new Bitmap(10, 10))], () => requested++);
        Assert.Equal(1, requested);
        Assert.Equal(Color.Red.ToArgb(), ((Bitmap)form.CurrentFrame!).GetPixel(50, 40).ToArgb());
        Assert.Equal(0, ((Bitmap)form.CurrentFrame!).GetPixel(5, 5).ToArgb());
    }
}
