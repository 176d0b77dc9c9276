/*
 * Builds and runs the modal settings window of the main form, loading each control from _settings
 * and writing back to it only when Guardar succeeds. The quality and language combo boxes are
 * filled from parallel arrays, so a selected index maps straight back to a preset or a language
 * code. The password and unattended-access buttons open their own dialogs, which change settings
 * by themselves; this window only refreshes its labels afterwards. Saving sets Windows startup
 * registration first, then assigns all fields and persists them, restoring every field if
 * persistence fails; after the window closes, a changed language is applied to the running form.
 */
namespace EndpointPilot;

public partial class Form1
{
    /// <summary>
    /// Janela de definições: qualidade do vídeo, ligação direta por rede local, senha de acesso,
    /// acesso sem supervisão, início com o Windows, atualizações e idioma.
    /// </summary>
    private void OpenSettingsDialog(object? sender, EventArgs eventArgs)
    {
        // Disposed when the method returns, and every control below is added to its Controls
        // collection, so the controls are disposed with it.
        using var dialog = new Form
        {
            Text = Loc.T("Definições"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(480, 560)
        };

        // Qualidade da transmissão ao cliente.
        var qualityLabel = new Label { Text = Loc.T("Qualidade do vídeo:"), AutoSize = false, Left = 16, Top = 16, Width = 220, Height = 24 };
        // DropDownList blocks free text, so SelectedIndex is either a listed row or -1.
        var qualitySelector = new ComboBox { Left = 240, Top = 14, Width = 224, DropDownStyle = ComboBoxStyle.DropDownList };
        // Row order here is the order of the combo box items; SaveSettings reads
        // presets[SelectedIndex].Preset, so any reordering must keep the items and this array in
        // step.
        var presets = new (StreamingQualityPreset Preset, string Label, string Description)[]
        {
            (StreamingQualityPreset.Quality, Loc.T("Nítida (melhor imagem)"), Loc.T("Resolução e taxa máximas: mais bonita, mas exige mais do PC e da rede.")),
            (StreamingQualityPreset.Speed, Loc.T("Rápida (menos recursos)"), Loc.T("Mantém 1080p, mas comprime mais e processa menos vezes por segundo: poupa GPU e banda e continua usável.")),
            (StreamingQualityPreset.Balanced, Loc.T("Equilibrada"), Loc.T("Até 1080p a 24 quadros por segundo: qualidade e recursos a meio termo."))
        };
        foreach (var preset in presets)
        {
            qualitySelector.Items.Add(preset.Label);
        }
        // FindIndex gives -1 when the stored preset is not in the table; the next check then
        // selects row 0 (Quality) rather than leaving the box empty.
        qualitySelector.SelectedIndex = Array.FindIndex(presets, preset => preset.Preset == _settings.StreamingQuality);
        if (qualitySelector.SelectedIndex < 0)
        {
            qualitySelector.SelectedIndex = 0;
        }

        // Starts with only the next-session note; UpdateQualityDescription writes the preset
        // description when the selection changes.
        var qualityDescription = new Label { Text = Loc.T("Aplica-se na próxima sessão."), AutoSize = false, Left = 240, Top = 40, Width = 224, Height = 50 };

        void UpdateQualityDescription()
        {
            if (qualitySelector.SelectedIndex >= 0)
            {
                // The guard skips index -1, which would throw on the array lookup; the note is
                // appended so the text keeps the same ending as the initial label.
                qualityDescription.Text = presets[qualitySelector.SelectedIndex].Description + Loc.T(" Aplica-se na próxima sessão.");
            }
        }

        qualitySelector.SelectedIndexChanged += (_, __) => UpdateQualityDescription();

        // Ligação direta por IP na mesma rede local.
        var directLabel = new Label { Text = Loc.T("Ligação direta:"), AutoSize = false, Left = 16, Top = 100, Width = 220, Height = 24 };
        var directCheckBox = new CheckBox
        {
            Text = Loc.T("Aceitar ligação direta por IP na mesma rede"),
            AutoSize = false,
            Left = 240,
            Top = 98,
            Width = 224,
            Height = 50,
            Checked = _settings.DirectConnectionEnabled
        };

        var directPortLabel = new Label { Text = Loc.T("Porta:"), AutoSize = false, Left = 16, Top = 162, Width = 220, Height = 24 };
        // Kept as text and parsed only in SaveSettings, where an unparsable or out-of-range value
        // is handled.
        var directPortBox = new TextBox { Left = 240, Top = 160, Width = 224, Text = _settings.DirectConnectionPort.ToString() };

        var passwordStatusLabel = new Label
        {
            Text = _settings.HasAppPassword
                ? Loc.T("Senha ativa ao abrir o EndpointPilot.")
                : Loc.T("Sem senha ao abrir o EndpointPilot."),
            AutoSize = false,
            Left = 16,
            Top = 214,
            Width = 448,
            Height = 44
        };

        var passwordSettingsButton = new Button
        {
            Text = _settings.HasAppPassword
                ? Loc.T("Alterar ou remover senha")
                : Loc.T("Definir senha de acesso"),
            Left = 16,
            Top = 262,
            Width = 448,
            Height = 30
        };

        // Re-reads _settings.HasAppPassword instead of trusting the dialog's result, so the label
        // and button show what is actually stored.
        void UpdatePasswordControls()
        {
            var hasPassword = _settings.HasAppPassword;
            passwordStatusLabel.Text = hasPassword
                ? Loc.T("Senha ativa ao abrir o EndpointPilot.")
                : Loc.T("Sem senha ao abrir o EndpointPilot.");
            passwordSettingsButton.Text = hasPassword
                ? Loc.T("Alterar ou remover senha")
                : Loc.T("Definir senha de acesso");
        }

        passwordSettingsButton.Click += (sender, eventArgs) =>
        {
            // The password dialog is owned by this one, and the labels refresh only when it
            // returns true. Nothing in this window reverts a change made there, including Cancel.
            if (ShowPasswordSettingsDialog(dialog))
            {
                UpdatePasswordControls();
            }
        };

        // Acesso sem supervisão: senha própria, distinta da senha ao abrir o EndpointPilot.
        var unattendedStatusLabel = new Label
        {
            Text = _settings.UnattendedAccessEnabled
                ? Loc.T("Ativo: quem tiver o código e a senha liga-se sem pedir autorização.")
                : Loc.T("Desativado: cada ligação precisa da sua autorização."),
            AutoSize = false,
            Left = 16,
            Top = 296,
            Width = 448,
            Height = 44
        };

        var unattendedButton = new Button
        {
            Text = _settings.UnattendedAccessEnabled
                ? Loc.T("Alterar ou desativar acesso sem supervisão")
                : Loc.T("Ativar acesso sem supervisão"),
            Left = 16,
            Top = 344,
            Width = 448,
            Height = 30
        };

        // Reads UnattendedAccessEnabled, which ShowUnattendedAccessDialog updates through
        // SetUnattendedAccess before it returns true.
        void UpdateUnattendedControls()
        {
            unattendedStatusLabel.Text = _settings.UnattendedAccessEnabled
                ? Loc.T("Ativo: quem tiver o código e a senha liga-se sem pedir autorização.")
                : Loc.T("Desativado: cada ligação precisa da sua autorização.");
            unattendedButton.Text = _settings.UnattendedAccessEnabled
                ? Loc.T("Alterar ou desativar acesso sem supervisão")
                : Loc.T("Ativar acesso sem supervisão");
        }

        unattendedButton.Click += (sender, eventArgs) =>
        {
            // Unattended access is stored by its own dialog, so only these two controls need
            // refreshing, and Cancel here leaves that change in place.
            if (ShowUnattendedAccessDialog(dialog))
            {
                UpdateUnattendedControls();
            }
        };

        var startWithWindowsCheckBox = new CheckBox
        {
            Text = Loc.T("Iniciar com o Windows"),
            AutoSize = false,
            Left = 16,
            Top = 392,
            Width = 448,
            Height = 26,
            Checked = _settings.StartWithWindows
        };

        var minimizeHostCheckBox = new CheckBox
        {
            Text = Loc.T("Minimizar o programa quando alguém estiver ligado"),
            AutoSize = false,
            Left = 16,
            Top = 424,
            Width = 448,
            Height = 30,
            Checked = _settings.MinimizeHostWindowWhenConnected
        };

        var autoUpdateCheckBox = new CheckBox
        {
            Text = Loc.T("Instalar atualizações automaticamente ao abrir"),
            AutoSize = false,
            Left = 16,
            Top = 456,
            Width = 448,
            Height = 30,
            Checked = _settings.AutoUpdateOnStartup
        };

        // Idioma da interface, mostrado por extenso na própria língua.
        var languageLabel = new Label { Text = Loc.T("Idioma:"), AutoSize = false, Left = 16, Top = 488, Width = 220, Height = 24 };
        var languageSelector = new ComboBox { Left = 240, Top = 486, Width = 224, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var (_, nativeName) in Loc.Languages)
        {
            languageSelector.Items.Add(nativeName);
        }

        // Loc.Languages holds a Code and a native name in the same order as the items. The stored
        // language is normalized before matching, and an unmatched code falls back to the first
        // language.
        languageSelector.SelectedIndex = Array.FindIndex(Loc.Languages, language => language.Code == Loc.Normalize(_settings.Language));
        if (languageSelector.SelectedIndex < 0)
        {
            languageSelector.SelectedIndex = 0;
        }

        // Set only by a successful SaveSettings and read after ShowDialog returns, so Cancel or a
        // failed save leaves the interface language as it was.
        var languageChanged = false;

        var saveButton = new Button
        {
            Text = Loc.T("Guardar"),
            Left = 336,
            Top = 522,
            Width = 128,
            Height = 30
        };

        var cancelButton = new Button
        {
            Text = Loc.T("Cancelar"),
            Left = 200,
            Top = 522,
            Width = 128,
            Height = 30
        };

        void SaveSettings(object? sender, EventArgs eventArgs)
        {
            // Snapshot of every field this method writes, used to restore _settings if Save fails.
            var originalLanguage = _settings.Language;
            var originalQuality = _settings.StreamingQuality;
            var originalMinimizeHostWindow = _settings.MinimizeHostWindowWhenConnected;
            var originalStartWithWindows = _settings.StartWithWindows;
            var originalAutoUpdateOnStartup = _settings.AutoUpdateOnStartup;
            var originalDirectEnabled = _settings.DirectConnectionEnabled;
            var originalDirectPort = _settings.DirectConnectionPort;

            // The trimmed text must parse as an int and pass DirectConnection.IsValidPort. An
            // invalid port blocks saving only while direct connection is checked.
            if (!int.TryParse(directPortBox.Text.Trim(), out var directPort) || !DirectConnection.IsValidPort(directPort))
            {
                if (directCheckBox.Checked)
                {
                    MessageBox.Show(
                        dialog,
                        Loc.T("Introduza uma porta válida para a ligação direta (1024 a 65535)."),
                        Loc.T("Erro ao guardar"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // With direct connection unchecked, a bad port is ignored. For example, text "abc"
                // with the box unchecked keeps the stored port, and the save goes on.
                directPort = originalDirectPort;
            }

            // Aplica o início com o Windows antes de gravar, para que um erro do sistema não deixe as definições metade alteradas.
            var startWindowsRequested = startWithWindowsCheckBox.Checked;
            // Runs whether or not the checkbox changed. If it fails, no field of _settings has
            // been assigned yet, and the dialog stays open.
            if (!WindowsStartupRegistration.TrySetEnabled(startWindowsRequested, out _))
            {
                MessageBox.Show(dialog, Loc.T("Não foi possível alterar o início com o Windows."), Loc.T("Erro ao guardar"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Both lookups rely on the combo boxes having been given a non-negative selection,
            // which a DropDownList user cannot clear.
            _settings.StreamingQuality = presets[qualitySelector.SelectedIndex].Preset;
            _settings.MinimizeHostWindowWhenConnected = minimizeHostCheckBox.Checked;
            _settings.StartWithWindows = startWindowsRequested;
            _settings.AutoUpdateOnStartup = autoUpdateCheckBox.Checked;
            _settings.DirectConnectionEnabled = directCheckBox.Checked;
            _settings.DirectConnectionPort = directPort;
            _settings.Language = Loc.Languages[languageSelector.SelectedIndex].Code;

            // Save reports failure through its return value. The fields are assigned beforehand so
            // that Save writes the new values.
            if (!_settings.Save())
            {
                // Desfaz todos os campos: sem isto, um segundo "Guardar" reaproveitaria este valor não
                // persistido e daria a impressão de ter funcionado. Permite tentar de novo a mesma opção.
                _settings.DirectConnectionEnabled = originalDirectEnabled;
                _settings.DirectConnectionPort = originalDirectPort;
                _settings.Language = originalLanguage;
                _settings.StreamingQuality = originalQuality;
                _settings.MinimizeHostWindowWhenConnected = originalMinimizeHostWindow;
                _settings.StartWithWindows = originalStartWithWindows;
                _settings.AutoUpdateOnStartup = originalAutoUpdateOnStartup;
                // Repõe também o início com o Windows, para que não fique ativado sem estar guardado.
                var saveFailedMessage = Loc.T("Não foi possível guardar as definições. Tente novamente.");
                // The registration is reverted only when the call above actually changed it.
                if (startWindowsRequested != originalStartWithWindows)
                {
                    WindowsStartupRegistration.TrySetEnabled(originalStartWithWindows, out _);
                }

                MessageBox.Show(dialog, saveFailedMessage, Loc.T("Erro ao guardar"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returning without Close keeps the dialog open with the user's choices, so
                // Guardar can be pressed again.
                return;
            }

            // Compared after normalization, the same way the selector matched the stored language,
            // so only a real change triggers the reload after the dialog closes.
            languageChanged = Loc.Normalize(originalLanguage) != Loc.Normalize(_settings.Language);

            // ViewerEnabled is set synchronously, while ApplyDirectNetworkAsync runs through
            // BackgroundTask.Forget, so Close does not wait for the network change.
            DirectConnection.ViewerEnabled = _settings.DirectConnectionEnabled;
            BackgroundTask.Forget(ApplyDirectNetworkAsync(true), nameof(ApplyDirectNetworkAsync));
            dialog.Close();
        }

        saveButton.Click += SaveSettings;
        // Cancel only closes the window; in this window, no field of _settings is written outside
        // SaveSettings.
        cancelButton.Click += (sender, eventArgs) => dialog.Close();

        // Enter triggers SaveSettings and Esc triggers the close handler.
        dialog.AcceptButton = saveButton;
        dialog.CancelButton = cancelButton;
        dialog.Controls.Add(qualityLabel);
        dialog.Controls.Add(qualitySelector);
        dialog.Controls.Add(qualityDescription);
        dialog.Controls.Add(directLabel);
        dialog.Controls.Add(directCheckBox);
        dialog.Controls.Add(directPortLabel);
        dialog.Controls.Add(directPortBox);
        dialog.Controls.Add(passwordStatusLabel);
        dialog.Controls.Add(passwordSettingsButton);
        dialog.Controls.Add(unattendedStatusLabel);
        dialog.Controls.Add(unattendedButton);
        dialog.Controls.Add(startWithWindowsCheckBox);
        dialog.Controls.Add(minimizeHostCheckBox);
        dialog.Controls.Add(autoUpdateCheckBox);
        dialog.Controls.Add(languageLabel);
        dialog.Controls.Add(languageSelector);
        dialog.Controls.Add(saveButton);
        dialog.Controls.Add(cancelButton);

        // Each toggle of the checkbox sets the port box's Enabled state to match it.
        directCheckBox.CheckedChanged += (sender, eventArgs) => directPortBox.Enabled = directCheckBox.Checked;

        // Blocks until the dialog closes; every handler above runs inside this call.
        dialog.ShowDialog(this);

        // Troca o idioma da interface sem fechar as ligações em curso.
        if (languageChanged)
        {
            // The first pass runs immediately, without waiting for the UI-thread pass below.
            ApplyLanguage();
            Loc.ReloadResources();
            if (IsHandleCreated)
            {
                // When a handle exists, this pass resets AutoSize and the two labels' minimum
                // sizes before ApplyInitialLayout, so the layout is recomputed for the new texts.
                // It then applies the language and reloads the resources again.
                RunOnUiThread(() =>
                {
                    AutoSize = false;
                    _statusLabel.MinimumSize = new Size(0, 0);
                    _telemetryLabel.MinimumSize = new Size(0, 0);
                    ApplyInitialLayout();
                    ApplyLanguage();
                    Loc.ReloadResources();
                });
            }
        }
    }
}
