/*
 * Starts the program and drives parts of the main window. Main loads the saved language, handles
 * the secure-desktop install argument, and waits for an earlier process when given a restart
 * argument. It then uses a per-user named pipe so only one window runs: a later start connects and
 * quits, and the listener brings the existing window forward. The form code turns modal dialogs
 * (unattended password, connection consent, power or command consent) into tasks through
 * RunOnUiThread and TaskCompletionSource. It also handles tray hiding and restoring behind the
 * optional app password, login and logout with the contacts panel, certificate-change acceptance
 * and a one-time migration of local contacts.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows.Forms;

namespace EndpointPilot;

public partial class Form1 : Form
{
    /// <summary>
    /// Both codes are trimmed and compared case-insensitively, so " ab12 " matches "AB12".
    /// string.Equals also returns true when both sides are null.
    /// </summary>
    private bool IsOwnContact(UserContact contact) => string.Equals(contact.Code?.Trim(), _settings.RelayCode?.Trim(), StringComparison.OrdinalIgnoreCase);

    private void UpdateViewerButton()
    {
        // The label depends on whether a viewer session already exists for the address typed in
        // the box. Invalidate makes the contacts list repaint so it matches the same state.
        _viewerButton.Text = FindViewerSession(_remoteAddressTextBox.Text) == null ? Loc.T("Ligar") : Loc.T("Terminar ligação");
        _contactsList.Invalidate();
    }

    private static void ActivateViewerSession(ViewerSession session)
    {
        // The cast makes both operands Form?, so ?? can fall back from the viewer window to the
        // file-transfer window when there is no viewer.
        Form? window = (Form?)session.Viewer ?? session.FileTransfer;
        if (window == null || window.IsDisposed)
        {
            return;
        }

        // A minimized window is restored to normal before Activate, so bringing it forward also
        // makes it visible.
        if (window.WindowState == FormWindowState.Minimized)
        {
            window.WindowState = FormWindowState.Normal;
        }

        window.Activate();
    }

    /// <summary>
    /// Polls every 2 seconds. It returns when the host reports online, when ViewerReconnectWindow
    /// has passed since lostAtUtc, or at once after the first delay if the address does not parse.
    /// Cancellation ends it through Task.Delay's OperationCanceledException.
    /// </summary>
    private static async Task WaitForHostToReturnAsync(string address, DateTime lostAtUtc, CancellationToken cancellationToken)
    {
        bool canProbe = RelayEndpoint.TryCreate(address, out RelayEndpoint? relay);
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            if (!canProbe || DateTime.UtcNow - lostAtUtc > ViewerReconnectWindow)
            {
                return;
            }

            // relay is non-null here because canProbe was true. A null presence, meaning the probe
            // gave nothing, keeps the loop going, the same as offline.
            HostPresence? presence = await RelayClient.ProbeHostAsync(relay!, cancellationToken);
            if (presence?.Online == true)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Without an address, the text in the remote-address box is used when the callback runs on the
    /// UI thread.
    /// </summary>
    private Task<string?> RequestUnattendedPasswordAsync(bool previousWasRejected) =>
        RequestUnattendedPasswordAsync(null, previousWasRejected);

    private Task<string?> RequestUnattendedPasswordAsync(string? address, bool previousWasRejected)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on the UI
        // thread while the dialog callback is still on the stack.
        TaskCompletionSource<string?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        RunOnUiThread(
            () =>
            {
                try
                {
                    completion.TrySetResult(ResolveUnattendedPassword(address ?? _remoteAddressTextBox.Text, previousWasRejected));
                }
                catch (Exception exception)
                {
                    // Exceptions from the prompt are passed to the awaiting caller instead of
                    // being thrown on the UI thread.
                    completion.TrySetException(exception);
                }
            },
            () => completion.TrySetResult(null));
        return completion.Task;
    }

    /// <summary>
    /// Order of checks: if the address parses, a rejection forgets the saved password. Otherwise a
    /// saved non-empty password is returned with no prompt. In every other case the user is
    /// prompted. Example: a saved password goes out first; the host rejects it; the next call with
    /// previousWasRejected deletes it and shows the "incorrect" prompt.
    /// </summary>
    private string? ResolveUnattendedPassword(string address, bool previousWasRejected)
    {
        bool canRemember = RelayEndpoint.TryCreate(address, out RelayEndpoint? endpoint);
        if (canRemember && endpoint != null)
        {
            if (previousWasRejected)
            {
                _settings.ForgetSavedUnattendedPassword(endpoint.Code);
            }
            else
            {
                string? savedPassword = _settings.GetSavedUnattendedPassword(endpoint.Code);
                if (savedPassword is { Length: > 0 })
                {
                    return savedPassword;
                }
            }
        }

        string? password = ShowUnattendedPasswordPrompt(canRemember, previousWasRejected, out bool remember);
        // A password is saved only when it can be keyed to a code, the box was ticked and the text
        // is non-empty. A null result from the request-authorization choice is never stored.
        if (canRemember && endpoint != null && remember && !string.IsNullOrEmpty(password))
        {
            _settings.SaveUnattendedPassword(endpoint.Code, password);
        }

        return password;
    }

    /// <summary>
    /// The choice goes through locals because lambdas cannot capture out parameters. The result
    /// stays null and remember stays false unless the entry button closes the dialog with text.
    /// </summary>
    private string? ShowUnattendedPasswordPrompt(bool canRemember, bool previousWasRejected, out bool remember)
    {
        string? password = null;
        bool rememberChoice = false;
        using Form dialog = new()
        {
            Text = Loc.T("EndpointPilot | Acesso sem supervisão"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = true,
            TopMost = true,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(440, 440),
            Padding = new Padding(28, 24, 28, 24)
        };
        FitDialogToContent(dialog);

        FlowLayoutPanel layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;
        layout.Controls.Add(CreateLabel(previousWasRejected ? Loc.T("Senha incorreta") : Loc.T("Senha necessária"), 20.0f, Ink, true));
        Label message = CreateLabel(previousWasRejected ? Loc.T("A senha está incorreta. Tente novamente ou peça autorização.") : Loc.T("Introduza a senha para entrar diretamente ou peça autorização."), 10.0f, Muted);
        message.Margin = new Padding(0, 0, 0, 18);
        layout.Controls.Add(message);
        layout.Controls.Add(CreateCaption(Loc.T("SENHA")));
        TextBox passwordTextBox = new()
        {
            Font = new Font("Segoe UI", 10.0f),
            Height = 34,
            UseSystemPasswordChar = true,
            AccessibleName = Loc.T("Senha de acesso sem supervisão"),
            Margin = new Padding(0, 0, 0, 18)
        };
        layout.Controls.Add(passwordTextBox);

        CheckBox rememberCheckBox = new()
        {
            Text = Loc.T("Guardar a senha neste computador"),
            AutoSize = true,
            Visible = canRemember,
            ForeColor = Color.FromArgb(30, 41, 59),
            Margin = new Padding(0, 0, 0, 18)
        };
        layout.Controls.Add(rememberCheckBox);
        Button entryButton = CreateButton(Loc.T("Entrar com a senha"), true);
        entryButton.Click += (_, _) =>
        {
            // An empty password keeps the dialog open and returns focus to the box instead of
            // submitting.
            if (passwordTextBox.Text.Length == 0)
            {
                passwordTextBox.Focus();
                return;
            }

            password = passwordTextBox.Text;
            rememberChoice = rememberCheckBox.Checked;
            dialog.Close();
        };
        layout.Controls.Add(entryButton);

        Button requestButton = CreateButton(Loc.T("Pedir autorização"), false);
        requestButton.Click += (_, _) => dialog.Close();
        layout.Controls.Add(requestButton);
        // Enter submits the password. Escape counts as asking for authorization and returns null.
        dialog.AcceptButton = entryButton;
        dialog.CancelButton = requestButton;
        dialog.Controls.Add(layout);
        // Focus is set once the dialog is shown, so typing goes straight into the password box.
        dialog.Shown += (_, _) => passwordTextBox.Focus();
        // ShowDialog has no owner here; it blocks until a button or the close box ends it, and the
        // captured locals then hold the result.
        dialog.ShowDialog();
        remember = rememberChoice;
        return password;
    }

    private Task<HostConsent> AskConsentAsync(string remoteAddress)
    {
        TaskCompletionSource<HostConsent> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        RunOnUiThread(
            () =>
            {
                try
                {
                    completion.TrySetResult(ShowConsentDialog(remoteAddress));
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            },
            () => completion.TrySetResult(HostConsent.Declined));
        return completion.Task;
    }

    private Task<bool> AskActionConsentAsync(string remoteAddress, HostAction action, string detail)
    {
        TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        RunOnUiThread(
            () =>
            {
                try
                {
                    completion.TrySetResult(ShowActionConsentDialog(remoteAddress, action, detail));
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            },
            () => completion.TrySetResult(false));
        return completion.Task;
    }

    private bool ShowActionConsentDialog(string remoteAddress, HostAction action, string detail)
    {
        (string Title, string Question, string Message, string Allow) copy = action switch
        {
            HostAction.Restart => (Loc.T("Pedido de energia"), Loc.T("Reiniciar este computador?"),
                Loc.T("Este dispositivo pede para reiniciar o seu computador. Confirme quem é antes de aceitar. O computador reinicia de imediato e o trabalho não guardado pode perder-se."), Loc.T("Permitir reiniciar")),
            HostAction.Shutdown => (Loc.T("Pedido de energia"), Loc.T("Desligar este computador?"),
                Loc.T("Este dispositivo pede para desligar o seu computador. Confirme quem é antes de aceitar. O computador desliga de imediato e o trabalho não guardado pode perder-se."), Loc.T("Permitir desligar")),
            HostAction.Command => (Loc.T("Pedido de comando"), Loc.T("Executar este comando?"),
                Loc.T("Este dispositivo pede para executar o comando abaixo. Confirme quem é antes de aceitar. Um comando pode apagar ou alterar ficheiros e definições."), Loc.T("Permitir executar")),
            _ => (Loc.T("Pedido de atualização"), Loc.T("Atualizar o EndpointPilot?"),
                Loc.T("Este dispositivo pede para atualizar o EndpointPilot. Confirme quem é antes de aceitar. O programa pode fechar e voltar a abrir, terminando qualquer sessão em curso."), Loc.T("Permitir atualizar"))
        };
        bool allowed = false;
        using Form dialog = new()
        {
            Text = Loc.F("EndpointPilot | {0}", copy.Title),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = true,
            TopMost = true,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(500, 100),
            Padding = new Padding(28, 24, 28, 24)
        };
        FitDialogToContent(dialog);

        FlowLayoutPanel layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;
        layout.Controls.Add(CreateLabel(copy.Question, 18.0f, Ink, true));
        layout.Controls.Add(CreateCaption(Loc.T("DISPOSITIVO QUE FEZ O PEDIDO")));
        // The requesting address gets a bold monospaced font on a tinted background, so it stands
        // apart from the warning text.
        Label addressLabel = CreateLabel(remoteAddress, 13.0f, Color.FromArgb(29, 78, 216), true);
        addressLabel.Font = new Font("Consolas", 13.0f, FontStyle.Bold);
        addressLabel.BackColor = Color.FromArgb(239, 246, 255);
        addressLabel.Padding = new Padding(12, 8, 12, 8);
        addressLabel.Margin = new Padding(0, 0, 0, 16);
        addressLabel.Tag = "fixed";
        layout.Controls.Add(addressLabel);
        layout.Controls.Add(CreateLabel(copy.Message, 9.5f, Muted));
        // The read-only command box appears only when detail is non-empty, so power and update
        // requests show just the warning.
        if (!string.IsNullOrEmpty(detail))
        {
            layout.Controls.Add(CreateCaption(Loc.T("COMANDO")));
            layout.Controls.Add(new TextBox
            {
                Text = detail,
                ReadOnly = true,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 10.0f),
                BackColor = Color.FromArgb(248, 250, 252),
                Height = 96,
                Margin = new Padding(0, 0, 0, 16),
                AccessibleName = Loc.T("Comando a executar")
            });
        }
        Button allowButton = CreateButton(copy.Allow, true);
        Button rejectButton = CreateButton(Loc.T("Recusar"), false);
        allowButton.Click += (_, _) => { allowed = true; dialog.Close(); };
        rejectButton.Click += (_, _) => dialog.Close();
        layout.Controls.Add(allowButton);
        layout.Controls.Add(rejectButton);
        dialog.Controls.Add(layout);
        // No AcceptButton is set and Recusar takes the first focus, so Enter never grants the
        // request; Escape, the close box and Recusar all leave allowed false.
        dialog.CancelButton = rejectButton;
        dialog.ActiveControl = rejectButton;

        // Mesma correção do diálogo de consentimento normal: FitDialogToContent conta o texto à largura
        // original (envolvendo-o em linhas) e o endereço monoespaçado acaba por cortar o fim.
        dialog.Shown += (_, _) => dialog.ClientSize = new Size(dialog.ClientSize.Width, Math.Min(layout.PreferredSize.Height + dialog.Padding.Vertical + 8, Screen.FromControl(dialog).WorkingArea.Height - 40));
        // There is no owner when this form is disposed or hidden, for example after
        // MinimizeToTray. TopMost keeps the prompt visible either way.
        dialog.ShowDialog(IsDisposed || !Visible ? null : this);
        // Only the allow button sets this to true; every other way out returns false.
        return allowed;
    }

    private void HandleLoginButtonClick()
    {
        if (_isLoggedIn)
        {
            ShowAccountDialog();
        }
        else
        {
            ShowLoginDialog();
        }
    }

    private void MinimizeToTray()
    {
        // The tray icon is shown before the window hides, so there is still a way back.
        _trayIcon.Visible = true;
        Hide();
    }

    private void RestoreFromTray()
    {
        // The flags block a second restore while the unlock dialog is open, and any restore during
        // closing or exiting.
        if (_isRestoring || _isClosing || _isExiting)
        {
            return;
        }

        _isRestoring = true;
        try
        {
            // A failed or cancelled unlock returns early, leaving the window hidden and the tray
            // icon in place. The finally still clears _isRestoring.
            if (_settings.HasAppPassword && !ShowAppUnlockDialog())
            {
                return;
            }

            _trayIcon.Visible = false;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }
        finally
        {
            _isRestoring = false;
        }
    }

    /// <summary>Abre a janela de uma segunda execução incluindo a bandeja; usa o mesmo bloqueio do ícone.</summary>
    internal void ShowFromAnotherInstance()
    {
        if (IsDisposed || _isClosing || _isExiting)
        {
            return;
        }
        // A hidden window goes through RestoreFromTray, so a second start still needs the app
        // password. A visible window is only un-minimized and raised.
        if (!Visible)
        {
            RestoreFromTray();
            return;
        }
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();
        BringToFront();
    }

    private void ExitFromTray()
    {
        // Uses the same _isRestoring guard as RestoreFromTray, so restore and exit prompts cannot
        // stack on each other.
        if (_isRestoring || _isClosing || _isExiting)
        {
            return;
        }

        _isRestoring = true;
        try
        {
            if (_settings.HasAppPassword && !ShowAppUnlockDialog(null, true))
            {
                return;
            }
        }
        finally
        {
            _isRestoring = false;
        }

        // The guard is cleared before ExitApplication, so the exit runs outside the try block.
        ExitApplication();
    }

    private void ExitApplication()
    {
        // Setting _isExiting first makes RestoreFromTray, ExitFromTray and ShowFromAnotherInstance
        // ignore any later calls.
        _isExiting = true;
        Close();
    }

    private void EndLogin(IWin32Window owner)
    {
        if (_accountUser is not null && _accountToken is not null)
        {
            // The logout request is not awaited; local credentials are cleared right after it
            // starts.
            _accountClient.LogoutAsync(_accountUser, _accountToken);
        }

        _accountUser = null;
        _accountToken = null;
        bool wasRemembered = _settings.RememberLogin;
        // Só esquece as preferências depois de o ficheiro estar limpo de facto: um JSON com o início de sessão
        // ainda gravado faria a sessão reiniciar sozinha no fecho seguinte.
        _settings.RememberLogin = false;
        if (!_settings.ClearAccountSession())
        {
            // If the stored session could not be cleared, the in-memory flag goes back to match
            // the file, but the UI still logs out.
            _settings.RememberLogin = wasRemembered;
            MessageBox.Show(owner, Loc.T("A sessão terminou, mas não foi possível apagar o início de sessão guardado."), Loc.T("Erro ao guardar"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        UpdateLoginButton(false);
    }

    private void UpdateLoginButton(bool isLoggedIn)
    {
        _isLoggedIn = isLoggedIn;
        // When logged in, the presence timer starts and one refresh runs at once instead of
        // waiting a tick. When logged out, cached presence, versions, load-failure state and the
        // contact list are all reset.
        if (isLoggedIn)
        {
            _presenceTimer.Start();
            BackgroundTask.Forget(RefreshContactsPresenceAsync(), "RefreshContactsPresenceAsync");
        }
        else
        {
            _presenceTimer.Stop();
            _contactsOnline.Clear();
            _contactVersions.Clear();
            _contactsLoadFailed = false;
            SetContacts([]);
        }

        _loginButton.Text = "\uE77B";
        // The logged-in text uses _accountUser!, so the caller must set the user before passing
        // true.
        _loginButton.AccessibleName = isLoggedIn ? Loc.F("Conta de {0}", _accountUser!) : Loc.T("Iniciar sessão");
        _toolTip.SetToolTip(_loginButton, isLoggedIn ? Loc.F("Conta de {0}", _accountUser!) : Loc.T("Iniciar sessão"));
        // _contactsCard can be null before the layout exists. Otherwise the recent list takes 100%
        // width when logged out and 50/50 with contacts when logged in.
        if (_contactsCard != null)
        {
            _contactsCard.Visible = isLoggedIn;
            _recentAndContactsPanel.ColumnStyles[0].Width = isLoggedIn ? 50 : 100;
            _recentAndContactsPanel.ColumnStyles[1].Width = isLoggedIn ? 50 : 0;
            _recentAndContactsPanel.PerformLayout();
        }
    }

    private void ShowAccountDialog()
    {
        using Form dialog = new()
        {
            Text = Loc.T("Conta | EndpointPilot"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new(420, 340),
            Padding = new(28, 24, 28, 24)
        };
        FitDialogToContent(dialog);
        FlowLayoutPanel panel = CreateVerticalContent();
        panel.Dock = DockStyle.Fill;
        panel.Controls.Add(CreateLabel(Loc.T("Sessão iniciada"), 20f, Ink, true));
        panel.Controls.Add(CreateCaption(Loc.T("UTILIZADOR")));
        Label userLabel = CreateLabel(_accountUser ?? string.Empty, 14f, Color.FromArgb(29, 78, 216), true);
        userLabel.BackColor = Color.FromArgb(239, 246, 255);
        userLabel.Padding = new(12, 8, 12, 8);
        userLabel.Margin = new(0, 0, 0, 18);
        userLabel.Tag = "fixed";
        panel.Controls.Add(userLabel);
        Button logoutButton = CreateButton(Loc.T("Terminar sessão"), false);
        StyleDangerButton(logoutButton);
        logoutButton.ForeColor = Color.White;
        logoutButton.Click += (_, _) =>
        {
            // The dialog is the owner, so any error box from EndLogin opens over it. The dialog
            // then closes either way.
            EndLogin(dialog);
            dialog.Close();
        };
        panel.Controls.Add(logoutButton);
        dialog.Controls.Add(panel);
        dialog.ShowDialog(this);
    }

    private async Task TrustRelayCertificateAndLoadAsync()
    {
        // A changed certificate is pinned only when the user accepts it, with the login's question.
        if (await _accountClient.AcceptCertificateChangeAsync(() => !_isClosing && !IsDisposed
            && MessageBox.Show(Visible ? this : null, Loc.T("A identidade do servidor mudou. Isto pode acontecer após uma reinstalação, mas também pode indicar que alguém se está a fazer passar pelo servidor.\r\n\r\nContinuar?"), Loc.T("Segurança da ligação"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes))
            SetStatus(Loc.T("O certificado do servidor mudou e foi aceite."));
        // Contacts load and update checks start only if the window survived the awaits, and
        // contacts load before the update checks.
        if (_isClosing || IsDisposed)
        {
            return;
        }

        await LoadContactsAsync();
        StartUpdateChecks();
    }

    /// <summary>
    /// Returns null if the user declines the changed certificate. After Yes, the pin is cleared and
    /// saved, then the login is tried once more; a second failure reaches the caller.
    /// </summary>
    private async Task<AccountSession?> LoginWithCertificatePromptAsync(IWin32Window owner, string user, string password)
    {
        try
        {
            return await _accountClient.LoginAsync(user, password);
        }
        catch (CertificateChangedException)
        {
            if (MessageBox.Show(owner, Loc.T("A identidade do servidor mudou. Isto pode acontecer após uma reinstalação, mas também pode indicar que alguém se está a fazer passar pelo servidor.\r\n\r\nContinuar?"), Loc.T("Segurança da ligação"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return null;
            }
            // O utilizador aceitou: o servidor novo passa a ser a referência, em vez de ser recusado de novo.
            _settings.RelayCertificatePin = null;
            _settings.Save();
            return await _accountClient.LoginAsync(user, password);
        }
    }

    // Migração única: contactos escolhidos antes da existência de contas. Uma falha aqui não pode impedir o
    // utilizador de entrar — a cópia local fica intacta.
    private async Task<List<UserContact>> MigrateLocalContactsAsync(AccountSession session)
    {
        try
        {
            // Names are trimmed, blank ones are dropped, and longer ones are cut to their first 64
            // characters, so a 70-character name keeps 64; codes pass through unchanged.
            List<UserContact> legacy = [.. _settings.Contacts
                .Select(contact => new UserContact { Name = contact.Name.Trim(), Code = contact.Code })
                .Where(contact => contact.Name.Length > 0)
                .Select(contact => contact.Name.Length > 64 ? new UserContact { Name = contact.Name[..64], Code = contact.Code } : contact)];
            List<UserContact> merged = await _accountClient.AddContactsAsync(session.User, session.Token, legacy);
            // The local copy is cleared only after the server accepted the merge. A failure skips
            // this line and leaves it intact.
            _settings.ClearLocalContacts();
            return merged;
        }
        catch (AccountException)
        {
            // Only AccountException falls back to the contacts the login returned; other
            // exceptions still reach the caller.
            return session.Contacts;
        }
    }
}

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The language is set from saved settings before any window or message builds localized
        // text.
        Loc.Initialize(AppSettings.Load().Language);
        if (args.Contains(Form1.InstallSecureDesktopArgument))
        {
            // In install mode the process only reports success as exit code 0 or failure as 1, and
            // never opens the window.
            Environment.ExitCode = Form1.InstallSecureDesktop() ? 0 : 1;
            return;
        }
        // After an update or a language restart the old process must be gone first, or this start
        // would find it running, hand over to it and quit, leaving none.
        var restartIndex = Array.IndexOf(args, Form1.RestartAfterArgument);
        // The value after the restart argument must be a process id. If it is missing or not an
        // integer, nothing waits. The wait is capped at 30000 ms, 30 seconds.
        if (restartIndex >= 0 && restartIndex + 1 < args.Length && int.TryParse(args[restartIndex + 1], out var processId))
        {
            try
            {
                using var previous = Process.GetProcessById(processId);
                previous.WaitForExit(30000);
            }
            catch (ArgumentException) { }
        }

        // One instance per user: a named pipe (a local socket under Mono, where named events are
        // not shared between processes). A second start only connects to it and quits.
        var pipeName = "EndpointPilot-" + Environment.UserName;
        try
        {
            using var other = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            // Connecting within 200 ms means a running instance is listening; the connection alone
            // signals it, so this start ends.
            other.Connect(200);
            return;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException) { }

        var window = new Form1();
        // The listener starts before Application.Run, so a second start during startup can still
        // reach this window.
        BackgroundTask.Forget(ListenForOtherStartsAsync(pipeName, window), nameof(ListenForOtherStartsAsync));
        Application.Run(window);
    }

    static async Task ListenForOtherStartsAsync(string pipeName, Form1 window)
    {
        // IsDisposed is checked only between connections. The loop may leave after the window is
        // disposed, but not while it is waiting.
        while (!window.IsDisposed)
        {
            // Only one server instance exists at a time. Each is disposed after its connection and
            // a new one is created for the next start.
            using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // ConfigureAwait(false) keeps the loop off the UI thread, so it does not wait for the
            // message loop.
            await server.WaitForConnectionAsync().ConfigureAwait(false);
            // BeginInvoke moves the call to the UI thread without blocking the listener.
            window.BeginInvoke(new Action(window.ShowFromAnotherInstance));
        }
    }
}
