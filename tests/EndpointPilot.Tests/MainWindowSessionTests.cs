/*
 * Drives Form1 end to end from the test thread. MainWindow runs the form on its own STA thread
 * after saving settings for it, and the tests read its private fields and call its private methods
 * by reflection. The other side of each session is a RemoteSessionService started in this process
 * against a RelayServerFixture on 127.0.0.1. Status texts are collected as they change, so a test
 * can wait for a message that a later one has already replaced. Calls that open a modal dialog are
 * posted, not invoked, so the test thread is free to find and answer the dialog.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace EndpointPilot.Tests;

// The main window's session and account jobs, each through Form1 as the program builds it. The
// other computer is the program's own session service driven here, since two windows in one process
// would share one settings file.
[Collection("MainWindow")]
public class MainWindowSessionTests
{
    /// <summary>
    /// Shared by all tests and incremented atomically, so each code in a process is different.
    /// </summary>
    private static int _codeCounter;

    static MainWindowSessionTests()
    {
        // cmd.exe is the stand-in under stubs/.
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test output folder until one holds stubs/cmd.exe. The ':' separator
        // then puts that stubs folder first on a Unix-style PATH, so the command test runs this
        // cmd.exe.
        while (!File.Exists(Path.Combine(folder, "stubs", "cmd.exe")))
            folder = Path.GetDirectoryName(folder)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// The counter keeps codes distinct within one run, and the tick count part makes them vary
    /// from run to run.
    /// </summary>
    private static string NewCode() => $"WINDOWTEST{Interlocked.Increment(ref _codeCounter)}{Environment.TickCount % 100000}";

    /// <summary>
    /// Hosts under the given code with the Speed preset. The consent request is always answered
    /// with consent, and the three-argument confirmation is answered true unless consent is
    /// Declined. An update check always reports the program up to date, at version 1.0.
    /// </summary>
    private static Task RunHost(string code, HostConsent consent) =>
        new RemoteSessionService().RunHostAsync(StreamingQualityPreset.Speed, _ => Task.FromResult(consent),
            (_, _, _) => Task.FromResult(consent != HostConsent.Declined),
            () => Task.FromResult(new ForcedUpdatePlan(ForcedUpdateState.UpToDate, "1.0", null!)),
            () => false, _ => false, _ => { }, _ => { }, new RelayEndpoint("127.0.0.1", 0, code), CancellationToken.None);

    private static void WaitOnline(string code)
    {
        // Polls the relay up to 200 times at 50 ms, about 10 seconds, until the code shows online.
        // On timeout it returns quietly and the caller's next wait fails instead.
        for (var i = 0; i < 200 && RelayClient.ProbeHostAsync(new RelayEndpoint("127.0.0.1", 0, code), CancellationToken.None).Result?.Online != true; i++)
            Thread.Sleep(50);
    }

    // A viewer of the service, retried while the window's own host is not yet registered.
    private static async Task<HostConsent> RunViewer(Action<bool> granted, string? password = null, ViewerSession? session = null)
    {
        // The default session targets the relay code saved in settings, which is the window's own,
        // so the viewer connects to the window as its host. Up to 600 retries at 50 ms, about 30
        // seconds, cover the time before the window registers; after that HostUnavailableException
        // passes to the caller.
        for (var attempt = 0; ; attempt++)
            try
            {
                return await new RemoteSessionService().RunViewerAsync(session ?? new ViewerSession(AppSettings.Load().RelayCode, false, null),
                    _ => Task.FromResult(password), granted, _ => { }, _ => Task.CompletedTask, _ => { }, _ => { }, _ => { });
            }
            catch (HostUnavailableException) when (attempt < 600) { await Task.Delay(50); }
    }

    /// <summary>
    /// '&amp;' only marks a mnemonic in a button's text, so it is removed before comparing. If no
    /// button matches, the null-forgiving dereference throws.
    /// </summary>
    private static void Click(Control root, string text) => MainWindowDriver.Find<Button>(root, button => button.Text.Replace("&", "") == text)!.PerformClick();
    private static void Type(Control root, string accessibleName, string text) => MainWindowDriver.Find<TextBox>(root, box => box.AccessibleName == accessibleName)!.Text = text;
    // Every status line the window shows from now on (the window's own hosting writes there too).
    private static List<string> Statuses(MainWindow window)
    {
        var shown = new List<string>();
        // The handler is attached on the window's thread, so only texts set after this call are
        // recorded.
        window.Ui(() =>
        {
            var label = window.Get<Label>("_statusLabel");
            label.TextChanged += (_, _) => shown.Add(label.Text);
        });
        return shown;
    }

    [Fact]
    public void ConnectingByCodeOpensTheViewerWithTheHostsPicture()
    {
        using var server = new RelayServerFixture();
        using var window = new MainWindow();
        var statuses = Statuses(window);
        var code = NewCode();
        var host = RunHost(code, HostConsent.Control);
        WaitOnline(code);
        window.Ui(() =>
        {
            window.Get<TextBox>("_remoteAddressTextBox").Text = code;
            window.Get<Button>("_viewerButton").PerformClick();
        });
        var sessions = window.Get<List<ViewerSession>>("_viewerSessions");
        // The session exists as soon as the click is handled, but the viewer's frame arrives
        // later, so the test waits for it.
        window.WaitUntil(() => sessions.FirstOrDefault()?.Viewer?.CurrentFrame is not null, "the host's picture");
        // The bar's files button opens the transfer window; its progress label shows a clipboard
        // transfer and cancels it on click.
        var viewer = window.Ui(() => sessions[0].Viewer!);
        window.Ui(() => Click(viewer, "Transferência de ficheiros"));
        window.WaitUntil(() => sessions[0].FileTransfer is not null, "the file transfer window");
        var file = Path.GetTempFileName();
        // Setting the length to 256L << 20 makes a 256 MiB file, so the transfer is still running
        // when the progress label is clicked.
        using (var stream = File.OpenWrite(file)) stream.SetLength(256L << 20);
        window.Ui(() => window.Call("SendClipboardFilesAsync", sessions[0], new[] { file }, false));
        // The progress label is found as the viewer's label with the hand cursor.
        var progress = window.Ui(() => MainWindowDriver.Find<Label>(viewer, label => label.Cursor == Cursors.Hand)!);
        window.WaitUntil(() => progress.Text.StartsWith("A enviar"), "the transfer's progress");
        // Control.OnClick is protected, so it is called by reflection to raise the label's Click
        // as a user's click would.
        window.Ui(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(progress, [EventArgs.Empty]));
        window.WaitUntil(() => statuses.Contains("Envio cancelado."), "the cancelled transfer");
        File.Delete(file);
        // The viewer button also ends a running session. The host task should then finish within
        // 30 seconds.
        window.Ui(() => window.Get<Button>("_viewerButton").PerformClick());
        window.WaitUntil(() => sessions.Count == 0 && statuses.Contains("Ligação terminada."));
        Assert.True(host.Wait(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void AViewerWhoseHostDroppedReconnectsWhenTheHostReturns()
    {
        using var server = new RelayServerFixture();
        using var window = new MainWindow();
        var statuses = Statuses(window);
        var code = NewCode();
        var host = RunHost(code, HostConsent.Control);
        WaitOnline(code);
        window.Ui(() =>
        {
            window.Get<TextBox>("_remoteAddressTextBox").Text = code;
            window.Get<Button>("_viewerButton").PerformClick();
        });
        var sessions = window.Get<List<ViewerSession>>("_viewerSessions");
        window.WaitUntil(() => statuses.Contains("Ligado com controlo."), "the session");
        // The server goes down and up again: the link is lost, as when the host's computer is gone.
        server.Restart();
        window.WaitUntil(() => statuses.Contains("Ligação interrompida. A voltar a ligar…"), "the lost link");
        // A new host under the same code lets the waiting viewer reconnect, so the status "Ligado
        // com controlo." appears a second time.
        host = RunHost(code, HostConsent.Control);
        window.WaitUntil(() => statuses.Count(text => text == "Ligado com controlo.") == 2, "the reconnection");
        // Single checks that the reconnection reused the one session instead of opening a second
        // one.
        Assert.NotNull(window.Ui(() => sessions.Single().Viewer));
        window.Ui(() => window.Get<Button>("_viewerButton").PerformClick());
        window.WaitUntil(() => sessions.Count == 0);
        Assert.True(host.Wait(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void ARememberedLoginListsTheAccountsContactsAndAnExpiredOneIsForgotten()
    {
        using var server = new RelayServerFixture("--user", "ana:segredo-1");
        // This client keeps no pin: the getter gives null and the setter discards what it is
        // given.
        var account = new AccountClient(() => null, _ => { });
        var token = account.LoginAsync("ana", "segredo-1").Result.Token;
        account.AddContactsAsync("ana", token, [new UserContact { Name = "Rita", Code = NewCode() }]).Wait();
        // A valid remembered token lists the one contact and leaves the window signed in. The
        // unknown token "expirado" lists nothing, signs out, and saves RememberLogin as false.
        foreach (var (remembered, listed) in new[] { (token, 1), ("expirado", 0) })
        {
            // The setup runs before the constructor saves the settings, so Form1 starts from the
            // remembered login.
            using var window = new MainWindow(settings =>
            {
                settings.RememberLogin = true;
                settings.SaveAccountSession("ana", remembered);
            });
            window.WaitUntil(() => window.Get<ListBox>("_contactsList").Items.OfType<UserContact>().Count() == listed
                && window.Get<bool>("_isLoggedIn") == (listed == 1), "the contacts");
            Assert.Equal(listed == 1, AppSettings.Load().RememberLogin);
        }
    }

    [Fact]
    public void AChangedHostIdentityTrustedInTheDialogIsSavedAndTheConnectionGoesOn()
    {
        using var server = new RelayServerFixture();
        var code = NewCode();
        // The saved pin for this code differs from the host's, so connecting opens the identity
        // question.
        using var window = new MainWindow(settings => settings.HostIdentityPins[code] = "00:11:22");
        var statuses = Statuses(window);
        var first = RunHost(code, HostConsent.Control);
        WaitOnline(code);
        window.Ui(() =>
        {
            window.Get<TextBox>("_remoteAddressTextBox").Text = code;
            window.Get<Button>("_viewerButton").PerformClick();
        });
        var question = window.WaitForForm("Identidade do anfitrião alterada");
        // While the question is open, the first host's task ends with an exception. A second host
        // under the same code, this one declining, answers once the question is accepted.
        Assert.ThrowsAny<Exception>(() => first.Wait(TimeSpan.FromSeconds(30)));
        var second = RunHost(code, HostConsent.Declined);
        WaitOnline(code);
        window.Ui(() => Click(question, "Yes"));
        window.WaitUntil(() => statuses.Contains("Pedido recusado."), "the host's answer");
        // Trusting the new identity replaced the saved pin for this code.
        Assert.NotEqual("00:11:22", AppSettings.Load().GetHostPin(code));
        Assert.True(second.Wait(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void RestartAndUpdateRequestsToAContactReportTheAnswer()
    {
        using var server = new RelayServerFixture();
        using var window = new MainWindow();
        var statuses = Statuses(window);
        var contact = new UserContact { Name = "Rita", Code = NewCode() };
        // Starts a host with the given consent and posts the private method, so the test thread is
        // free while its confirmation dialog is modal. It then answers Yes and waits for the
        // status that reports the contact's answer.
        void Request(string method, object[] arguments, string title, HostConsent consent, string answer)
        {
            var host = RunHost(contact.Code, consent);
            WaitOnline(contact.Code);
            window.Post(() => window.Call(method, arguments));
            var confirm = window.WaitForForm(title);
            window.Ui(() => Click(confirm, "Yes"));
            window.WaitUntil(() => statuses.Contains(answer), answer);
            Assert.True(host.Wait(TimeSpan.FromSeconds(30)));
        }
        // Declined makes the host's confirmation false, so the restart is refused. Control makes
        // it true, and the update check reports the program up to date.
        Request("RequestContactPowerAsync", [contact, HostAction.Restart], "Reiniciar computador", HostConsent.Declined, "Rita recusou o pedido.");
        Request("RequestContactUpdateAsync", [contact], "Forçar atualização", HostConsent.Control, "O programa de Rita já está atualizado.");
    }

    [Fact]
    public void TheConsentAnswerStartsTheHostedSessionAndTerminarSessãoEndsIt()
    {
        using var server = new RelayServerFixture();
        using var window = new MainWindow();
        bool? granted = null;
        // The viewer connects to the window's own code, so the window receives the consent
        // request.
        var viewer = RunViewer(allowed => granted = allowed);
        var consent = window.WaitForForm("EndpointPilot | Pedido de ligação");
        // Recusar has the first focus, so Enter on the opened dialog grants nothing.
        Assert.Equal("Recusar", window.Ui(() => consent.ActiveControl?.Text));
        window.Ui(() => Click(consent, "Permitir apenas visualização"));
        window.WaitUntil(() => window.Get<Panel>("_sessionPanel").Visible, "the session panel");
        // granted is false because the answer allowed viewing only, not control.
        Assert.False(granted);
        // The host button ends the hosted session from the window's side.
        window.Ui(() => window.Get<Button>("_hostButton").PerformClick());
        Assert.ThrowsAny<Exception>(() => viewer.Wait(TimeSpan.FromSeconds(30)));
        // Told that the host ended it, the viewer ends as when its own user does, without reconnecting.
        Assert.True(viewer.IsCanceled);
        window.WaitUntil(() => !window.Get<Panel>("_sessionPanel").Visible);
    }

    [Fact]
    public void UnattendedAccessOnceEnabledGrantsControlWithoutAsking()
    {
        using var server = new RelayServerFixture();
        // Unattended access starts disabled, so the dialog below is what enables it.
        using var window = new MainWindow(settings => settings.SetUnattendedAccess(false, null));
        window.Post(() => window.Form.ShowUnattendedAccessDialog(window.Form));
        var dialog = window.WaitForForm("Acesso sem supervisão");
        window.Ui(() =>
        {
            // Every text box in the dialog gets the same password, the password and its repetition
            // alike.
            foreach (var box in dialog.Controls.OfType<TextBox>()) box.Text = "senha-forte-1";
            dialog.AcceptButton!.PerformClick();
        });
        bool? granted = null;
        // The session is built here, not inside RunViewer, so the test can write lock messages
        // into its MouseInputChannel.
        var session = new ViewerSession(window.Get<AppSettings>("_settings").RelayCode, false, null);
        var viewer = RunViewer(allowed => granted = allowed, "senha-forte-1", session);
        window.WaitUntil(() => granted == true && window.Get<Panel>("_sessionPanel").Visible, "the unattended session");
        // The viewer locks the host's mouse, unlocks it and locks it again: physical moves (not
        // injected) are dropped only while locked, and the window stays up.
        var move = Marshal.AllocHGlobal(24);
        // Marshal.AllocHGlobal leaves the memory unset, so all 24 bytes are zeroed before they are
        // passed to Filter as its third argument.
        for (var i = 0; i < 24; i++) Marshal.WriteByte(move, i, 0);
        // Filter is private and static, so it is reached by reflection and called directly, with
        // no real mouse hook installed.
        var filter = typeof(HostMouseBlocker).GetMethod("Filter", BindingFlags.NonPublic | BindingFlags.Static)!;
        foreach (var locked in new[] { true, false, true })
        {
            session.MouseInputChannel.Writer.TryWrite(HostMouseBlocker.EncodeLock(locked));
            // The lock message reaches the host asynchronously, so the test waits until Filter
            // returns 1 while locked and 0 while unlocked.
            window.WaitUntil(() => (nint)filter.Invoke(null, [0, (nint)0x200, move])! == (locked ? 1 : 0), "the mouse lock");
        }
        Marshal.FreeHGlobal(move);
        window.Ui(() => window.Get<Button>("_hostButton").PerformClick());
        Assert.ThrowsAny<Exception>(() => viewer.Wait(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void SignedInContactsAreListedWithPresenceAddedRenamedGroupedAndDeleted()
    {
        using var server = new RelayServerFixture("--user", "ana:segredo-1");
        using var window = new MainWindow();
        // Posted, because the login dialog is modal and an Invoke would wait for it to close.
        window.Post(() => window.Call("HandleLoginButtonClick"));
        var login = window.WaitForForm("Iniciar sessão | EndpointPilot");
        window.Ui(() =>
        {
            Type(login, "Utilizador", "ana");
            Type(login, "Senha", "segredo-1");
            Click(login, "Entrar");
        });
        window.WaitUntil(() => window.Get<bool>("_isLoggedIn"), "the sign-in");

        var code = NewCode();
        // Only the host's presence matters here, so its task is not awaited and its consent is
        // never asked.
        RunHost(code, HostConsent.Declined);
        window.Post(() => window.Call("ShowAddContactDialog"));
        var add = window.WaitForForm("Adicionar contacto | EndpointPilot");
        window.Ui(() =>
        {
            Type(add, "Nome do contacto", "Rita");
            Type(add, "Código de acesso", code);
            Click(add, "Guardar contacto");
        });
        var list = window.Get<ListBox>("_contactsList");
        UserContact Contact() => list.Items.OfType<UserContact>().Single();
        window.WaitUntil(() => list.Items.OfType<UserContact>().Any(), "the added contact");
        // _contactsOnline maps each contact's code to its presence, which turns true once the host
        // above is registered.
        window.WaitUntil(() => window.Get<Dictionary<string, bool>>("_contactsOnline").TryGetValue(code, out var online) && online, "the contact online");

        window.Post(() => window.Call("RenameContactAsync", Contact()));
        var rename = window.WaitForForm("Editar nome | EndpointPilot");
        window.Ui(() =>
        {
            Type(rename, "Editar nome", "Rita Silva");
            Click(rename, "Guardar");
        });
        window.WaitUntil(() => Contact().Name == "Rita Silva", "the new name");

        // MoveContactToGroup shows the group's name as the list's first item, ahead of the
        // contact.
        window.Ui(() => window.Call("MoveContactToGroup", Contact(), "Clientes"));
        Assert.Equal("Clientes", window.Ui(() => list.Items[0].ToString()));

        window.Post(() => window.Call("DeleteContactAsync", Contact()));
        var confirm = window.WaitForForm("Apagar contacto");
        window.Ui(() => Click(confirm, "Yes"));
        window.WaitUntil(() => list.Items.Count == 0, "the deletion");
        // Deleting the group's only contact also removes the group from the saved settings.
        Assert.Empty(AppSettings.Load().ContactGroups);
    }

    [Fact]
    public void TheFileTransferWindowOfAContactSendsAndReceives()
    {
        using var server = new RelayServerFixture();
        using var window = new MainWindow();
        var code = NewCode();
        var host = RunHost(code, HostConsent.Control);
        WaitOnline(code);
        // The host runs in this process, so the remote folder is just another temporary folder on
        // this machine.
        var local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var remote = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        File.WriteAllText(Path.Combine(local, "enviado.txt"), "para o anfitrião");
        File.WriteAllText(Path.Combine(remote, "recebido.txt"), "do anfitrião");
        window.Post(() => window.Call("SendFilesToContactAsync", new UserContact { Name = "Rita", Code = code }));
        var sessions = window.Get<List<ViewerSession>>("_viewerSessions");
        window.WaitUntil(() => sessions.FirstOrDefault()?.FileTransfer is not null, "the file transfer window");
        var session = window.Ui(() => sessions[0]);
        window.Ui(() => window.Call("SendFilesToRemoteFolderAsync", session, new[] { Path.Combine(local, "enviado.txt") }, remote, new HashSet<string>()));
        window.Ui(() => window.Call("ReceiveFilesFromRemoteAsync", session, new[] { Path.Combine(remote, "recebido.txt") }, local, null));
        // Sending and receiving were started without waiting on them, so the test waits until both
        // files exist.
        window.WaitUntil(() => File.Exists(Path.Combine(remote, "enviado.txt")) && File.Exists(Path.Combine(local, "recebido.txt")), "both files");
        Assert.Equal("do anfitrião", File.ReadAllText(Path.Combine(local, "recebido.txt")));
        // Closing the transfer window ends the session, because it was opened for files only.
        window.Ui(() => session.FileTransfer!.Close());
        window.WaitUntil(() => sessions.Count == 0, "the end of the files-only session");
        Assert.True(host.Wait(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void AnUpdateFromTheServerIsInstalledWhenWindowsStartsTheProgram()
    {
        // The program in a folder of its own, started as the Run key starts it, with settings of its own.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        // The program runs from a copy of the output folder, without the test assemblies, so
        // replacing its executable touches nothing the test run uses.
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(file => !Path.GetFileName(file).StartsWith("EndpointPilot.Tests")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        var data = Directory.CreateDirectory(Path.Combine(folder, "data", "EndpointPilot")).FullName;
        // The doubled braces are literal JSON braces in the interpolated string. The values match
        // those that MainWindow's constructor sets, so the program starts with no prompt.
        File.WriteAllText(Path.Combine(data, "settings.json"),
            $"{{\"SecureDesktopPromptedVersion\":\"{UpdateClient.CurrentVersion}\",\"DirectConnectionEnabled\":false,\"StartWithWindows\":false}}");
        // Any assembly newer than the program serves as the published update: xunit's own.
        var update = typeof(FactAttribute).Assembly.Location;
        using var server = new RelayServerFixture("--update", update, typeof(FactAttribute).Assembly.GetName().Version.ToString());
        // Under Mono the executable is started with --startup, as the Run key starts it.
        // XDG_DATA_HOME points its data folder at the copy's own data folder, so the settings
        // written above are the ones it reads.
        var start = new System.Diagnostics.ProcessStartInfo("mono", "EndpointPilot.exe --startup") { WorkingDirectory = folder, UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(folder, "data");
        using var program = System.Diagnostics.Process.Start(start)!;
        try
        {
            var executable = Path.Combine(folder, "EndpointPilot.exe");
            // Polls up to 1200 times at 50 ms, about a minute, until the executable's bytes equal
            // the published update's.
            for (var i = 0; i < 1200 && !File.ReadAllBytes(executable).SequenceEqual(File.ReadAllBytes(update)); i++) Thread.Sleep(50);
            Assert.Equal(File.ReadAllBytes(update), File.ReadAllBytes(executable));
            // The replaced executable is kept beside the new one as EndpointPilot.exe.old.
            Assert.True(File.Exists(executable + ".old"));
            Assert.True(program.WaitForExit(30000));
        }
        finally
        {
            // Kills the program if it is still running, so a failed assertion leaves no process
            // behind.
            if (!program.HasExited) program.Kill();
        }
    }

    [Fact]
    public void ACommandOnAContactShowsItsOutput()
    {
        using var server = new RelayServerFixture();
        using var window = new MainWindow();
        var code = NewCode();
        var host = RunHost(code, HostConsent.Control);
        WaitOnline(code);
        window.Post(() => window.Call("RequestContactCommandAsync", new UserContact { Name = "Rita", Code = code }));
        var input = window.WaitForForm("Executar comando | EndpointPilot");
        window.Ui(() =>
        {
            // "&&" runs both echoes in one command, through the cmd.exe found first on PATH.
            Type(input, "Comando", "echo olá && echo fim");
            Click(input, "Executar");
        });
        var result = window.WaitForForm("Resultado do comando | Rita");
        Assert.Contains("olá", window.Ui(() => MainWindowDriver.Find<TextBox>(result, box => box.AccessibleName == "Saída do comando")!.Text));
        // UseMnemonic is off, so the "&&" in the echoed command line is shown as typed, not taken
        // as a mnemonic marker.
        Assert.False(window.Ui(() => MainWindowDriver.Find<Label>(result, label => label.Text == "> echo olá && echo fim")!.UseMnemonic));
        window.Ui(result.Close);
        Assert.True(host.Wait(TimeSpan.FromSeconds(30)));
    }
}

// Form1 on its own UI thread, started from settings that keep it off this machine's ports and
// prompts; private members are reached by name.
internal sealed class MainWindow : IDisposable
{
    /// <summary>
    /// Static is included so that Get and Call also find Form1's static members.
    /// </summary>
    private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private readonly Thread _thread;

    public MainWindow(Action<AppSettings>? setup = null)
    {
        // The settings file is loaded, adjusted and saved before Form1 exists, because Form1 reads
        // it when it is built.
        var settings = AppSettings.Load();
        settings.SecureDesktopPromptedVersion = UpdateClient.CurrentVersion.ToString();
        settings.DirectConnectionEnabled = false;
        settings.StartWithWindows = false;
        settings.AutoUpdateOnStartup = false;
        // Each test's server stand-in has a certificate of its own, which the window pins anew.
        settings.RelayCertificatePin = null;
        // The test's setup runs after the defaults above, so it can override any of them.
        setup?.Invoke(settings);
        settings.Save();
        // Mono posts every WindowsFormsSynchronizationContext continuation to the thread that made
        // the first one; the window's awaits come back to it through its own context instead.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        // The constructor blocks until the form is first shown, for at most 30 seconds.
        using var shown = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            Form = new Form1();
            // The context is installed on Load, before any of the window's awaits are started.
            Form.Load += (_, _) => SynchronizationContext.SetSynchronizationContext(new FormContext(Form));
            Form.Shown += (_, _) => shown.Set();
            Application.Run(Form);
        }) { IsBackground = true };
        // Windows Forms and its dialogs need a single-threaded apartment, which must be set before
        // Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
    }

    public Form1 Form { get; private set; } = null!;

    /// <summary>
    /// Invoke runs the function on the window's thread and blocks the caller until it returns.
    /// </summary>
    public T Ui<T>(Func<T> function) => (T)Form.Invoke(function);
    public void Ui(Action action) => Form.Invoke(action);
    public T Get<T>(string field) => Ui(() => (T)typeof(Form1).GetField(field, Members)!.GetValue(Form)!);
    /// <summary>
    /// Only the call itself runs on the window's thread; a returned Task is passed back without
    /// being awaited.
    /// </summary>
    public object? Call(string method, params object?[] arguments) => Ui(() => typeof(Form1).GetMethod(method, Members)!.Invoke(Form, arguments));

    /// <summary>The dialogs that the test found (MainWindowDriver.WaitForForm).</summary>
    public List<Form> Dialogs { get; } = [];

    // Under Mono a closed dialog's loop ends only at the window's next message, and an exit
    // before then ends that loop instead of the window's: the dialogs close and end first.
    public void Dispose()
    {
        // Modal dialogs are closed first and the test waits until none is modal, so the exit below
        // ends the window's loop and not a dialog's.
        this.WaitUntil(() =>
        {
            Dialogs.Where(dialog => dialog.Visible).ToList().ForEach(dialog => dialog.Close());
            return Dialogs.All(dialog => !dialog.Modal);
        }, "the dialogs to close");
        // Once Form1 exits, its thread should end; the join allows 30 seconds.
        Call("ExitApplication");
        Assert.True(_thread.Join(TimeSpan.FromSeconds(30)), "the window's thread did not end");
    }
}

/// <summary>
/// Returns the window's continuations to its own thread: Post queues them with BeginInvoke, and
/// Send blocks with Invoke.
/// </summary>
internal sealed class FormContext(Control control) : SynchronizationContext
{
    public override void Post(SendOrPostCallback callback, object? state) => control.BeginInvoke(callback, state);
    public override void Send(SendOrPostCallback callback, object? state) => control.Invoke(callback, state);
    /// <summary>
    /// The context holds nothing but the control, so the same instance serves as its own copy.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;
}
