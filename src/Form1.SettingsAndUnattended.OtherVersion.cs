using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Security;
using System.Text.Json;

namespace EndpointPilot;

public partial class Form1 : Form
{
    // Retorna true se a senha foi alterada ou removida.
    private bool ShowUnattendedAccessDialog(IWin32Window owner)
    {
        // Offers to set, change or remove the unattended access password. The app password is
        // required first when one is set.
        using var dialog = new Form
        {
            Text = Loc.T("Acesso sem supervisão | EndpointPilot"), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false, MinimizeBox = false, BackColor = Color.White, Font = Font,
            ClientSize = new Size(460, 660),
            Padding = new Padding(28, 24, 28, 24)
        };
        FitDialogToContent(dialog);
        // Captured once, so the captions, the save button text and whether the disable button
        // exists all reflect the state when the dialog opened.
        var currentlyEnabled = _settings.UnattendedAccessEnabled;
        var changed = false;

        var layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;
        layout.Controls.Add(CreateLabel(Loc.T("Acesso sem supervisão"), 20f, Ink, true));
        var warningLabel = CreateLabel(
            Loc.T("Quem tiver o seu código de acesso e esta senha poderá ver e controlar este computador " +
            "sem pedir autorização. Use uma senha forte (mínimo 8 caracteres). Após 5 tentativas " +
            "falhadas, o acesso fica bloqueado durante 5 minutos."),
            10f, Muted, false);
        warningLabel.Margin = new Padding(0, 0, 0, 18);
        layout.Controls.Add(warningLabel);

        TextBox CreatePasswordBox(string name, int bottomMargin) => new()
        {
            Font = new Font("Segoe UI", 10f), Height = 34, UseSystemPasswordChar = true,
            AccessibleName = name, Margin = new Padding(0, 0, 0, bottomMargin)
        };

        TextBox? appPasswordTextBox = null;
        if (_settings.HasAppPassword)
        {
            layout.Controls.Add(CreateCaption(Loc.T("SENHA DE ACESSO À APLICAÇÃO")));
            appPasswordTextBox = CreatePasswordBox(Loc.T("Senha de acesso à aplicação"), 14);
            layout.Controls.Add(appPasswordTextBox);
        }
        layout.Controls.Add(CreateCaption(currentlyEnabled
            ? Loc.T("NOVA SENHA DE ACESSO SEM SUPERVISÃO") : Loc.T("SENHA DE ACESSO SEM SUPERVISÃO")));
        var newPasswordTextBox = CreatePasswordBox(Loc.T("Senha de acesso sem supervisão"), 14);
        layout.Controls.Add(newPasswordTextBox);
        layout.Controls.Add(CreateCaption(Loc.T("CONFIRMAR SENHA")));
        var confirmPasswordTextBox = CreatePasswordBox(Loc.T("Confirmar senha"), 18);
        layout.Controls.Add(confirmPasswordTextBox);

        var saveButton = CreateButton(currentlyEnabled
            ? Loc.T("Guardar nova senha") : Loc.T("Ativar acesso sem supervisão"), accent: true);
        saveButton.Click += (_, _) =>
        {
            // Without an app password there is no text box, so an empty string is verified and
            // passed to Configure.
            var appPassword = appPasswordTextBox?.Text ?? string.Empty;
            var newPassword = newPasswordTextBox.Text;
            var confirmPassword = confirmPasswordTextBox.Text;

            var appCheck = UnattendedAccessSecurity.VerifyAppPassword(appPassword, _settings);
            if (appCheck == AppPasswordCheck.Missing)
            {
                MessageBox.Show(dialog, Loc.T("Introduza a senha de acesso à aplicação."),
                    Loc.T("Senha necessária"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The null-forgiving operator relies on Missing being returned only when an app
                // password is set, which is also the only case where the box exists.
                appPasswordTextBox!.Focus();
                return;
            }
            if (appCheck == AppPasswordCheck.Incorrect)
            {
                MessageBox.Show(dialog, Loc.T("A senha de acesso à aplicação está incorreta."),
                    Loc.T("Senha incorreta"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                appPasswordTextBox!.Focus();
                return;
            }
            if (string.IsNullOrEmpty(newPassword))
            {
                MessageBox.Show(dialog, Loc.T("Indique uma senha de acesso sem supervisão."),
                    Loc.T("Senha vazia"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                newPasswordTextBox.Focus();
                return;
            }
            // The comparison is ordinal, so case and every character must match exactly.
            if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
            {
                MessageBox.Show(dialog, Loc.T("A confirmação é diferente da nova senha."),
                    Loc.T("Senhas diferentes"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                confirmPasswordTextBox.SelectAll();
                confirmPasswordTextBox.Focus();
                return;
            }
            // Strength is checked after the two entries match, so a weakness message always refers
            // to the confirmed password.
            if (!UnattendedAccessSecurity.IsStrong(newPassword, out var problem))
            {
                MessageBox.Show(dialog, problem, Loc.T("Senha fraca"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                newPasswordTextBox.Focus();
                return;
            }

            UnattendedAccessSecurity.Configure(_settings, appPassword, newPassword);
            changed = true;
            dialog.Close();
        };
        layout.Controls.Add(saveButton);

        if (currentlyEnabled)
        {
            var disableButton = CreateButton(Loc.T("Desativar acesso sem supervisão"), accent: false);
            StyleDangerButton(disableButton);
            disableButton.Click += (_, _) =>
            {
                var appPassword = appPasswordTextBox?.Text ?? string.Empty;
                if (_settings.HasAppPassword && UnattendedAccessSecurity.VerifyAppPassword(appPassword, _settings)
                    != AppPasswordCheck.Valid)
                {
                    MessageBox.Show(dialog, Loc.T("Introduza corretamente a senha de acesso à aplicação."),
                        Loc.T("Senha necessária"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    appPasswordTextBox!.Focus();
                    return;
                }
                // A null new password disables unattended access. The app password is verified
                // first only when one is set.
                UnattendedAccessSecurity.Configure(_settings, appPassword, null);
                changed = true;
                dialog.Close();
            };
            layout.Controls.Add(disableButton);
        }

        var cancelButton = CreateButton(Loc.T("Cancelar"), accent: false);
        cancelButton.Click += (_, _) => dialog.Close();
        layout.Controls.Add(cancelButton);

        dialog.AcceptButton = saveButton;
        dialog.CancelButton = cancelButton;
        dialog.Controls.Add(layout);
        dialog.ShowDialog(owner);
        // Only the save and disable handlers set this flag; cancelling or closing the window
        // returns false.
        return changed;
    }

    /// <summary>
    /// Edits the stream preset, startup behaviour, direct port, language and security options.
    /// Changes apply only through the save button.
    /// </summary>
    private void ShowSettingsDialog()
    {
        using var dialog = new Form
        {
            Text = Loc.T("Definições | EndpointPilot"), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false, MinimizeBox = false, BackColor = Color.White, Font = Font,
            ClientSize = new Size(520, 800),
            Padding = new Padding(28, 24, 28, 24)
        };
        FitDialogToContent(dialog);
        var layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;
        layout.Controls.Add(CreateLabel(Loc.T("Definições"), 20f, Ink, true));
        layout.Controls.Add(CreateCaption(Loc.T("QUALIDADE DA TRANSMISSÃO")));
        var qualitySelector = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10f),
            Margin = new Padding(0, 0, 0, 8)
        };
        var presets = new[]
        {
            (StreamingQualityPreset.Quality, Loc.T("Priorizar qualidade"), Loc.T("Imagem mais nítida; pode consumir mais dados.")),
            (StreamingQualityPreset.Balanced, Loc.T("Equilibrado"), Loc.T("Equilibra qualidade e velocidade.")),
            (StreamingQualityPreset.Speed, Loc.T("Priorizar velocidade"), Loc.T("Menos qualidade de imagem, resposta mais rápida."))
        };
        qualitySelector.Items.AddRange(presets.Select(preset => preset.Item2).ToArray());
        var selectedPresetIndex = Array.FindIndex(presets, preset => preset.Item1 == _settings.StreamingPreset);
        // A stored preset that is not in the list falls back to index 1, Balanced.
        qualitySelector.SelectedIndex = selectedPresetIndex >= 0 ? selectedPresetIndex : 1;
        layout.Controls.Add(qualitySelector);
        var qualityDescription = CreateLabel(
            string.Empty, 9.5f, Muted, false);
        qualityDescription.Margin = new Padding(0, 0, 0, 18);
        qualitySelector.SelectedIndexChanged += (_, _) =>
        {
            // With no selection, the description follows the stored preset.
            var selectedPreset = qualitySelector.SelectedIndex < 0
                ? _settings.StreamingPreset
                : presets[qualitySelector.SelectedIndex].Item1;
            qualityDescription.Text = StreamingProfile.For(selectedPreset).Description;
        };
        // Set the first description directly. SelectedIndex was assigned before the
        // SelectedIndexChanged handler was attached, so that assignment did not fill the label.
        qualityDescription.Text = StreamingProfile.For(_settings.StreamingPreset).Description;
        layout.Controls.Add(qualityDescription);
        layout.Controls.Add(CreateCaption(Loc.T("COMPORTAMENTO")));
        var minimizeHostCheckBox = new CheckBox
        {
            Text = Loc.T("Minimizar esta janela quando alguém se liga"), AutoSize = true,
            Checked = _settings.MinimizeHostWindowWhenConnected,
            ForeColor = Color.FromArgb(30, 41, 59), Margin = new Padding(0, 0, 0, 18)
        };
        layout.Controls.Add(minimizeHostCheckBox);
        var startWithWindowsCheckBox = new CheckBox
        {
            Text = Loc.T("Iniciar o EndpointPilot ao iniciar sessão no Windows"), AutoSize = true,
            Checked = _settings.StartWithWindows,
            ForeColor = Color.FromArgb(30, 41, 59), Margin = new Padding(0, 0, 0, 18)
        };
        layout.Controls.Add(startWithWindowsCheckBox);
        var autoUpdateCheckBox = new CheckBox
        {
            Text = Loc.T("Atualizar automaticamente ao iniciar o Windows"), AutoSize = true,
            Checked = _settings.AutoUpdateOnStartup,
            ForeColor = Color.FromArgb(30, 41, 59), Margin = new Padding(0, 0, 0, 18)
        };
        layout.Controls.Add(autoUpdateCheckBox);
        layout.Controls.Add(CreateCaption(Loc.T("LIGAÇÃO DIRETA")));
        var directCheckBox = new CheckBox
        {
            Text = Loc.T("Ativar ligação direta (sem passar pelo servidor)"), AutoSize = true,
            Checked = _settings.DirectConnectionEnabled,
            ForeColor = Color.FromArgb(30, 41, 59), Margin = new Padding(0, 0, 0, 8)
        };
        layout.Controls.Add(directCheckBox);

        // Five characters is enough for the largest valid port, 65535.
        var directPortBox = new TextBox
        {
            Text = _settings.DirectConnectionPort.ToString(), Width = 100, MaxLength = 5,
            Enabled = directCheckBox.Checked, Font = new Font("Segoe UI", 10f),
            Margin = new Padding(0, 0, 0, 4)
        };
        directCheckBox.CheckedChanged += (_, _) => directPortBox.Enabled = directCheckBox.Checked;
        layout.Controls.Add(directPortBox);
        var directPortNote = CreateLabel(
            Loc.T("Porta TCP de entrada (1024-65535). Se a ligação direta falhar, usa-se o servidor. " +
            "Aplica-se na próxima sessão."), 9.5f, Muted, false);
        directPortNote.Margin = new Padding(0, 0, 0, 18);
        layout.Controls.Add(directPortNote);
        layout.Controls.Add(CreateCaption(Loc.T("IDIOMA")));
        var languageSelector = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10f),
            Margin = new Padding(0, 0, 0, 18)
        };
        languageSelector.Items.AddRange(Loc.Languages.Select(language => language.Label).ToArray());
        // A stored language code that is not found falls back to the first language.
        languageSelector.SelectedIndex = Math.Max(0,
            Loc.Languages.ToList().FindIndex(language => language.Code == _settings.Language));
        layout.Controls.Add(languageSelector);
        layout.Controls.Add(CreateCaption(Loc.T("SEGURANÇA")));
        var passwordStatusLabel = CreateLabel(
            string.Empty, 9.5f, Muted, false);
        passwordStatusLabel.Margin = new Padding(0, 0, 0, 8);
        var unattendedStatusLabel = CreateLabel(string.Empty, 9.5f, Muted, false);
        unattendedStatusLabel.Margin = new Padding(0, 0, 0, 8);
        // Both buttons start with empty text; RefreshSecurityControls fills them in before the
        // dialog is shown.
        var unattendedButton = CreateButton(string.Empty, accent: false);
        var passwordSettingsButton = CreateButton(string.Empty, accent: false);
        passwordSettingsButton.Click += (_, _) =>
        {
            var appPasswordHashBefore = _settings.AppPasswordHash;
            var accessSettingsChanged = ShowAppPasswordDialog(dialog);
            passwordStatusLabel.Text = _settings.HasAppPassword
                ? Loc.T("Acesso à aplicação protegido por senha.")
                : Loc.T("Acesso à aplicação desprotegido: qualquer utilizador deste computador pode ver a definição.");
            passwordSettingsButton.Text = _settings.HasAppPassword ? Loc.T("Alterar senha…") : Loc.T("Definir senha…");
            // The unattended status is read again only when the app password dialog reports a
            // change.
            if (accessSettingsChanged)
            {
                unattendedStatusLabel.Text = _settings.UnattendedAccessEnabled
                    ? Loc.T("Acesso sem supervisão ativo.")
                    : Loc.T("Acesso sem supervisão inativo.");
                unattendedButton.Text = _settings.UnattendedAccessEnabled ? Loc.T("Alterar…") : Loc.T("Configurar…");
                // Restart the listener only when the stored app password hash really changed and
                // the app is not locked. The hash is captured before the dialog opens, so an
                // unchanged or cancelled password does not cause a restart. The ordinal comparison
                // also treats null and set as different.
                if (!string.Equals(appPasswordHashBefore, _settings.AppPasswordHash, StringComparison.Ordinal)
                    && !_passwordProtected)
                {
                    StartListening();
                }
            }
        };
        layout.Controls.Add(passwordStatusLabel);
        layout.Controls.Add(passwordSettingsButton);
        var unattendedCaption = CreateCaption(Loc.T("ACESSO SEM SUPERVISÃO"));
        unattendedCaption.Margin = new Padding(0, 18, 0, 6);
        layout.Controls.Add(unattendedCaption);
        unattendedButton.Click += (_, _) =>
        {
            // The options are re-applied and the labels refreshed only when that dialog reports a
            // saved or removed password.
            if (ShowUnattendedAccessDialog(dialog))
            {
                OnUnattendedAccessOptionsChanged();
                unattendedStatusLabel.Text = _settings.UnattendedAccessEnabled
                    ? Loc.T("Acesso sem supervisão ativo.") : Loc.T("Acesso sem supervisão inativo.");
                unattendedButton.Text = _settings.UnattendedAccessEnabled ? Loc.T("Alterar…") : Loc.T("Configurar…");
            }
        };
        layout.Controls.Add(unattendedStatusLabel);
        layout.Controls.Add(unattendedButton);
        // Rebuilds every security label and button text from the current _settings values.
        void RefreshSecurityControls()
        {
            passwordStatusLabel.Text = _settings.HasAppPassword
                ? Loc.T("Acesso à aplicação protegido por senha.")
                : Loc.T("Acesso à aplicação desprotegido: qualquer utilizador deste computador pode ver a definição.");
            passwordSettingsButton.Text = _settings.HasAppPassword ? Loc.T("Alterar senha…") : Loc.T("Definir senha…");
            unattendedStatusLabel.Text = _settings.UnattendedAccessEnabled
                ? Loc.T("Acesso sem supervisão ativo.")
                : Loc.T("Acesso sem supervisão inativo.");
            unattendedButton.Text = _settings.UnattendedAccessEnabled ? Loc.T("Alterar…") : Loc.T("Configurar…");
        }

        var languageChanged = false;
        RefreshSecurityControls();
        var saveButton = CreateButton(Loc.T("Guardar definições"), accent: true);
        saveButton.Click += (_, _) =>
        {
            // The port is parsed and range-checked even when direct connection is unchecked, so an
            // out-of-range value blocks saving every setting.
            if (!int.TryParse(directPortBox.Text, out var directPort)
                || directPort is < ServerEndpoint.MinimumPort or > ServerEndpoint.MaximumPort)
            {
                MessageBox.Show(dialog,
                    Loc.F("Introduza uma porta TCP entre {0} e {1}.", ServerEndpoint.MinimumPort, ServerEndpoint.MaximumPort),
                    Loc.T("Porta inválida"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                directPortBox.Focus();
                directPortBox.SelectAll();
                return;
            }

            var selectedPreset = qualitySelector.SelectedIndex < 0
                ? _settings.StreamingPreset : presets[qualitySelector.SelectedIndex].Item1;
            var selectedLanguage = Loc.Languages[languageSelector.SelectedIndex].Code;
            // languageChanged compares against the saved setting and decides whether a restart is
            // offered after the dialog closes. The check below compares against the language
            // currently applied, so it decides whether the visible text is refreshed now.
            languageChanged = !string.Equals(_settings.Language, selectedLanguage, StringComparison.Ordinal);
            // Every change flag must be computed before _settings is overwritten below. Otherwise
            // each flag would compare the new value with itself and always be false.
            var minimizeHostChanged = _settings.MinimizeHostWindowWhenConnected != minimizeHostCheckBox.Checked;
            var streamingProfileChanged = _settings.StreamingPreset != selectedPreset;
            var directAccessChanged = _settings.DirectConnectionEnabled != directCheckBox.Checked
                || _settings.DirectConnectionPort != directPort;
            var windowsStartupChanged = _settings.StartWithWindows != startWithWindowsCheckBox.Checked;
            var autoUpdateChanged = _settings.AutoUpdateOnStartup != autoUpdateCheckBox.Checked;
            _settings.MinimizeHostWindowWhenConnected = minimizeHostCheckBox.Checked;
            _settings.StreamingPreset = selectedPreset;
            _settings.Language = selectedLanguage;
            _settings.DirectConnectionEnabled = directCheckBox.Checked;
            _settings.DirectConnectionPort = directPort;
            _settings.StartWithWindows = startWithWindowsCheckBox.Checked;
            _settings.AutoUpdateOnStartup = autoUpdateCheckBox.Checked;
            // Settings are saved before any side effects run. A registry failure below only warns
            // and does not roll back StartWithWindows.
            _settings.Save();
            if (!string.Equals(Loc.CurrentLanguage, selectedLanguage, StringComparison.Ordinal))
            {
                Loc.Apply(selectedLanguage);
                RefreshLocalizedText();
            }
            if (windowsStartupChanged)
            {
                try
                {
                    using var runKey = WindowsStartup.OpenRunKey(writable: true);
                    WindowsStartup.Configure(runKey, _settings.StartWithWindows, Environment.ProcessPath);
                }
                catch (Exception exception) when (exception is IOException or SecurityException or UnauthorizedAccessException)
                {
                    MessageBox.Show(dialog,
                        Loc.T("Iniciar com o Windows pode não ter sido alterado. Verifique se o utilizador atual pode editar o registo de Execução do Windows."),
                        Loc.T("Arranque com o Windows"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // An update check starts whenever startup with Windows is turned on, even if
                // writing the registry failed. If auto-update is also turned on in the same save,
                // two checks are started.
                if (_settings.StartWithWindows)
                {
                    _ = UpdateCheckTask();
                }
            }
            if (minimizeHostChanged)
            {
                // This takes effect from the next session, not the current one.
                HostMinimizationPreference.MinimizeOnNextSession = _settings.MinimizeHostWindowWhenConnected;
            }
            if (streamingProfileChanged)
            {
                SetStreamingPreset(selectedPreset);
            }
            // The listener restart and its log record happen only when the app is not password
            // protected. Otherwise the new direct settings are saved but not applied here.
            if (directAccessChanged && !_passwordProtected)
            {
                StartListening();
                applicationLogger.LogBusinessRecord(
                    "config_change",
                    directCheckBox.Checked ? "direct_on" : "direct_off",
                    directCheckBox.Checked ? $"port={directPort}" : "port=none",
                    true,
                    $"updater={UpdateClient.CurrentVersion}");
            }
            if (autoUpdateChanged)
            {
                applicationLogger.LogBusinessRecord(
                    "config_change", "auto_update_on_startup",
                    _settings.AutoUpdateOnStartup ? "on" : "off", true, $"updater={UpdateClient.CurrentVersion}");
                if (_settings.AutoUpdateOnStartup)
                {
                    _ = UpdateCheckTask();
                }
            }
            dialog.Close();
        };
        layout.Controls.Add(saveButton);
        var cancelButton = CreateButton(Loc.T("Cancelar"), accent: false);
        cancelButton.Click += (_, _) => dialog.Close();
        layout.Controls.Add(cancelButton);
        dialog.AcceptButton = saveButton;
        dialog.CancelButton = cancelButton;
        dialog.Controls.Add(layout);
        dialog.ShowDialog(this);

        // The restart offer runs only after ShowDialog has returned. Cancelling leaves
        // languageChanged false, so no offer is made.
        if (languageChanged)
        {
            OfferRestartForLanguage();
        }
    }
}
