/*
 * Runs the host side of screen sharing, sends one-off commands to contacts, routes messages that
 * arrive on viewer sessions, and applies the direct-connection network setup. StartHostAsync loops
 * over RunHostSessionAsync until the form closes. Each run stores a fresh cancellation source in
 * _hostCancellation, which StopHost cancels. The session service reports session changes through
 * SetHostSession, which swaps the cards panel for the session panel on the UI thread, starts the
 * duration timer and may minimize the window. RequestContactCommandAsync reads a command from
 * ShowCommandInputDialog, sends it through the session service and shows ShowCommandResultDialog.
 * The _contactRequestActive flag allows only one such request at a time. Contacts and recent
 * connections are matched to open sessions through FindViewerSession.
 */
namespace EndpointPilot;

public partial class Form1 : Form
{
    private async Task RequestContactCommandAsync(UserContact contact)
    {
        // A contact whose stored code does not parse is skipped silently, with no status and no
        // dialog.
        if (!RelayEndpoint.TryCreate(contact.Code, out var relay))
        {
            return;
        }

        // The busy flag covers every contact, not only this one, so a pending request to any
        // contact blocks a new one.
        if (FindViewerSession(relay.Code) is not null || _contactRequestActive)
        {
            SetStatus(Loc.T("Termine a ligação a este contacto antes de executar um comando."));
            return;
        }

        var command = ShowCommandInputDialog(contact.Name);
        if (command is null)
        {
            return;                 // cancelado: não há nada a enviar
        }

        // The flag is set only after a command was accepted, so cancelling the input dialog never
        // leaves it set.
        _contactRequestActive = true;
        _remoteAddressTextBox.Text = relay.Code;
        // The five-minute limit covers the whole wait, including consent and any
        // unattended-password prompt. When it expires, OperationCanceledException is caught below
        // and reported as no response.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try
        {
            SetStatus(Loc.F("A aguardar resposta de {0}…", contact.Name));
            var result = await _sessionService.RequestRemoteCommandAsync(relay.Code, command,
                RequestUnattendedPasswordAsync, SetStatus, cancellation.Token);
            // Declined only updates the status. Failed, TimedOut and every other outcome also open
            // the result dialog; the default branch treats the outcome as completed.
            switch (result.Outcome)
            {
                case RemoteCommandOutcome.Declined:
                    SetStatus(Loc.F("{0} recusou o pedido.", contact.Name));
                    break;
                case RemoteCommandOutcome.Failed:
                    SetStatus(Loc.F("Não foi possível executar o comando em {0}.", contact.Name));
                    ShowCommandResultDialog(contact.Name, command, result);
                    break;
                case RemoteCommandOutcome.TimedOut:
                    SetStatus(Loc.F("O comando em {0} demorou demasiado e foi terminado.", contact.Name));
                    ShowCommandResultDialog(contact.Name, command, result);
                    break;
                default:
                    SetStatus(Loc.F("Comando concluído em {0}.", contact.Name));
                    ShowCommandResultDialog(contact.Name, command, result);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus(Loc.F("{0} não respondeu. Pedido cancelado.", contact.Name));
        }
        catch (HostUnavailableException exception)
        {
            SetStatus(exception.Message);
        }
        catch (IOException)
        {
            SetStatus(Loc.F("{0} fechou a ligação. Confirme que ambos têm a versão mais recente.", contact.Name));
        }
        catch (Exception exception)
        {
            // Only this catch-all branch logs; the expected failures above only set a status.
            LogError(exception);
            SetStatus(Loc.F("Não foi possível executar o comando em {0}. Tente novamente.", contact.Name));
        }
        finally
        {
            // Runs on every path, including exceptions, so the busy flag is always cleared. The
            // presence refresh is started in the background and is not awaited.
            _contactRequestActive = false;
            BackgroundTask.Forget(RefreshPresenceAfterSessionAsync(relay.Code), nameof(RefreshPresenceAfterSessionAsync));
        }
    }

    // Diálogo para escrever o comando (uma linha). Recusa texto vazio, com quebras de
    // linha ou demasiado longo. Devolve null se o operador cancelar.
    private string? ShowCommandInputDialog(string contactName)
    {
        // Stays null unless the execute handler accepts the text. Closing by Cancel, Escape or the
        // title bar therefore returns null.
        string? command = null;
        using var dialog = new Form
        {
            Text = Loc.T("Executar comando | EndpointPilot"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(520, 100),
            Padding = new Padding(28, 24, 28, 24)
        };
        FitDialogToContent(dialog);

        var contentPanel = CreateVerticalContent();
        contentPanel.Dock = DockStyle.Fill;
        contentPanel.Controls.Add(CreateLabel(Loc.T("Executar comando"), 18, Ink, true));

        var subtitle = CreateLabel(
            Loc.F("O comando é executado no computador de {0}, só depois de ser autorizado. Termina ao fim de 60 segundos.", contactName),
            9.5f, Muted, false);
        subtitle.Margin = new Padding(0, 0, 0, 16);
        contentPanel.Controls.Add(subtitle);

        contentPanel.Controls.Add(CreateCaption(Loc.T("COMANDO")));
        // MaxLength matches the 2000-character limit in the warning, but IsValidRemoteCommand on
        // the trimmed text makes the final decision.
        var commandTextBox = new TextBox
        {
            Font = new Font("Consolas", 10),
            Height = 34,
            MaxLength = 2000,
            AccessibleName = Loc.T("Comando"),
            Margin = new Padding(0, 0, 0, 18)
        };
        contentPanel.Controls.Add(commandTextBox);

        var executeButton = CreateButton(Loc.T("Executar"), true);
        var cancelButton = CreateButton(Loc.T("Cancelar"), false);
        executeButton.Click += (_, _) =>
        {
            var typed = commandTextBox.Text.Trim();
            if (!RemoteSessionService.IsValidRemoteCommand(typed))
            {
                MessageBox.Show(dialog,
                    Loc.T("Introduza um comando de uma só linha, com no máximo 2000 caracteres."),
                    Loc.T("Comando inválido"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                commandTextBox.Focus();
                return;
            }
            command = typed;
            dialog.Close();
        };
        cancelButton.Click += (_, _) => dialog.Close();
        contentPanel.Controls.Add(executeButton);
        contentPanel.Controls.Add(cancelButton);

        dialog.Controls.Add(contentPanel);
        dialog.AcceptButton = executeButton;
        dialog.CancelButton = cancelButton;
        dialog.Shown += (_, _) => commandTextBox.Focus();
        // With the main form disposed or hidden, the dialog is shown without an owner instead of
        // being parented to an unusable form.
        dialog.ShowDialog(IsDisposed || !Visible ? null : this);
        return command;
    }

    // Apresenta a saída e o resultado do comando numa janela própria.
    private void ShowCommandResultDialog(string contactName, string command, RemoteCommandResult result)
    {
        using var dialog = new Form
        {
            Text = Loc.F("Resultado do comando | {0}", contactName),
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            BackColor = Color.White,
            Font = Font,
            ClientSize = new Size(640, 480),
            MinimumSize = new Size(420, 320),
            Padding = new Padding(24)
        };

        // Auto-scaling against the baseline DPI lets the 640 by 480 layout grow on high-DPI
        // screens.
        dialog.AutoScaleDimensions = new SizeF(LayoutBaselineDpi, LayoutBaselineDpi);
        dialog.AutoScaleMode = AutoScaleMode.Dpi;

        // The exit code matters only for outcomes other than TimedOut and Failed. For example,
        // exit code 1 gives "completed with errors" and exit code 0 gives "completed".
        var outcomeText = result.Outcome switch
        {
            RemoteCommandOutcome.TimedOut => Loc.T("Demorou demasiado e foi terminado."),
            RemoteCommandOutcome.Failed => Loc.T("Não foi possível executar o comando."),
            _ => result.ExitCode == 0 ? Loc.T("Concluído.") : Loc.T("Concluído com erros.")
        };

        var closeButton = CreateButton(Loc.T("Fechar"), true);
        closeButton.Dock = DockStyle.Bottom;
        closeButton.Click += (_, _) => dialog.Close();

        var outputTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = new Font("Consolas", 10),
            BackColor = Color.FromArgb(248, 250, 252),
            Text = result.Output.Length == 0
                ? Loc.T("(sem saída)")
                // O TextBox multilinha espera CRLF.
                : result.Output.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            AccessibleName = Loc.T("Saída do comando")
        };
        // Puts the caret at the start with nothing selected, so the output is not shown fully
        // highlighted.
        outputTextBox.Select(0, 0);

        var summaryPanel = CreateVerticalContent();
        summaryPanel.Dock = DockStyle.Top;
        var commandLabel = CreateLabel("> " + command, 10, Ink, true);
        // The command is shown as typed: "&&" stays "&&", not a mnemonic.
        commandLabel.UseMnemonic = false;
        summaryPanel.Controls.Add(commandLabel);
        summaryPanel.Controls.Add(CreateLabel(outcomeText, 9.5f, Muted, false));

        // Ordem de docking: o que é preenchido chega primeiro; o resto encaixa por fora.
        dialog.Controls.Add(outputTextBox);
        dialog.Controls.Add(summaryPanel);
        dialog.Controls.Add(closeButton);
        dialog.AcceptButton = closeButton;
        dialog.CancelButton = closeButton;
        dialog.ShowDialog(IsDisposed || !Visible ? null : this);
    }

    /// <summary>
    /// Checks message kinds in a fixed order, and the first match consumes the message. Audio and
    /// downloads are handled on the calling thread. Clipboard text, screen info and listings are
    /// applied on the UI thread. A message that matches nothing and does not parse as a listing is
    /// dropped.
    /// </summary>
    private void HandleRemoteMessage(ViewerSession session, byte[] message)
    {
        if (RemoteAudio.IsMessage(message))
        {
            session.Audio.Handle(message);
            return;
        }

        if (RemoteTransfer.IsHostClipboardText(message))
        {
            // Leitura por instantâneo: o SetText do viewer pode reentrar no bombeio
            // de mensagens do Windows.
            var hostText = RemoteTransfer.DecodeHostClipboardText(message);
            // The text is decoded before the UI call, so the queued action captures only the
            // string, not the message buffer.
            RunOnUiThread(() => session.Viewer?.ApplyHostClipboardText(hostText), null);
            return;
        }

        if (RemoteScreens.TryParseInfo(message, out var screenCount, out var selectedScreen))
        {
            RunOnUiThread(() =>
            {
                // The session fields and the open viewer, if any, are updated together in one
                // UI-thread step.
                session.ScreenCount = screenCount;
                session.SelectedScreen = selectedScreen;
                session.Viewer?.SetScreens(screenCount, selectedScreen);
            }, null);
            return;
        }

        if (RemoteTransfer.IsHostClipboardFiles(message))
        {
            var manifest = RemoteTransfer.DecodeHostClipboardFiles(message);
            if (manifest.UnsupportedVersion)
            {
                // Com versões diferentes, os campos seguintes não podem ser interpretados:
                // nunca se aplica uma lista incompleta como se fosse a inteira.
                SetStatus(Loc.T("O anfitrião enviou uma lista de ficheiros numa versão incompatível. Atualize o EndpointPilot nos dois computadores."));
            }
            else
            {
                // Receiving the files runs in the background without being awaited, so this
                // handler returns at once.
                BackgroundTask.Forget(ReceiveHostClipboardFilesAsync(session, manifest), nameof(ReceiveHostClipboardFilesAsync));
            }
            return;
        }

        if (RemoteDownload.IsDownloadMessage(message))
        {
            session.HandleDownloadMessage(message);
            return;
        }

        // Listing is the fallback: anything not claimed above is tried as a listing, and null
        // means the message is unrecognised.
        var listing = RemoteFileBrowser.ParseListing(message);
        if (listing is null)
        {
            return;
        }

        RunOnUiThread(() => session.FileTransfer?.ShowRemoteListing(listing), null);
    }

    private async Task UseRecentConnectionAsync(RecentConnection connection)
    {
        // Incoming entries and entries without a code cannot be reconnected from here.
        if (!connection.Outgoing || string.IsNullOrEmpty(connection.Code))
        {
            return;
        }

        // If a session to this code is already open, it is brought forward instead of opening a
        // second connection.
        var existingSession = FindViewerSession(connection.Code);
        if (existingSession is not null)
        {
            ActivateViewerSession(existingSession);
            return;
        }

        _remoteAddressTextBox.Text = connection.Code;
        await ToggleViewerAsync(false);
    }

    private void RecordOutgoingConnection(ViewerSession session, string hostName)
    {
        // Mutações na thread da UI.
        RunOnUiThread(() =>
        {
            // The host name is applied to the session even when the address does not parse. Only
            // the recent-connections entry depends on a valid endpoint.
            session.HostName = hostName;
            if (session.Viewer is not null)
            {
                session.Viewer.SessionName = session.DisplayName;
            }

            if (!RelayEndpoint.TryCreate(session.Address, out var endpoint))
            {
                return;
            }

            // An empty or blank host name is stored under the generic "remote computer" label. The
            // code saved is the normalized endpoint code.
            _settings.AddRecentConnection(new RecentConnection
            {
                Name = string.IsNullOrWhiteSpace(hostName) ? Loc.T("Computador remoto") : hostName,
                Code = endpoint.Code,
                Outgoing = true,
                TimeUtc = DateTime.UtcNow
            });
            RefreshRecentConnections();
        }, null);
    }

    private Control BuildHostContent()
    {
        var host = CreateVerticalContent();
        host.Controls.Add(CreateCaption(Loc.T("CÓDIGO DE ACESSO DESTE COMPUTADOR")));

        _accessCodeLabel.Text = _settings.RelayCode;
        _accessCodeLabel.AutoSize = true;
        _accessCodeLabel.Font = new Font("Consolas", 13, FontStyle.Bold);
        _accessCodeLabel.ForeColor = Color.FromArgb(29, 78, 216);
        _accessCodeLabel.BackColor = Color.FromArgb(239, 246, 255);
        _accessCodeLabel.Padding = new Padding(12, 8, 12, 8);
        _accessCodeLabel.Margin = new Padding(0, 0, 0, 18);
        _accessCodeLabel.Tag = "fixed";
        _accessCodeLabel.Cursor = Cursors.Hand;
        _accessCodeLabel.Click += (_, _) =>
        {
            // Copies the relay code read from the settings at click time, not the label text set
            // when the panel was built.
            Clipboard.SetText(_settings.RelayCode);
            SetStatus(Loc.T("Código copiado."));
        };
        _toolTip.SetToolTip(_accessCodeLabel, Loc.T("Clique para copiar"));
        host.Controls.Add(_accessCodeLabel);

        host.Controls.Add(CreateLabel(Loc.T("Confirme quem pede acesso antes de aceitar."), 9.5f, Muted, false));

        // This is the same _hostButton that BuildSessionPanel places on the session panel, so the
        // button ends the current host session.
        _hostButton.Click += (_, _) => StopHost();
        return host;
    }

    private void BuildSessionPanel()
    {
        _sessionPanel.Dock = DockStyle.Fill;
        _sessionPanel.Padding = new Padding(8, 8, 8, 8);
        // Hidden until SetHostSession receives a session and swaps it with _cardsPanel.
        _sessionPanel.Visible = false;

        var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(40, 32, 40, 32) };
        _sessionPanel.Controls.Add(card);

        var content = CreateVerticalContent();
        var activeBadge = CreateLabel(Loc.T("●  SESSÃO ATIVA"), 9f, Color.FromArgb(21, 128, 61), true);
        activeBadge.BackColor = Color.FromArgb(220, 252, 231);
        activeBadge.Padding = new Padding(12, 6, 12, 6);
        activeBadge.Margin = new Padding(0, 0, 0, 14);
        activeBadge.Tag = "fixed";

        content.Controls.Add(activeBadge);
        content.Controls.Add(CreateLabel(Loc.T("Sessão de suporte em curso"), 22, Ink, true));
        content.Controls.Add(CreateLabel(Loc.T("O seu ecrã está a ser partilhado."), 10.5f, Muted, false));
        content.Controls.Add(CreateCaption(Loc.T("DISPOSITIVO LIGADO")));
        StyleSessionValue(_sessionDeviceLabel, "Consolas", 14);
        content.Controls.Add(_sessionDeviceLabel);
        content.Controls.Add(CreateCaption(Loc.T("PERMISSÕES")));
        StyleSessionValue(_sessionPermissionLabel, "Segoe UI", 12);
        content.Controls.Add(_sessionPermissionLabel);
        content.Controls.Add(CreateCaption(Loc.T("INÍCIO DA SESSÃO")));
        StyleSessionValue(_sessionStartLabel, "Segoe UI", 12);
        content.Controls.Add(_sessionStartLabel);
        content.Controls.Add(CreateCaption(Loc.T("DURAÇÃO")));
        StyleSessionValue(_sessionDurationLabel, "Consolas", 32);
        content.Controls.Add(_sessionDurationLabel);
        StyleDangerButton(_hostButton);
        content.Controls.Add(_hostButton);

        card.Controls.Add(content);
    }

    private static void StyleSessionValue(Label label, string fontFamily, float fontSize)
    {
        label.AutoSize = true;
        // A maximum width of 700 with a height of 0 makes auto-sized labels wrap at 700 pixels
        // instead of growing wider.
        label.MaximumSize = new Size(700, 0);
        label.Font = new Font(fontFamily, fontSize, FontStyle.Bold);
        label.ForeColor = Ink;
        label.Margin = new Padding(0, 0, 0, 20);
    }

    private Control BuildViewerContent()
    {
        var viewer = CreateVerticalContent();
        viewer.Controls.Add(CreateCaption(Loc.T("CÓDIGO DE ACESSO")));
        _remoteAddressTextBox.PlaceholderText = Loc.T("Ex.: K7M2Q9XA4B");
        _remoteAddressTextBox.CharacterCasing = CharacterCasing.Upper;
        // Matches the 32-character upper limit for access codes; the box also converts typed text
        // to upper case.
        _remoteAddressTextBox.MaxLength = 32;
        viewer.Controls.Add(CreateInput(_remoteAddressTextBox, new Font("Segoe UI", 13f), Color.White, new Padding(0, 0, 0, 18)));

        _viewerButton.Click += async (_, _) => await ToggleViewerAsync(false);
        // The button state is recalculated on every text change.
        _remoteAddressTextBox.TextChanged += (_, _) => UpdateViewerButton();
        viewer.Controls.Add(_viewerButton);
        return viewer;
    }

    private void SetHostSession(HostSessionInfo? session)
    {
        // Este callback corre na thread do serviço; os controlos só podem ser
        // alterados na thread da UI.
        RunOnUiThread(() =>
        {
            // The field is assigned on the UI thread, so UpdateSessionDuration, which reads it
            // from the timer, sees the same value the panel shows.
            _hostSession = session;
            // Mantém o computador acessível enquanto há alguém a ver o ecrã
            RemoteSessionService.KeepHostAwake(session is not null);

            if (session is null)
            {
                _sessionTimer.Stop();
                _sessionPanel.Visible = false;
                _cardsPanel.Visible = true;
                UpdateMainTitle();

                // A janela volta a aparecer quando não resta nenhuma sessão ativa
                if (_hostWindowMinimizedForSession)
                {
                    _hostWindowMinimizedForSession = false;
                    // The window is restored only if this code minimized it and it is still
                    // minimized. If the user restored it during the session, its state is left
                    // alone.
                    if (WindowState == FormWindowState.Minimized)
                    {
                        WindowState = _hostWindowStateBeforeSession;
                    }
                }
                return;
            }

            _sessionDeviceLabel.Text = session.RemoteAddress;
            _sessionPermissionLabel.Text = session.ControlAllowed
                ? Loc.T("Visualização, rato e teclado")
                : Loc.T("Somente visualização");
            // Uses a fixed day/month/year pattern regardless of the current culture.
            _sessionStartLabel.Text = session.StartedAt.ToString("dd/MM/yyyy HH:mm:ss");
            UpdateSessionDuration();

            _cardsPanel.Visible = false;
            _sessionPanel.Visible = true;
            Text = Loc.F(session.Direct ? "EndpointPilot | Sessão ativa com {0} [Ligação direta]" : "EndpointPilot | Sessão ativa com {0}", session.RemoteAddress);
            _sessionTimer.Start();

            // Evita que a janela esteja sempre por cima do ecrã partilhado
            if (_settings.MinimizeHostWindowWhenConnected
                && _viewerSessions.All(i => i.Viewer is null)
                && !_isClosing
                && WindowState != FormWindowState.Minimized)
            {
                _hostWindowStateBeforeSession = WindowState;
                _hostWindowMinimizedForSession = true;
                WindowState = FormWindowState.Minimized;
            }
        }, null);
    }

    private void UpdateSessionDuration()
    {
        var session = _hostSession;
        if (session is not null)
        {
            var duration = DateTime.Now - session.StartedAt;
            // Hours come from TotalHours, so sessions longer than a day keep counting. For
            // example, 26 h 5 min 9 s shows as 26:05:09.
            _sessionDurationLabel.Text = $@"{(int)duration.TotalHours:00}:{duration:mm\:ss}";
        }
    }

    // Aplica a ligação direta: regra da Firewall (no arranque pede confirmação ao
    // administrador quando falta) e mapeamento da porta no router por UPnP.
    private async Task ApplyDirectNetworkAsync(bool allowFirewallPrompt)
    {
        // Both settings are read once, so one run uses a consistent pair even if the settings
        // change during the awaits.
        var enabled = _settings.DirectConnectionEnabled;
        var port = _settings.DirectConnectionPort;
        try
        {
            // With prompting allowed, Apply is called to set the rule. At startup the code only
            // checks for the rule: a missing rule while enabled counts as Failed, and a disabled
            // connection stays Unchanged.
            var firewall = FirewallResult.Unchanged;
            if (allowFirewallPrompt)
            {
                firewall = await Task.Run(() => FirewallAccess.Apply(enabled, port));
            }
            else if (enabled && !await Task.Run(() => FirewallAccess.IsConfigured(port)))
            {
                // Sem UAC no arranque: sem regra, a ligação direta não avança.
                firewall = FirewallResult.Failed;
            }

            // UPnP is applied whether or not the direct connection is enabled, with the flag
            // passed through. The resulting external port is handed to DirectConnection.
            var externalPort = await UpnpPortMapper.ApplyAsync(enabled, port);
            DirectConnection.SetExternalPort(externalPort);

            // No status is shown while closing or when the direct connection is off.
            if (_isClosing || !enabled)
            {
                return;
            }

            // A firewall failure takes priority over the UPnP result. Otherwise, a positive
            // external port that differs from the requested one means the router chose another
            // port (for example, 5000 requested and 5001 returned). Zero or less means no mapping.
            if (firewall == FirewallResult.Failed)
            {
                SetStatus(allowFirewallPrompt
                    ? Loc.T("Não foi possível criar a regra da Firewall para a ligação direta.")
                    : Loc.T("A regra da Firewall para a ligação direta não existe. Guarde as definições para a criar."));
            }
            else if (externalPort == port)
            {
                SetStatus(Loc.F("Ligação direta pronta: porta {0} aberta no router (UPnP).", port));
            }
            else if (externalPort > 0)
            {
                SetStatus(Loc.F("Ligação direta pronta: porta {0} ocupada no router, usada a porta {1} (UPnP).", port, externalPort));
            }
            else
            {
                SetStatus(Loc.F("Ligação direta ativa na porta {0}; o router não permitiu abrir a porta (UPnP), pelo que pode ser preciso redirecioná-la manualmente.", port));
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every failure except out-of-memory is logged and swallowed, with no status shown.
            LogError(exception);
        }
    }

    private void StopHost()
    {
        if (_hostCancellation is null)
        {
            SetStatus(Loc.T("A partilha não está ativa."));
            return;
        }

        // Cancelling ends only the current run. StartHostAsync then waits and starts listening
        // again, so sharing resumes after the delay.
        _hostCancellation.Cancel();
        SetStatus(Loc.T("A terminar a sessão…"));
    }

    private async Task StartHostAsync()
    {
        // O loop vive o tempo todo em que a aplicação estiver aberta, para que a partilha
        // volte a ficar disponível sem reabrir nada após cada sessão.
        while (!_isClosing)
        {
            // Depois de uma ligação que terminou por falha ou cancelamento espera 2s antes
            // de reconectar; 15s quando falhou o aperto de chaves.
            var failed = await RunHostSessionAsync();
            if (_isClosing)
            {
                return;
            }

            // The delay is 15 s after a key-exchange or identity failure, 2 s after any other
            // failure or a cancellation, and 250 ms after a normal end. The flag is reset so the
            // long delay applies once per failure.
            var delay = _keyExchangeFailed
                ? TimeSpan.FromSeconds(15)
                : failed ? TimeSpan.FromSeconds(2) : TimeSpan.FromMilliseconds(250);
            _keyExchangeFailed = false;
            await Task.Delay(delay);
        }
    }

    // Uma ligação de partilha completa. Devolve true quando a ligação terminou por falha
    // ou cancelamento, false quando terminou normalmente.
    private async Task<bool> RunHostSessionAsync()
    {
        // Each run gets its own cancellation source, which becomes the one StopHost cancels.
        var cancellation = new CancellationTokenSource();
        _hostCancellation = cancellation;
        var failed = false;

        try
        {
            await _sessionService.RunHostAsync(
                _settings.StreamingQuality,
                AskConsentAsync,
                AskActionConsentAsync,
                PlanForcedUpdateAsync,
                () => _settings.UnattendedAccessEnabled,        // avaliado a cada sessão, não só na escuta
                password => _settings.VerifyUnattendedPassword(password),
            SetHostSession,
            SetStatus,
                GetRelayEndpoint(),
                cancellation.Token,
                multiSession: false,
                directPort: _settings.DirectConnectionEnabled ? _settings.DirectConnectionPort : 0);
        }
        catch (OperationCanceledException)
        {
            // Cancelamento esperado: não regista erro.
            failed = true;
            // Cancellation still counts as failed, so the next run waits 2 s.
            SetStatus(Loc.T("Sessão terminada."));
        }
        catch (HostIdentityUnavailableException exception)
        {
            // A identidade não pôde ser criada nem gravada: repetir a ligação a cada
            // 2 segundos só geraria erros e avisos sem hipótese de sucesso.
            failed = true;
            _keyExchangeFailed = true;
            LogError(exception);
            SetStatus(Loc.T("A identidade segura deste computador não está disponível. A partilha foi desativada."));
            // The warning dialog is shown only once while the app runs. The log entry and status
            // are repeated on every retry, which happens every 15 s.
            if (!_identityWarningShown)
            {
                _identityWarningShown = true;
                RunOnUiThread(() => MessageBox.Show(this,
                    Loc.F("Não foi possível carregar nem criar a identidade segura deste computador em:\r\n{0}\r\n\r\nO ficheiro pode estar corrompido, pertencer a outro utilizador ou permitir escrita a terceiros. A partilha fica desativada até o problema ser resolvido (por exemplo, apagando a pasta \"Identity\" como administrador, o que obriga os visualizadores a confiar na nova identidade).", exception.Path),
                    Loc.T("Identidade segura indisponível"), MessageBoxButtons.OK, MessageBoxIcon.Warning), null);
            }
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            // Falhou o aperto de chaves (ex.: versão antiga do outro computador): avisa em
            // vez de ficar a mostrar "a aguardar ligação" sem explicação.
            failed = true;
            _keyExchangeFailed = true;
            LogError(exception);
            SetStatus(Loc.T("Não foi possível estabelecer uma ligação segura. Confirme que ambos os computadores têm a versão mais recente."));
        }
        catch (Exception exception)
        {
            failed = true;
            LogError(exception);
            SetStatus(Loc.T("A partilha foi interrompida. Tente novamente."));
        }
        finally
        {
            // The run cleans up only if its source is still the current one, so a source installed
            // by a newer run is never cleared or disposed. Clearing the session also hides the
            // session panel.
            if (ReferenceEquals(_hostCancellation, cancellation))
            {
                _hostCancellation = null;
                SetHostSession(null);
                cancellation.Dispose();
            }
        }

        return failed;
    }

    private ViewerSession? FindViewerSession(string address)
    {
        // An address that does not parse matches no session.
        if (!RelayEndpoint.TryCreate(address, out var relay))
        {
            return null;
        }

        // Compares the normalized relay code with each session address, ignoring case.
        return _viewerSessions.FirstOrDefault(session =>
            string.Equals(session.Address, relay.Code, StringComparison.OrdinalIgnoreCase));
    }

    private bool HasActiveSession(UserContact contact)
        => FindViewerSession(contact.Code) is not null;

    // Um contacto fica indisponível se for este próprio computador, se já tiver uma
    // sessão aberta ou se a sua presença não estiver confirmada.
    private bool IsContactUnavailable(UserContact contact)
        => IsOwnContact(contact) || HasActiveSession(contact) || !(_contactsOnline.TryGetValue(contact.Code, out var online) && online);
}
