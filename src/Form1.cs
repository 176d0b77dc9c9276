/*
 * Main window of a remote-support client. The constructor wires settings, the account client, the
 * tray icon and the timers, then runs the startup sequence once the window is first shown. A user
 * close hides the window to the tray, and only an exit tears things down. Contact groups live in
 * the settings: ContactGroups maps a contact code to a group name, and a list records which groups
 * are collapsed. PopulateContactList turns these into header and contact rows. Drag-and-drop,
 * header clicks and menu items each change the settings, save them, and rebuild the list.
 */
using System.ComponentModel;
using System.Drawing;

namespace EndpointPilot;

public partial class Form1 : Form
{
    // For internal drag-drop logic
    private UserContact? _contactDragCandidate = null;
    /// <summary>
    /// Mouse-down point. A drag starts only after the pointer moves at least
    /// SystemInformation.DragSize away from it.
    /// </summary>
    private Point _contactDragStart;
    /// <summary>
    /// Row index of the group header highlighted as the drop target, or -1 when no header is
    /// highlighted. DrawContactGroupHeader paints this row light blue.
    /// </summary>
    private int _contactDropHeaderIndex = -1;
    /// <summary>
    /// Set only while DoDragDrop runs, so the drag handlers ignore any drag that did not start from
    /// this list.
    /// </summary>
    private UserContact? _draggedContact = null;

    readonly AccountClient _accountClient;
    string? _accountUser;
    string? _accountToken;
    /// <summary>
    /// When set, each presence timer tick retries LoadContactsAsync before refreshing presence.
    /// </summary>
    bool _contactsLoadFailed;
    readonly Button _hostButton;
    readonly Button _viewerButton;
    readonly Button _loginButton;
    bool _keyExchangeFailed;
    bool _isLoggedIn;
    /// <summary>
    /// Null until the first measurement succeeds; the title shows "--" in its place.
    /// </summary>
    int? _serverPingMs;
    /// <summary>
    /// Re-entrancy guard, so a timer tick cannot start a second measurement while one is still
    /// pending.
    /// </summary>
    bool _pingMeasuring;
    bool _presenceRefreshing;
    Control? _contactsCard;

    // Bottom tray icon
    readonly NotifyIcon _trayIcon;

    private HostSessionInfo? _hostSession;
    private CancellationTokenSource? _hostCancellation;
    FormWindowState _hostWindowStateBeforeSession;
    bool _hostWindowMinimizedForSession;
    bool _contactRequestActive;
    /// <summary>
    /// Set once FormClosing lets the close go ahead; async work checks it after each await so it
    /// does not touch a closing form.
    /// </summary>
    bool _isClosing;
    /// <summary>
    /// Lets FormClosing proceed with a user close instead of hiding the window to the tray.
    /// </summary>
    bool _isExiting;
    bool _isRestoring;

    const float LayoutBaselineDpi = 105f;

    bool _identityWarningShown;
    IContainer? components;

    /// <summary>
    /// 100 * 1024 * 1024 = 104,857,600 bytes.
    /// </summary>
    const long ClipboardSpaceReserve = 100 * 1024 * 1024;

    internal const string RestartAfterArgument = "--restart-after";
    const string DeferElevationArgument = "--defer-elevation";

    Button _updateButton;
    UpdateClient _updateClient;
    UpdateInfo? _availableUpdate;
    bool _updateCheckRunning;
    bool _updateInstalling;
    CancellationTokenSource? _updateCancellation;

    List<UserContact> _contacts = [];
    readonly RemoteSessionService _sessionService = new();
    readonly Label _accessCodeLabel = new();
    readonly TextBox _remoteAddressTextBox = new();
    readonly Label _statusLabel = new();
    readonly ToolTip _toolTip = new();
    readonly AppSettings _settings = AppSettings.Load();
    readonly BufferedPanel _cardsPanel = new();
    readonly RecentConnectionList _recentList = new();
    BufferedTableLayoutPanel _recentAndContactsPanel = new();
    ListBox _contactsList = new ContactListBox();
    Dictionary<string, bool> _contactsOnline = new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, string> _contactVersions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Presence is polled every 5 s and the server ping every 15 s; the session timer below ticks
    /// once a second to update the duration label.
    /// </summary>
    readonly System.Windows.Forms.Timer _presenceTimer = new() { Interval = 5000 };
    readonly System.Windows.Forms.Timer _pingTimer = new() { Interval = 15000 };
    int _contactsHoverIndex = -1;
    Label _contactsEmptyLabel = new();

