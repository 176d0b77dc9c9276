/*
 * Shows a remote host's screen in a resizable window and turns the operator's mouse, keyboard,
 * clipboard and file drops into calls on the callbacks given to the constructor. Frames come in
 * through DisplayFrame and ApplyFrame, which replace the picture, and through ApplyRegions, which
 * paints changed rectangles onto the current bitmap; each frame's proportions then drive the
 * window's size, including during WM_SIZING drags. Keyboard input is read in PreFilterMessage, a
 * filter registered for the whole application in the constructor and removed in FormClosed, and
 * keys sent as down are tracked so they can be released when the window loses activation.
 * Clipboard sequence numbers in _hostCopySequence and _syncedFilesSequence mark contents that the
 * host wrote or that were already sent, so they are not echoed back. Outgoing mouse, keyboard,
 * clipboard text and drop input all depend on _mouseControlAllowed, which SetMouseControlAllowed
 * sets.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace EndpointPilot;

internal sealed class RemoteDesktopViewerForm : Form, IMessageFilter
{
    /// <summary>
    /// WM_SIZING arrives while the user drags a window edge; its lParam points to the proposed
    /// window rectangle and its wParam names the dragged edge, which KeepAspectRatio reads.
    /// </summary>
    private const int WmSizing = 0x0214;

    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;

    /// <summary>
    /// Edge codes for WM_SIZING: the top and bottom edges let height drive width, and the top
    /// corners move the top edge. Every other edge, including left, right and the bottom corners,
    /// falls into the width-driven branch that moves the bottom edge.
    /// </summary>
    private const int WmszTop = 3;
    private const int WmszTopLeft = 4;
    private const int WmszTopRight = 5;
    private const int WmszBottom = 6;

    /// <summary>
    /// A mouse move is sent at once only if at least 16 ms have passed since the last one sent;
    /// moves that come sooner are held for _trailingMoveTimer.
    /// </summary>
    private const long MouseMoveThrottleMilliseconds = 16;

    /// <summary>
    /// Same field order as the Win32 RECT that WM_SIZING points to, so KeepAspectRatio can read and
    /// write it in place with Marshal.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Setting the name rebuilds the window title right away.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string SessionName
    {
        get { return _sessionName; }
        set { _sessionName = value; UpdateTitle(); }
    }

    /// <summary>
    /// Builds the title from a fixed prefix, the session name after " - " when it is not blank, the
    /// permission text from SetMouseControlAllowed and, for direct sessions, a localized marker.
    /// For example, session "Sala" in view-only mode gives the prefix, " - Sala" and " (somente
    /// visualização)".
    /// </summary>
    private void UpdateTitle()
    {
        Text = "EndpointPilot | Área de trabalho remota"
               + (string.IsNullOrWhiteSpace(_sessionName) ? string.Empty : " - " + _sessionName)
               + _permissionText + (_direct ? Loc.T(" [Ligação direta]") : string.Empty);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Direct
    {
        get { return _direct; }
        set { _direct = value; UpdateTitle(); }
    }

    /// <summary>
    /// Reads the Windows clipboard sequence counter, which changes on every clipboard write; a
    /// caller can keep it and later pass it as startSequence to ApplyHostClipboardFiles.
    /// </summary>
    public static uint LocalClipboardSequence => GetClipboardSequenceNumber();

    // Control.LogicalToDeviceUnits (.NET Framework 4.7) is missing from Mono's Windows Forms.
    private new int LogicalToDeviceUnits(int value) => value * this.Dpi() / 96;

    /// <summary>
    /// Carries every input sent to the host, not only mouse actions: keys (virtual key plus
    /// extended flag) and wheel deltas use the same record.
    /// </summary>
    private readonly Action<RemoteMouseInput> _onMouseInput;
    private readonly Action<string> _onClipboardText;
    /// <summary>
    /// Receives null in place of the list when the same clipboard contents were already sent; the
    /// flag is true for a paste shortcut and false for the right-click sync.
    /// </summary>
    private readonly Action<string[]?, bool> _onClipboardFiles;
    /// <summary>
    /// Receives the dropped paths and the drop point in the host's 0–65535 coordinates.
    /// </summary>
    private readonly Action<string[], ushort, ushort> _onFilesDropped;
    private readonly Action<int> _onScreenSelected;
    private readonly Action<bool> _onHostMouseLockChanged;
    private readonly Action<bool> _onAudioChanged;
    /// <summary>
    /// Asks the host for its clipboard. It is called when the window is deactivated and 300 ms
    /// after a copy shortcut is sent.
    /// </summary>
    private readonly Action _onHostClipboardRequested;
    private readonly Action _onSecureAttention;
    /// <summary>
    /// Assigned in the constructor; the Update* methods check for null in case they run before
    /// that.
    /// </summary>
    private Button _secureAttentionButton = null!;
    private Button _fullScreenButton = null!;
    private bool _fullScreen;
    /// <summary>
    /// Border style and window state saved on entering full screen and put back on leaving it.
    /// </summary>
    private FormBorderStyle _borderStyleBeforeFullScreen;
    private FormWindowState _stateBeforeFullScreen;
    private bool _audioEnabled;
    private Button _audioButton = null!;
    /// <summary>
    /// Zoom mode scales the frame to fit and leaves black bars, and TryGetRemoteCoordinates repeats
    /// that same layout to map clicks back to the image.
    /// </summary>
    private readonly PictureBox _screen = new HighQualityPictureBox
    {
        Dock = DockStyle.Fill,
        BackColor = Color.Black,
        SizeMode = PictureBoxSizeMode.Zoom,
        TabStop = true
    };
    /// <summary>
    /// Restarted on each copy shortcut, so the host clipboard is requested once, 300 ms after the
    /// last copy key.
    /// </summary>
    private readonly Timer _copyRequestTimer = new() { Interval = 300 };
    private readonly Panel _screenBar = new()
    {
        Dock = DockStyle.Top,
        BackColor = Color.FromArgb(32, 32, 32)
    };
    private readonly ToolTip _toolTip = new();
    private Button _mouseButton = null!;
    /// <summary>
    /// True while the host's own mouse is unlocked; ToggleMouse flips it and reports the opposite,
    /// the locked state, to the host.
    /// </summary>
    private bool _hostMouseEnabled = true;
    /// <summary>
    /// Starts at zero, so the first SetScreens call with a different count builds the buttons.
    /// </summary>
    private int _screenCount;
    /// <summary>
    /// Set while SetScreens checks buttons in code, so their CheckedChanged handlers do not report
    /// a selection back to the host.
    /// </summary>
    private bool _updatingScreens;
    /// <summary>
    /// Maps each virtual key sent as down to its extended flag, so the matching key-up, or the
    /// forced release in ReleasePressedKeys, can send the same pair.
    /// </summary>
    private readonly Dictionary<ushort, ushort> _pressedKeys = [];
    /// <summary>
    /// Holds the last text sent to or received from the host, so identical text is not sent again
    /// unless forced.
    /// </summary>
    private string _lastSentClipboardText = "";
    /// <summary>
    /// Fires 30 ms after a move is held back by the throttle and sends the newest held position, so
    /// the final resting point still reaches the host.
    /// </summary>
    private readonly Timer _trailingMoveTimer = new() { Interval = 30 };
    private long _lastMoveTick;
    private Point _pendingMoveLocation;
    private bool _hasPendingMove;
    private string _permissionText = string.Empty;
    private bool _direct;
    /// <summary>
    /// Docked right, so RebuildScreenButtons leaves it alone; clicking it calls the cancelTransfer
    /// callback.
    /// </summary>
    private readonly Label _transferLabel = new() { Dock = DockStyle.Right, AutoSize = true, ForeColor = Color.Gainsboro, TextAlign = ContentAlignment.MiddleRight, Cursor = Cursors.Hand };

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// Clipboard sequence of the file list last sent to the host, used to tell a new copy from one
    /// already synced.
    /// </summary>
    private uint _syncedFilesSequence;
    /// <summary>
    /// Clipboard sequence taken right after this form wrote host data to the clipboard, or at the
    /// moment a copy shortcut went to the host; clipboard contents at that sequence are not sent
    /// back.
    /// </summary>
    private uint _hostCopySequence;
    private bool _mouseControlAllowed;
    /// <summary>
    /// Remember which buttons had a down sent, so moves are clamped while dragging and a button-up
    /// is sent only for them.
    /// </summary>
    private bool _leftButtonPressed;
    private bool _rightButtonPressed;
    /// <summary>
    /// Stays zero until the first frame, which turns off all aspect-ratio sizing.
    /// </summary>
    private double _aspectRatio;
    private static readonly Color ActiveButtonColor = Color.FromArgb(0, 120, 215);
    private static readonly Color InactiveButtonColor = Color.FromArgb(64, 64, 64);
    private string _sessionName = null!;

    /// <summary>
    /// Wires the callbacks, builds the button bar and hooks input events; the form then waits for
    /// frames through DisplayFrame or ApplyFrame.
    /// </summary>
    public RemoteDesktopViewerForm(
        bool mouseControlAllowed,
        Action<RemoteMouseInput> onMouseInput,
        Action<string> onClipboardText,
        Action<string[]?, bool> onClipboardFiles,
        Action<string[], ushort, ushort> onFilesDropped,
        Action<int> onScreenSelected,
        Action<bool> onHostMouseLockChanged,
        bool audioEnabled,
        Action<bool> onAudioChanged,
        Action onHostClipboardRequested,
        Action onSecureAttention,
        Action cancelTransfer,
        Action openFileTransfer)
    {
        _onSecureAttention = onSecureAttention;
        _onHostClipboardRequested = onHostClipboardRequested;
        _onMouseInput = onMouseInput;
        _onClipboardText = onClipboardText;
        _onClipboardFiles = onClipboardFiles;
        _onFilesDropped = onFilesDropped;
        _onScreenSelected = onScreenSelected;
        _onHostMouseLockChanged = onHostMouseLockChanged;
        _onAudioChanged = onAudioChanged;
        _audioEnabled = audioEnabled;

        // Set before any button is made, because each button centres itself vertically using the
        // bar's height.
        _screenBar.Height = LogicalToDeviceUnits(36);
        // Registers PreFilterMessage for every message in the application; FormClosed removes it.
        Application.AddMessageFilter(this);
        Text = "EndpointPilot | Área de trabalho remota";
        Icon = BrandAssets.CreateWindowIcon();
        FormBorderStyle = FormBorderStyle.Sizable;
        WindowState = FormWindowState.Normal;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1280, 800);
        MinimumSize = new Size(480, 300);
        KeyPreview = true;
        BackColor = Color.Black;
        Controls.Add(_screen);
        Controls.Add(_screenBar);
        // The buttons must be created in this order: the audio button is placed from
        // _mouseButton.Right, the Ctrl+Alt+Del button from _audioButton.Right and the full-screen
        // button from _secureAttentionButton.Right.
        _mouseButton = CreateMouseButton();
        _screenBar.Controls.Add(_mouseButton);
        _audioButton = CreateAudioButton();
        _screenBar.Controls.Add(_audioButton);
        _secureAttentionButton = CreateSecureAttentionButton();
        _screenBar.Controls.Add(_secureAttentionButton);
        _fullScreenButton = CreateFullScreenButton();
        _screenBar.Controls.Add(_fullScreenButton);
        // Gives the full-screen and audio buttons their first text, image and tooltip.
        UpdateFullScreenButton();
        UpdateAudioButton();
        // Clicking the transfer progress cancels the transfer; the files button opens the transfer window.
        _transferLabel.Click += (_, _) => cancelTransfer();
        _screenBar.Controls.Add(_transferLabel);
        var filesButton = new Button { Dock = DockStyle.Right, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, TabStop = false, Text = Loc.T("Transferência de ficheiros") };
        filesButton.Click += (_, _) => openFileTransfer();
        _screenBar.Controls.Add(filesButton);

        // Focusing the picture on hover lets it receive wheel events, which Windows Forms sends to
        // the focused control.
        _screen.MouseEnter += (_, _) => _screen.Focus();
        _screen.MouseMove += (_, eventArgs) =>
        {
            // Example: a move at tick 100 is sent; one at tick 110 is held and the timer started;
            // a later move at tick 120 is held too and replaces the held point.
            var now = Environment.TickCount64;
            if (now - _lastMoveTick < MouseMoveThrottleMilliseconds)
            {
                // Demasiado cedo desde o último movimento: guarda a posição e envia quando expirar a janela,
                // para não se perder o ponto em que o operador repousou o rato.
                _pendingMoveLocation = eventArgs.Location;
                _hasPendingMove = true;
                // Start on a timer that is already running does not restart it, so the held point
                // is sent 30 ms after the first held move.
                _trailingMoveTimer.Start();
                return;
            }
            _lastMoveTick = now;
            _hasPendingMove = false;
            // The last argument is clampToImage: while a button is held, a pointer outside the
            // image is pinned to its edge, so drags continue.
            SendMouseInput(eventArgs.Location, RemoteMouseAction.Move, _leftButtonPressed || _rightButtonPressed);
        };
        _trailingMoveTimer.Tick += (_, _) =>
        {
            _trailingMoveTimer.Stop();
            if (!_hasPendingMove)
            {
                return;
            }
            _hasPendingMove = false;
            // Restarts the throttle window so the next real move is timed from this send.
            _lastMoveTick = Environment.TickCount64;
            SendMouseInput(_pendingMoveLocation, RemoteMouseAction.Move, _leftButtonPressed || _rightButtonPressed);
        };
        _screen.MouseDown += OnScreenMouseDown;
        _screen.MouseUp += OnScreenMouseUp;
        _screen.MouseWheel += (_, eventArgs) =>
        {
            // Uses the current cursor position; the delta is clamped to the short range that
            // RemoteMouseInput carries.
            if (TryGetRemoteCoordinates(_screen.PointToClient(Cursor.Position), out var x, out var y))
            {
                _onMouseInput(new RemoteMouseInput(RemoteMouseAction.Wheel, x, y, (short)Math.Clamp(eventArgs.Delta, short.MinValue, short.MaxValue)));
            }
        };
        KeyDown += (_, eventArgs) =>
        {
            // Only view-only mode sees this Escape, since with control allowed PreFilterMessage
            // consumes key messages and sends Escape to the host.
            if (eventArgs.KeyCode == Keys.Escape && !_mouseControlAllowed)
            {
                Close();
            }
        };
        // Key-ups after deactivation go to another window, so held keys are released now; with
        // control allowed, the host's clipboard is also requested.
        Deactivate += (_, _) =>
        {
            ReleasePressedKeys();
            if (_mouseControlAllowed)
            {
                _onHostClipboardRequested();
            }
        };
        _copyRequestTimer.Tick += (_, _) =>
        {
            _copyRequestTimer.Stop();
            _onHostClipboardRequested();
        };
        // On activation, local clipboard text copied elsewhere is sent to the host unless it
        // matches what was last exchanged.
        Activated += (_, _) => SyncClipboard(force: false);
        _screen.DragEnter += (_, eventArgs) =>
        {
            // Offers a copy only when control is allowed and the data holds a file list; any other
            // data is refused.
            eventArgs.Effect = _mouseControlAllowed && (eventArgs.Data?.GetDataPresent(DataFormats.FileDrop) ?? false)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        };
        _screen.DragDrop += (_, eventArgs) =>
        {
            if (!_mouseControlAllowed)
            {
                return;
            }
            if (eventArgs.Data?.GetData(DataFormats.FileDrop) is string[] files
                && files.Length > 0
                && TryGetRemoteCoordinates(_screen.PointToClient(new Point(eventArgs.X, eventArgs.Y)), out var x, out var y, clampToImage: true))
            {
                _onFilesDropped(files, x, y);
            }
        };
        // Releases held keys, takes the message filter out and disposes the timers, tooltip and
        // the current frame.
        FormClosed += (_, _) =>
        {
            ReleasePressedKeys();
            Application.RemoveMessageFilter(this);
            _trailingMoveTimer.Dispose();
            _copyRequestTimer.Dispose();
            _toolTip.Dispose();
            _screen.Image?.Dispose();
            _screen.Image = null;
        };
        // Runs last because it sets the title, drop permission and button colours, and the buttons
        // exist only from this point.
        SetMouseControlAllowed(mouseControlAllowed);
    }

    /// <summary>
    /// Returns true to consume a key message so the form never sees it. It does that only with
    /// control allowed, while this form is the active one, and for virtual keys 8–254; all else
    /// passes through.
    /// </summary>
    public bool PreFilterMessage(ref Message message)
    {
        if (!_mouseControlAllowed
            || message.Msg is not (WmKeyDown or WmKeyUp or WmSysKeyDown or WmSysKeyUp)
            || ActiveForm != this)
        {
            return false;
        }
        var virtualKey = message.WParam.ToInt64();
        if (virtualKey is < 8 or > 254)
        {
            return false;
        }
        var key = (ushort)virtualKey;
        // Bit 24 of lParam is the Win32 extended-key flag, sent with the key so the host can tell,
        // for example, right-hand keys from left-hand ones.
        var extended = (ushort)((message.LParam.ToInt64() >> 24) & 1);
        if (message.Msg is WmKeyDown or WmSysKeyDown)
        {
            // && binds tighter than ||, so this means the paste shortcuts Ctrl+V or Shift+Insert,
            // given as Windows virtual-key codes.
            if (ModifierKeys.HasFlag(Keys.Control) && key == 86 || ModifierKeys.HasFlag(Keys.Shift) && key == 45)
            {
                // If the clipboard holds files that this form did not write, the paste becomes a
                // file transfer and the key itself is not sent.
                if (TryGetClipboardFiles(out var files, out var sequence) && sequence != _hostCopySequence)
                {
                    // Bit 30 of lParam is set on auto-repeat, so only the first press of a held
                    // paste shortcut sends files; repeats are still consumed.
                    if ((message.LParam.ToInt64() & (1L << 30)) == 0)
                    {
                        var replayCopiedFiles = sequence == _syncedFilesSequence;
                        _syncedFilesSequence = sequence;
                        _onClipboardFiles(replayCopiedFiles ? null : files, true);
                    }
                    return true;
                }
                // With no new files, local text is pushed first, forced even if unchanged, so the
                // host pastes the current text.
                SyncClipboard(force: true);
            }
            else if ((ModifierKeys.HasFlag(Keys.Control) && key is 45 or 67 or 88)
                 || (ModifierKeys.HasFlag(Keys.Shift) && key == 46))
            {
                _hostCopySequence = GetClipboardSequenceNumber();
                _copyRequestTimer.Stop();
                _copyRequestTimer.Start();
            }
            // Auto-repeat keeps overwriting the same entry, so one key-up is enough later.
            _pressedKeys[key] = extended;
            _onMouseInput(new RemoteMouseInput(RemoteMouseAction.KeyDown, key, extended, 0));
        }
        else if (_pressedKeys.Remove(key))
        {
            _onMouseInput(new RemoteMouseInput(RemoteMouseAction.KeyUp, key, extended, 0));
        }
        return true;
    }

    /// <summary>
    /// Returns the clipboard file list with its sequence number. An empty list, a sequence of zero
    /// or a busy clipboard that throws ExternalException all return false.
    /// </summary>
    private static bool TryGetClipboardFiles(out string[] files, out uint sequence)
    {
        files = [];
        sequence = 0;
        try
        {
            if (!Clipboard.ContainsFileDropList())
            {
                return false;
            }
            var dropList = Clipboard.GetFileDropList();
            if (dropList is null || dropList.Count == 0)
            {
                return false;
            }
            files = new string[dropList.Count];
            dropList.CopyTo(files, 0);
            sequence = GetClipboardSequenceNumber();
            return sequence != 0;
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    /// <summary>
    /// Puts host text on the local clipboard unless control is off, the text is empty or over
    /// 1,000,000 characters, or it matches what was last exchanged. Recording the new sequence
    /// stops SyncClipboard from sending it straight back.
    /// </summary>
    public void ApplyHostClipboardText(string text)
    {
        if (!_mouseControlAllowed || text.Length is 0 or > 1_000_000 || text == _lastSentClipboardText)
        {
            return;
        }
        try
        {
            Clipboard.SetText(text);
            _lastSentClipboardText = text;
            _hostCopySequence = GetClipboardSequenceNumber();
        }
        catch (ExternalException)
        {
        }
    }

    /// <summary>
    /// Sends local clipboard text to the host. force skips only the same-as-last-sent check; the
    /// host-sequence check and the length limits still apply.
    /// </summary>
    private void SyncClipboard(bool force)
    {
        if (!_mouseControlAllowed)
        {
            return;
        }
        try
        {
            // Texto copiado no anfitrião e já aplicado aqui não é reenviado.
            if (GetClipboardSequenceNumber() == _hostCopySequence || !Clipboard.ContainsText())
            {
                return;
            }
            // The text must be 1 to 1,000,000 characters long; longer text is dropped, not cut
            // short.
            var text = Clipboard.GetText();
            if (text.Length is 0 or > 1_000_000 || (!force && text == _lastSentClipboardText))
            {
                return;
            }
            _lastSentClipboardText = text;
            _onClipboardText(text);
        }
        catch (ExternalException)
        {
        }
    }

    // Solta no anfitrião as teclas ainda premidas, pois o KEYUP já não chega a esta janela.
    private void ReleasePressedKeys()
    {
        foreach (var pressed in _pressedKeys)
        {
            _onMouseInput(new RemoteMouseInput(RemoteMouseAction.KeyUp, pressed.Key, pressed.Value, 0));
        }
        // Emptying the map means key-ups that come later through the filter are ignored, not sent
        // twice.
        _pressedKeys.Clear();
    }

    /// <summary>
    /// Can be called at any time after construction; it updates drop acceptance, the title suffix
    /// and the mouse and Ctrl+Alt+Del buttons together.
    /// </summary>
    public void SetMouseControlAllowed(bool allowed)
    {
        _mouseControlAllowed = allowed;
        _screen.AllowDrop = allowed;
        _permissionText = allowed ? " (controlo do rato e do teclado autorizado)" : " (somente visualização)";
        UpdateTitle();
        UpdateMouseButton();
        UpdateSecureAttentionButton();
    }

    public void SetRemoteCursor(byte cursorId)
    {
        // The cursor is assigned only when it differs, so repeated identical IDs do not reset it.
        var cursor = RemoteCursor.ToCursor(cursorId);
        if (_screen.Cursor != cursor)
        {
            _screen.Cursor = cursor;
        }
    }

    /// <summary>
    /// Rebuilds the monitor buttons only when the count changes; a count of 0 or 1 removes them.
    /// Checked states are then set from selected while the flag stops the handlers from reporting
    /// back.
    /// </summary>
    public void SetScreens(int count, int selected)
    {
        var multiple = count > 1;
        _updatingScreens = true;
        try
        {
            if (count != _screenCount)
            {
                _screenCount = count;
                RebuildScreenButtons(multiple ? count : 0);
            }
            foreach (var button in _screenBar.Controls.OfType<RadioButton>())
            {
                button.Checked = (int)button.Tag == selected;
            }
        }
        finally
        {
            _updatingScreens = false;
        }
    }

    /// <summary>
    /// With the bar 36 units high and the button 26, the button sits 5 units from the top, scaled
    /// by DPI.
    /// </summary>
    private Button CreateMouseButton()
    {
        var button = new Button
        {
            FlatStyle = FlatStyle.Flat,
            Image = CreatePointerImage(LogicalToDeviceUnits(16)),
            ImageAlign = ContentAlignment.MiddleCenter,
            TabStop = false,
            Bounds = new Rectangle(LogicalToDeviceUnits(10), (_screenBar.Height - LogicalToDeviceUnits(26)) / 2, LogicalToDeviceUnits(40), LogicalToDeviceUnits(26))
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => ToggleMouse();
        return button;
    }

    /// <summary>
    /// Draws an arrow on a 16-unit grid scaled to size, so size 24 gives a unit of 1.5 px; the
    /// outline is at least 1 px wide.
    /// </summary>
    private static Bitmap CreatePointerImage(int size)
    {
        var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var unit = size / 16f;
        var pointer = new[]
        {
            new PointF(3 * unit, 1 * unit), new PointF(3 * unit, 13 * unit), new PointF(6 * unit, 10 * unit),
            new PointF(8.5f * unit, 15 * unit), new PointF(10.5f * unit, 14 * unit), new PointF(8 * unit, 9.5f * unit),
            new PointF(12 * unit, 9.5f * unit)
        };
        using var outline = new Pen(Color.Black, Math.Max(1f, unit * 0.8f)) { LineJoin = LineJoin.Round };
        graphics.FillPolygon(Brushes.White, pointer);
        graphics.DrawPolygon(outline, pointer);
        return bitmap;
    }

    private void UpdateMouseButton()
    {
        if (_mouseButton is null)
        {
            return;
        }
        // Blue only while control is allowed and the host's mouse is unlocked; otherwise grey.
        _mouseButton.BackColor = _mouseControlAllowed && _hostMouseEnabled ? ActiveButtonColor : InactiveButtonColor;
        _toolTip.SetToolTip(_mouseButton, !_mouseControlAllowed
            ? "O anfitrião não autorizou o controlo; não é possível bloquear o rato dele"
            : _hostMouseEnabled ? "Rato do anfitrião ativo. Clique para bloquear" : "Rato do anfitrião bloqueado. Clique para ativar");
    }

    /// <summary>
    /// Without control permission the click does nothing; otherwise the host receives true when its
    /// mouse becomes locked.
    /// </summary>
    private void ToggleMouse()
    {
        if (!_mouseControlAllowed)
        {
            return;
        }
        _hostMouseEnabled = !_hostMouseEnabled;
        _onHostMouseLockChanged(!_hostMouseEnabled);
        UpdateMouseButton();
        _screen.Focus();
    }

    private Button CreateSecureAttentionButton()
    {
        var button = new Button
        {
            FlatStyle = FlatStyle.Flat,
            Text = "Ctrl+Alt+Del",
            ForeColor = Color.White,
            TabStop = false,
            Bounds = new Rectangle(_audioButton.Right + LogicalToDeviceUnits(6), (_screenBar.Height - LogicalToDeviceUnits(26)) / 2, LogicalToDeviceUnits(96), LogicalToDeviceUnits(26))
        };
        button.FlatAppearance.BorderSize = 0;
        // The callback runs only with control allowed, but focus goes back to the picture either
        // way so keys keep going to it.
        button.Click += (_, _) =>
        {
            if (_mouseControlAllowed)
            {
                _onSecureAttention();
            }
            _screen.Focus();
        };
        return button;
    }

    private void UpdateSecureAttentionButton()
    {
        if (_secureAttentionButton is null)
        {
            return;
        }
        _secureAttentionButton.BackColor = _mouseControlAllowed ? ActiveButtonColor : InactiveButtonColor;
        _toolTip.SetToolTip(_secureAttentionButton, _mouseControlAllowed
            ? "Enviar Ctrl+Alt+Del ao anfitrião (requer o serviço de ecrã seguro instalado)"
            : "O anfitrião não autorizou o controlo");
    }

    private Button CreateFullScreenButton()
    {
        var button = new Button
        {
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            TabStop = false,
            Bounds = new Rectangle(_secureAttentionButton.Right + LogicalToDeviceUnits(6), (_screenBar.Height - LogicalToDeviceUnits(26)) / 2, LogicalToDeviceUnits(130), LogicalToDeviceUnits(26))
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => ToggleFullScreen();
        return button;
    }

    private void UpdateFullScreenButton()
    {
        if (_fullScreenButton is null)
        {
            return;
        }
        _fullScreenButton.Text = _fullScreen ? "Sair do ecrã inteiro" : "Ecrã inteiro";
        _fullScreenButton.BackColor = _fullScreen ? ActiveButtonColor : InactiveButtonColor;
        _toolTip.SetToolTip(_fullScreenButton, _fullScreen
            ? "Voltar à janela"
            : "Mostrar o ecrã remoto em ecrã inteiro");
    }

    /// <summary>
    /// Full screen means no border and maximized; leaving it restores the saved border and state.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (!_fullScreen)
        {
            _borderStyleBeforeFullScreen = FormBorderStyle;
            _stateBeforeFullScreen = WindowState;
            _fullScreen = true;
            if (WindowState == FormWindowState.Maximized)
            {
                // Sem este passo o Windows "restaurava" a janela para o estado maximizado, não para o normal.
                WindowState = FormWindowState.Normal;
            }
            FormBorderStyle = FormBorderStyle.None;
            // Setting the border to None before maximizing lets the window cover the whole screen,
            // bar included.
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            _fullScreen = false;
            FormBorderStyle = _borderStyleBeforeFullScreen;
            WindowState = _stateBeforeFullScreen;
            // WndProc keeps the ratio only in Normal state, so the size is set again after coming
            // back from full screen.
            ApplyAspectRatio();
        }
        UpdateFullScreenButton();
        _screen.Focus();
    }

    private Button CreateAudioButton()
    {
        var button = new Button
        {
            FlatStyle = FlatStyle.Flat,
            ImageAlign = ContentAlignment.MiddleCenter,
            TabStop = false,
            Bounds = new Rectangle(_mouseButton.Right + LogicalToDeviceUnits(6), (_screenBar.Height - LogicalToDeviceUnits(26)) / 2, LogicalToDeviceUnits(40), LogicalToDeviceUnits(26))
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => ToggleAudio();
        return button;
    }

    /// <summary>
    /// Draws a speaker on a 16-unit grid: two arcs for sound on, or a red cross for muted.
    /// </summary>
    private static Bitmap CreateSpeakerImage(int size, bool muted)
    {
        var bitmap = new Bitmap(size, size);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var unit = size / 16f;
            var body = new[]
            {
                new PointF(1.5f * unit, 5.5f * unit), new PointF(4.5f * unit, 5.5f * unit),
                new PointF(8 * unit, 2.5f * unit), new PointF(8 * unit, 13.5f * unit),
                new PointF(4.5f * unit, 10.5f * unit), new PointF(1.5f * unit, 10.5f * unit)
            };
            graphics.FillPolygon(Brushes.White, body);
            using var pen = new Pen(Color.White, Math.Max(1f, unit * 1.2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            if (muted)
            {
                using var cross = new Pen(Color.FromArgb(255, 90, 90), Math.Max(1f, unit * 1.4f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                graphics.DrawLine(cross, 10.5f * unit, 5.5f * unit, 15 * unit, 10.5f * unit);
                graphics.DrawLine(cross, 15 * unit, 5.5f * unit, 10.5f * unit, 10.5f * unit);
            }
            else
            {
                graphics.DrawArc(pen, 6 * unit, 4.5f * unit, 6 * unit, 7 * unit, -60, 120);
                graphics.DrawArc(pen, 4 * unit, 2.5f * unit, 10 * unit, 11 * unit, -60, 120);
            }
        }
        return bitmap;
    }

    private void UpdateAudioButton()
    {
        if (_audioButton is null)
        {
            return;
        }
        // The old image is disposed only after the new one is in place, so the button never holds
        // a disposed image.
        var previous = _audioButton.Image;
        _audioButton.Image = CreateSpeakerImage(LogicalToDeviceUnits(16), muted: !_audioEnabled);
        previous?.Dispose();
        _audioButton.BackColor = _audioEnabled ? ActiveButtonColor : InactiveButtonColor;
        _toolTip.SetToolTip(_audioButton, _audioEnabled ? "Som do anfitrião ativo. Clique para desativar" : "Som do anfitrião desativado. Clique para ativar");
    }

    private void ToggleAudio()
    {
        _audioEnabled = !_audioEnabled;
        _onAudioChanged(_audioEnabled);
        UpdateAudioButton();
        _screen.Focus();
    }

    private void RebuildScreenButtons(int count)
    {
        // Every control except the four fixed buttons and the transfer controls docked at the right
        // is removed and disposed, which covers the label and all monitor buttons.
        foreach (var control in _screenBar.Controls.Cast<Control>().Where(control => control != _mouseButton && control != _audioButton && control != _secureAttentionButton && control != _fullScreenButton && control.Dock != DockStyle.Right).ToArray())
        {
            _screenBar.Controls.Remove(control);
            control.Dispose();
        }
        // One screen or none gets no selector: the bar is left with only its fixed buttons.
        if (count <= 1)
        {
            return;
        }
        var width = LogicalToDeviceUnits(40);
        var height = LogicalToDeviceUnits(26);
        var gap = LogicalToDeviceUnits(10);
        var y = (_screenBar.Height - height) / 2;
        var label = new Label
        {
            Text = "Ecrã:",
            AutoSize = true,
            ForeColor = Color.Gainsboro,
            BackColor = Color.Transparent
        };
        // The label goes two gaps to the right of the full-screen button, with the other buttons
        // as fallbacks through ??.
        label.Location = new Point((_fullScreenButton ?? _secureAttentionButton ?? _audioButton).Right + gap * 2, (_screenBar.Height - label.PreferredHeight) / 2);
        _screenBar.Controls.Add(label);
        var x = label.Right + gap;
        for (var index = 0; index < count; index++)
        {
            // Copies the loop variable so each handler reports its own monitor index.
            var screenIndex = index;
            var button = new RadioButton
            {
                Appearance = Appearance.Button,
                FlatStyle = FlatStyle.Flat,
                Text = (index + 1).ToString(),
                Tag = index,
                TabStop = false,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                BackColor = InactiveButtonColor,
                Bounds = new Rectangle(x, y, width, height)
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.CheckedBackColor = ActiveButtonColor;
            button.CheckedChanged += (_, _) =>
            {
                if (!_updatingScreens && button.Checked)
                {
                    _onScreenSelected(screenIndex);
                    _screen.Focus();
                }
            };
            _screenBar.Controls.Add(button);
            x += width + LogicalToDeviceUnits(4);
        }
    }

    /// <summary>
    /// Paints changed rectangles straight onto the bitmap the picture box shows, then repaints;
    /// nothing happens without a current bitmap.
    /// </summary>
    public void ApplyRegions(IReadOnlyList<(Rectangle Rectangle, Bitmap Pixels)> regions)
    {
        if (regions.Count is 0 || _screen.Image is not Bitmap image)
        {
            return;
        }
        var bounds = new Rectangle(Point.Empty, image.Size);
        using var graphics = Graphics.FromImage(image);
        // SourceCopy replaces pixels, alpha included, instead of blending them over the old frame.
        // Each draw is clipped to its rectangle, since libgdiplus applies SourceCopy to the whole image.
        graphics.CompositingMode = CompositingMode.SourceCopy;
        foreach (var (rectangle, pixels) in regions)
        {
            // Regions whose bitmap size differs from their rectangle, or that reach past the
            // frame, are skipped. For example, rectangle (1900, 0, 40, 20) on a 1920×1080 frame is
            // skipped.
            if (pixels.Size == rectangle.Size && bounds.Contains(rectangle))
            {
                graphics.SetClip(rectangle);
                graphics.DrawImage(pixels, rectangle);
            }
        }
        _screen.Invalidate();
    }

    public Image? CurrentFrame => _screen.Image;

    /// <summary>Takes ownership of full; the regions are drawn and disposed.</summary>
    public void ApplyFrame(Bitmap? full, List<(Rectangle Rect, Bitmap Image)> regions, Action requestFullFrame)
    {
        // With no full frame and nothing on screen, regions cannot be placed, so a full frame is
        // requested and ApplyRegions draws nothing.
        if (full is not null)
            DisplayFrame(full);
        else if (regions.Count > 0 && _screen.Image is null)
            requestFullFrame();
        ApplyRegions(regions);
        // Region bitmaps are disposed in every case, drawn or not.
        foreach (var region in regions)
            region.Image.Dispose();
    }

    /// <summary>Shows the outgoing transfer's progress; a negative percent shows the text alone.</summary>
    public void SetTransferProgress(string text, int percent)
        => _transferLabel.Text = percent < 0 || text.Length == 0 ? text : $"{text} ({percent}%)";

    /// <summary>Puts files received from the host on the clipboard, unless it changed since startSequence.</summary>
    public bool ApplyHostClipboardFiles(string[] paths, uint startSequence)
    {
        // If the clipboard changed since startSequence, for example through a local copy while
        // files were in transit, the host's files are not written.
        if (GetClipboardSequenceNumber() != startSequence)
            return false;
        try
        {
            var files = new System.Collections.Specialized.StringCollection();
            files.AddRange(paths);
            Clipboard.SetFileDropList(files);
            // Recorded so the paste shortcut and right-click sync do not send these same files
            // back.
            _hostCopySequence = GetClipboardSequenceNumber();
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    /// <summary>
    /// Takes ownership of frame: the previous image is disposed after the swap, and the window is
    /// resized if the proportions changed.
    /// </summary>
    public void DisplayFrame(Bitmap frame)
    {
        var previous = _screen.Image;
        _screen.Image = frame;
        previous?.Dispose();
        UpdateAspectRatio(frame.Width, frame.Height);
    }

    protected override void WndProc(ref Message message)
    {
        // Only in Normal state, and only after a frame has set a ratio; maximized and full-screen
        // windows resize freely.
        if (message.Msg == WmSizing && _aspectRatio > 0 && WindowState == FormWindowState.Normal)
        {
            KeepAspectRatio(ref message);
        }
        base.WndProc(ref message);
    }

    private void UpdateAspectRatio(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }
        // Changes below 0.001 are ignored, so frames with the same resolution do not resize the
        // window over and over.
        var ratio = (double)width / height;
        if (Math.Abs(ratio - _aspectRatio) < 0.001)
        {
            return;
        }
        _aspectRatio = ratio;
        ApplyAspectRatio();
    }

    private int ChromeHeight => _screenBar.Height;

    /// <summary>
    /// Keeps the client width and sets the image height from the ratio, shrinking both if the
    /// window would be taller than the working area, then moves the window back inside it.
    /// </summary>
    private void ApplyAspectRatio()
    {
        if (_aspectRatio <= 0 || WindowState != FormWindowState.Normal)
        {
            return;
        }
        var ratio = _aspectRatio;
        var work = Screen.FromControl(this).WorkingArea;
        // Window frame height plus the bar, so maxClientHeight is the height left for the image
        // alone.
        var border = Height - ClientSize.Height + ChromeHeight;
        var clientWidth = ClientSize.Width;
        // Example: ratio 16/9 and width 1280 give an image height of 720 and a client size of
        // 1280×756 with a 36-px bar.
        var clientHeight = (int)Math.Round(clientWidth / ratio);
        var maxClientHeight = work.Height - border;
        if (clientHeight > maxClientHeight)
        {
            clientHeight = maxClientHeight;
            clientWidth = (int)Math.Round(clientHeight * ratio);
        }
        ClientSize = new Size(clientWidth, clientHeight + ChromeHeight);
        var bounds = Bounds;
        bounds.X = Math.Clamp(bounds.X, work.Left, Math.Max(work.Left, work.Right - bounds.Width));
        bounds.Y = Math.Clamp(bounds.Y, work.Top, Math.Max(work.Top, work.Bottom - bounds.Height));
        Bounds = bounds;
    }

    /// <summary>
    /// Changes the proposed drag rectangle so the image keeps the frame's ratio; the frame and the
    /// bar are counted as decoration outside it.
    /// </summary>
    private void KeepAspectRatio(ref Message message)
    {
        var rect = Marshal.PtrToStructure<NativeRect>(message.LParam);
        var xDecoration = Width - ClientSize.Width;
        var yDecoration = Height - ClientSize.Height + ChromeHeight;
        // Floors at 1 so very small drags never give zero or negative sizes.
        var width = Math.Max(1, rect.Right - rect.Left - xDecoration);
        var height = Math.Max(1, rect.Bottom - rect.Top - yDecoration);
        var edge = message.WParam.ToInt32();
        if (edge is WmszTop or WmszBottom)
        {
            width = (int)Math.Round(height * _aspectRatio);
            rect.Right = rect.Left + width + xDecoration;
        }
        else
        {
            // Example: ratio 1.6 and image width 1000 give height 625; the window height is 625
            // plus yDecoration, placed from the bottom edge for top corners.
            height = (int)Math.Round(width / _aspectRatio);
            var windowHeight = height + yDecoration;
            if (edge is WmszTopLeft or WmszTopRight)
            {
                rect.Top = rect.Bottom - windowHeight;
            }
            else
            {
                rect.Bottom = rect.Top + windowHeight;
            }
        }
        // Writes the corrected rectangle back into the memory Windows passed, and the drag follows
        // it.
        Marshal.StructureToPtr(rect, message.LParam, false);
    }

    /// <summary>
    /// Reports whether the input was sent, so mouse-down can mark a button as held only when the
    /// host got the press.
    /// </summary>
    private bool TrySendMouseInput(Point location, RemoteMouseAction action)
    {
        if (!_mouseControlAllowed || !TryGetRemoteCoordinates(location, out var x, out var y))
        {
            return false;
        }
        _onMouseInput(new RemoteMouseInput(action, x, y, 0));
        return true;
    }

    private void SendMouseInput(Point location, RemoteMouseAction action, bool clampToImage = false)
    {
        if (TryGetRemoteCoordinates(location, out var x, out var y, clampToImage))
        {
            _onMouseInput(new RemoteMouseInput(action, x, y, 0));
        }
    }

    /// <summary>
    /// A right press first pushes local clipboard text and any file list not yet synced, with false
    /// unlike the paste shortcut's true, before the press itself is sent.
    /// </summary>
    private void OnScreenMouseDown(object? sender, MouseEventArgs eventArgs)
    {
        if (eventArgs.Button == MouseButtons.Right)
        {
            SyncClipboard(force: false);
        }
        if (eventArgs.Button == MouseButtons.Right && _mouseControlAllowed
            && TryGetClipboardFiles(out var files, out var sequence) && sequence != _hostCopySequence && sequence != _syncedFilesSequence)
        {
            _syncedFilesSequence = sequence;
            _onClipboardFiles(files, false);
        }
        RemoteMouseAction? action = eventArgs.Button switch
        {
            MouseButtons.Left => RemoteMouseAction.LeftButtonDown,
            MouseButtons.Right => RemoteMouseAction.RightButtonDown,
            _ => null
        };
        if (action is not null && TrySendMouseInput(eventArgs.Location, action.Value))
        {
            // |= only sets flags, so holding both buttons keeps both marked until each is
            // released.
            _leftButtonPressed |= eventArgs.Button == MouseButtons.Left;
            _rightButtonPressed |= eventArgs.Button == MouseButtons.Right;
        }
    }

    /// <summary>
    /// Only buttons whose press reached the host get a release; clamping makes sure a release
    /// outside the image still arrives.
    /// </summary>
    private void OnScreenMouseUp(object? sender, MouseEventArgs eventArgs)
    {
        RemoteMouseAction? action = eventArgs.Button switch
        {
            MouseButtons.Left when _leftButtonPressed => RemoteMouseAction.LeftButtonUp,
            MouseButtons.Right when _rightButtonPressed => RemoteMouseAction.RightButtonUp,
            _ => null
        };
        if (action is not null)
        {
            SendMouseInput(eventArgs.Location, action.Value, clampToImage: true);
            _leftButtonPressed &= eventArgs.Button != MouseButtons.Left;
            _rightButtonPressed &= eventArgs.Button != MouseButtons.Right;
        }
    }

    /// <summary>
    /// Maps a point in the picture box to 0–65535 on each axis of the frame, whatever the host's
    /// resolution, by redoing Zoom's centred, letterboxed layout.
    /// </summary>
    private bool TryGetRemoteCoordinates(Point location, out ushort x, out ushort y, bool clampToImage = false)
    {
        x = 0;
        y = 0;
        if (!_mouseControlAllowed
            || _screen.ClientSize.Width <= 0
            || _screen.ClientSize.Height <= 0
            || _screen.Image is not { Width: > 0, Height: > 0 } image)
        {
            return false;
        }
        // Example: a 1000×700 box and a 1920×1080 frame give scale 0.5208, a drawn size of
        // 1000×562.5 and top 68.75. The point (500, 350) gives ratios 0.5 and 0.5, so x = y =
        // 32768.
        var scale = Math.Min(
            (double)_screen.ClientSize.Width / image.Width,
            (double)_screen.ClientSize.Height / image.Height);
        var drawnWidth = image.Width * scale;
        var drawnHeight = image.Height * scale;
        var left = (_screen.ClientSize.Width - drawnWidth) / 2.0;
        var top = (_screen.ClientSize.Height - drawnHeight) / 2.0;
        var xRatio = (location.X - left) / drawnWidth;
        var yRatio = (location.Y - top) / drawnHeight;
        // Without clamping, points on the black bars are rejected; with it, they are pinned to 0
        // or 1.
        if (!clampToImage && (xRatio is < 0 or > 1 || yRatio is < 0 or > 1))
        {
            return false;
        }
        x = (ushort)Math.Clamp((int)Math.Round(Math.Clamp(xRatio, 0, 1) * ushort.MaxValue), 0, ushort.MaxValue);
        y = (ushort)Math.Clamp((int)Math.Round(Math.Clamp(yRatio, 0, 1) * ushort.MaxValue), 0, ushort.MaxValue);
        return true;
    }

    /// <summary>
    /// Double buffering and high-quality bicubic scaling with pixel offset for the zoomed frame.
    /// </summary>
    private sealed class HighQualityPictureBox : PictureBox
    {
        public HighQualityPictureBox()
        {
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs paintEventArgs)
        {
            paintEventArgs.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            paintEventArgs.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            base.OnPaint(paintEventArgs);
        }
    }
}
