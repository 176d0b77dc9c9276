/*
 * Builds modal dialogs in code for account login, unlocking the app, setting or removing the app
 * password and naming a contact, plus a context menu for recent connections. Each dialog is a
 * `Form` disposed by `using` and filled with a vertical `FlowLayoutPanel`. Its primary button
 * validates input, then sets a captured local that the method returns after `ShowDialog` ends. A
 * login stores the account user and token in `_accountUser` and `_accountToken` and saves the
 * remember-login choice to `_settings`. Contact add, rename and delete all go through
 * `ChangeContactAsync`, which reads those two fields, calls `_accountClient` and replaces the list
 * through `SetContacts`.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EndpointPilot;

public partial class Form1 : Form
{
    /// <summary>
    /// Shows the account login dialog modally. The async click handler runs while `ShowDialog` is
    /// still pumping messages, so the dialog can be closed and disposed while a login request is
    /// awaited; the handler checks `IsDisposed` before touching the dialog again.
    /// </summary>
    private void ShowLoginDialog()
    {
        using Form dialog = new()
        {
            Text = Loc.T("Iniciar sessão | EndpointPilot"),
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

        FlowLayoutPanel content = CreateVerticalContent();
        content.Dock = DockStyle.Fill;
        content.Controls.Add(CreateLabel(Loc.T("Iniciar sessão"), 20f, Ink, true));
        Label subtitle = CreateLabel(Loc.T("Introduza as credenciais."), 10f, Muted, false);
        subtitle.Margin = new Padding(0, 0, 0, 18);
        content.Controls.Add(subtitle);
        content.Controls.Add(CreateCaption(Loc.T("UTILIZADOR")));
        TextBox usernameTextBox = new()
        {
            Font = new Font("Segoe UI", 10f),
            Height = 34,
            AccessibleName = Loc.T("Utilizador"),
            Margin = new Padding(0, 0, 0, 14)
        };
        content.Controls.Add(usernameTextBox);
        content.Controls.Add(CreateCaption(Loc.T("SENHA")));
        TextBox passwordTextBox = new()
        {
            Font = new Font("Segoe UI", 10f),
            Height = 34,
            UseSystemPasswordChar = true,
            AccessibleName = Loc.T("Senha"),
            Margin = new Padding(0, 0, 0, 18)
        };
        content.Controls.Add(passwordTextBox);

        CheckBox rememberLoginCheckBox = new()
        {
            Text = Loc.T("Manter sessão iniciada neste computador"),
            AutoSize = true,
            Checked = _settings.RememberLogin,
            ForeColor = Color.FromArgb(30, 41, 59),
            Margin = new Padding(0, 0, 0, 18)
        };
        content.Controls.Add(rememberLoginCheckBox);

        Button loginButton = CreateButton(Loc.T("Entrar"), primary: true);
        loginButton.Click += async (_, _) =>
        {
            // The user name is trimmed but the password is taken exactly as typed, so leading or
            // trailing spaces in a password are kept.
            string username = usernameTextBox.Text.Trim();
            string password = passwordTextBox.Text;

            AccountSession? session;
            try
            {
                // This check returns before the button is disabled, so nothing needs to be
                // re-enabled on this path. Focus goes to the first empty field: the user name if
                // both are empty.
                if (username.Length == 0 || password.Length == 0)
                {
                    MessageBox.Show(dialog, Loc.T("Introduza o utilizador e a senha."), Loc.T("Falha no início de sessão"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    (username.Length == 0 ? usernameTextBox : passwordTextBox).Focus();
                    return;
                }

                // Disabling the button and showing the wait cursor stops a second click, or Enter
                // through `AcceptButton`, from starting a parallel login during the await.
                loginButton.Enabled = false;
                dialog.UseWaitCursor = true;
                // Only `AccountException` is handled below. A null session is treated as a silent
                // stop that just restores the controls.
                session = await LoginWithCertificatePromptAsync(dialog, username, password);
            }
            catch (AccountException ex)
            {
                // If the user closed the dialog during the await, it is already disposed, so no
                // message is shown and no control is touched.
                if (dialog.IsDisposed)
                {
                    return;
                }

                dialog.UseWaitCursor = false;
                loginButton.Enabled = true;
                MessageBox.Show(dialog, ex.Message, Loc.T("Falha no início de sessão"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                passwordTextBox.Clear();
                passwordTextBox.Focus();
                return;
            }

            if (session is null)
            {
                if (!dialog.IsDisposed)
                {
                    dialog.UseWaitCursor = false;
                    loginButton.Enabled = true;
                }
                return;
            }

            // `RememberLogin` is set before saving because the save reads the setting. If saving
            // fails, the old value is put back so memory matches what was stored. The login still
            // continues; the failure only produces an error message. That message is owned by the
            // main form when the dialog is gone.
            bool previousRememberLogin = _settings.RememberLogin;
            bool rememberLogin = rememberLoginCheckBox.Checked;
            _settings.RememberLogin = rememberLogin;
            if (!(rememberLogin
                    ? _settings.SaveAccountSession(session.User, session.Token)
                    : _settings.ClearAccountSession()))
            {
                _settings.RememberLogin = previousRememberLogin;
                MessageBox.Show(dialog.IsDisposed ? this : dialog,
                    Loc.T("Sessão iniciada, mas não foi possível guardar a opção de manter sessão iniciada."),
                    Loc.T("Erro ao guardar"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Local contacts are moved to the account only when the server list is empty. For
            // example, 0 server contacts and 3 local ones means migration runs; 2 server contacts
            // means the server list is used as is.
            List<UserContact> contacts = session.Contacts;
            if (contacts.Count == 0 && _settings.Contacts.Count > 0)
            {
                contacts = await MigrateLocalContactsAsync(session);
            }

            // The account fields are set only after the contact list is settled.
            // `ChangeContactAsync` reads them and does nothing while they are null.
            _accountUser = session.User;
            _accountToken = session.Token;
            _contactsLoadFailed = false;
            SetContacts(contacts);
            UpdateLoginButton(true);
            // The dialog is closed only if it is still open. The session has already been applied
            // above, so a dialog closed early does not lose the login.
            if (!dialog.IsDisposed)
            {
                dialog.Close();
            }
        };
        content.Controls.Add(loginButton);

        Button cancelButton = CreateButton(Loc.T("Cancelar"), primary: false);
        cancelButton.Click += (_, _) => dialog.Close();
        content.Controls.Add(cancelButton);

        // Enter triggers login and Esc triggers cancel; both go through the same click handlers as
        // the buttons.
        dialog.AcceptButton = loginButton;
        dialog.CancelButton = cancelButton;
        dialog.Controls.Add(content);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Returns true only after `VerifyAppPassword` accepts the typed password; Cancel, Esc or the
    /// close box return false. With no owner, the dialog centres on the screen and gets its own
    /// taskbar button. With `forExit`, it stays on top and uses wording for closing the program.
    /// </summary>
    private bool ShowAppUnlockDialog(IWin32Window? owner = null, bool forExit = false)
    {
        bool unlocked = false;
        using Form dialog = new()
        {
            Text = forExit ? Loc.T("Sair | EndpointPilot") : Loc.T("Desbloquear | EndpointPilot"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = owner is null,
            TopMost = forExit,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(420, 360),
            Padding = new Padding(28, 24, 28, 24)
        };

        FitDialogToContent(dialog);

        FlowLayoutPanel content = CreateVerticalContent();
        content.Dock = DockStyle.Fill;
        content.Controls.Add(CreateLabel(forExit ? Loc.T("Sair do EndpointPilot") : Loc.T("Acesso protegido"), 20f,
            Ink, true));
        Label subtitle = CreateLabel(
            forExit ? Loc.T("Introduza a senha para fechar. Depois de sair, este computador deixa de aceitar ligações.") : Loc.T("Introduza a senha."),
            10f, Muted, false);
        subtitle.Margin = new Padding(0, 0, 0, 18);
        content.Controls.Add(subtitle);
        content.Controls.Add(CreateCaption(Loc.T("SENHA")));
        TextBox passwordTextBox = new()
        {
            Font = new Font("Segoe UI", 10f),
            Height = 34,
            UseSystemPasswordChar = true,
            AccessibleName = Loc.T("Senha de acesso"),
            Margin = new Padding(0, 0, 0, 18)
        };
        content.Controls.Add(passwordTextBox);

        Button unlockButton = CreateButton(forExit ? Loc.T("Sair do programa") : Loc.T("Desbloquear"), primary: true);
        unlockButton.Click += (_, _) =>
        {
            // A wrong password clears the field and keeps the dialog open for another try; this
            // code sets no limit on attempts.
            if (!_settings.VerifyAppPassword(passwordTextBox.Text))
            {
                MessageBox.Show(dialog, Loc.T("Senha incorreta."), Loc.T("Acesso negado"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                passwordTextBox.Clear();
                passwordTextBox.Focus();
                return;
            }

            unlocked = true;
            dialog.Close();
        };
        content.Controls.Add(unlockButton);

        // Outside exit mode the cancel button is labelled as leaving. In either mode it only
        // closes the dialog, and the method then returns false.
        Button cancelButton = CreateButton(forExit ? Loc.T("Cancelar") : Loc.T("Sair"), primary: false);
        cancelButton.Click += (_, _) => dialog.Close();
        content.Controls.Add(cancelButton);

        dialog.AcceptButton = unlockButton;
        dialog.CancelButton = cancelButton;
        dialog.Controls.Add(content);
        // Without an owner, the dialog is shown unowned to match the screen-centred,
        // taskbar-visible setup above.
        if (owner is null)
        {
            dialog.ShowDialog();
        }
        else
        {
            dialog.ShowDialog(owner);
        }

        return unlocked;
    }

    /// <summary>
    /// `hasPassword` is read once when the dialog opens and decides its whole layout. If true, the
    /// dialog adds a current-password field and a remove button and uses a taller client area (560
    /// instead of 480). Returns true when a password was set, changed or removed.
    /// </summary>
    private bool ShowPasswordSettingsDialog(IWin32Window owner)
    {
        bool hasPassword = _settings.HasAppPassword;
        bool passwordChanged = false;

        using Form dialog = new()
        {
            Text = hasPassword ? Loc.T("Alterar senha | EndpointPilot") : Loc.T("Definir senha | EndpointPilot"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(440, hasPassword ? 560 : 480),
            Padding = new Padding(28, 24, 28, 24)
        };

        FitDialogToContent(dialog);

        FlowLayoutPanel content = CreateVerticalContent();
        content.Dock = DockStyle.Fill;
        content.Controls.Add(CreateLabel(hasPassword ? Loc.T("Alterar senha de acesso") : Loc.T("Definir senha de acesso"), 20f,
            Ink, true));
        Label subtitle = CreateLabel(Loc.T("A senha será pedida sempre que abrir o EndpointPilot. Mínimo de 8 caracteres."),
            10f, Muted, false);
        subtitle.Margin = new Padding(0, 0, 0, 18);
        content.Controls.Add(subtitle);

        TextBox? currentPasswordTextBox = null;
        if (hasPassword)
        {
            content.Controls.Add(CreateCaption(Loc.T("SENHA ATUAL")));
            currentPasswordTextBox = new TextBox
            {
                Font = new Font("Segoe UI", 10f),
                Height = 34,
                UseSystemPasswordChar = true,
                AccessibleName = Loc.T("Senha atual"),
                Margin = new Padding(0, 0, 0, 14)
            };
            content.Controls.Add(currentPasswordTextBox);
        }

        content.Controls.Add(CreateCaption(Loc.T("NOVA SENHA")));
        TextBox newPasswordTextBox = new()
        {
            Font = new Font("Segoe UI", 10f),
            Height = 34,
            UseSystemPasswordChar = true,
            AccessibleName = Loc.T("Nova senha"),
            Margin = new Padding(0, 0, 0, 14)
        };
        content.Controls.Add(newPasswordTextBox);

        content.Controls.Add(CreateCaption(Loc.T("CONFIRMAR SENHA")));
        TextBox confirmPasswordTextBox = new()
        {
            Font = new Font("Segoe UI", 10f),
            Height = 34,
            UseSystemPasswordChar = true,
            AccessibleName = Loc.T("Confirmar senha"),
            Margin = new Padding(0, 0, 0, 18)
        };
        content.Controls.Add(confirmPasswordTextBox);

        Button saveButton = CreateButton(hasPassword ? Loc.T("Guardar nova senha") : Loc.T("Definir senha"), primary: true);
        saveButton.Click += (_, _) =>
        {
            // Checks run in a fixed order: current password, then length, then confirmation, and
            // only the first failure is reported. `currentPasswordTextBox` is non-null whenever
            // `hasPassword` is true; the empty-string fallback only satisfies the nullable type.
            if (hasPassword && !_settings.VerifyAppPassword(currentPasswordTextBox?.Text ?? string.Empty))
            {
                MessageBox.Show(dialog, Loc.T("Senha atual incorreta."), Loc.T("Acesso negado"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                currentPasswordTextBox?.Clear();
                currentPasswordTextBox?.Focus();
                return;
            }

            string newPassword = newPasswordTextBox.Text;
            string confirmation = confirmPasswordTextBox.Text;
            // The message states the minimum as literal text instead of reading
            // `MinimumPasswordLength`, so the two are kept in step by hand.
            if (newPassword.Length < MinimumPasswordLength)
            {
                MessageBox.Show(dialog, Loc.T("A nova senha deve ter pelo menos 8 caracteres."),
                    Loc.T("Senha fraca"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                newPasswordTextBox.Focus();
                return;
            }

            // This is an ordinal, case-sensitive comparison, so "Password1" and "password1" count
            // as different.
            if (newPassword != confirmation)
            {
                MessageBox.Show(dialog, Loc.T("As novas senhas não coincidem."), Loc.T("Confirmação inválida"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                confirmPasswordTextBox.Clear();
                confirmPasswordTextBox.Focus();
                return;
            }

            // SetAppPassword rolls the hash back itself when the save fails. Other exception types
            // are not caught here.
            bool changed;
            try
            {
                changed = _settings.SetAppPassword(newPassword);
                // A false result leaves the dialog open so the user can retry or cancel;
                // `passwordChanged` stays false.
                if (!changed)
                {
                    MessageBox.Show(dialog, Loc.T("Não foi possível guardar a nova senha."),
                        Loc.T("Erro ao guardar"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The flag is set before `Close` so the method returns true once `ShowDialog`
                // ends.
                passwordChanged = true;
                dialog.Close();
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // These listed exception types show the same message as a false result, and the
                // dialog stays open.
                MessageBox.Show(dialog, Loc.T("Não foi possível guardar a nova senha."),
                    Loc.T("Erro ao guardar"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        content.Controls.Add(saveButton);

        if (hasPassword)
        {
            Button removeButton = CreateButton(Loc.T("Remover senha"), primary: false);
            removeButton.Click += (_, _) =>
            {
                // Removing the password needs the current password, just like changing it, and
                // reads the same field.
                if (!_settings.VerifyAppPassword(currentPasswordTextBox?.Text ?? string.Empty))
                {
                    MessageBox.Show(dialog, Loc.T("Senha atual incorreta."), Loc.T("Acesso negado"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    currentPasswordTextBox?.Clear();
                    currentPasswordTextBox?.Focus();
                    return;
                }

                // Removal drops the hash and saves. If the save fails, the hash is restored and the
                // dialog stays open.
                if (_settings.ClearAppPassword())
                {
                    passwordChanged = true;
                    dialog.Close();
                }
                else
                {
                    MessageBox.Show(dialog, Loc.T("Não foi possível remover a senha."),
                        Loc.T("Erro ao guardar"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            content.Controls.Add(removeButton);
        }

        Button cancelButton = CreateButton(Loc.T("Cancelar"), primary: false);
        cancelButton.Click += (_, _) => dialog.Close();
        content.Controls.Add(cancelButton);

        dialog.AcceptButton = saveButton;
        dialog.CancelButton = cancelButton;
        dialog.Controls.Add(content);
        dialog.ShowDialog(owner);
        return passwordChanged;
    }

    /// <summary>
    /// Opens a menu only for outgoing connections that have a code. Its save item is disabled when
    /// the user is not logged in or a contact already has that code, compared ignoring case.
    /// </summary>
    private void ShowRecentConnectionMenu(RecentConnection connection, Point location)
    {
        if (!connection.Outgoing || string.IsNullOrEmpty(connection.Code))
        {
            return;
        }

        bool isSaved = _contacts.Any(contact =>
            string.Equals(contact.Code, connection.Code, StringComparison.OrdinalIgnoreCase));
        var menu = new ContextMenuStrip();
        var saveItem = new ToolStripMenuItem(isSaved
            ? Loc.T("Já está nos contactos")
            : Loc.T("Guardar nos contactos..."))
        {
            Enabled = _isLoggedIn && !isSaved
        };
        // The handler is an async lambda on a `void` event, so the menu does not wait for the save
        // to finish.
        saveItem.Click += async (_, _) => await SaveRecentConnectionAsContactAsync(connection);
        menu.Items.Add(saveItem);

        if (!_isLoggedIn)
        {
            menu.Items.Add(new ToolStripLabel(Loc.T("Inicie sessão para guardar contactos."))
            {
                Enabled = false
            });
        }

        // Disposal is posted through `BeginInvoke` so it runs after the menu's own event handling
        // returns, not inside its `Closed` event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        // `location` is read in the client coordinates of `_recentList`.
        menu.Show(_recentList, location);
    }

    /// <summary>
    /// The name dialog is prefilled with the connection's name; a null result means the user
    /// cancelled and nothing is sent. A missing code becomes an empty string, and the rename dialog
    /// then hides its code label.
    /// </summary>
    private async Task SaveRecentConnectionAsContactAsync(RecentConnection connection)
    {
        string code = connection.Code ?? string.Empty;
        string? name = ShowRenameContactDialog(
            new UserContact { Name = connection.Name ?? string.Empty, Code = code },
            title: Loc.T("Guardar nos contactos"));
        if (name is null)
        {
            return;
        }

        await ChangeContactAsync(
            (user, token) => _accountClient.AddContactsAsync(user, token, [new UserContact { Name = name, Code = code }]),
            Loc.T("Não foi possível guardar o contacto"));
    }

    private async Task RenameContactAsync(UserContact contact)
    {
        string? name = ShowRenameContactDialog(contact);
        // An unchanged name (ordinal comparison) makes no server call.
        if (name is not null && name != contact.Name)
        {
            await ChangeContactAsync(
                (user, token) => _accountClient.RenameContactAsync(user, token, contact.Code, name),
                Loc.T("Não foi possível mudar o nome do contacto"));
        }
    }

    private async Task DeleteContactAsync(UserContact contact)
    {
        // The default button is No (`Button2`), so pressing Enter does not delete.
        DialogResult confirm = MessageBox.Show(
            this, Loc.F("Apagar o contacto {0}?\r\n\r\nPode voltar a adicioná-lo com o código de acesso.", contact.Name),
            Loc.T("Apagar contacto"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        await ChangeContactAsync(
            (user, token) => _accountClient.RemoveContactAsync(user, token, contact.Code),
            Loc.T("Não foi possível apagar o contacto"));
        // The group entry is removed only if the contact is gone from `_contacts`. If the server
        // call failed, `SetContacts` was not called, the contact is still listed, and its group
        // assignment is kept.
        if (_contacts.All(known => !string.Equals(known.Code, contact.Code, StringComparison.OrdinalIgnoreCase))
            && _settings.ContactGroups.Remove(contact.Code))
        {
            SaveContactGroups();
        }
    }

    /// <summary>
    /// Runs one server-side contact change and replaces the whole local list with the list the
    /// server returns. It does nothing when no user or token is stored, which is the logged-out
    /// state.
    /// </summary>
    private async Task ChangeContactAsync(
        Func<string, string, Task<List<UserContact>>> change, string failureText)
    {
        // The fields are copied to locals so the null check and the call use the same pair of
        // values.
        string? user = _accountUser;
        string? token = _accountToken;
        if (user == null || token == null)
        {
            return;
        }

        try
        {
            SetContacts(await change(user, token));
        }
        catch (AccountException ex) when (ex.SessionExpired)
        {
            // The stored session is dropped before the message is shown, so the user is already
            // logged out when the message box appears.
            ForgetAccountSession();
            MessageBox.Show(this, ex.Message, Loc.T("Sessão expirada"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex) when (ex is AccountException or CertificateChangedException)
        {
            // A certificate change gets a fixed explanation instead of the exception text. Other
            // account errors show their own message after `failureText`.
            string reason = ex is CertificateChangedException
                ? Loc.T("A identidade do servidor mudou. Termine a sessão e inicie-a de novo para confirmar.")
                : ex.Message;
            MessageBox.Show(this, failureText + ": " + reason, Loc.T("Contactos"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns the trimmed new name, or null if the user cancelled. `title` defaults to the edit
    /// wording and is also used as the text box's accessible name.
    /// </summary>
    private string? ShowRenameContactDialog(UserContact contact, string? title = null)
    {
        title ??= Loc.T("Editar nome");
        string? newName = null;
        using Form dialog = new()
        {
            Text = Loc.F("{0} | EndpointPilot", title),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(440, 100),
            Padding = new Padding(28, 24, 28, 24)
        };

        FitDialogToContent(dialog);

        FlowLayoutPanel content = CreateVerticalContent();
        content.Dock = DockStyle.Fill;
        content.Controls.Add(CreateLabel(title, 20f, Ink, true));
        Label codeLabel = CreateLabel(Loc.F("Código de acesso: {0}", contact.Code), 10f,
            Muted, false);
        codeLabel.Margin = new Padding(0, 0, 0, 18);
        // The code line is added only for a non-empty code, so the label is created but not shown
        // when saving a connection that has no code.
        if (contact.Code.Length > 0) content.Controls.Add(codeLabel);
        content.Controls.Add(CreateCaption(Loc.T("NOME")));
        TextBox nameTextBox = new()
        {
            Font = new Font("Segoe UI", 10f),
            Height = 34,
            MaxLength = 64,
            Text = contact.Name,
            AccessibleName = title,
            Margin = new Padding(0, 0, 0, 18)
        };
        content.Controls.Add(nameTextBox);

        Button saveButton = CreateButton(Loc.T("Guardar"), primary: true);
        Button cancelButton = CreateButton(Loc.T("Cancelar"), primary: false);
        saveButton.Click += (_, _) =>
        {
            string name = nameTextBox.Text.Trim();
            // For example, "  Office  " becomes "Office". All-space input trims to empty and is
            // rejected, and so is any name holding a control character such as a tab. `MaxLength`
            // limits typing to 64 characters.
            if (name.Length == 0 || name.Any(char.IsControl))
            {
                MessageBox.Show(dialog, Loc.T("Introduza um nome."), Loc.T("Nome inválido"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                nameTextBox.Focus();
                return;
            }
            newName = name;
            dialog.Close();
        };
        cancelButton.Click += (_, _) => dialog.Close();
        content.Controls.Add(saveButton);
        content.Controls.Add(cancelButton);
        dialog.Controls.Add(content);
        dialog.AcceptButton = saveButton;
        dialog.CancelButton = cancelButton;
        // Focus and select-all run on `Shown` because the text box must be visible to take focus;
        // selecting the prefilled name lets typing replace it.
        dialog.Shown += (_, _) =>
        {
            nameTextBox.Focus();
            nameTextBox.SelectAll();
        };
        dialog.ShowDialog(this);
        // `newName` stays null unless Save passed validation before the dialog closed.
        return newName;
    }
}
