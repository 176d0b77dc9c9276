/*
 * Handles several parts of the main form: uploading local files into a remote folder over a viewer
 * session, aborting transfers and relaying progress, swapping the running executable for a
 * downloaded one, update checks, and two custom-drawn controls. An upload writes a folder marker,
 * an optional list of names to replace, each file, a cleared folder marker and a fresh listing
 * request, all through the session's transfer channel while holding the session's file-send slot.
 * Update checks come from a timer and one startup check, all through CheckForUpdateAsync. Its
 * result is stored in _availableUpdate, and ShowUpdateButton mirrors it onto the update button.
 * The flags _updateCheckRunning, _updateInstalling and _isClosing are shared between these paths
 * and keep them from running into each other.
 */
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace EndpointPilot;

public partial class Form1 : Form
{
    private static readonly TimeSpan ViewerReconnectWindow = TimeSpan.FromMinutes(3);
    /// <summary>
    /// ConditionalWeakTable does not keep its panel keys alive, so an entry disappears once its
    /// FlowLayoutPanel is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<FlowLayoutPanel, StrongBox<int>> FitChildrenState = new();
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Immutable holder for a group's name, count and collapsed state. ToString returns Name so
    /// list controls that display items by ToString show the group name.
    /// </summary>
    private sealed class ContactGroupHeader
    {
        public ContactGroupHeader(string name, int count, bool collapsed)
        {
            Name = name;
            Count = count;
            Collapsed = collapsed;
        }

        public string Name { get; }
        public int Count { get; }
        public bool Collapsed { get; }

        public override string ToString() => Name ?? string.Empty;
    }

