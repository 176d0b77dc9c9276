/*
 * Runs the unattended-password, consent, tray, login and account flows for the main form. The
 * async entry points each create a TaskCompletionSource and pass RunOnUiThread two callbacks. The
 * first shows a modal dialog and completes the task with its result or its exception. The second
 * completes the task with a refusing default: null, Declined or false. Tray restore, tray exit and
 * activation from another instance share the _isRestoring, _isClosing and _isExiting flags, so at
 * most one of them runs at a time. Login and logout write RememberLogin and the saved session to
 * settings, and restore the previous RememberLogin when the save fails.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Channels;
using System.Windows.Forms;
using Vortice.MediaFoundation;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EndpointPilot;

public partial class Form1 : Form
{
    // Pede a senha de acesso sem supervisão: usa a guardada quando serve e uma acabada de introduzir
    // para lembrar, para voltar a ligar sem a escrever. previousWasRejected indica que a senha da vez
    // anterior foi recusada e, por isso, não pode ser reutilizada.
    private Task<string?> RequestUnattendedPasswordAsync(string? address, bool previousWasRejected)
    {
        // Continuations run asynchronously, so the awaiting caller does not resume inline inside
        // TrySetResult on the UI thread.
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The second callback completes the task with null, the same result as closing the prompt
        // without a password. TrySetResult lets only the first outcome stand.
        RunOnUiThread(
            () =>
            {
                try
                {
                    // When the caller passes no address, the text currently in the remote address
                    // box is used.
                    completion.TrySetResult(ResolveUnattendedPassword(address ?? _remoteAddressTextBox.Text, previousWasRejected));
                }
                catch (Exception ex)
                {
                    // An exception thrown while resolving reaches the awaiting caller through the
                    // task, not the UI thread's message loop.
                    completion.TrySetException(ex);
                }
            },
            () => completion.TrySetResult(null));

        return completion.Task;
    }

    private string? ResolveUnattendedPassword(string address, bool previousWasRejected)
    {
        // When the address is not a relay endpoint, no saved password is read or written, and the
        // prompt hides the remember box.
        var remote = RelayEndpoint.TryCreate(address, out var target);

        if (remote)
        {
            // A guardada pode ter sido mudada no anfitrião. Não a voltar a apresentar depois de ter
            // sido recusada, e deixar de a usar à partida quando causou dois pedidos seguidos: servi-la
            // em silêncio as vezes seguintes impedia o utilizador de voltar a escrever outra senha.
            if (previousWasRejected) _settings.ForgetSavedUnattendedPassword(target.Code);
            else
            {
                var saved = _settings.GetSavedUnattendedPassword(target.Code);
                // A saved password is returned without any prompt. An empty saved value counts as
                // none.
                if (!string.IsNullOrEmpty(saved)) return saved;
            }
        }

        // The password is null when the dialog was closed without pressing the OK button, and
        // remember is then false.
        var password = ShowUnattendedPasswordPrompt(remote, previousWasRejected, out var remember);
        // A password is saved only for a relay code, with the box ticked and a non-empty value, so
        // a cancelled prompt never overwrites a stored password.
        if (remote && remember && !string.IsNullOrEmpty(password))
            _settings.SaveUnattendedPassword(target.Code, password);
        return password;
    }

    /// <summary>
    /// The dialog's results are kept in locals, because the dialog is disposed when the using scope
    /// ends after ShowDialog returns.
    /// </summary>
    private string? ShowUnattendedPasswordPrompt(bool canRemember, bool previousWasRejected, out bool remember)
    {
        string? password = null;
        var rememberChoice = false;

        using var dialog = new Form
        {
            Text = "EndpointPilot | Acesso sem supervisão",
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

        var layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;

        layout.Controls.Add(CreateLabel(previousWasRejected ? "Senha incorreta" : "Senha necessária", 20, Ink, true));
        var message = CreateLabel(
            previousWasRejected
                ? "A senha não foi aceite pelo anfitrião. Tente novamente ou peça o aceite ao anfitrião."
                : "Este computador tem o acesso sem supervisão ativo. Introduza a senha para entrar sem pedir aceite, ou peça o aceite ao anfitrião.",
            10, Muted, false);
        message.Margin = new Padding(0, 0, 0, 18);
        layout.Controls.Add(message);

        layout.Controls.Add(CreateCaption("SENHA DE ACESSO SEM SUPERVISÃO"));
        var passwordTextBox = new TextBox
        {
            Font = new Font("Segoe UI", 10F),
            Height = 34,
            UseSystemPasswordChar = true,
            AccessibleName = "Senha de acesso sem supervisão",
            Margin = new Padding(0, 0, 0, 18)
        };
        layout.Controls.Add(passwordTextBox);

        // Hidden when remembering is not possible, so it cannot be ticked.
        // ResolveUnattendedPassword also checks for a relay address before saving.
        var rememberCheckBox = new CheckBox
        {
            Text = "Guardar a senha neste computador",
            AutoSize = true,
            Visible = canRemember,
            ForeColor = Color.FromArgb(30, 41, 59),
            Margin = new Padding(0, 0, 0, 18)
        };
        layout.Controls.Add(rememberCheckBox);

        var okButton = CreateButton("Entrar com a senha", true);
        okButton.Click += (_, _) =>
        {
            // An empty password keeps the dialog open and puts focus back in the box. Enter
            // reaches this same handler through AcceptButton.
            if (passwordTextBox.Text.Length == 0)
            {
                passwordTextBox.Focus();
                return;
            }

            // Both values are copied out before Close, so the results do not depend on the
            // controls after ShowDialog returns.
            password = passwordTextBox.Text;
            rememberChoice = rememberCheckBox.Checked;
            dialog.Close();
        };
        layout.Controls.Add(okButton);

        // This button only closes the dialog, which leaves password null. Its label names what the
        // caller is expected to do instead.
        var cancelButton = CreateButton("Pedir aceite ao anfitrião", false);
        cancelButton.Click += (_, _) => dialog.Close();
        layout.Controls.Add(cancelButton);

        dialog.AcceptButton = okButton;
        // Esc acts like the "ask the host" button and closes the dialog without a password.
        dialog.CancelButton = cancelButton;
        dialog.Controls.Add(layout);
        // Focus goes to the password box once the dialog is on screen, so the user can type at
        // once.
        dialog.Shown += (_, _) => passwordTextBox.Focus();
        // No owner is passed. TopMost and CenterScreen decide where the dialog appears.
        dialog.ShowDialog();

        remember = rememberChoice;
        return password;
    }

    // Faz o utilizador decidir. Recusar é o valor por omissão: a única saída que não devolve o acesso.
    private Task<HostConsent> AskConsentAsync(string remoteAddress)
    {
        // The fallback resolves to HostConsent.Declined, so a dialog that never runs denies
        // access.
        var completion = new TaskCompletionSource<HostConsent>(TaskCreationOptions.RunContinuationsAsynchronously);
        RunOnUiThread(
            () =>
            {
                try
                {
                    completion.TrySetResult(ShowConsentDialog(remoteAddress));
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            },
            () => completion.TrySetResult(HostConsent.Declined));

        return completion.Task;
    }

    // Faz o utilizador confirmar uma ação (energia, comando, atualização). Recusar é o valor por
    // omissão.
    private Task<bool> AskActionConsentAsync(string remoteAddress, HostAction action, string? detail)
    {
        // The fallback is false, so an action is carried out only when the dialog really ran and
        // the user allowed it.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        RunOnUiThread(
            () =>
            {
                try
                {
                    completion.TrySetResult(ShowActionConsentDialog(remoteAddress, action, detail));
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            },
            () => completion.TrySetResult(false));

        return completion.Task;
    }

    // Caixa de pedido de ação: texto neutro, o dispositivo que fez o pedido e, quando a ação o pede,
    // o comando completo. Recusar é o valor por omissão.
    private bool ShowActionConsentDialog(string remoteAddress, HostAction action, string? detail)
    {
        (var title, var heading, var body, var allowText) = action switch
        {
            HostAction.Restart => ("Pedido de energia", "Reiniciar este computador?", "Este dispositivo pede para reiniciar o seu computador. O nome exibido não é verificado; confirme a identidade por outro canal antes de aceitar. Se aceitar, o computador vai reiniciar imediatamente e o trabalho não guardado pode perder-se.", "Permitir reiniciar"),
            HostAction.Shutdown => ("Pedido de energia", "Desligar este computador?", "Este dispositivo pede para desligar o seu computador. O nome exibido não é verificado; confirme a identidade por outro canal antes de aceitar. Se aceitar, o computador vai desligar imediatamente e o trabalho não guardado pode perder-se.", "Permitir desligar"),
            HostAction.Command => ("Pedido de comando", "Executar este comando?", "Este dispositivo pede para executar o comando abaixo no cmd, com as permissões deste programa. O nome exibido não é verificado; confirme a identidade por outro canal e só aceite se perceber exatamente o que o comando faz. Um comando pode apagar ou alterar ficheiros e configurações.", "Permitir executar"),
            _ => ("Pedido de atualização", "Atualizar o EndpointPilot?", "Este dispositivo pede para atualizar o EndpointPilot neste computador. O nome exibido não é verificado; confirme a identidade por outro canal antes de aceitar. Se aceitar e existir uma versão mais recente, o programa fecha e volta a abrir sozinho, terminando qualquer sessão em curso.", "Permitir atualizar")
        };

        // Only the allow button sets this. Closing by Esc, the decline button or the title bar
        // returns false.
        var allowed = false;
        using var dialog = new Form
        {
            Text = "EndpointPilot | " + title,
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

        var layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;
        layout.Controls.Add(CreateLabel(heading, 18, Ink, true));

        layout.Controls.Add(CreateCaption("DISPOSITIVO QUE FEZ O PEDIDO"));
        // The requesting device is shown in a bold monospace font, so its characters are easy to
        // tell apart.
        var addressLabel = CreateLabel(remoteAddress, 13, Color.FromArgb(29, 78, 216), true);
        addressLabel.Font = new Font("Consolas", 13, FontStyle.Bold);
        addressLabel.BackColor = Color.FromArgb(239, 246, 255);
        addressLabel.Padding = new Padding(12, 8, 12, 8);
        addressLabel.Margin = new Padding(0, 0, 0, 16);
        addressLabel.Tag = "fixed";
        layout.Controls.Add(addressLabel);

        layout.Controls.Add(CreateLabel(body, 9.5F, Muted, false));

        // The detail box is shown whenever detail is non-empty, whatever the action.
        if (!string.IsNullOrEmpty(detail))
        {
            // O comando tem de ficar visível por inteiro antes de ser aceite: a caixa mostra-o todo e
            // faz scroll, em vez de o cortar.
            layout.Controls.Add(CreateCaption("COMANDO"));
            // The command text is read-only, so the user can scroll and copy it but cannot change
            // what is about to run.
            layout.Controls.Add(new TextBox
            {
                Text = detail,
                ReadOnly = true,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 10F),
                BackColor = Color.FromArgb(248, 250, 252),
                Height = 96,
                Margin = new Padding(0, 0, 0, 16),
                AccessibleName = "Comando a executar"
            });
        }

        var allowButton = CreateButton(allowText, true);
        var declineButton = CreateButton("Recusar", false);
        allowButton.Click += (_, _) =>
        {
            allowed = true;
            dialog.Close();
        };
        declineButton.Click += (_, _) => dialog.Close();

        layout.Controls.Add(allowButton);
        layout.Controls.Add(declineButton);
        dialog.Controls.Add(layout);
        dialog.CancelButton = declineButton;
        // Focus starts on the decline button, so pressing Enter or Space right away refuses. No
        // AcceptButton is set.
        dialog.ActiveControl = declineButton;
        // The height is the layout's preferred height plus the vertical padding plus 8, capped at
        // the working area minus 40. With a 500 px layout and 48 px of padding this gives 556, and
        // on a 900 px working area the cap is 860.
        dialog.Shown += (_, _) =>
        {
            // Ajusta a altura da janela ao conteúdo, para os botões não ficarem cortados nem
            // colados ao rebordo.
            dialog.ClientSize = new Size(dialog.ClientSize.Width, Math.Min(layout.PreferredSize.Height + dialog.Padding.Vertical + 8, Screen.FromControl(dialog).WorkingArea.Height - 40));
        };
        // The main form owns the dialog only when it is visible and not disposed. While the form
        // is hidden in the tray, the dialog has no owner.
        dialog.ShowDialog(IsDisposed || !Visible ? null : this);
        return allowed;
    }

    private void HandleLoginButtonClick()
    {
        if (_isLoggedIn) ShowAccountDialog();
        else ShowLoginDialog();
    }

    private void MinimizeToTray()
    {
        // The tray icon is made visible before the window hides, so the program is always
        // reachable from one of the two.
        _trayIcon.Visible = true;
        Hide();
    }

    private void RestoreFromTray()
    {
        // Repeated tray clicks, or a click while the form is closing, are ignored while an unlock
        // prompt or restore is already running.
        if (_isRestoring || _isClosing || _isExiting) return;

        _isRestoring = true;
        try
        {
            // A failed or cancelled unlock leaves the window hidden. The finally block still
            // clears the flag.
            if (_settings.HasAppPassword && !ShowAppUnlockDialog())
                return;

            // The tray icon is hidden again only once the window is actually shown.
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

    // Mostra esta janela quando se tenta abrir outra cópia do programa: em vez da segunda cópia, o
    // que estava já em execução é o que o utilizador verá.
    //
    // Não mostra o "App Lock" quando a janela já está visível; escondida na bandeja, volta a
    // pedi-lo através de RestoreFromTray.
    internal void ShowFromAnotherInstance()
    {
        if (IsDisposed || _isClosing || _isExiting) return;

        // A hidden window goes through RestoreFromTray, so the App Lock prompt still applies. A
        // visible window is only brought forward.
        if (!Visible)
        {
            RestoreFromTray();
            return;
        }

        // Restores a minimized window first, because Activate alone does not un-minimize it.
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;

        Activate();
        BringToFront();
    }

    private void ExitFromTray()
    {
        if (_isRestoring || _isClosing || _isExiting) return;

        _isRestoring = true;
        try
        {
            // Exiting from the tray also needs the app password when one is set. Here the unlock
            // is asked for with exitAfterUnlock set.
            if (_settings.HasAppPassword && !ShowAppUnlockDialog(exitAfterUnlock: true))
                return;
        }
        finally
        {
            // The flag is cleared before ExitApplication, so ExitApplication runs outside the
            // guarded section.
            _isRestoring = false;
        }

        ExitApplication();
    }

    private void ExitApplication()
    {
        // Set before Close, so the guards in RestoreFromTray, ShowFromAnotherInstance and
        // ExitFromTray ignore any request that arrives while the form is closing.
        _isExiting = true;
        Close();
    }

    private void EndLogin(IWin32Window owner)
    {
        // The server logout is started but not awaited. Local state is cleared whatever its
        // outcome.
        if (_accountUser != null && _accountToken != null)
            _ = _accountClient.LogoutAsync(_accountUser, _accountToken);

        _accountUser = null;
        _accountToken = null;
        var previousRememberLogin = _settings.RememberLogin;
        // RememberLogin is turned off before the saved session is cleared. If clearing fails, it
        // goes back to its previous value so settings stay consistent.
        _settings.RememberLogin = false;
        if (!_settings.ClearAccountSession())
        {
            _settings.RememberLogin = previousRememberLogin;
            MessageBox.Show(owner, "A sessão terminou, mas não foi possível remover a sessão guardada. O início automático poderá continuar ativo na próxima abertura.", "Erro ao guardar", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // Stops presence updates and empties the contact list, even when removing the saved
        // session failed.
        UpdateLoginButton(false);
    }

    private void UpdateLoginButton(bool isLoggedIn)
    {
        _isLoggedIn = isLoggedIn;
        // Logging in starts the presence timer and a refresh that is not awaited. Logging out
        // stops the timer, clears the presence and version caches and resets the load-failure
        // flag.
        if (isLoggedIn) { _presenceTimer.Start(); _ = RefreshContactsPresenceAsync(); }
        else { _presenceTimer.Stop(); _contactsOnline.Clear(); _contactVersions.Clear(); _contactsLoadFailed = false; SetContacts(new List<UserContact>()); }
        // The same glyph is used in both states. Only the accessible name and the tooltip change.
        _loginButton.Text = "\uE77B";
        _loginButton.AccessibleName = isLoggedIn ? "Conta de " + _accountUser : "Iniciar sessão";
        _toolTip.SetToolTip(_loginButton, isLoggedIn
            ? "Sessão iniciada como " + _accountUser + ". Clique para ver a conta."
            : "Iniciar sessão");

        // The card may not exist yet. The columns split 50/50 when logged in, and the first column
        // takes 100% when logged out.
        if (_contactsCard is not null)
        {
            _contactsCard.Visible = isLoggedIn;
            _recentAndContactsPanel.ColumnStyles[0].Width = isLoggedIn ? 50 : 100;
            _recentAndContactsPanel.ColumnStyles[1].Width = isLoggedIn ? 50 : 0;
            _recentAndContactsPanel.PerformLayout();
        }
    }

    private void ShowAccountDialog()
    {
        using var dialog = new Form
        {
            Text = "Conta | EndpointPilot",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(420, 340),
            Padding = new Padding(28, 24, 28, 24)
        };
        FitDialogToContent(dialog);

        var layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;
        layout.Controls.Add(CreateLabel("Sessão iniciada", 20, Ink, true));
        layout.Controls.Add(CreateCaption("UTILIZADOR"));
        // A null user name shows as an empty label instead of failing.
        var userLabel = CreateLabel(_accountUser ?? string.Empty, 14, Color.FromArgb(29, 78, 216), true);
        userLabel.BackColor = Color.FromArgb(239, 246, 255);
        userLabel.Padding = new Padding(12, 8, 12, 8);
        userLabel.Margin = new Padding(0, 0, 0, 18);
        userLabel.Tag = "fixed";
        layout.Controls.Add(userLabel);

        var endLoginButton = CreateButton("Terminar sessão", false);
        StyleDangerButton(endLoginButton);
        endLoginButton.ForeColor = Color.White;
        endLoginButton.Click += (_, _) =>
        {
            // EndLogin runs first and gets this dialog as the owner of any error box. Only then
            // does the dialog close.
            EndLogin(dialog);
            dialog.Close();
        };
        layout.Controls.Add(endLoginButton);

        dialog.Controls.Add(layout);
        dialog.ShowDialog(this);
    }

    private async Task TrustRelayCertificateAndLoadAsync()
    {
        // Accept the relay's changed certificate only when the user confirms it, as at login.
        if (await _accountClient.AcceptCertificateChangeAsync(() => !_isClosing && !IsDisposed && MessageBox.Show(this,
                "O certificado do servidor de relay mudou desde a primeira ligação. Isto acontece quando o relay é reinstalado, mas também pode indicar que alguém se está a fazer passar pelo servidor.\r\n\r\nConfiar no novo certificado e continuar?",
                "Certificado do servidor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes) && !_isClosing && !IsDisposed)
            SetStatus("O certificado do servidor mudou e foi aceite.");

        // Checked again after the await. Contacts load before the periodic update checks start.
        if (_isClosing || IsDisposed) return;
        await LoadContactsAsync();
        StartUpdateChecks();
    }

    private async Task<AccountSession?> LoginWithCertificatePromptAsync(IWin32Window owner, string user, string password)
    {
        try
        {
            // A CertificateChangedException from this first attempt leads to one prompt and one
            // retry. Other exceptions propagate to the caller.
            return await _accountClient.LoginAsync(user, password);
        }
        catch (CertificateChangedException)
        {
            // Unexpected certificate change: tell the user, forget the stored fingerprint, retry.
            var choice = MessageBox.Show(owner,
                "O certificado do servidor de relay mudou desde a primeira ligação. Isto acontece quando o relay é reinstalado, mas também pode indicar que alguém se está a fazer passar pelo servidor.\r\n\r\nConfiar no novo certificado e continuar?",
                "Certificado do servidor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            // Declining returns null, and the login dialog treats null as "stay open, do nothing".
            if (choice != DialogResult.Yes) return null;

            // The stored pin is cleared and saved before the retry, so the retried login sees no
            // stored pin.
            _settings.RelayCertificatePin = null;
            _settings.Save();
            return await _accountClient.LoginAsync(user, password);
        }
    }

    private async Task<List<UserContact>> MigrateLocalContactsAsync(AccountSession session)
    {
        // The account has no contacts but this device still has a local list from before
        // accounts existed: upload it once so the user keeps their list.
        try
        {
            // Names are trimmed, blank ones are dropped and long ones are cut to their first 64
            // characters. "  Ana  " becomes "Ana", and a 70-character name keeps only 64
            // characters.
            var local = _settings.Contacts
                .Select(contact => new UserContact { Name = contact.Name.Trim(), Code = contact.Code })
                .Where(contact => contact.Name.Length > 0)
                .Select(contact => contact.Name.Length <= 64
                    ? contact
                    : new UserContact { Name = contact.Name[..64], Code = contact.Code })
                .ToList();
            var merged = await _accountClient.AddContactsAsync(session.User, session.Token, local);
            // The local list is cleared only after the server accepted the upload. On
            // AccountException the local list stays, and the account's own contacts are returned.
            _settings.ClearLocalContacts();
            return merged;
        }
        catch (AccountException)
        {
            return session.Contacts;
        }
    }

    private void ShowLoginDialog()
    {
        using var dialog = new Form
        {
            Text = "Iniciar sessão | EndpointPilot",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(420, 460),
            Padding = new Padding(28, 24, 28, 24)
        };
        FitDialogToContent(dialog);

        var layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;

        layout.Controls.Add(CreateLabel("Iniciar sessão", 20, Ink, true));
        var instruction = CreateLabel("Introduza as credenciais.", 10, Muted, false);
        instruction.Margin = new Padding(0, 0, 0, 18);
        layout.Controls.Add(instruction);

        layout.Controls.Add(CreateCaption("UTILIZADOR"));
        var usernameTextBox = new TextBox { Font = new Font("Segoe UI", 10F), Height = 34, AccessibleName = "Utilizador", Margin = new Padding(0, 0, 0, 14) };
        layout.Controls.Add(usernameTextBox);

        layout.Controls.Add(CreateCaption("SENHA"));
        var passwordTextBox = new TextBox { Font = new Font("Segoe UI", 10F), Height = 34, UseSystemPasswordChar = true, AccessibleName = "Senha", Margin = new Padding(0, 0, 0, 18) };
        layout.Controls.Add(passwordTextBox);

        var rememberLoginCheckBox = new CheckBox
        {
            Text = "Manter sessão iniciada neste computador",
            AutoSize = true,
            Checked = _settings.RememberLogin,
            ForeColor = Color.FromArgb(30, 41, 59),
            Margin = new Padding(0, 0, 0, 18)
        };
        layout.Controls.Add(rememberLoginCheckBox);

        var loginButton = CreateButton("Entrar", true);
        loginButton.Click += async (_, _) =>
        {
            // The user name is trimmed, but the password is used exactly as typed.
            var user = usernameTextBox.Text.Trim();
            var password = passwordTextBox.Text;
            if (user.Length == 0 || password.Length == 0)
            {
                MessageBox.Show(dialog, "Introduza o utilizador e a senha.", "Falha no início de sessão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                (user.Length == 0 ? usernameTextBox : passwordTextBox).Focus();
                return;
            }

            // Disabled while the request runs, so repeated clicks or Enter presses cannot start a
            // second login.
            loginButton.Enabled = false;
            dialog.UseWaitCursor = true;
            AccountSession? session;
            try
            {
                session = await LoginWithCertificatePromptAsync(dialog, user, password);
            }
            catch (AccountException ex)
            {
                // The dialog can close while the request is in flight (the app exits).
                if (!dialog.IsDisposed)
                {
                    dialog.UseWaitCursor = false;
                    loginButton.Enabled = true;
                    MessageBox.Show(dialog, ex.Message, "Falha no início de sessão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    passwordTextBox.Clear();
                    passwordTextBox.Focus();
                }
                return;
            }

            // A null session means the user declined the changed certificate. The dialog stays
            // open and can be used again.
            if (session is null)
            {
                if (!dialog.IsDisposed) { dialog.UseWaitCursor = false; loginButton.Enabled = true; }
                return;
            }

            var previousRememberLogin = _settings.RememberLogin;
            var remember = rememberLoginCheckBox.Checked;
            // The new choice is applied before saving. If saving or clearing fails, the previous
            // value is restored and the login still goes ahead.
            _settings.RememberLogin = remember;
            if (!(remember
                ? _settings.SaveAccountSession(session.User, session.Token)
                : _settings.ClearAccountSession()))
            {
                _settings.RememberLogin = previousRememberLogin;
                // When the dialog has already been disposed, the error box is owned by the main
                // form instead.
                MessageBox.Show(dialog.IsDisposed ? this : dialog, "As credenciais estão corretas, mas não foi possível guardar a opção de manter sessão iniciada. A preferência anterior foi mantida.", "Erro ao guardar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Upload the previous local list once, so existing contacts are not lost.
            var initial = session.Contacts;
            // Migration runs only when the account has no contacts and this device still has a
            // local list.
            if (initial.Count == 0 && _settings.Contacts.Count > 0)
                initial = await MigrateLocalContactsAsync(session);

            // The user and token are set before UpdateLoginButton, because it reads _accountUser
            // for the accessible name and the tooltip.
            _accountUser = session.User;
            _accountToken = session.Token;
            _contactsLoadFailed = false;
            SetContacts(initial);
            UpdateLoginButton(true);
            // The dialog may already be disposed if the program started exiting during the awaits.
            if (!dialog.IsDisposed) dialog.Close();
        };
        layout.Controls.Add(loginButton);

        var cancelButton = CreateButton("Cancelar", false);
        cancelButton.Click += (_, _) => dialog.Close();
        layout.Controls.Add(cancelButton);

        // Enter submits the login and Esc cancels.
        dialog.AcceptButton = loginButton;
        dialog.CancelButton = cancelButton;
        dialog.Controls.Add(layout);
        dialog.ShowDialog(this);
    }
}
