using System.Reflection;

namespace EndpointPilot.Tests;

// The main window's jobs, each through Form1 as the program builds it. The other computer is the
// program's own session service, driven here, since two windows in one process would share one
// settings file.
[Collection("RelayServer")]
public class MainWindowSessionTests
{
    private static int _codes;

    private static string NewCode() => $"WINDOWTEST{Interlocked.Increment(ref _codes)}{Environment.TickCount % 100000}";

    private static Task RunHost(string code, HostConsent consent, CancellationToken token) =>
        new RemoteSessionService().RunHostAsync(StreamingQualityPreset.Speed, _ => Task.FromResult(consent),
            (_, _, _) => Task.FromResult(consent != HostConsent.Declined),
            () => Task.FromResult(new ForcedUpdatePlan(ForcedUpdateState.UpToDate, "1.0", null!)),
            () => false, _ => false, _ => { }, _ => { }, new RelayEndpoint("127.0.0.1", 0, code), token);

    private static async Task WaitOnline(string code) =>
        await Until(async () => (await RelayClient.ProbeHostAsync(new RelayEndpoint("127.0.0.1", 0, code), CancellationToken.None))?.Online == true);

    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 600; i++)
        {
            if (await condition()) return;
            await Task.Delay(50);
        }
        Assert.Fail("timed out");
    }

    [Fact]
    public async Task ConnectingByCodeOpensTheViewerWithTheHostsPicture()
    {
        using var server = new RelayServerFixture();
        using var window = new MainWindow();
        var code = NewCode();
        using var hosting = new CancellationTokenSource();
        var host = RunHost(code, HostConsent.Control, hosting.Token);
        await WaitOnline(code);
        window.Ui(() => window.Get<TextBox>("_remoteAddressTextBox").Text = code);
        window.Ui(() => window.Get<Button>("_viewerButton").PerformClick());
        var sessions = window.Get<List<ViewerSession>>("_viewerSessions");
        await Until(() => Task.FromResult(window.Ui(() => sessions.FirstOrDefault()?.Viewer?.CurrentFrame is not null)));
        window.Ui(() => window.Get<Button>("_viewerButton").PerformClick());
        await Until(() => Task.FromResult(window.Ui(() => sessions.Count == 0)));
        Assert.Equal(Loc.T("Ligação terminada."), window.Ui(() => window.Get<Label>("_statusLabel").Text));
        await host;
    }
}

// Form1 on its own UI thread, started from settings that keep it off this machine's ports and
// prompts; private members are reached by name.
internal sealed class MainWindow : IDisposable
{
    private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private readonly Thread _thread;

    public MainWindow(Action<AppSettings>? setup = null)
    {
        var settings = AppSettings.Load();
        settings.SecureDesktopPromptedVersion = UpdateClient.CurrentVersion.ToString();
        settings.DirectConnectionEnabled = false;
        settings.StartWithWindows = false;
        settings.AutoUpdateOnStartup = false;
        setup?.Invoke(settings);
        settings.Save();
        // Mono posts every WindowsFormsSynchronizationContext continuation to the thread that made
        // the first one; the window's awaits come back to it through its own context instead.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        using var shown = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            Form = new Form1();
            Form.Load += (_, _) => SynchronizationContext.SetSynchronizationContext(new FormContext(Form));
            Form.Shown += (_, _) => shown.Set();
            Application.Run(Form);
        }) { IsBackground = true };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
    }

    public Form1 Form { get; private set; } = null!;

    public T Ui<T>(Func<T> function) => (T)Form.Invoke(function);
    public void Ui(Action action) => Form.Invoke(action);
    public T Get<T>(string field) => Ui(() => (T)typeof(Form1).GetField(field, Members)!.GetValue(Form)!);
    public object? Call(string method, params object?[] arguments) => Ui(() => typeof(Form1).GetMethod(method, Members)!.Invoke(Form, arguments));

    public void Dispose()
    {
        Call("ExitApplication");
        _thread.Join(TimeSpan.FromSeconds(30));
    }
}

internal sealed class FormContext(Control control) : SynchronizationContext
{
    public override void Post(SendOrPostCallback callback, object? state) => control.BeginInvoke(callback, state);
    public override void Send(SendOrPostCallback callback, object? state) => control.Invoke(callback, state);
    public override SynchronizationContext CreateCopy() => this;
}