    // Card and session panel controls, viewer/host session handling
    readonly BufferedPanel _sessionPanel = new();
    readonly Label _sessionDeviceLabel = new();
    readonly Label _sessionPermissionLabel = new();
    readonly Label _sessionStartLabel = new();
    readonly Label _sessionDurationLabel = new();
    readonly System.Windows.Forms.Timer _sessionTimer = new() { Interval = 1000 };
    readonly List<ViewerSession> _viewerSessions = [];
    /// <summary>
    /// The TimeSpan is cast to whole milliseconds because a Timer interval is an int.
    /// </summary>
    readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = (int)UpdateCheckInterval.TotalMilliseconds };

    public Form1()
    {
        InitializeComponent();
        DirectConnection.ViewerEnabled = _settings.DirectConnectionEnabled;
        _sessionService.HostPinLookup = _settings.GetHostPin;
        _sessionService.HostPinSaved = _settings.SetHostPin;
        // Guarantees a container, so the tray icon and its menu, which are registered in it, are
        // disposed along with it.
        components ??= new Container();
        // The relay certificate pin is read through a getter, and any new pin is saved to disk at
        // once.
        _accountClient = new AccountClient(() => _settings.RelayCertificatePin, pin =>
        {
            _settings.RelayCertificatePin = pin;
            _settings.Save();
        });

        _trayIcon = new NotifyIcon(components) { Icon = BrandAssets.CreateTrayIcon(), Text = "EndpointPilot" };
        var trayMenu = new ContextMenuStrip(components);
        trayMenu.Items.Add(Loc.T("Abrir EndpointPilot"), null, (_, _) => RestoreFromTray());
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add(Loc.T("Sair"), null, (_, _) => ExitFromTray());
        _trayIcon.ContextMenuStrip = trayMenu;
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();

        // These readonly buttons must be assigned in the constructor, and they are created before
        // BuildInterface runs.
        _hostButton = CreateButton(Loc.T("Terminar sessão"), true);
        _viewerButton = CreateButton(Loc.T("Ligar"), true);
        _loginButton = CreateButton("\uE77B", false);
        BuildInterface();

        var startedByWindows = WindowsStartupRegistration.WasLaunchedByWindowsStartup();
        // The window starts transparent so it does not flash on screen before the Shown handler
        // decides whether to send it to the tray.
        if (startedByWindows || _settings.HasAppPassword) Opacity = 0;

        // A saved token is restored only when remember-login is on and a username exists; a null
        // token leaves the user logged out.
        if (_settings.RememberLogin && !string.IsNullOrEmpty(_settings.AccountUsername))
        {
            var token = _settings.GetAccountToken();
            if (token is not null)
            {
                _accountUser = _settings.AccountUsername;
                _accountToken = token;
                UpdateLoginButton(true);
            }
        }

        _sessionTimer.Tick += (_, _) => UpdateSessionDuration();
        _pingTimer.Tick += async (_, _) => await RefreshServerPingAsync();
        _presenceTimer.Tick += async (_, _) =>
        {
            if (_contactsLoadFailed) await LoadContactsAsync();
            await RefreshContactsPresenceAsync(null);
        };
        VisibleChanged += async (_, _) =>
        {
            if (Visible) await RefreshContactsPresenceAsync(null);
        };
        Shown += async (_, _) =>
        {
            // Mono raises Shown before Application.Run's message loop starts, and a modal dialog
            // opened there keeps that loop from ending when the window closes; so yield to it first.
            await Task.Yield();
            // && binds tighter than ||, so the window goes to the tray if Windows started the app,
            // or if an app password exists and the unlock dialog is not passed. On a Windows start
            // the dialog is never shown.
            if (startedByWindows || _settings.HasAppPassword && !ShowAppUnlockDialog(this, false)) MinimizeToTray();
            Opacity = 1;
            if (!WindowsStartupRegistration.TrySetEnabled(_settings.StartWithWindows, out _))
                MessageBox.Show(Visible ? this : null, Loc.T("Não foi possível iniciar o EndpointPilot com o Windows."),
                    Loc.T("Arranque do Windows"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The following tasks run fire-and-forget; only StartHostAsync is awaited, and it runs
            // last.
            BackgroundTask.Forget(TrustRelayCertificateAndLoadAsync(), "TrustRelayCertificateAndLoadAsync");
            _pingTimer.Start();
            BackgroundTask.Forget(RefreshServerPingAsync(), "RefreshServerPingAsync");
            BackgroundTask.Forget(EnsureSecureDesktopSupportAsync(), "EnsureSecureDesktopSupportAsync");
            LoginScreenConfig.Publish(_settings);
            BackgroundTask.Forget(ApplyDirectNetworkAsync(false), "ApplyDirectNetworkAsync");
            await StartHostAsync();
        };
        FormClosing += (_, closingEventArgs) =>
        {
            SaveWindowSize();
            // Only a user close that is not an exit is cancelled and turned into a hide to the
            // tray. The window size is saved in both cases.
            if (!_isExiting && closingEventArgs.CloseReason == CloseReason.UserClosing)
            {
                closingEventArgs.Cancel = true;
                MinimizeToTray();
                return;
            }
            _isClosing = true;
            _trayIcon.Visible = false;
            _sessionTimer.Stop();
            _presenceTimer.Stop();
            _pingTimer.Stop();
            StopUpdateChecks();
            _hostCancellation?.Cancel();
            UpnpPortMapper.Remove();
            // Loops over a copy of the list, so cancelling a session cannot change the collection
            // being iterated.
            foreach (var session in _viewerSessions.ToArray()) session.Cancel();
            RemoteSessionService.ReleaseInjectedInput(true);
        };
    }

    /// <summary>
    /// For example, a 42 ms ping gives "... - 42 ms"; with no measurement yet it ends in "-- ms".
    /// </summary>
    string MainWindowTitle => Loc.F("EndpointPilot v{0} - Suporte Técnico - {1} ms",
        UpdateClient.CurrentVersion, _serverPingMs?.ToString() ?? "--");

    void UpdateMainTitle()
    {
        // While a host session exists the title is left unchanged.
        if (_hostSession is null) Text = MainWindowTitle;
    }

    async Task RefreshServerPingAsync()
    {
        if (_pingMeasuring || _isClosing) return;
        _pingMeasuring = true;
        try
        {
            // The form can close while the ping is awaited, so the closing and disposed state is
            // checked again before the result is stored.
            var ping = await MeasureServerPingAsync();
            if (_isClosing || IsDisposed) return;
            _serverPingMs = ping;
            UpdateMainTitle();
        }
        finally { _pingMeasuring = false; }
    }

    /// <summary>
    /// A missing or whitespace-only group name counts as ungrouped, so this returns null.
    /// </summary>
    string? GetContactGroup(UserContact contact) =>
        _settings.ContactGroups.TryGetValue(contact.Code, out var g) && !string.IsNullOrWhiteSpace(g) ? g : null;

    /// <summary>
    /// Names that differ only in case collapse into one entry, and the result is sorted by
    /// current-culture order.
    /// </summary>
    List<string> GetContactGroupNames() => _contacts
        .Select(GetContactGroup)
        .OfType<string>()
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    bool IsContactGroupCollapsed(string group) =>
        _settings.CollapsedContactGroups.Contains(group, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Named groups come first in culture order, each as a header followed by its members unless
    /// collapsed. The ungrouped header comes last and only if there are ungrouped contacts.
    /// Example: A in "Work", B in "work", C ungrouped gives Header(Work,2), A, B, Header(null,1),
    /// C.
    /// </summary>
    void PopulateContactList()
    {
        var topIndex = _contactsList.TopIndex; // Preserve scroll position
        var items = new List<object>();
        var ungrouped = _contacts.Where(contact => GetContactGroup(contact) is null).ToList();
        foreach (var group in _contacts.Where(contact => GetContactGroup(contact) is not null)
                     .GroupBy(contact => GetContactGroup(contact)!, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            var collapsed = IsContactGroupCollapsed(group.Key);
            items.Add(new ContactGroupHeader(group.Key, group.Count(), collapsed));
            if (!collapsed) items.AddRange(group);
        }
        if (ungrouped.Count > 0)
        {
            var collapsed = _settings.CollapsedUngroupedContacts;
            items.Add(new ContactGroupHeader(null, ungrouped.Count, collapsed));
            if (!collapsed) items.AddRange(ungrouped);
        }

        _contactsHoverIndex = -1; // Rows are rebuilt, so the hovered item may have changed
        _contactsList.BeginUpdate();
        _contactsList.Items.Clear();
        _contactsList.Items.AddRange(items.ToArray());
        // The old scroll position is clamped, since the rebuilt list may be shorter.
        if (_contactsList.Items.Count > 0) _contactsList.TopIndex = Math.Clamp(topIndex, 0, _contactsList.Items.Count - 1);
        _contactsList.EndUpdate();
    }

    /// <summary>
    /// Mouse-down only marks a drag candidate. The actual drag starts in MouseMove, and DoDragDrop
    /// blocks until the drop ends.
    /// </summary>
    void WireContactDragAndDrop()
    {
        _contactsList.AllowDrop = true;

        _contactsList.MouseDown += (_, e) =>
        {
            _contactDragCandidate = null;
            if (e.Button is not MouseButtons.Left) return;
            var index = _contactsList.IndexFromPoint(e.Location);
            // IndexFromPoint can return a row for points below the last item, so the point must
            // also fall inside that row's rectangle. Header rows cannot be dragged.
            if (index < 0 || !_contactsList.GetItemRectangle(index).Contains(e.Location)) return;
            if (_contactsList.Items[index] is not UserContact contact) return;
            _contactDragCandidate = contact;
            _contactDragStart = e.Location;
        };

        _contactsList.MouseMove += (_, e) =>
        {
            var contact = _contactDragCandidate;
            if (contact is null || (e.Button & MouseButtons.Left) == 0) return;

            var dragSize = SystemInformation.DragSize;
            if (Math.Abs(e.X - _contactDragStart.X) < dragSize.Width &&
                Math.Abs(e.Y - _contactDragStart.Y) < dragSize.Height) return;

            _contactDragCandidate = null;
            _draggedContact = contact;
            // The finally block clears the drag state and the highlight, whether the drop
            // completed or was cancelled.
            try { _contactsList.DoDragDrop(contact, DragDropEffects.Move); }
            finally { _draggedContact = null; SetContactDropHeader(-1); }
        };

        _contactsList.MouseUp += (_, _) => _contactDragCandidate = null;

        _contactsList.DragEnter += (_, e) => UpdateContactDrag(e);
        _contactsList.DragOver += (_, e) => UpdateContactDrag(e);
        _contactsList.DragLeave += (_, _) => SetContactDropHeader(-1);
        _contactsList.DragDrop += (_, e) =>
        {
            var contact = _draggedContact;
            // Drag events carry screen coordinates, which are converted to list client coordinates
            // here.
            var target = contact is not null
                ? GetContactDropTarget(_contactsList.PointToClient(new Point(e.X, e.Y)))
                : null;
            SetContactDropHeader(-1);
            if (contact is not null && target is { } dropTarget) MoveContactToGroup(contact, dropTarget.Group);
        };
    }

    void UpdateContactDrag(DragEventArgs e)
    {
        var contact = _draggedContact;
        var target = contact is not null
            ? GetContactDropTarget(_contactsList.PointToClient(new Point(e.X, e.Y)))
            : null;
        // A drop into the contact's current group is refused. A null group compares equal to null,
        // so dropping an ungrouped contact on empty space is refused too.
        if (target is null || string.Equals(target.Value.Group, GetContactGroup(contact!), StringComparison.OrdinalIgnoreCase))
        {
            e.Effect = DragDropEffects.None;
            SetContactDropHeader(-1);
            return;
        }
        e.Effect = DragDropEffects.Move;
        SetContactDropHeader(target.Value.HeaderIndex);
    }

    (string? Group, int HeaderIndex)? GetContactDropTarget(Point point)
    {
        var index = _contactsList.IndexFromPoint(point);
        if (index < 0 || !_contactsList.GetItemRectangle(index).Contains(point)) return (null, -1);
        for (var i = index; i >= 0; i--)
            if (_contactsList.Items[i] is ContactGroupHeader header) return (header.Name, i);
        return null;
    }

    void SetContactDropHeader(int index)
    {
        // Returns early when nothing changed. Otherwise the old and new rows are both repainted so
        // the highlight moves.
        if (index == _contactDropHeaderIndex) return;
        var previous = _contactDropHeaderIndex;
        _contactDropHeaderIndex = index;
        InvalidateContactRow(previous);
        InvalidateContactRow(index);
    }

    /// <summary>
    /// 22 pixels scaled for the list's DPI; the header text starts after this indent.
    /// </summary>
    int ContactGroupIndent() => ScaleForDpi(_contactsList, 22);

    void DrawContactGroupHeader(DrawItemEventArgs e, ContactGroupHeader header)
    {
        using var background = new SolidBrush(e.Index == _contactDropHeaderIndex ? Color.FromArgb(219, 234, 254) : _contactsList.BackColor);
        e.Graphics.FillRectangle(background, e.Bounds);

        var text = header.Name is null ? Loc.F("{0}  ({1})", Loc.T("Sem grupo"), header.Count) : $"{header.Name}  ({header.Count})";
        var color = Muted;
        using var font = new Font("Segoe UI Semibold", _contactsList.Font.Size - .5f);
        var indent = ContactGroupIndent();
        var glyph = ScaleForDpi(_contactsList, 10);
        var arrowLeft = e.Bounds.Left + 6 + ScaleForDpi(_contactsList, 2);
        // Header content is drawn 4 px below the row top, and the glyph is centred vertically in
        // the remaining height.
        var arrowTop = e.Bounds.Top + 4 + (e.Bounds.Height - 4 - glyph) / 2;
        // Collapsed draws a right-pointing triangle and expanded a down-pointing one. With glyph
        // 10, collapsed gives (L+1,T), (L+1,T+10) and (L+8,T+5); expanded gives (L,T+1),
        // (L+10,T+1) and (L+5,T+8).
        var arrow = header.Collapsed
            ? new[]
            {
                new Point(arrowLeft + glyph / 6, arrowTop),
                new Point(arrowLeft + glyph / 6, arrowTop + glyph),
                new Point(arrowLeft + glyph / 6 + glyph * 3 / 4, arrowTop + glyph / 2)
            }
            : new[]
            {
                new Point(arrowLeft, arrowTop + glyph / 6),
                new Point(arrowLeft + glyph, arrowTop + glyph / 6),
                new Point(arrowLeft + glyph / 2, arrowTop + glyph / 6 + glyph * 3 / 4)
            };
        var smoothing = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var arrowBrush = new SolidBrush(color)) e.Graphics.FillPolygon(arrowBrush, arrow);
        // The previous smoothing mode is restored, so anti-aliasing does not carry over to later
        // drawing on the same Graphics.
        e.Graphics.SmoothingMode = smoothing;
        TextRenderer.DrawText(e.Graphics, text, font,
            new Rectangle(e.Bounds.Left + 6 + indent, e.Bounds.Top + 4, e.Bounds.Width - 12 - indent, e.Bounds.Height - 4),
            color, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    void SaveContactGroups()
    {
        // Every group change saves the settings first and then rebuilds the rows from them.
        _settings.Save();
        PopulateContactList();
    }

    void MoveContactToGroup(UserContact contact, string? group)
    {
        // A null or blank group removes the assignment, which makes the contact ungrouped.
        if (string.IsNullOrWhiteSpace(group)) _settings.ContactGroups.Remove(contact.Code);
        else
        {
            var name = group.Trim();
            // Reuses the spelling of an existing group, so "  work " joins "Work" instead of
            // creating a second group. The target group is then expanded so the moved contact
            // stays visible.
            var existing = GetContactGroupNames().FirstOrDefault(known => string.Equals(known, name, StringComparison.OrdinalIgnoreCase));
            _settings.ContactGroups[contact.Code] = existing ?? name;
            _settings.CollapsedContactGroups.RemoveAll(collapsed => string.Equals(collapsed, existing ?? name, StringComparison.OrdinalIgnoreCase));
        }
        SaveContactGroups();
    }

    void ToggleUngroupedContacts()
    {
        _settings.CollapsedUngroupedContacts = !_settings.CollapsedUngroupedContacts;
        SaveContactGroups();
    }

    void ToggleContactGroup(string group)
    {
        // RemoveAll returns how many entries it removed; zero means the group was expanded, so it
        // is added to the collapsed list.
        if (_settings.CollapsedContactGroups.RemoveAll(collapsed => string.Equals(collapsed, group, StringComparison.OrdinalIgnoreCase)) == 0)
            _settings.CollapsedContactGroups.Add(group);
        SaveContactGroups();
    }

    void RenameContactGroup(string group)
    {
        // The contact rename dialog is reused with a contact named after the group. If it is
        // cancelled or the name is unchanged, nothing happens.
        var name = ShowRenameContactDialog(new UserContact { Name = group }, Loc.T("Mudar nome do grupo"));
        if (name is null || name == group) return;
        // Renaming to an existing name, in any case, merges both groups under that name's
        // spelling.
        name = GetContactGroupNames().FirstOrDefault(known => string.Equals(known, name, StringComparison.OrdinalIgnoreCase)) ?? name;
        // The keys are collected first, so the dictionary is not changed while it is being
        // enumerated.
        foreach (var code in _settings.ContactGroups.Where(pair => string.Equals(pair.Value, group, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).ToList())
            _settings.ContactGroups[code] = name;
        // The collapsed state carries over to the new name.
        if (_settings.CollapsedContactGroups.RemoveAll(collapsed => string.Equals(collapsed, group, StringComparison.OrdinalIgnoreCase)) > 0)
            _settings.CollapsedContactGroups.Add(name);
        SaveContactGroups();
    }

    void DissolveContactGroup(string group)
    {
        // Removing every assignment to the group leaves its contacts ungrouped; the contacts
        // themselves stay.
        foreach (var code in _settings.ContactGroups.Where(pair => string.Equals(pair.Value, group, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).ToList())
            _settings.ContactGroups.Remove(code);
        _settings.CollapsedContactGroups.RemoveAll(collapsed => string.Equals(collapsed, group, StringComparison.OrdinalIgnoreCase));
        SaveContactGroups();
    }

    ToolStripMenuItem CreateContactGroupMenuItem(UserContact contact)
    {
        var current = GetContactGroup(contact);
        var groupMenu = new ToolStripMenuItem(Loc.T("Grupo"));
        // Existing groups are listed with a check on the current one. The separator is added only
        // when at least one group exists.
        foreach (var group in GetContactGroupNames())
            groupMenu.DropDownItems.Add(new ToolStripMenuItem(group, null, (_, _) => MoveContactToGroup(contact, group))
            {
                Checked = string.Equals(group, current, StringComparison.OrdinalIgnoreCase)
            });
        if (groupMenu.DropDownItems.Count > 0) groupMenu.DropDownItems.Add(new ToolStripSeparator());
        groupMenu.DropDownItems.Add(Loc.T("Novo grupo..."), null, (_, _) =>
        {
            var name = ShowRenameContactDialog(new UserContact(), Loc.T("Novo grupo"));
            if (name is not null) MoveContactToGroup(contact, name);
        });
        // "Sem grupo" appears only for a contact that currently has a group.
        if (current is not null) groupMenu.DropDownItems.Add(Loc.T("Sem grupo"), null, (_, _) => MoveContactToGroup(contact, null));
        return groupMenu;
    }

    void HandleContactGroupHeaderClick(ContactGroupHeader header, MouseEventArgs e)
    {
        var group = header.Name;
        // The ungrouped header only reacts to a left click, which toggles it; it has no rename or
        // dissolve menu.
        if (group is null)
        {
            if (e.Button is MouseButtons.Left) ToggleUngroupedContacts();
            return;
        }
        if (e.Button is MouseButtons.Left) { ToggleContactGroup(group); return; }
        if (e.Button is not MouseButtons.Right) return;
        var menu = new ContextMenuStrip();
        menu.Items.Add(Loc.T("Mudar nome do grupo..."), null, (_, _) => RenameContactGroup(group));
        menu.Items.Add(Loc.T("Desfazer grupo"), null, (_, _) => DissolveContactGroup(group));
        // Disposal is posted to the message loop instead of running inside the menu's own Closed
        // event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(_contactsList, e.Location);
    }
}