    /// <summary>
    /// Writes messages to the transfer channel in a fixed order: target folder, then replace names
    /// if any, then each file, then an empty folder to clear the target, then a listing request for
    /// the folder.
    /// </summary>
    private async Task SendFilesToRemoteFolderAsync(ViewerSession session, string[] paths, string remoteFolder,
        ISet<string> replaceNames)
    {
        var writer = session.TransferChannel.Writer;
        var token = session.Token;

        try
        {
            // The slot is acquired outside the try/finally. If it is cancelled before being
            // acquired, the method returns without calling ReleaseFileSendSlot, so release only
            // pairs with a successful acquire.
            await session.AcquireFileSendSlotAsync(token);
        }
        catch (OperationCanceledException) { return; }
        try
        {
            await writer.WriteAsync(RemoteFileBrowser.EncodeUploadFolder(remoteFolder), token);
            // The replace-names message is only sent when at least one name is given, so an empty
            // set produces no message.
            if (replaceNames.Count > 0)
                await writer.WriteAsync(RemoteFileBrowser.EncodeReplaceNames(replaceNames), token);
            foreach (var path in paths)
                await RemoteTransfer.SendFileAsync(path, 0, 0, writer,
                    setStatus: text => SetStatus(text), token: token);
            await writer.WriteAsync(RemoteFileBrowser.EncodeUploadFolder(string.Empty), token);
            // O browser de ficheiros pode ja estar aberto na pasta destino: pedir a listagem de novo.
            await writer.WriteAsync(RemoteFileBrowser.EncodeListRequest(remoteFolder), token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ChannelClosedException)
        {
            SetStatus(Loc.T("Envio interrompido."));
        }
        finally
        {
            session.ReleaseFileSendSlot();
        }
    }

    /// <summary>
    /// Sends a FileAbort message. For clipboard transfers it also sends a begin/end pair with a
    /// false end flag, which closes the clipboard file sequence on the remote side. A cancelled
    /// token or closed channel shows the interrupted status instead of the cancelled one.
    /// </summary>
    private async Task AbortTransferAsync(ViewerSession session, bool clipboard)
    {
        try
        {
            var writer = session.TransferChannel.Writer;
            await writer.WriteAsync([RemoteProtocol.ViewerToHost.FileAbort], session.Token);
            if (clipboard)
            {
                await writer.WriteAsync(RemoteTransfer.EncodeClipboardFilesBegin(), session.Token);
                await writer.WriteAsync(RemoteTransfer.EncodeClipboardFilesEnd(false), session.Token);
            }
            SetStatus(Loc.T("Envio cancelado."));
        }
        catch (Exception ex) when (ex is OperationCanceledException or ChannelClosedException)
        {
            SetStatus(Loc.T("Envio interrompido."));
        }
    }

    /// <summary>
    /// Measures the total bytes and files first, so percentages are relative to the whole batch.
    /// Each progress callback is marshalled onto the viewer's UI thread with BeginInvoke.
    /// </summary>
    private static async Task<RemoteTransfer.TransferProgress> CreateTransferProgressAsync(
        ViewerSession session, IEnumerable<string> paths)
    {
        var (totalBytes, totalFiles) = await RemoteTransfer.MeasureAsync(paths);
        return new RemoteTransfer.TransferProgress(totalBytes, totalFiles, (text, percent) =>
        {
            var viewer = session.Viewer;
            // The viewer may be missing or already disposed. BeginInvoke also throws
            // InvalidOperationException when the window handle is gone, so that case is dropped
            // silently.
            if (viewer is not null && !viewer.IsDisposed)
            {
                try { viewer.BeginInvoke(() => viewer.SetTransferProgress(text, percent)); }
                catch (InvalidOperationException) { }
            }
        });
    }

    /// <summary>
    /// The session's reference is cleared before Close, so the session no longer points at the form
    /// even while it is closing. A form that is already disposed is not closed again.
    /// </summary>
    private static void CloseFileTransferForm(ViewerSession session)
    {
        var fileTransfer = session.FileTransfer;
        session.FileTransfer = null;
        if (fileTransfer is not null && !fileTransfer.IsDisposed)
            fileTransfer.Close();
    }

    /// <summary>
    /// Swaps executables by renaming, because Windows lets a running executable be renamed but not
    /// overwritten. The current file becomes "&lt;name&gt;.old" and the new file takes its place.
    /// Returns false with a message when either rename fails. Only IOException and
    /// UnauthorizedAccessException are caught.
    /// </summary>
    private static bool TryReplaceExecutable(string currentExecutable, string newExecutable,
        out string error)
    {
        var backup = currentExecutable + ".old";
        try
        {
            // Clears any leftover backup first, since File.Move fails when the destination exists.
            // The backup's attributes are reset so a read-only backup can still be deleted.
            if (File.Exists(backup))
            {
                try
                {
                    File.SetAttributes(backup, FileAttributes.Normal);
                    File.Delete(backup);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // When the old backup cannot be deleted, for example because it is still
                    // locked, it is moved aside with an 8-character suffix such as
                    // "app.exe.old.1a2b3c4d". If this move fails too, the outer catch reports the
                    // error.
                    File.Move(backup,
                        backup + "." + Guid.NewGuid().ToString("N")[..8]);
                }
            }
            File.Move(currentExecutable, backup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }

        try
        {
            File.Move(newExecutable, currentExecutable);
            error = "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            // Rollback: removes whatever reached the target path, then moves the backup back. If
            // that also fails, the error message includes where the original file now is.
            try
            {
                if (File.Exists(currentExecutable))
                    File.Delete(currentExecutable);
                File.Move(backup, currentExecutable);
            }
            catch (Exception rollbackEx) when (rollbackEx is IOException or UnauthorizedAccessException)
            {
                error += Loc.F("\r\nNão foi possível repor a versão anterior; o ficheiro original está em {0}.", backup);
            }
            return false;
        }
    }

    /// <summary>
    /// Splits on '/' only and drops empty segments, then sanitizes each one. For example
    /// "a//b/c.txt/" gives ["a", "b", "c.txt"]. Backslashes are not treated as separators.
    /// </summary>
    internal static string[] SplitRelativePath(string relativePath) =>
        relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(RemoteTransfer.FileReceiver.SanitizeFileName)
            .ToArray();

    // Padded button that keeps the icon's native size and grows only to the
    // right to reveal a secondary text (used by the update button).
    private Button CreateUpdateButton()
    {
        var secondary = Loc.T("Nova atualização disponível");

        // The glyph is drawn from the Segoe MDL2 Assets font set just below. The button starts
        // hidden until ShowUpdateButton finds an update.
        var button = CreateButton("\uE896", false);
        button.ForeColor = Color.Black;
        button.Height = 48;
        button.Margin = new Padding(8, 0, 0, 0);
        button.Font = new Font("Segoe MDL2 Assets", 18f);
        button.AccessibleName = Loc.T("Descarregar atualização");
        button.Visible = false;

        // Only a RoundedButton gets the transparent background and secondary text. Setting
        // SecondaryText also widens the button to fit the text.
        if (button is RoundedButton rounded)
        {
            rounded.TransparentBackground = true;
            rounded.SecondaryText = secondary;
        }
        button.Click += async (_, _) => await InstallUpdateAsync(automatic: false);

        // Stored so ShowUpdateButton can toggle its visibility and tooltip later.
        _updateButton = button;
        return button;
    }

    /// <summary>
    /// Each timer tick runs a check, and overlapping checks are skipped by the _updateCheckRunning
    /// flag. The startup check runs at once in the background instead of waiting for the first
    /// tick.
    /// </summary>
    private void StartUpdateChecks()
    {
        _updateTimer.Tick += async (_, _) => await CheckForUpdateAsync();
        _updateTimer.Start();
        BackgroundTask.Forget(CheckAtStartupAsync(), nameof(CheckAtStartupAsync));
    }

    /// <summary>
    /// Arranque pelo Windows com o auto-atualizar ligado instala a atualização
    /// já na primeira verificação da sessão.
    /// </summary>
    private async Task CheckAtStartupAsync()
    {
        await CheckForUpdateAsync();
        // Auto-install needs a newer version, the setting turned on, and a launch by Windows
        // startup, in that order.
        if (_availableUpdate is null || !_settings.AutoUpdateOnStartup) return;
        if (!WindowsStartupRegistration.WasLaunchedByWindowsStartup()) return;
        // Versão que reiniciou depois de instalar: não volta a instalar.
        var args = Environment.GetCommandLineArgs().Skip(1);
        if (args.Contains(RestartAfterArgument, StringComparer.OrdinalIgnoreCase)) return;
        await InstallUpdateAsync(automatic: true);
    }

    /// <summary>
    /// Builds the plan on the UI thread and hands it back through a TaskCompletionSource.
    /// RunContinuationsAsynchronously keeps the caller's continuation from running inline inside
    /// TrySetResult. Because TrySetResult is used, only the first result counts.
    /// </summary>
    private Task<ForcedUpdatePlan> PlanForcedUpdateAsync()
    {
        // O fallback Failed ganha sempre que a UI nao entrega o plano.
        var failed = new ForcedUpdatePlan(ForcedUpdateState.Failed, null, null);
        var completion = new TaskCompletionSource<ForcedUpdatePlan>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        RunOnUiThread(
            async void () =>
            {
                try { completion.TrySetResult(await BuildForcedUpdatePlanAsync()); }
                catch (Exception) { completion.TrySetResult(failed); }
            },
            () => completion.TrySetResult(failed));
        return completion.Task;
    }

    /// <summary>
    /// Checks in order. It reports Busy while an install, a host session or any viewer session is
    /// active, and Failed when the process cannot be updated or the check throws. Otherwise it
    /// reports UpToDate with the current version, or Available with the new version and an install
    /// action.
    /// </summary>
    private async Task<ForcedUpdatePlan> BuildForcedUpdatePlanAsync()
    {
        if (_updateInstalling || _hostSession is not null || _viewerSessions.Count > 0)
        {
            return new ForcedUpdatePlan(ForcedUpdateState.Busy, null, null);
        }

        if (!IsUpdatableExecutable(Environment.ProcessPath))
        {
            return new ForcedUpdatePlan(ForcedUpdateState.Failed, null, null);
        }

        UpdateInfo? update;
        try
        {
            update = await GetUpdateClient().CheckAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is UpdateException or CertificateChangedException)
        {
            return new ForcedUpdatePlan(ForcedUpdateState.Failed, null, null);
        }

        // A missing update or one no newer than the running version both count as up to date. For
        // example, 2.1.0 offered to 2.1.0 clears _availableUpdate and hides the button.
        if (update is null || update.Version <= UpdateClient.CurrentVersion)
        {
            _availableUpdate = null;
            ShowUpdateButton();
            return new ForcedUpdatePlan(ForcedUpdateState.UpToDate,
                UpdateClient.CurrentVersion.ToString(), null);
        }

        _availableUpdate = update;
        ShowUpdateButton();
        // The returned action does not install right away. It schedules InstallUpdateAsync on the
        // UI thread as an automatic install requested remotely.
        return new ForcedUpdatePlan(ForcedUpdateState.Available, update.Version.ToString(),
            () => RunOnUiThread(() =>
                BackgroundTask.Forget(InstallUpdateAsync(automatic: true, remoteRequest: true), nameof(InstallUpdateAsync)), null));
    }

    /// <summary>
    /// True only for a non-empty path ending in ".exe" (case-insensitive) whose file name is not
    /// "dotnet". For example "C:\App\app.exe" is true, while "C:\x\dotnet.exe", "app.dll" and null
    /// are false. NotNullWhen lets callers treat the path as non-null after a true result.
    /// </summary>
    private static bool IsUpdatableExecutable([NotNullWhen(true)] string? path) =>
        !string.IsNullOrEmpty(path) &&
        string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) &&
        // Anfitrião "dotnet.exe" (framework-dependente) não é atualizável.
        !string.Equals(Path.GetFileNameWithoutExtension(path), "dotnet", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Stops the timer and cancels _updateCancellation if it has been set.
    /// </summary>
    private void StopUpdateChecks()
    {
        _updateTimer.Stop();
        _updateCancellation?.Cancel();
    }

    /// <summary>
    /// Created once and then reused. Whenever the client reports a new certificate pin, it is
    /// stored in settings and saved at once.
    /// </summary>
    private UpdateClient GetUpdateClient() =>
        _updateClient ??= new UpdateClient(
            getPin: () => _settings.RelayCertificatePin,
            setPin: pin =>
            {
                _settings.RelayCertificatePin = pin;
                _settings.Save();
            });

    private async Task CheckForUpdateAsync()
    {
        // Returns early while a check or install is running or the form is closing, so timer ticks
        // never overlap.
        if (_updateCheckRunning || _updateInstalling || _isClosing) return;
        _updateCheckRunning = true;
        try
        {
            var update = await GetUpdateClient().CheckAsync(CancellationToken.None);
            // The form may have started closing during the network call, so the result is dropped
            // in that case.
            if (_isClosing) return;
            // Only a strictly newer version is kept. Anything else sets it to null, which hides
            // the button.
            _availableUpdate = update is not null && update.Version > UpdateClient.CurrentVersion ? update : null;
            ShowUpdateButton();
        }
        catch (Exception ex) when (ex is UpdateException or CertificateChangedException)
        {
            // Verificação silenciosa: o programa continua a funcionar e tentará de novo mais tarde.
        }
        finally
        {
            // Reset in finally so an unexpected exception does not block all later checks.
            _updateCheckRunning = false;
        }
    }

    private void ShowUpdateButton()
    {
        // Does nothing until CreateUpdateButton has run. The tooltip is only set when an update is
        // present.
        if (_updateButton is null) return;
        _updateButton.Visible = _availableUpdate is not null;
        if (_availableUpdate is not null)
        {
            _toolTip.SetToolTip(_updateButton, Loc.F("Nova versão {0} disponível. Clique para atualizar.", _availableUpdate.Version));
        }
    }

    /// <summary>
    /// The P0 format shows the fraction as a whole percentage, so 0.425 appears as about 43% in the
    /// current culture's format.
    /// </summary>
    private void ReportDownloadProgress(double value) => SetStatus(Loc.F("A descarregar a atualização… {0:P0}", value));

    /// <summary>
    /// Panel that draws a rounded border around a borderless TextBox. The border colour follows the
    /// TextBox's focus, and the fill follows its enabled state. When IconAction is set, it draws a
    /// clickable refresh icon on the right and narrows the text area to make room.
    /// </summary>
    internal sealed class RoundedInputPanel : Panel
    {
        private static readonly Color BorderColor = Color.FromArgb(203, 213, 225);
        private static readonly Color FocusColor = Color.FromArgb(37, 99, 235);
        private static readonly Color DisabledFill = Color.FromArgb(241, 245, 249);
        private const int BaseIconSize = 32;
        private readonly TextBox _textBox;
        private readonly Color _fill;
        private bool _focused;
        private bool _iconHovered;
        private Action? _iconAction;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Action? IconAction
        {
            get => _iconAction;
            set
            {
                // LayoutTextBox runs again because SideInset depends on whether an icon is shown.
                _iconAction = value;
                LayoutTextBox();
                Invalidate();
            }
        }

        public RoundedInputPanel(TextBox textBox, Font font, Color fill)
        {
            _textBox = textBox;
            _fill = fill;
            DoubleBuffered = true;
            ResizeRedraw = true;
            Cursor = Cursors.IBeam;

            textBox.Font = font;
            textBox.BorderStyle = BorderStyle.None;
            textBox.Margin = Padding.Empty;
            textBox.ForeColor = Ink;
            textBox.BackColor = fill;
            Controls.Add(textBox);

            // Leaves 24 unscaled pixels of height around the TextBox, which LayoutTextBox centres
            // vertically.
            Height = textBox.Height + 24;

            Click += (_, _) =>
            {
                // Click events carry no position, so the screen cursor position is converted to
                // client coordinates to test whether the click hit the icon.
                if (IconAction is not null && GetIconBounds().Contains(PointToClient(Cursor.Position)))
                {
                    IconAction();
                    return;
                }
                textBox.Focus();
            };
            MouseMove += (_, eventArgs) =>
            {
                var overIcon = IconAction is not null && GetIconBounds().Contains(eventArgs.Location);
                // Repaints and swaps the cursor only when the hover state changes, not on every
                // mouse move.
                if (overIcon != _iconHovered)
                {
                    _iconHovered = overIcon;
                    Cursor = overIcon ? Cursors.Hand : Cursors.IBeam;
                    Invalidate();
                }
            };
            MouseLeave += (_, _) =>
            {
                if (_iconHovered)
                {
                    _iconHovered = false;
                    Cursor = Cursors.IBeam;
                    Invalidate();
                }
            };
            textBox.Enter += (_, _) => SetFocused(true);
            textBox.Leave += (_, _) => SetFocused(false);
            textBox.EnabledChanged += (_, _) =>
            {
                // Keeps the TextBox background matching the panel fill that OnPaint uses, so the
                // box blends into the panel when enabled or disabled.
                textBox.BackColor = textBox.Enabled ? _fill : DisabledFill;
                Invalidate();
            };
            SizeChanged += (_, _) => LayoutTextBox();
            LayoutTextBox();
        }

        protected override void OnPaint(PaintEventArgs paintEventArgs)
        {
            base.OnPaint(paintEventArgs);
            var graphics = paintEventArgs.Graphics;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // An 8-pixel radius at LayoutBaselineDpi, scaled by the control's current DPI. The
            // rectangle is offset by half a pixel and shrunk by 2 so the pen stays inside the
            // control.
            var radius = 8f * this.Dpi() / LayoutBaselineDpi;
            using var path = CreateRoundedRectangle(
                new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), radius);
            using var fill = new SolidBrush(_textBox.Enabled ? _fill : DisabledFill);
            using var pen = new Pen(_focused ? FocusColor : BorderColor, _focused ? 2 : 1);
            graphics.FillPath(fill, path);
            graphics.DrawPath(pen, path);
            if (IconAction is not null)
                DrawRefreshIcon(graphics, GetIconBounds());
        }

        private int IconSize => ScaleForDpi(this, BaseIconSize);

        /// <summary>
        /// A square of IconSize, right-aligned with an 8-pixel scaled margin and centred
        /// vertically.
        /// </summary>
        private Rectangle GetIconBounds() =>
            new(Width - IconSize - ScaleForDpi(this, 8), (Height - IconSize) / 2, IconSize, IconSize);

        private void DrawRefreshIcon(Graphics graphics, Rectangle bounds)
        {
            if (_iconHovered)
            {
                using var hover = CreateRoundedRectangle(bounds, 6f * this.Dpi() / LayoutBaselineDpi);
                using var hoverFill = new SolidBrush(Color.FromArgb(226, 232, 240));
                graphics.FillPath(hoverFill, hover);
            }
            var color = _iconHovered ? FocusColor : Muted;
            var center = new PointF(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
            var radius = 7f * this.Dpi() / LayoutBaselineDpi;
            using var pen = new Pen(color, 2) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            // GDI+ angles run clockwise from the positive x-axis with y pointing down. The arc
            // starts at 40° and sweeps 280°, ending at 320°, which leaves an 80° gap on the right.
            graphics.DrawArc(pen, center.X - radius, center.Y - radius, radius * 2, radius * 2, 40f, 280f);

            // The arrowhead sits where the arc ends, 40° + 280° = 320°.
            const double angle = 320.0 * Math.PI / 180.0;
            var tip = new PointF(center.X + radius * (float)Math.Cos(angle),
                center.Y + radius * (float)Math.Sin(angle));
            // (-sin, cos) is the unit tangent in the clockwise direction of the sweep, and the
            // second vector is perpendicular to it. The triangle's point is 5 px ahead of the tip,
            // and its base is 1 px behind the tip, spread ±4.5 px. These offsets are not
            // DPI-scaled.
            var tangent = new PointF(-(float)Math.Sin(angle), (float)Math.Cos(angle));
            var outward = new PointF(-tangent.Y, tangent.X);
            var arrowhead = new[]
            {
                new PointF(tip.X + tangent.X * 5, tip.Y + tangent.Y * 5),
                new PointF(tip.X - tangent.X + outward.X * 4.5f, tip.Y - tangent.Y + outward.Y * 4.5f),
                new PointF(tip.X - tangent.X - outward.X * 4.5f, tip.Y - tangent.Y - outward.Y * 4.5f),
            };
            using var arrowBrush = new SolidBrush(color);
            graphics.FillPolygon(arrowBrush, arrowhead);
        }

        /// <summary>
        /// Space reserved on each side of the TextBox. At a scale of one this is 14 px without the
        /// icon and 14 + 32 + 8 = 54 px with it. Both sides use the same inset.
        /// </summary>
        private int SideInset => ScaleForDpi(this, 14) + (IconAction is null ? 0 : IconSize + ScaleForDpi(this, 8));

        private void LayoutTextBox()
        {
            // The width never drops below 10 px, and the vertical offset is clamped at 0 when the
            // panel is shorter than the TextBox.
            _textBox.Width = Math.Max(10, Width - 2 * SideInset);
            _textBox.Location = new Point(SideInset, Math.Max(0, (Height - _textBox.Height) / 2));
        }

        private void SetFocused(bool focused)
        {
            _focused = focused;
            Invalidate();
        }

        /// <summary>
        /// Adds the four corner arcs clockwise from the top-left, and CloseFigure joins them with
        /// straight edges. The diameter must not exceed the rectangle's width or height, or the
        /// arcs overlap.
        /// </summary>
        internal static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectangle(RectangleF bounds, float radius)
        {
            var diameter = radius * 2;
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    private sealed partial class RoundedButton : Button
    {
        /// <summary>
        /// Hover and pressed flags are set by the mouse overrides, each followed by Invalidate so
        /// the next paint reflects the state.
        /// </summary>
        private bool _hovered;
        private bool _pressed;
        private Font? _glyphFont;
        private string? _secondaryText;
        private Font? _secondaryFont;
        /// <summary>
        /// The DPI that _secondaryFont was built for, so GetSecondaryFont knows when to rebuild it.
        /// </summary>
        private int _secondaryFontDpi;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color NormalColor { get; set; } = Accent;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color HoverColor { get; set; } = Color.FromArgb(29, 78, 216);

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color PressedColor { get; set; } = Color.FromArgb(30, 64, 175);

        /// <summary>
        /// A flat button with no border, double buffered and repainted on resize.
        /// </summary>
        public RoundedButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool TransparentBackground { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string? SecondaryText
        {
            get => _secondaryText;
            set
            {
                _secondaryText = value;
                FitToSecondaryText();
                Invalidate();
            }
        }

        // Segoe UI 9.5 pt expressed in pixels at the control's current DPI.
        private Font GetSecondaryFont()
        {
            // Rebuilds the cached font only when the DPI changes, disposing the previous one. The
            // 9.5 pt size becomes 9.5 × dpi / 72 pixels, for example about 12.7 px at 96 DPI and
            // 19 px at 144 DPI.
            if (_secondaryFont is null || _secondaryFontDpi != this.Dpi())
            {
                _secondaryFont?.Dispose();
                _secondaryFont = new Font("Segoe UI", 9.5f * this.Dpi() / 72f, FontStyle.Regular, GraphicsUnit.Pixel);
                _secondaryFontDpi = this.Dpi();
            }
            return _secondaryFont;
        }

        // Only the width grows with the secondary text.
        private void FitToSecondaryText()
        {
            // Empty or null text leaves the current width unchanged.
            if (string.IsNullOrEmpty(_secondaryText)) return;
            var textWidth = TextRenderer.MeasureText(_secondaryText, GetSecondaryFont(), Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // A square area as wide as the button is tall, plus the measured text, plus 24 scaled
            // pixels. For example, a height of 48, text 180 px wide and a scale of one give a
            // width of 252.
            Width = Height + textWidth + ScaleForDpi(this, 24);
        }

        /// <summary>
        /// Refits once the handle exists, because the DPI reported by this.Dpi() can differ from
        /// its value before creation.
        /// </summary>
        protected override void OnHandleCreated(EventArgs eventArgs)
        {
            base.OnHandleCreated(eventArgs);
            FitToSecondaryText();
        }

        /// <summary>
        /// A new parent can change the DPI the control inherits, so the width is measured again.
        /// </summary>
        protected override void OnParentChanged(EventArgs eventArgs)
        {
            base.OnParentChanged(eventArgs);
            FitToSecondaryText();
        }

        /// <summary>
        /// Refits and repaints after a DPI change so the secondary font and width follow the new
        /// scale.
        /// </summary>
        protected override void OnDpiChangedAfterParent(EventArgs eventArgs)
        {
            base.OnDpiChangedAfterParent(eventArgs);
            FitToSecondaryText();
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs eventArgs)
        {
            _hovered = true;
            Invalidate();
            base.OnMouseEnter(eventArgs);
        }

        protected override void OnMouseLeave(EventArgs eventArgs)
        {
            // Pressed is cleared too, so dragging off the button while holding the mouse does not
            // leave it drawn as pressed.
            _hovered = false;
            _pressed = false;
            Invalidate();
            base.OnMouseLeave(eventArgs);
        }

        protected override void OnMouseDown(MouseEventArgs mouseEventArgs)
        {
            _pressed = true;
            Invalidate();
            base.OnMouseDown(mouseEventArgs);
        }

        protected override void OnMouseUp(MouseEventArgs mouseEventArgs)
        {
            _pressed = false;
            Invalidate();
            base.OnMouseUp(mouseEventArgs);
        }

        /// <summary>
        /// Repaints so the enabled or disabled look updates right away.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs eventArgs)
        {
            Invalidate();
            base.OnEnabledChanged(eventArgs);
        }
    }
}
