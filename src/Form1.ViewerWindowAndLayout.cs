/*
 * Handles the viewer side of remote sessions and the shared dialog layout. It turns incoming
 * screen frame batches into bitmaps and hands them to the viewer window on the UI thread. It also
 * opens and closes the viewer and file transfer windows for a ViewerSession, shows the language
 * restart prompt and the host consent dialog, and builds vertical flow layouts whose children
 * stretch to the panel width. Work from other threads reaches the UI through RunOnUiThread.
 * Session fields such as Viewer, FileTransfer, VideoDecoder and VideoSynced are set and cleared
 * here. Each frame path either passes its bitmaps to the viewer or disposes them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;

namespace EndpointPilot;

public partial class Form1 : Form
{
    // Reinício de arranque para aplicar a troca de idioma.
    private void OfferRestartForLanguage()
    {
        // The base text gets an extra warning line only when a host session exists or at least one
        // viewer session is open.
        var message = Loc.T("Para mudar o idioma, o EndpointPilot tem de reiniciar.");
        if (_hostSession is not null || _viewerSessions.Count > 0)
            message += Loc.T("\r\n\r\nA sessão em curso será terminada.");
        message += Loc.T("\r\n\r\nReiniciar agora?");
        // Any answer other than Yes returns with nothing changed.
        if (MessageBox.Show(this, message, Loc.T("Idioma"), MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        try
        {
            // Launches the current executable again with two arguments: RestartAfterArgument
            // followed by this process's id. The returned Process object is disposed at once
            // because only the launch matters here.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? string.Empty)
            {
                UseShellExecute = false,
                ArgumentList = { RestartAfterArgument, Environment.ProcessId.ToString() }
            })?.Dispose();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // If the launch fails, the error is logged and this instance keeps running, so the
            // user is never left with no instance at all.
            LogError(exception);
            return;
        }
        // Reached only after a successful launch.
        ExitApplication();
    }

    /// <summary>
    /// Shows a modal, topmost consent dialog and returns the choice. Escape (through CancelButton),
    /// the Recusar button and the title-bar close box all leave consent at Declined.
    /// </summary>
    private HostConsent ShowConsentDialog(string remoteAddress)
    {
        var consent = HostConsent.Declined;
        // The 500x100 client size is only a starting point; FitDialogToContent and the Shown
        // handler below grow it to the content.
        using var dialog = new Form
        {
            Text = Loc.T("EndpointPilot | Pedido de ligação"),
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
        // Runs before the Shown handler below is added, so its own Shown handler is registered
        // first.
        FitDialogToContent(dialog);

        var layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;
        layout.Controls.Add(CreateLabel(Loc.T("Autorizar ligação?"), 18F, Ink, true));
        layout.Controls.Add(CreateCaption(Loc.T("DISPOSITIVO QUE SOLICITA A LIGAÇÃO")));
        // The address keeps its own size because the "fixed" tag makes ApplyChildrenWidth skip it,
        // so the padded highlight wraps the text instead of spanning the dialog.
        var addressLabel = CreateLabel(remoteAddress, 13F, Color.FromArgb(29, 78, 216), true);
        addressLabel.Font = new Font("Consolas", 13F, FontStyle.Bold);
        addressLabel.BackColor = Color.FromArgb(239, 246, 255);
        addressLabel.Padding = new Padding(12, 8, 12, 8);
        addressLabel.Margin = new Padding(0, 0, 0, 16);
        addressLabel.Tag = "fixed";
        layout.Controls.Add(addressLabel);
        layout.Controls.Add(CreateLabel(Loc.T("Este dispositivo pede para ver o seu ecrã. Confirme quem é antes de aceitar. Com o controlo, quem estiver ligado poderá usar o rato e o teclado, abrir programas e alterar ficheiros. Pode terminar a sessão a qualquer momento."), 9.5F, Muted));

        var allowControlButton = CreateButton(Loc.T("Permitir visualização e controlo"), true);
        var viewOnlyButton = CreateButton(Loc.T("Permitir apenas visualização"), false);
        var declineButton = CreateButton(Loc.T("Recusar"), false);
        // Each handler writes the captured local consent, which is read only after ShowDialog
        // returns.
        allowControlButton.Click += (_, _) => { consent = HostConsent.Control; dialog.Close(); };
        viewOnlyButton.Click += (_, _) => { consent = HostConsent.ViewOnly; dialog.Close(); };
        declineButton.Click += (_, _) => dialog.Close();
        layout.Controls.Add(allowControlButton);
        layout.Controls.Add(viewOnlyButton);
        layout.Controls.Add(declineButton);
        dialog.Controls.Add(layout);
        dialog.CancelButton = declineButton;
        // Recusar takes the first focus, so Enter or Space on the opened dialog grants nothing.
        dialog.ActiveControl = declineButton;
        dialog.Shown += (_, _) =>
        {
            // This handler is registered after the one in FitDialogToContent, so it runs later. It
            // sets the height straight from the layout's preferred height, within the same screen
            // limit, where the layout scrolls.
            dialog.ClientSize = new Size(dialog.ClientSize.Width, Math.Min(
                layout.PreferredSize.Height + dialog.Padding.Vertical + 8, Screen.FromControl(dialog).WorkingArea.Height - 40));
        };
        // The owner is null when this form is disposed or hidden, so the dialog is not parented to
        // an unusable window.
        dialog.ShowDialog(IsDisposed || !Visible ? null : this);
        return consent;
    }

    private RelayEndpoint GetRelayEndpoint()
        => new("203.0.113.10", 45892, _settings.RelayCode);

    /// <summary>
    /// Decodes a batch on the calling thread, then hands the result to the viewer on the UI thread.
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the UI
    /// callback. The task faults only when decoding or ApplyFrame throws. Every other path,
    /// including cancellation and a closed viewer, completes it normally.
    /// </summary>
    private Task DisplayFramesAsync(ViewerSession session, IReadOnlyList<byte[]> frames)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // An already cancelled session decodes nothing and completes successfully.
        if (session.Token.IsCancellationRequested)
        {
            completion.TrySetResult();
            return completion.Task;
        }

        // This method owns full and every region bitmap until ApplyFrame accepts them; each exit
        // path that does not reach ApplyFrame disposes them.
        Bitmap? full = null;
        var regions = new List<(Rectangle Rect, Bitmap Image)>();
        try
        {
            // Só o último fotograma de vídeo do lote é convertido em imagem; os anteriores apenas alimentam o descodificador.
            var lastVideoIndex = -1;
            // Scans backwards for the last video frame in the batch. If the batch holds none,
            // lastVideoIndex stays -1 and no video frame is rendered.
            for (var index = frames.Count - 1; index >= 0; index--)
                if (RemoteScreenFrames.IsVideo(frames[index]))
                {
                    lastVideoIndex = index;
                    break;
                }

            // Frames are applied in arrival order, so a later full image replaces an earlier one
            // while region updates accumulate.
            for (var index = 0; index < frames.Count; index++)
            {
                var frame = frames[index];
                // == on a byte array compares references, so only the VideoGap array instance
                // itself matches. It marks the decoder unsynced, so the next video frame must be a
                // key frame.
                if (frame == RemoteScreenFrames.VideoGap)
                {
                    session.VideoSynced = false;
                    continue;
                }
                // Every video frame goes through the decoder to keep its state, but only the one
                // at lastVideoIndex asks for rendering. For example, in a batch [video, video,
                // region, video], frames 0 and 1 are decoded with render false and frame 3 with
                // render true.
                if (RemoteScreenFrames.TryParseVideo(frame, out var videoSize))
                {
                    // A successful decode replaces full with whatever bitmap the decoder returned.
                    // A failed one asks the host for a full frame.
                    if (DecodeVideo(session, frame, videoSize, index == lastVideoIndex, out var decoded))
                    {
                        full?.Dispose();
                        full = decoded;
                    }
                    else
                        session.RequestFullFrame();
                }
                else if (RemoteScreenFrames.IsRegion(frame))
                {
                    // Region frames whose header fails to parse are skipped without any request.
                    if (RemoteScreenFrames.TryParseRegion(frame, out var rect))
                    {
                        regions.Add((rect, DecodeImage(frame, RemoteScreenFrames.RegionHeaderSize)));
                        // A full frame is requested only when a region arrives while there is no
                        // full image yet and the session has no viewer window.
                        if (full is null && session.Viewer is null)
                            session.RequestFullFrame();
                    }
                }
                else
                {
                    // Any frame that is neither video nor region is decoded as a complete still
                    // image from offset 0, and the previous full bitmap is released.
                    full?.Dispose();
                    full = DecodeImage(frame, 0);
                }
            }
        }
        catch (Exception exception)
        {
            // A decoding error releases every bitmap produced so far and surfaces through the
            // returned task rather than being thrown to the caller.
            full?.Dispose();
            foreach (var region in regions)
                region.Image.Dispose();
            completion.TrySetException(exception);
            return completion.Task;
        }

        // The second delegate runs when the UI thread cannot be reached. It disposes the bitmaps
        // and completes the task normally.
        RunOnUiThread(() =>
        {
            // The session and window are checked again on the UI thread because either can change
            // between decoding and this callback.
            if (session.Token.IsCancellationRequested)
            {
                full?.Dispose();
                foreach (var region in regions)
                    region.Image.Dispose();
                completion.TrySetResult();
            }
            else if (session.Viewer is null || session.Viewer.IsDisposed)
            {
                full?.Dispose();
                foreach (var region in regions)
                    region.Image.Dispose();
                completion.TrySetResult();
            }
            else
            {
                try
                {
                    // On success this method no longer disposes the bitmaps. The callback lets the
                    // viewer ask the host for a full frame.
                    session.Viewer.ApplyFrame(full, regions, () => session.RequestFullFrame());
                    completion.TrySetResult();
                }
                catch (Exception exception)
                {
                    // If ApplyFrame throws, the bitmaps are released here and the exception faults
                    // the task.
                    full?.Dispose();
                    foreach (var region in regions)
                        region.Image.Dispose();
                    completion.TrySetException(exception);
                }
            }
        }, () =>
        {
            full?.Dispose();
            foreach (var region in regions)
                region.Image.Dispose();
            completion.TrySetResult();
        });
        return completion.Task;
    }

    /// <summary>
    /// Returns false when no usable decode happened, which makes DisplayFramesAsync request a full
    /// frame. While unsynced, non-key frames are rejected. A key frame discards the old decoder and
    /// marks the session synced, so a new decoder starts from that key frame.
    /// </summary>
    private static bool DecodeVideo(ViewerSession session, byte[] frame, Size size, bool render, out Bitmap? bitmap)
    {
        bitmap = null;
        try
        {
            var data = frame.AsSpan(RemoteScreenFrames.VideoHeaderSize);
            if (!session.VideoSynced)
            {
                // Sync point: sem ele o decoder produz artefactos da imagem anterior. Enquanto
                // não chega, pede-se outra vez um fotograma inteiro.
                if (!H264Support.IsKeyFrame(data))
                    return false;
                session.VideoDecoder?.Dispose();
                session.VideoDecoder = null;
                session.VideoSynced = true;
            }
            // The decoder is created lazily. If TryCreate yields null, the == true test below
            // turns the result into false.
            session.VideoDecoder ??= H264Decoder.TryCreate();
            return session.VideoDecoder?.TryDecode(data, size, render, out bitmap) == true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            session.VideoDecoder?.Dispose();
            session.VideoDecoder = null;
            session.VideoSynced = false;
            return false;
        }
    }

    /// <summary>
    /// Decodes the bytes from offset to the end of the array. Image.FromStream needs its stream to
    /// stay open for the image's lifetime, so the result is copied into a new Bitmap, and the
    /// stream and source image can then be disposed.
    /// </summary>
    private static Bitmap DecodeImage(byte[] frame, int offset)
    {
        using var stream = new MemoryStream(frame, offset, frame.Length - offset, writable: false);
        using var image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
        return new Bitmap(image);
    }

    /// <summary>
    /// Creates and shows the viewer window for a session. Most callbacks enqueue an encoded message
    /// on MouseInputChannel with TryWrite, which does not wait and whose result is ignored.
    /// Clipboard file sends and file drops run as background tasks through BackgroundTask.Forget.
    /// The file transfer callback opens or focuses the session's transfer window.
    /// </summary>
    private RemoteDesktopViewerForm CreateDesktopViewer(ViewerSession session)
    {
        var viewer = new RemoteDesktopViewerForm(
            session.MouseControlAllowed,
            input =>
            {
                session.MouseInputChannel.Writer.TryWrite(input.Encode());
            },
            text => session.MouseInputChannel.Writer.TryWrite(
                RemoteTransfer.EncodeClipboardText(text)),
            (files, paste) => BackgroundTask.Forget(SendClipboardFilesAsync(session, files, paste), nameof(SendClipboardFilesAsync)),
            (files, x, y) => BackgroundTask.Forget(SendDroppedFilesAsync(session, files, x, y), nameof(SendDroppedFilesAsync)),
            index => session.MouseInputChannel.Writer.TryWrite(RemoteScreens.EncodeSelect(index)),
            locked => session.MouseInputChannel.Writer.TryWrite(HostMouseBlocker.EncodeLock(locked)),
            session.AudioEnabled,
            enabled =>
            {
                // The session flag is updated before the toggle is sent, so it reflects the user's
                // choice even if the write is not accepted.
                session.AudioEnabled = enabled;
                session.MouseInputChannel.Writer.TryWrite(RemoteAudio.EncodeToggle(enabled));
            },
            () => session.MouseInputChannel.Writer.TryWrite(
                RemoteTransfer.EncodeClipboardTextRequest()),
            () => session.MouseInputChannel.Writer.TryWrite(SecureDesktop.EncodeSecureAttention()),
            session.CancelTransfer,
            () => OpenFileTransferForm(session))
        {
            // O cabeçalho identifica com quem a sessão decorre e se a ligação é direta.
            SessionName = session.DisplayName,
            Direct = session.Direct,
        };
        // The viewer starts with the session's current screen count and selection.
        viewer.SetScreens(session.ScreenCount, session.SelectedScreen);

        // Ao fechar, o último fotograma fica guardado como miniatura do código do destino,
        // mostrada em "Últimas ligações".
        var thumbnailCode = RelayEndpoint.TryCreate(session.Address, out var relay) ? relay.Code : null;
        // FormClosing runs while the window still holds its frame. A thumbnail is saved only when
        // the address parsed as a relay endpoint and a frame exists.
        viewer.FormClosing += (_, _) =>
        {
            if (thumbnailCode is null)
                return;
            var frame = viewer.CurrentFrame;
            if (frame is null)
                return;
            ThumbnailStore.Save(thumbnailCode, frame);
            // Só enquanto a janela principal existir.
            if (!IsDisposed)
                RefreshRecentConnections();
        };
        // Clears session.Viewer only if it still points at this window, so a replacement viewer
        // stays attached. Closing the window always cancels the session.
        viewer.FormClosed += (_, _) =>
        {
            if (session.Viewer == viewer)
                session.Viewer = null;
            session.Cancel();
        };
        viewer.Show();
        viewer.Activate();
        return viewer;
    }

    // Só a thread da UI toca em `session.Viewer`, em série com o FormClosed.
    private void SetRemoteCursor(ViewerSession session, byte cursorId)
    {
        // The cursor id is kept on the session even when no viewer is open, and forwarded to the
        // viewer when one is.
        RunOnUiThread(() =>
        {
            session.RemoteCursorId = cursorId;
            session.Viewer?.SetRemoteCursor(cursorId);
        });
    }

    /// <summary>
    /// Files-only sessions have no viewer window. Granting control opens the file transfer window.
    /// Revoking it ends a still-active session with a status message, and nothing is passed to a
    /// viewer.
    /// </summary>
    private void SetMouseControlAllowed(ViewerSession session, bool allowed)
    {
        RunOnUiThread(() =>
        {
            session.MouseControlAllowed = allowed;
            if (session.FilesOnly)
            {
                if (allowed)
                    OpenFileTransferForm(session);
                else if (!session.Token.IsCancellationRequested)
                {
                    SetStatus(Loc.T("Sem permissão de controlo, não é possível enviar ficheiros."));
                    session.Cancel();
                }
                return;
            }
            session.Viewer?.SetMouseControlAllowed(allowed);
        });
    }

    /// <summary>
    /// The reference is cleared before Close, so the viewer's FormClosed handler fails its identity
    /// check and leaves session.Viewer alone, while still cancelling the session.
    /// </summary>
    private static void CloseDesktopViewer(ViewerSession session)
    {
        var viewer = session.Viewer;
        session.Viewer = null;
        if (viewer is not null && !viewer.IsDisposed)
            viewer.Close();
    }

    /// <summary>
    /// Status updates are dropped silently when the form cannot run UI work.
    /// </summary>
    private void SetStatus(string status)
        => RunOnUiThread(() => _statusLabel.Text = status, null);
    /// <summary>
    /// Writes the full exception text, including the stack trace, to the trace listeners.
    /// </summary>
    private static void LogError(Exception exception) => Trace.TraceError(exception.ToString());

    /// <summary>
    /// On the UI thread the action runs synchronously. From other threads it is queued with
    /// BeginInvoke and the call returns without waiting. onUnavailable runs instead when the form
    /// is disposed, its handle is not yet created, or BeginInvoke throws InvalidOperationException.
    /// </summary>
    private void RunOnUiThread(Action action, Action? onUnavailable = null)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            onUnavailable?.Invoke();
            return;
        }
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                onUnavailable?.Invoke();
            }
        }
        else
            action();
    }

    // Aumenta o diálogo até à altura do conteúdo, sem passar da área de trabalho do ecrã.
    private static void FitDialogToContent(Form dialog)
    {
        // Dialogs use the same DPI baseline as the main form, so their fixed sizes scale the same
        // way.
        dialog.AutoScaleDimensions = new SizeF(LayoutBaselineDpi, LayoutBaselineDpi);
        dialog.AutoScaleMode = AutoScaleMode.Dpi;
        dialog.Shown += (_, _) =>
        {
            // O conteúdo é o painel que preenche o diálogo; o resto (controlos ancorados em
            // cima ou em baixo) é somado à parte.
            var content = dialog.Controls.Cast<Control>().FirstOrDefault(control => control.Dock == DockStyle.Fill);
            if (content is null)
                return;
            var dockedHeight = dialog.Controls.Cast<Control>().Where(control => control != content
                && control.Dock is DockStyle.Top or DockStyle.Bottom).Sum(control => control.Height);
            // For example, content preferred height 300, a 40 px bottom bar and 24 + 24 padding
            // give 300 + 40 + 48 + 8 = 396.
            var needed = content.PreferredSize.Height + dockedHeight + dialog.Padding.Vertical + 8;
            // 40 px of the working area height is left free.
            var available = Screen.FromControl(dialog).WorkingArea.Height - 40;
            // Content taller than the screen is clamped to the available height and made
            // scrollable when the content supports scrolling.
            if (needed > available)
            {
                needed = available;
                if (content is ScrollableControl scrollable)
                    scrollable.AutoScroll = true;
            }
            // The dialog only grows here, never shrinks. After growing it is recentred on its
            // screen, and Math.Max keeps its top from going above the working area.
            if (needed > dialog.ClientSize.Height)
            {
                dialog.ClientSize = new Size(dialog.ClientSize.Width, needed);
                var area = Screen.FromControl(dialog).WorkingArea;
                dialog.Location = new Point(
                    area.Left + (area.Width - dialog.Width) / 2,
                    area.Top + Math.Max(0, (area.Height - dialog.Height) / 2));
            }
        };
    }

    /// <summary>
    /// Stacks a bold title, a description and the given content in a vertical layout inside a card
    /// that fills its parent.
    /// </summary>
    private static Panel CreateCard(string title, string description, Control content)
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(8),
            Padding = new Padding(28, 24, 28, 24)
        };
        var layout = CreateVerticalContent();
        layout.Dock = DockStyle.Fill;
        layout.Controls.Add(CreateLabel(title, 16F, Ink, true));
        var descriptionLabel = CreateLabel(description, 9.5F, Muted);
        descriptionLabel.Margin = new Padding(0, 0, 0, 20);
        layout.Controls.Add(descriptionLabel);
        layout.Controls.Add(content);
        card.Controls.Add(layout);
        return card;
    }

    private static FlowLayoutPanel CreateVerticalContent()
    {
        // Os filhos acompanham a largura do painel sempre que este muda de tamanho ou
        // recebe novos controlos.
        var panel = new BufferedFlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 0)
        };
        // Both events call FitChildrenToWidth, so children are resized on every resize and on
        // every addition.
        panel.SizeChanged += (_, _) => FitChildrenToWidth(panel);
        panel.ControlAdded += (_, _) => FitChildrenToWidth(panel);
        return panel;
    }

    // Mudar larguras durante o ajuste volta a disparar SizeChanged e ControlAdded. O estado
    // (0 livre, 1 a ajustar, 2 repetir) numa StrongBox evita a recursão e repete a passagem
    // até o resultado estabilizar.
    private static void FitChildrenToWidth(FlowLayoutPanel panel)
    {
        // Each panel has its own state box, so nested panels do not block each other.
        var state = FitChildrenState.GetOrCreateValue(panel);
        // A call made while this panel is already being fitted only flags a repeat and returns,
        // which prevents recursion.
        if (state.Value != 0)
        {
            // Alteração feita dentro da própria passagem de ajuste — o resultado ainda pode
            // ficar desalinhado, logo é preciso ir repetindo até estabilizar.
            state.Value = 2;
            return;
        }

        try
        {
            // Passes repeat for as long as a nested event set the state to 2 during the previous
            // pass.
            do
            {
                state.Value = 1;
                ApplyChildrenWidth(panel);
            } while (state.Value == 2);
        }
        finally
        {
            // Reset in finally, so an exception does not leave the panel stuck in the fitting
            // state and ignoring later events.
            state.Value = 0;
        }
    }

    /// <summary>
    /// Target width per child is the client width minus the panel's horizontal padding minus the
    /// child's horizontal margin. For example, 444 client width, no horizontal padding and no
    /// margin gives 444. Labels get this as MaximumSize width with height 0, so auto-sized text
    /// wraps at the panel edge. Other controls get it as Width.
    /// </summary>
    private static void ApplyChildrenWidth(FlowLayoutPanel panel)
    {
        var changed = false;
        panel.SuspendLayout();
        try
        {
            foreach (Control child in panel.Controls)
            {
                var width = panel.ClientSize.Width - panel.Padding.Horizontal - child.Margin.Horizontal;
                // Skipped when the panel is still too narrow to give any positive width.
                if (width <= 0)
                    continue;
                // Controlos com Tag "fixed" mantêm o tamanho próprio.
                if (child.Tag is string tag && tag == "fixed")
                    continue;
                if (child is Label label)
                {
                    if (label.MaximumSize.Width != width)
                    {
                        label.MaximumSize = new Size(width, 0);
                        changed = true;
                    }
                }
                else if (child.Width != width)
                {
                    child.Width = width;
                    changed = true;
                }
            }
        }
        finally
        {
            // Layout is forced on resume only when some width actually changed, which keeps the
            // final pass from triggering another round.
            panel.ResumeLayout(changed);
        }
    }

    // Escala em pixels físicos para os controlos criados em embutido: os tamanhos e
    // espaçamentos são definidos numa baseline de 105 DPI e precisam de acompanhar o DPI real.
    private static int ScaleForDpi(Control control, float pixels)
        => (int)Math.Round(pixels * control.Dpi() / LayoutBaselineDpi);

    /// <summary>
    /// The 420 px maximum width only applies until the label is placed in a vertical layout, where
    /// ApplyChildrenWidth replaces it with the panel width.
    /// </summary>
    private static Label CreateLabel(string text, float fontSize, Color color, bool bold = false)
        => new()
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Font = new Font("Segoe UI", fontSize, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color,
            Margin = new Padding(0, 0, 0, 12)
        };

     // Título suave por cima de um campo, ao estilo dos formulários modernos.
    private static Label CreateCaption(string text)
        => new()
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Font = new Font("Segoe UI Semibold", 8.5F),
            ForeColor = Muted,
            Margin = new Padding(0, 0, 0, 6)
        };

    private static RoundedInputPanel CreateInput(TextBox textBox, Font font, Color fill, Padding margin)
        => new(textBox, font, fill) { Margin = margin };

    /// <summary>
    /// Primary buttons use Accent with white text, and others use grey tones. The 280 px width is
    /// replaced by the panel width inside vertical layouts unless the button is tagged "fixed".
    /// </summary>
    private static Button CreateButton(string text, bool primary)
        => new RoundedButton
        {
            Text = text,
            Width = 280,
            Height = 48,
            Font = new Font("Segoe UI Semibold", 10.5F),
            Margin = new Padding(0, 4, 0, 12),
            Cursor = Cursors.Hand,
            ForeColor = primary ? Color.White : Color.FromArgb(30, 41, 59),
            NormalColor = primary ? Accent : Color.FromArgb(226, 232, 240),
            HoverColor = primary ? Color.FromArgb(29, 78, 216) : Color.FromArgb(203, 213, 225),
            PressedColor = primary ? Color.FromArgb(30, 64, 175) : Color.FromArgb(186, 198, 214)
        };

    /// <summary>
    /// The red colours apply only to RoundedButton instances; the top margin applies to any button.
    /// </summary>
    private static void StyleDangerButton(Button button)
    {
        if (button is RoundedButton rounded)
        {
            rounded.NormalColor = Color.FromArgb(220, 38, 38);
            rounded.HoverColor = Color.FromArgb(185, 28, 28);
            rounded.PressedColor = Color.FromArgb(153, 27, 27);
        }
        button.Margin = new Padding(0, 12, 0, 0);
    }

    /// <summary>
    /// Disposes the designer component container before the base form cleanup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Sets DPI auto-scaling against LayoutBaselineDpi, the same baseline used for dialogs.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(LayoutBaselineDpi, LayoutBaselineDpi);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(850, 517);
        Name = "Form1";
        Text = "Form1";
        ResumeLayout(false);
    }

    /// <summary>
    /// A session keeps at most one file transfer window. An existing one is restored from minimised
    /// and brought forward instead of creating a new one.
    /// </summary>
    private void OpenFileTransferForm(ViewerSession session)
    {
        var existing = session.FileTransfer;
        if (existing is not null && !existing.IsDisposed)
        {
            if (existing.WindowState == FormWindowState.Minimized)
                existing.WindowState = FormWindowState.Normal;
            existing.Activate();
            return;
        }

        var form = new FileTransferForm(
            session.ContactName,
            path => session.MouseInputChannel.Writer.TryWrite(RemoteFileBrowser.EncodeListRequest(path)),
            (paths, remoteFolder, replaceNames) =>
                SendFilesToRemoteFolderAsync(session, paths, remoteFolder, replaceNames),
            (remotePaths, localFolder, replaceNames) =>
                ReceiveFilesFromRemoteAsync(session, remotePaths, localFolder, replaceNames));
        // Only the session's current window clears the reference. A files-only session ends when
        // its transfer window closes.
        form.FormClosed += (_, _) =>
        {
            if (session.FileTransfer == form)
            {
                session.FileTransfer = null;
                if (session.FilesOnly)
                    session.Cancel();
            }
        };
        session.FileTransfer = form;
        form.Show();
        form.Activate();

        if (session.FilesOnly)
            SetStatus(Loc.T("Ligado."));
    }

    /// <summary>
    /// Waits for the session's download slot, then downloads the paths one by one, each with its
    /// own RemoteDownload disposed after use. Progress messages are marshalled to the transfer
    /// window. Cancellation, timeout and a closed channel end the run with an interrupted message;
    /// other exceptions propagate to the caller.
    /// </summary>
    private async Task ReceiveFilesFromRemoteAsync(ViewerSession session,
        string[] remotePaths, string localFolder, ISet<string>? replaceNames)
    {
        var token = session.Token;
        try
        {
            // The slot is acquired outside the inner try, so it is released only after it was
            // actually acquired.
            await session.AcquireDownloadSlotAsync(token);
            try
            {
                foreach (var remotePath in remotePaths)
                {
                    using var download = new RemoteDownload(localFolder, replaceNames,
                        message => RunOnUiThread(() => session.FileTransfer?.SetMessage(message)),
                        null);
                    await session.RunDownloadAsync(download, remotePath, token);
                }
            }
            finally
            {
                // Released even when a download fails, so later receives are not blocked.
                session.ReleaseDownloadSlot();
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException
            or TimeoutException or System.Threading.Channels.ChannelClosedException)
        {
            RunOnUiThread(() => session.FileTransfer?.SetMessage(Loc.T("Receção interrompida.")));
        }
    }

    // Espaço livre no disco da pasta de receção, quando não chega para a cópia mais a
    // reserva; null se couber ou se o disco não puder ser consultado.
    private static long? FindInsufficientFreeSpace(long requiredBytes)
    {
        // A zero or negative size never reports a shortage.
        if (requiredBytes <= 0)
            return null;
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(ViewerSession.HostClipboardRoot));
            if (string.IsNullOrEmpty(root))
                return null;
            var available = new DriveInfo(root).AvailableFreeSpace;
            // The copy fits only if free space covers the request plus ClipboardSpaceReserve. For
            // example, with 5 GB required, free space must be at least 5 GB plus the reserve,
            // otherwise the actual free bytes are returned.
            return available >= requiredBytes + ClipboardSpaceReserve ? null : available;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Drive query errors are treated as enough space rather than blocking the copy.
            return null;
        }
    }

    /// <summary>
    /// Returns an empty string when nothing was omitted. Otherwise it joins the too-large and
    /// truncation notes with "; ". The 2 fills the size-limit placeholder in the message.
    /// </summary>
    private static string DescribeClipboardOmissions(RemoteTransfer.HostClipboardManifest manifest)
    {
        if (!manifest.HasOmissions)
            return string.Empty;
        var parts = new List<string>();
        if (manifest.TooLargeFiles > 0)
            parts.Add(Loc.F("{0} ficheiro(s) acima de {1} GB não foram copiados",
                manifest.TooLargeFiles, 2L));
        if (manifest.Truncated)
            parts.Add(Loc.F("a lista foi cortada nos primeiros {0} itens", manifest.Entries.Length));
        return Loc.F("Cópia incompleta: {0}.", string.Join("; ", parts));
    }

    // O progresso das transferências aparece na barra de estado do visor remoto.
    private static void SetViewerProgress(ViewerSession session, string text, int percent)
    {
        var viewer = session.Viewer;
        if (viewer is null || viewer.IsDisposed)
            return;
        try
        {
            // Marshalled through the viewer's own BeginInvoke. InvalidOperationException, for
            // example when the window handle is gone, is ignored, so a progress update can be
            // dropped.
            viewer.BeginInvoke(() => viewer.SetTransferProgress(text, percent));
        }
        catch (InvalidOperationException)
        {
        }
    }
}
