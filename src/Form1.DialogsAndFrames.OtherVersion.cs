/*
 * Builds the modal dialogs the main form opens (unattended-access password, about, settings and
 * the host's connection consent) and turns received screen data into images for a remote viewer
 * window. The dialogs read and change the shared _settings object. The unattended-access and
 * password dialogs save their own changes, so the settings dialog only refreshes its labels when
 * they report a change. Frame batches are decoded on the calling thread and then handed to the
 * viewer through RunOnUiThread, while the H.264 decoder and its sync flag live on the session
 * between batches. CreateDesktopViewer connects each viewer action to the session's outgoing input
 * channel and clears the session's viewer when the window closes.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace EndpointPilot;

public partial class Form1 : Form
{
    /// <summary>
    /// Shows a modal dialog to set, replace or turn off the unattended-access password. It returns
    /// true only when the save or disable handler has stored the settings, so cancelling or closing
    /// the window returns false. When an app password exists, both save and disable first check it
    /// against the stored app password hash.
    /// </summary>
    private bool ShowUnattendedAccessDialog(IWin32Window owner)
    {
        // Local factory so all three password boxes share the same font, height and masking.
        // bottomMargin sets the gap before the next caption.
        TextBox CreatePasswordBox(string name, int bottomMargin) => new()
        {
            Font = new Font("Segoe UI", 10F),
            Height = 34,
            UseSystemPasswordChar = true,
            AccessibleName = name,
            Margin = new Padding(0, 0, 0, bottomMargin)
        };
        // Read once when the dialog opens. It picks the captions and button text and decides
        // whether the disable button exists, and it is not re-read while the dialog is open.
        var enabled = _settings.UnattendedAccessEnabled;
        // Set by the save or disable handler just before it closes the dialog, and returned after
        // ShowDialog comes back.
        var changed = false;
        using var dialog = new Form
        {
            Text = "Acesso sem supervisão | EndpointPilot",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(460, 660),
            Padding = new Padding(28, 24, 28, 24)
        };
        try
        {
            FitDialogToContent(dialog);
            var layout = CreateVerticalContent();
            layout.Dock = DockStyle.Fill;
            layout.Controls.Add(CreateLabel("Acesso sem supervisão", 20, Ink, bold: true));
            var description = CreateLabel("Quem tiver o seu código de acesso e esta senha poderá ver e controlar este computador sem pedir o seu aceite. Use uma senha forte e exclusiva (mínimo 8 caracteres). Após 5 tentativas falhadas, o acesso sem aceite fica bloqueado durante 5 minutos.",
                10, Muted, bold: false);
            description.Margin = new Padding(0, 0, 0, 18);
            layout.Controls.Add(description);

            // Stays null when no app password exists. The handlers then pass an empty string, but
            // they only call Verify when HasAppPassword is true.
            TextBox? appPasswordTextBox = null;
            if (_settings.HasAppPassword)
            {
                layout.Controls.Add(CreateCaption("SENHA DE ACESSO À APLICAÇÃO"));
                appPasswordTextBox = CreatePasswordBox("Senha de acesso à aplicação", 14);
                layout.Controls.Add(appPasswordTextBox);
            }
            layout.Controls.Add(CreateCaption(enabled ? "NOVA SENHA DE ACESSO SEM SUPERVISÃO" : "SENHA DE ACESSO SEM SUPERVISÃO"));
            var newPasswordTextBox = CreatePasswordBox("Senha de acesso sem supervisão", 14);
            layout.Controls.Add(newPasswordTextBox);
            layout.Controls.Add(CreateCaption("CONFIRMAR SENHA"));
            var confirmPasswordTextBox = CreatePasswordBox("Confirmar senha", 18);
            layout.Controls.Add(confirmPasswordTextBox);

            var saveButton = CreateButton(enabled ? "Guardar nova senha" : "Ativar acesso sem supervisão", primary: true);
            saveButton.Click += (_, _) =>
            {
                try
                {
                    // The checks run in order: strength, then matching confirmation, then the app
                    // password. The first check that fails throws, its message is shown, and no
                    // setting is changed.
                    if (!AppAccessPassword.IsStrongEnough(newPasswordTextBox.Text))
                        throw new InvalidOperationException($"A senha deve ter entre {AppAccessPassword.MinimumLength} e {AppAccessPassword.MaximumLength} caracteres.");
                    // Ordinal comparison, so the two entries must match character for character,
                    // with no culture or case folding.
                    if (!string.Equals(newPasswordTextBox.Text, confirmPasswordTextBox.Text, StringComparison.Ordinal))
                        throw new InvalidOperationException("As duas senhas não coincidem.");
                    if (_settings.HasAppPassword &&
                        !AppAccessPassword.Verify(appPasswordTextBox?.Text ?? string.Empty, _settings.AppAccessPasswordHash))
                        throw new UnauthorizedAccessException("A senha de acesso à aplicação está incorreta.");
                    // A new salt is generated on every save, so saving the same password again
                    // still stores a different hash. The salt is assigned first because the hash
                    // is computed from the stored salt value.
                    _settings.UnattendedAccessSalt = AppAccessPassword.GenerateSaltBase64();
                    _settings.UnattendedAccessHash = AppAccessPassword.Hash(newPasswordTextBox.Text, _settings.UnattendedAccessSalt);
                    _settings.UnattendedAccessEnabled = true;
                    // Saves only after the salt, hash and flag are all assigned. If Save throws,
                    // changed stays false and the dialog stays open, although the in-memory
                    // settings already hold the new values.
                    _settings.Save();
                    changed = true;
                    dialog.Close();
                }
                catch (Exception error) when (IsUserError(error))
                {
                    MessageBox.Show(dialog, error.Message, "EndpointPilot", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (IOException)
                {
                    MessageBox.Show(dialog, "Não foi possível guardar a senha. Verifique as permissões de escrita e tente novamente.", "EndpointPilot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (UnauthorizedAccessException)
                {
                    MessageBox.Show(dialog, "Não foi possível escrever na configuração da aplicação.", "EndpointPilot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            layout.Controls.Add(saveButton);

            if (enabled)
            {
                var disableButton = CreateButton("Desativar acesso sem supervisão", primary: false);
                StyleDangerButton(disableButton);
                // Disabling asks only for the app password, when one exists, not for the current
                // unattended password. On success the flag, hash and salt are all cleared before
                // saving.
                disableButton.Click += (_, _) =>
                {
                    if (_settings.HasAppPassword &&
                        !AppAccessPassword.Verify(appPasswordTextBox?.Text ?? string.Empty, _settings.AppAccessPasswordHash))
                    {
                        MessageBox.Show(dialog, "A senha de acesso à aplicação está incorreta.", "EndpointPilot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    _settings.UnattendedAccessEnabled = false;
                    _settings.UnattendedAccessHash = string.Empty;
                    _settings.UnattendedAccessSalt = string.Empty;
                    _settings.Save();
                    changed = true;
                    dialog.Close();
                };
                layout.Controls.Add(disableButton);
            }
            var cancelButton = CreateButton("Cancelar", primary: false);
            cancelButton.Click += (_, _) => dialog.Close();
            layout.Controls.Add(cancelButton);
            // Enter triggers save and Escape triggers cancel.
            dialog.AcceptButton = saveButton;
            dialog.CancelButton = cancelButton;
            dialog.Controls.Add(layout);
            // Blocks until the dialog closes. changed then tells the caller whether a handler
            // saved anything.
            dialog.ShowDialog(owner);
            return changed;
        }
        finally
        {
            dialog?.Dispose();
        }
    }

    /// <summary>
    /// Modal about box that shows the logo, the running version, the runtime and OS description, an
    /// author line and a link opened in the default browser.
    /// </summary>
    private void ShowAboutDialog()
    {
        using var dialog = new Form
        {
            Text = "Sobre a aplicação | EndpointPilot",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(500, 100),
            Padding = new Padding(28, 24, 28, 24)
        };
        try
        {
            FitDialogToContent(dialog);
            var layout = CreateVerticalContent();
            layout.Dock = DockStyle.Fill;
            // The logo is disposed when the method returns, which is after ShowDialog has closed
            // the window, so it stays valid while the picture box shows it.
            using var logo = BrandAssets.LoadLogo();
            // The logo box is 270 by 55 units, scaled for the form's DPI.
            layout.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Size = new Size(ScaleForDpi(this, 270), ScaleForDpi(this, 55)), Margin = new Padding(0, 0, 0, 12), AccessibleName = "EndpointPilot" });
            layout.Controls.Add(CreateLabel($"Versão {UpdateClient.CurrentVersion}", 12, Color.FromArgb(29, 78, 216), bold: true));
            var description = CreateLabel("Aplicação de suporte técnico para compartilhar a tela, controlar outro computador e transferir ficheiros pela Internet. Cada ligação é cifrada e só começa depois de o anfitrião a autorizar.", 9.5F, Muted, bold: false);
            description.Margin = new Padding(0, 8, 0, 16);
            layout.Controls.Add(description);
            layout.Controls.Add(CreateCaption("AMBIENTE"));
            // Two lines: the .NET runtime description, then the operating system description, both
            // read from RuntimeInformation.
            var environment = CreateLabel($"{RuntimeInformation.FrameworkDescription}\r\n{RuntimeInformation.OSDescription}", 9.5F, Color.FromArgb(30, 41, 59), bold: false);
            environment.Margin = new Padding(0, 0, 0, 18);
            layout.Controls.Add(environment);
            layout.Controls.Add(CreateCaption("Desenvolvido por:"));
            var author = CreateLabel("DalsaRen © 2026", 10, Ink, bold: true);
            author.Margin = new Padding(0, 0, 0, 2);
            layout.Controls.Add(author);
            var link = new LinkLabel
            {
                Text = "www.dalsaren.pt",
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5F),
                Margin = new Padding(0, 0, 0, 18),
                AccessibleName = "Site de DalsaRen"
            };
            // Opens the site through the shell so the default browser handles it. If the process
            // cannot start, a warning is shown and no exception escapes the handler.
            link.LinkClicked += (_, _) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo("https://www.dalsaren.pt") { UseShellExecute = true });
                }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException)
                {
                    MessageBox.Show(dialog, "Não foi possível abrir o site no navegador.", "EndpointPilot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            layout.Controls.Add(link);
            var close = CreateButton("Fechar", primary: true);
            close.Margin = new Padding(0, 12, 0, 0);
            close.Click += (_, _) => dialog.Close();
            layout.Controls.Add(close);
            dialog.Controls.Add(layout);
            dialog.AcceptButton = close;
            dialog.CancelButton = close;
            // Once layout has measured the content, the height becomes the preferred content
            // height plus vertical padding plus 8, capped at the screen's working area minus 40.
            // Example: preferred 500 and padding 24+24 give 556, unless the working area is
            // shorter than 596.
            dialog.Shown += (_, _) =>
            {
                dialog.ClientSize = new Size(dialog.ClientSize.Width, Math.Min(layout.PreferredSize.Height + dialog.Padding.Vertical + 8, Screen.FromControl(dialog).WorkingArea.Height - 40));
            };
            dialog.ShowDialog(this);
        }
        finally
        {
            dialog?.Dispose();
        }
    }

    /// <summary>
    /// Modal settings dialog. The quality, minimize, startup and auto-update choices are written to
    /// settings only when save is pressed. The password and unattended-access buttons open their
    /// own dialogs, whose changes are saved right away whether this dialog is later saved or
    /// cancelled.
    /// </summary>
    private void ShowSettingsDialog()
    {
        // The tuple order fixes the combo box order: index 0 is Quality, 1 is Balanced and 2 is
        // Speed. Index 1 is the fallback used in several places below.
        var presets = new[]
        {
            (StreamingQualityPreset.Quality, "Priorizar qualidade", "Imagem mais nítida; pode consumir mais dados e processamento."),
            (StreamingQualityPreset.Balanced, "Equilibrado", "Equilibra nitidez, fluidez e consumo da ligação."),
            (StreamingQualityPreset.Speed, "Priorizar velocidade", "Reduz a resolução e o tráfego para uma resposta mais rápida.")
        };
        using var dialog = new Form
        {
            Text = "Definições | EndpointPilot",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(520, 800),
            Padding = new Padding(28, 24, 28, 24)
        };
        try
        {
            FitDialogToContent(dialog);
            var layout = CreateVerticalContent();
            layout.Dock = DockStyle.Fill;
            layout.Controls.Add(CreateLabel("Definições", 20, Ink, bold: true));
            var description = CreateLabel("Personalize o comportamento das sessões de suporte.", 10, Muted, bold: false);
            description.Margin = new Padding(0, 0, 0, 18);
            layout.Controls.Add(description);
            layout.Controls.Add(CreateCaption("QUALIDADE DA TRANSMISSÃO"));
            var qualitySelector = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10F),
                Margin = new Padding(0, 0, 0, 8)
            };
            qualitySelector.Items.AddRange(presets.Select(preset => preset.Item2).ToArray());
            // FindIndex returns -1 when the normalized stored preset is not in the table, and the
            // selector then falls back to Balanced.
            var selectedPresetIndex = Array.FindIndex(presets, preset => preset.Item1 == _settings.NormalizedQualityPreset);
            qualitySelector.SelectedIndex = selectedPresetIndex >= 0 ? selectedPresetIndex : 1;
            layout.Controls.Add(qualitySelector);
            var qualityDescription = CreateLabel(string.Empty, 9.5F, Muted, bold: false);
            qualityDescription.Margin = new Padding(0, 0, 0, 18);
            // Shows the description for the selected preset, using Balanced when nothing is
            // selected (index -1).
            void UpdateQualityDescription()
            {
                var selected = presets[qualitySelector.SelectedIndex < 0 ? 1 : qualitySelector.SelectedIndex];
                qualityDescription.Text = selected.Item3;
            }
            qualitySelector.SelectedIndexChanged += (_, _) => UpdateQualityDescription();
            // Called once directly because SelectedIndex was set before this handler was attached,
            // so no change event ran for the initial value.
            UpdateQualityDescription();
            layout.Controls.Add(qualityDescription);
            layout.Controls.Add(CreateCaption("COMPORTAMENTO"));
            var minimizeHostCheckBox = new CheckBox
            {
                Text = "Minimizar a janela do anfitrião ao iniciar uma sessão",
                AutoSize = true,
                Checked = _settings.MinimizeHostWindowWhenConnected,
                ForeColor = Color.FromArgb(30, 41, 59),
                Margin = new Padding(0, 0, 0, 18)
            };
            layout.Controls.Add(minimizeHostCheckBox);
            var startWithWindowsCheckBox = new CheckBox
            {
                Text = "Iniciar o EndpointPilot ao iniciar sessão no Windows",
                AutoSize = true,
                Checked = _settings.StartWithWindows,
                ForeColor = Color.FromArgb(30, 41, 59),
                Margin = new Padding(0, 0, 0, 18)
            };
            layout.Controls.Add(startWithWindowsCheckBox);
            var autoUpdateCheckBox = new CheckBox
            {
                Text = "Descarregar e instalar atualizações automaticamente ao iniciar com o Windows",
                AutoSize = true,
                Checked = _settings.AutoUpdateOnStartup,
                ForeColor = Color.FromArgb(30, 41, 59),
                Margin = new Padding(0, 0, 0, 18)
            };
            layout.Controls.Add(autoUpdateCheckBox);
            layout.Controls.Add(CreateCaption("SEGURANÇA"));
            var passwordStatusLabel = CreateLabel(string.Empty, 9.5F, Muted, bold: false);
            passwordStatusLabel.Margin = new Padding(0, 0, 0, 8);
            var passwordSettingsButton = CreateButton(string.Empty, primary: false);
            // Sets the label and button text from the current HasAppPassword value. It runs at
            // startup and again after the password dialog reports a change.
            void UpdatePasswordSettings()
            {
                passwordStatusLabel.Text = _settings.HasAppPassword
                    ? "Os ficheiros protegidos já pedem senha. A senha fica guardada apenas como verificador cifrado localmente."
                    : "Ainda não existe senha de acesso. Crie uma senha para proteger a abertura e os ficheiros confidenciais da aplicação.";
                passwordSettingsButton.Text = _settings.HasAppPassword ? "Alterar senha de acesso…" : "Criar senha de acesso…";
            }
            passwordSettingsButton.Click += (_, _) =>
            {
                // Save writes the whole settings object, but the choices still pending in this
                // dialog are not yet assigned to it, so only the password change is stored here.
                if (ShowPasswordDialog(dialog))
                {
                    _settings.Save();
                    UpdatePasswordSettings();
                }
            };
            UpdatePasswordSettings();
            layout.Controls.Add(passwordStatusLabel);
            layout.Controls.Add(passwordSettingsButton);
            var unattendedCaption = CreateCaption("ACESSO SEM SUPERVISÃO");
            unattendedCaption.Margin = new Padding(0, 18, 0, 6);
            layout.Controls.Add(unattendedCaption);
            var unattendedStatusLabel = CreateLabel(string.Empty, 9.5F, Muted, bold: false);
            unattendedStatusLabel.Margin = new Padding(0, 0, 0, 8);
            var unattendedButton = CreateButton(string.Empty, primary: false);
            void UpdateUnattendedSettings()
            {
                unattendedStatusLabel.Text = _settings.UnattendedAccessEnabled
                    ? "Ativo. Pode ligar-se sem aceitar o pedido: o código de acesso e a senha são a autorização. A senha fica guardada apenas como verificador cifrado localmente."
                    : "Inativo. Para receber ligações sem supervisão, defina uma senha forte. Terá de a introduzir a cada ligação.";
                unattendedButton.Text = _settings.UnattendedAccessEnabled
                    ? "Alterar senha de acesso…"
                    : "Ativar acesso sem supervisão…";
            }
            unattendedButton.Click += (_, _) =>
            {
                // ShowUnattendedAccessDialog has already saved, so only the status text and button
                // label are refreshed here.
                if (ShowUnattendedAccessDialog(dialog))
                    UpdateUnattendedSettings();
            };
            UpdateUnattendedSettings();
            layout.Controls.Add(unattendedStatusLabel);
            layout.Controls.Add(unattendedButton);

            var saveButton = CreateButton("Guardar definições", primary: true);
            saveButton.Click += (_, _) =>
            {
                _settings.QualityPreset = presets[qualitySelector.SelectedIndex].Item1;
                _settings.MinimizeHostWindowWhenConnected = minimizeHostCheckBox.Checked;
                _settings.AutoUpdateOnStartup = autoUpdateCheckBox.Checked;
                // The Windows startup preference is applied before StartWithWindows is stored. If
                // applying it throws, StartWithWindows is unchanged, nothing is saved and the
                // dialog stays open, while quality, minimize and auto-update are already assigned
                // in memory.
                try
                {
                    ApplyStartupPreference(startWithWindowsCheckBox.Checked);
                    _settings.StartWithWindows = startWithWindowsCheckBox.Checked;
                    _settings.Save();
                    dialog.Close();
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
                {
                    MessageBox.Show(dialog, "Não foi possível atualizar o início automático do Windows: " + error.Message, "EndpointPilot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            layout.Controls.Add(saveButton);
            var cancelButton = CreateButton("Cancelar", primary: false);
            cancelButton.Click += (_, _) => dialog.Close();
            layout.Controls.Add(cancelButton);
            dialog.AcceptButton = saveButton;
            dialog.CancelButton = cancelButton;
            dialog.Controls.Add(layout);
            dialog.ShowDialog(this);
        }
        finally
        {
            dialog?.Dispose();
        }
    }

    /// <summary>
    /// Topmost consent prompt shown to the host when a device asks to connect. It returns Declined
    /// unless one of the two allow buttons is pressed, so closing the window any other way also
    /// declines.
    /// </summary>
    private HostConsent ShowConsentDialog(string remoteAddress)
    {
        var consent = HostConsent.Declined;
        using var dialog = new Form
        {
            Text = "EndpointPilot | Pedido de ligação",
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
        try
        {
            FitDialogToContent(dialog);
            var layout = CreateVerticalContent();
            layout.Dock = DockStyle.Fill;
            layout.Controls.Add(CreateLabel("Autorizar ligação?", 18F, Ink, bold: true));
            layout.Controls.Add(CreateCaption("DISPOSITIVO QUE SOLICITA A LIGAÇÃO"));
            // The remote address is drawn in a monospaced bold font on a tinted background so it
            // stands apart from the explanatory text.
            var addressLabel = CreateLabel(remoteAddress, 13F, Color.FromArgb(29, 78, 216), bold: true);
            addressLabel.Font = new Font("Consolas", 13F, FontStyle.Bold);
            addressLabel.BackColor = Color.FromArgb(239, 246, 255);
            addressLabel.Padding = new Padding(12, 8, 12, 8);
            addressLabel.Margin = new Padding(0, 0, 0, 16);
            addressLabel.Tag = "fixed";
            layout.Controls.Add(addressLabel);
            layout.Controls.Add(CreateLabel("Este dispositivo pede para ver a sua tela. O nome exibido não é verificado; confirme a identidade por outro canal antes de aceitar. Com o controlo, quem estiver ligado poderá usar o rato e o teclado, abrir programas e alterar ficheiros. Pode terminar a sessão a qualquer momento.", 9.5F, Muted, bold: false));
            var viewControlButton = CreateButton("Permitir visualização e controlo", primary: true);
            var viewOnlyButton = CreateButton("Permitir apenas visualização", primary: false);
            var rejectButton = CreateButton("Recusar", primary: false);
            viewControlButton.Click += (_, _) => { consent = HostConsent.Control; dialog.Close(); };
            viewOnlyButton.Click += (_, _) => { consent = HostConsent.ViewOnly; dialog.Close(); };
            rejectButton.Click += (_, _) => dialog.Close();
            layout.Controls.Add(viewControlButton);
            layout.Controls.Add(viewOnlyButton);
            layout.Controls.Add(rejectButton);
            dialog.Controls.Add(layout);
            dialog.CancelButton = rejectButton;
            // Focus starts on the reject button and there is no AcceptButton, so pressing Enter or
            // Space right away declines the request.
            dialog.ActiveControl = rejectButton;
            dialog.Shown += (_, _) =>
            {
                dialog.ClientSize = new Size(dialog.ClientSize.Width, Math.Min(layout.PreferredSize.Height + dialog.Padding.Vertical + 8, Screen.FromControl(dialog).WorkingArea.Height - 40));
            };
            // Passes no owner when this form is disposed or hidden, so the prompt still opens on
            // its own, centred on the screen.
            dialog.ShowDialog(IsDisposed || !Visible ? null : this);
            return consent;
        }
        finally
        {
            dialog?.Dispose();
        }
    }

    /// <summary>
    /// Relay host and port are fixed in code; only the relay code comes from settings.
    /// </summary>
    private RelayEndpoint GetRelayEndpoint()
        => new("203.0.113.10", 45892, _settings.RelayCode);
    /// <summary>
    /// Decodes a batch of frames on the calling thread, then gives the resulting full image and
    /// region patches to the viewer on the UI thread. The task completes when that UI step has run
    /// or been skipped, and it faults only if decoding threw. Every bitmap that is not passed to
    /// ApplyFrame is disposed on each of these paths.
    /// </summary>
    private Task DisplayFramesAsync(ViewerSession session, IReadOnlyList<byte[]> frames)
    {
        // RunContinuationsAsynchronously keeps code awaiting this task from running inline inside
        // the UI callback that sets the result.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (session.Token.IsCancellationRequested)
        {
            completion.TrySetResult();
            return completion.Task;
        }

        Bitmap? full = null;
        var regions = new List<(Rectangle Area, Bitmap Piece)>();
        try
        {
            foreach (var frame in frames)
            {
                // Array == is a reference comparison, so only the exact VideoGap sentinel instance
                // matches, not an array with the same bytes.
                if (frame == RemoteScreenFrames.VideoGap)
                {
                    // Um batch incompleto quebra o encadeamento dos fotogramas: descarta o que
                    // seguir até o próximo fotograma com chave.
                    session.VideoSynced = false;
                    continue;
                }
                // Within one batch, a later full picture replaces an earlier one, so only the last
                // one is applied, while every region patch is kept in arrival order.
                if (RemoteScreenFrames.TryParseVideo(frame, out var size))
                {
                    var picture = DecodeVideo(session, frame, size);
                    if (picture is null)
                        session.RequestFullFrame(); // ponto de recuperação será enviado em seguida
                    else
                    {
                        // Um fotograma codificado e nunca mostrado é perdido: o próximo depende dele.
                        full?.Dispose();
                        full = picture;
                    }
                }
                else if (RemoteScreenFrames.IsRegion(frame))
                {
                    if (RemoteScreenFrames.TryParseRegion(frame, out var area))
                    {
                        // The region image starts after RegionHeaderSize header bytes. When there
                        // is no full picture in this batch and no viewer, a full frame is
                        // requested so that a complete image will arrive.
                        regions.Add((area, DecodeImage(frame, RemoteScreenFrames.RegionHeaderSize)));
                        if (full is null && session.Viewer is null)
                            session.RequestFullFrame();
                    }
                }
                else
                {
                    // Any frame that is neither video nor a region is decoded as a complete still
                    // image with no header.
                    full?.Dispose();
                    full = DecodeImage(frame, 0);
                }
            }
        }
        catch (Exception error)
        {
            full?.Dispose();
            foreach (var region in regions) region.Piece.Dispose();
            completion.TrySetException(error);
            return completion.Task;
        }

        // The first callback applies the frames and completes the task. The second runs only when
        // the form can no longer take invokes; it then owns disposal and completion.
        RunOnUiThread(() =>
                {
                    // The session may be cancelled or the viewer closed while the callback waits
                    // for the UI thread. In that case the images are disposed instead of shown.
                    if (session.Token.IsCancellationRequested ||
                        session.Viewer is not { IsDisposed: false } viewer)
                    {
                        full?.Dispose();
                        foreach (var region in regions) region.Piece.Dispose();
                        completion.TrySetResult();
                        return;
                    }
                    // full may be null when the batch held only regions. Nothing here disposes
                    // full or the regions after this call.
                    viewer.ApplyFrame(full, regions);
                    completion.TrySetResult();
                },
                () =>
                {
                    full?.Dispose();
                    foreach (var region in regions) region.Piece.Dispose();
                    completion.TrySetResult();
                });
        return completion.Task;
    }

    /// <summary>
    /// Decodes one H.264 frame, keeping the decoder and the VideoSynced flag on the session between
    /// calls. It returns null while waiting for a key frame, when no decoder could be created, or
    /// after a decoding error.
    /// </summary>
    private static Bitmap? DecodeVideo(ViewerSession session, byte[] frame, Size size)
    {
        try
        {
            // The encoded stream starts after the VideoHeaderSize header bytes.
            var encoded = frame.AsSpan(RemoteScreenFrames.VideoHeaderSize);
            if (!session.VideoSynced)
            {
                // Tem de começar num fotograma com chave (SPS + PPS + IDR).
                if (!H264Support.IsKeyFrame(encoded)) return null;
                // Resynchronising at a key frame always starts with a new decoder instead of one
                // that still holds references to lost frames.
                session.VideoDecoder?.Dispose();
                session.VideoDecoder = null;
                session.VideoSynced = true;
            }
            // Created on first use. If TryCreate returns null, this call returns null, the caller
            // requests a full frame, and the next call tries to create it again.
            session.VideoDecoder ??= H264Decoder.TryCreate();
            return session.VideoDecoder?.Decode(encoded, size);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A referência ficou inutilizável: descarta o decoder e procura novo ponto de recuperação.
            session.VideoDecoder?.Dispose();
            // OutOfMemoryException is not caught. Any other failure resets the decoder and sync
            // state, so the next frame must again be a key frame.
            session.VideoDecoder = null;
            session.VideoSynced = false;
            return null;
        }
    }

    /// <summary>
    /// Copies the decoded image into a new Bitmap so the result does not depend on the stream,
    /// which is disposed on return; a GDI+ image loaded from a stream otherwise needs that stream
    /// to stay open.
    /// </summary>
    private static Bitmap DecodeImage(byte[] frame, int offset)
    {
        using var stream = new MemoryStream(frame, offset, frame.Length - offset, writable: false);
        using var decoded = Image.FromStream(stream);
        return new Bitmap(decoded);
    }

    /// <summary>
    /// Opens a non-modal viewer window for the session. Most viewer actions are encoded and queued
    /// on the session's input channel with TryWrite, and the result of TryWrite is not checked.
    /// Clipboard file pastes and dropped files go through the async senders instead.
    /// </summary>
    private RemoteDesktopViewerForm CreateDesktopViewer(ViewerSession session)
    {
        var viewer = new RemoteDesktopViewerForm(
            session.MouseControlAllowed,
            input => session.MouseInputChannel.Writer.TryWrite(input.Encode()),
            text => session.MouseInputChannel.Writer.TryWrite(RemoteTransfer.EncodeClipboardText(text)),
            (files, paste) => SendClipboardFilesAsync(session, files, paste),
            (files, x, y) => SendDroppedFilesAsync(session, files, x, y),
            index => session.MouseInputChannel.Writer.TryWrite(RemoteScreens.EncodeSelect(index)),
            locked => session.MouseInputChannel.Writer.TryWrite(HostMouseBlocker.EncodeLock(locked)),
            session.AudioEnabled,
            enabled =>
            {
                // The session's audio flag is updated before the toggle message is queued, so the
                // session records the viewer's choice even if the write is not accepted.
                session.AudioEnabled = enabled;
                session.MouseInputChannel.Writer.TryWrite(RemoteAudio.EncodeToggle(enabled));
            },
            () => session.MouseInputChannel.Writer.TryWrite(RemoteTransfer.EncodeClipboardTextRequest()),
            () => session.MouseInputChannel.Writer.TryWrite(SecureDesktop.EncodeSecureAttention())
        )
        {
            SessionName = session.DisplayName
        };
        viewer.SetScreens(session.ScreenCount, session.SelectedScreen);
        // Only an address that parses as a relay endpoint gets a thumbnail code; for any other
        // address no thumbnail is saved on close.
        var thumbnailCode = RelayEndpoint.TryCreate(session.Address, out var endpoint) ? endpoint.Code : null;
        viewer.FormClosing += (_, _) =>
        {
            // On closing, the frame still shown is stored as that code's thumbnail, and the
            // recent-connections list is refreshed only while the main form is not disposed.
            if (thumbnailCode is not null && viewer.CurrentFrame is { } frame)
            {
                ThumbnailStore.Save(thumbnailCode, frame);
                if (!IsDisposed)
                    RefreshRecentConnections();
            }
        };
        viewer.FormClosed += (_, _) =>
        {
            // Clears the session's viewer only if it still points to this window, so a newer
            // viewer is not detached. The session is cancelled in either case, and
            // DisplayFramesAsync then skips and disposes any frames still waiting.
            if (ReferenceEquals(session.Viewer, viewer))
                session.Viewer = null;
            session.Cancel();
        };
        // Show opens the window without blocking, and Activate brings it to the foreground before
        // it is returned.
        viewer.Show();
        viewer.Activate();
        return viewer;
    }
}
