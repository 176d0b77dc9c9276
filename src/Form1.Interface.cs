namespace EndpointPilot;

public partial class Form1
{
    const int MinimumPasswordLength = 8;
    static readonly Color Ink = Color.FromArgb(15, 23, 42);
    static readonly Color Muted = Color.FromArgb(100, 116, 139);
    static readonly Color Accent = Color.FromArgb(37, 99, 235);

    readonly Label _telemetryLabel = new();
    readonly BufferedTableLayoutPanel _cardsGrid = new();
    readonly Panel _header = new();
    readonly Panel _statusBar = new();
    // Every text and tooltip of the window, by its Portuguese source, so ApplyLanguage can set them again.
    readonly List<(Control Control, string? Text, string? Tip)> _localizedControls = [];
    readonly List<(ToolStripItem Item, string Text)> _localizedMenuItems = [];

    /// <summary>
    /// Builds the main window once: header, host and viewer cards, recent connections and contacts,
    /// the session panel and the status bar.
    /// </summary>
    void BuildInterface()
    {
        Icon = BrandAssets.CreateWindowIcon();
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(241, 245, 249);
        Font = new Font("Segoe UI", 9.5f);

        _header.Dock = DockStyle.Top;
        _header.Height = 72;
        _header.BackColor = Color.White;
        _header.Padding = new Padding(20, 12, 16, 12);
        var tagline = CreateLabel(Loc.T("Partilha de ecrã pela Internet"), 9.5f, Muted);
        tagline.Dock = DockStyle.Fill;
        tagline.AutoSize = false;
        tagline.TextAlign = ContentAlignment.MiddleLeft;
        tagline.Padding = new Padding(12, 0, 0, 0);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false };
        buttons.Controls.Add(CreateUpdateButton());
        buttons.Controls.Add(StyleHeaderButton(_loginButton, Loc.T("Iniciar sessão"), HandleLoginButtonClick));
        buttons.Controls.Add(StyleHeaderButton(CreateButton("\uE713", false), Loc.T("Definições"), () => OpenSettingsDialog(this, EventArgs.Empty)));
        buttons.Controls.Add(StyleHeaderButton(CreateButton("\uE946", false), Loc.T("Sobre a aplicação"), ShowAboutDialog));
        _header.Controls.Add(tagline);
        _header.Controls.Add(new PictureBox { Image = BrandAssets.LoadLogo(), SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Left, Width = 180, AccessibleName = "EndpointPilot" });
        _header.Controls.Add(buttons);

        _recentAndContactsPanel.Dock = DockStyle.Fill;
        _recentAndContactsPanel.Margin = Padding.Empty;
        _recentAndContactsPanel.ColumnCount = 2;
        _recentAndContactsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _recentAndContactsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _recentList.ConnectionActivated += async connection => await UseRecentConnectionAsync(connection);
        _recentList.ConnectionMenuRequested += ShowRecentConnectionMenu;
        _recentAndContactsPanel.Controls.Add(CreateListCard("Ligações recentes", "Limpar lista", () =>
        {
            _settings.ClearRecentConnections();
            RefreshRecentConnections();
        }, _recentList), 0, 0);
        BuildContactList();
        _contactsCard = CreateListCard("Contactos", "Adicionar", ShowAddContactDialog, _contactsList, _contactsEmptyLabel);
        _recentAndContactsPanel.Controls.Add(_contactsCard, 1, 0);

        _cardsGrid.Dock = DockStyle.Fill;
        _cardsGrid.ColumnCount = 2;
        _cardsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _cardsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _cardsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 280));
        _cardsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _cardsGrid.Controls.Add(CreateCard(Loc.T("Partilhar o meu ecrã"), Loc.T("A ligação só começa depois de aceitar o pedido neste computador."), BuildHostContent()), 0, 0);
        _cardsGrid.Controls.Add(CreateCard(Loc.T("Ver outro computador"), Loc.T("Introduza o código de acesso do outro computador."), BuildViewerContent()), 1, 0);
        _cardsGrid.Controls.Add(_recentAndContactsPanel, 0, 1);
        _cardsGrid.SetColumnSpan(_recentAndContactsPanel, 2);
        _cardsPanel.Dock = DockStyle.Fill;
        _cardsPanel.Padding = new Padding(8);
        _cardsPanel.Controls.Add(_cardsGrid);
        BuildSessionPanel();

        _statusBar.Dock = DockStyle.Bottom;
        _statusBar.Height = 30;
        _statusBar.BackColor = Color.White;
        _statusBar.Padding = new Padding(16, 0, 16, 0);
        _statusLabel.Dock = DockStyle.Fill;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _statusLabel.AutoEllipsis = true;
        _statusLabel.ForeColor = Muted;
        _telemetryLabel.Dock = DockStyle.Right;
        _telemetryLabel.AutoSize = true;
        _telemetryLabel.TextAlign = ContentAlignment.MiddleRight;
        _telemetryLabel.ForeColor = Muted;
        _statusBar.Controls.Add(_statusLabel);
        _statusBar.Controls.Add(_telemetryLabel);

        // Docking runs from the last control added, so the filling panels come first.
        Controls.Add(_sessionPanel);
        Controls.Add(_cardsPanel);
        Controls.Add(_header);
        Controls.Add(_statusBar);

        CaptureLocalizedTexts(this);
        foreach (ToolStripItem item in _trayIcon.ContextMenuStrip.Items)
            if (item.Text.Length > 0) _localizedMenuItems.Add((item, Loc.Source(item.Text)));
        UpdateMainTitle();
        RefreshRecentConnections();
        UpdateLoginButton(false);
        UpdateViewerButton();
        ApplyInitialLayout();
    }

    // Icon buttons in the header look like the update button: a transparent square with a glyph.
    Button StyleHeaderButton(Button button, string name, Action click)
    {
        button.Size = new Size(48, 48);
        button.Margin = new Padding(8, 0, 0, 0);
        button.ForeColor = Color.Black;
        ((RoundedButton)button).TransparentBackground = true;
        button.AccessibleName = name;
        _toolTip.SetToolTip(button, name);
        button.Click += (_, _) => click();
        return button;
    }

    // A card whose title row has a link on the right; the body controls fill the rest.
    static Panel CreateListCard(string title, string action, Action onAction, params Control[] body)
    {
        var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(8), Padding = new Padding(20, 16, 20, 16) };
        foreach (var control in body)
        {
            control.Dock = DockStyle.Fill;
            card.Controls.Add(control);
        }
        var header = new Panel { Dock = DockStyle.Top, Height = 36 };
        var titleLabel = CreateLabel(Loc.T(title), 12f, Ink, true);
        titleLabel.Dock = DockStyle.Left;
        titleLabel.TextAlign = ContentAlignment.MiddleLeft;
        var actionLink = new LinkLabel
        {
            Text = Loc.T(action), AutoSize = true, Dock = DockStyle.Right, TextAlign = ContentAlignment.MiddleRight,
            LinkColor = Accent, ActiveLinkColor = Accent, LinkBehavior = LinkBehavior.HoverUnderline
        };
        actionLink.LinkClicked += (_, _) => onAction();
        header.Controls.Add(titleLabel);
        header.Controls.Add(actionLink);
        card.Controls.Add(header);
        return card;
    }

    void BuildContactList()
    {
        _contactsList.Font = new Font("Segoe UI", 10f);
        _contactsList.BackColor = Color.White;
        _contactsList.DrawItem += (_, e) => DrawContactRow(e);
        _contactsList.MouseMove += (_, e) => SetContactsHover(ContactRowAt(e.Location));
        _contactsList.MouseLeave += (_, _) => SetContactsHover(-1);
        WireContactDragAndDrop();
        _contactsList.MouseUp += (_, e) =>
        {
            var index = ContactRowAt(e.Location);
            if (index < 0) return;
            if (_contactsList.Items[index] is ContactGroupHeader header) HandleContactGroupHeaderClick(header, e);
            else if (e.Button is MouseButtons.Right && _contactsList.Items[index] is UserContact contact) ShowContactMenu(contact, e.Location);
        };
        _contactsList.MouseDoubleClick += async (_, e) =>
        {
            var index = ContactRowAt(e.Location);
            if (e.Button is MouseButtons.Left && index >= 0 && _contactsList.Items[index] is UserContact contact) await ConnectToContactAsync(contact);
        };
        _toolTip.SetToolTip(_contactsList, Loc.T("Faça duplo clique para ligar ao contacto. Clique com o botão direito para mais opções."));
        _contactsEmptyLabel.TextAlign = ContentAlignment.MiddleCenter;
        _contactsEmptyLabel.ForeColor = Muted;
    }

    // -1 also for points below the last row.
    int ContactRowAt(Point point)
    {
        var index = _contactsList.IndexFromPoint(point);
        return index >= 0 && _contactsList.GetItemRectangle(index).Contains(point) ? index : -1;
    }

    void SetContactsHover(int index)
    {
        if (index == _contactsHoverIndex) return;
        var previous = _contactsHoverIndex;
        _contactsHoverIndex = index;
        InvalidateContactRow(previous);
        InvalidateContactRow(index);
    }

    void InvalidateContactRow(int index)
    {
        if (0 <= index && index < _contactsList.Items.Count) _contactsList.Invalidate(_contactsList.GetItemRectangle(index));
    }

    // Contact rows sit under their group header: a presence dot, then the name, greyed when the
    // contact cannot be reached.
    void DrawContactRow(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _contactsList.Items.Count) return;
        if (_contactsList.Items[e.Index] is ContactGroupHeader header)
        {
            DrawContactGroupHeader(e, header);
            return;
        }
        if (_contactsList.Items[e.Index] is not UserContact contact) return;
        using (var background = new SolidBrush(e.Index == _contactsHoverIndex ? Color.FromArgb(241, 245, 249) : _contactsList.BackColor))
            e.Graphics.FillRectangle(background, e.Bounds);
        var left = e.Bounds.Left + 6 + ContactGroupIndent();
        var dot = ScaleForDpi(_contactsList, 8);
        var online = _contactsOnline.TryGetValue(contact.Code, out var known) && known;
        var smoothing = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var presence = new SolidBrush(online ? Color.FromArgb(34, 197, 94) : Color.FromArgb(203, 213, 225)))
            e.Graphics.FillEllipse(presence, left, e.Bounds.Top + (e.Bounds.Height - dot) / 2, dot, dot);
        e.Graphics.SmoothingMode = smoothing;
        var text = HasActiveSession(contact) ? contact.Name + Loc.T("  (Sessão aberta)") : contact.Name;
        TextRenderer.DrawText(e.Graphics, text, _contactsList.Font,
            new Rectangle(left + dot + 8, e.Bounds.Top, Math.Max(0, e.Bounds.Right - left - dot - 14), e.Bounds.Height),
            IsContactUnavailable(contact) ? Muted : Ink,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    void ShowContactMenu(UserContact contact, Point location)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(Loc.T("Enviar ficheiros..."), null, async (_, _) => await SendFilesToContactAsync(contact));
        menu.Items.Add(Loc.T("Forçar atualização do programa"), null, async (_, _) => await RequestContactUpdateAsync(contact));
        menu.Items.Add(Loc.T("Executar comando..."), null, async (_, _) => await RequestContactCommandAsync(contact));
        menu.Items.Add(Loc.T("Reiniciar computador"), null, async (_, _) => await RequestContactPowerAsync(contact, HostAction.Restart));
        menu.Items.Add(Loc.T("Desligar computador"), null, async (_, _) => await RequestContactPowerAsync(contact, HostAction.Shutdown));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.T("Editar nome..."), null, async (_, _) => await RenameContactAsync(contact));
        menu.Items.Add(Loc.T("Apagar contacto"), null, async (_, _) => await DeleteContactAsync(contact));
        menu.Items.Add(CreateContactGroupMenuItem(contact));
        // Disposal waits for the message loop, so the menu is not disposed inside its own Closed event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(_contactsList, location);
    }

    // As a recent connection: an open session is brought forward, otherwise the code is dialled.
    async Task ConnectToContactAsync(UserContact contact)
    {
        if (FindViewerSession(contact.Code) is { } session)
        {
            ActivateViewerSession(session);
            return;
        }
        if (IsContactUnavailable(contact)) return;
        _remoteAddressTextBox.Text = contact.Code;
        await ToggleViewerAsync(false);
    }

    void SetContacts(List<UserContact> contacts)
    {
        var added = contacts.Any(contact => !_contacts.Any(known => string.Equals(known.Code, contact.Code, StringComparison.OrdinalIgnoreCase)));
        _contacts = contacts;
        PopulateContactList();
        _contactsEmptyLabel.Text = _contactsLoadFailed
            ? Loc.T("Não foi possível obter os contactos.\r\nA tentar novamente…")
            : Loc.T("Ainda não tem contactos.\r\nUse Adicionar para guardar um contacto.");
        _contactsEmptyLabel.Visible = contacts.Count == 0;
        _contactsList.Visible = contacts.Count > 0;
        if (added && _isLoggedIn) BackgroundTask.Forget(RefreshContactsPresenceAsync(), nameof(RefreshContactsPresenceAsync));
    }

    void RefreshRecentConnections() => _recentList.SetConnections(_settings.RecentConnections);

    bool ConfirmUnattendedAccessChange(Form owner) => !_settings.HasAppPassword || ShowAppUnlockDialog(owner);

    void CaptureLocalizedTexts(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            var text = control is Label or ButtonBase && control.Text.Length > 0 ? Loc.Source(control.Text) : null;
            var tip = _toolTip.GetToolTip(control);
            if (text is not null || tip.Length > 0) _localizedControls.Add((control, text, tip.Length > 0 ? Loc.Source(tip) : null));
            CaptureLocalizedTexts(control);
        }
    }

    /// <summary>Switches the window to the saved language without rebuilding it; may run twice.</summary>
    void ApplyLanguage()
    {
        Loc.Initialize(_settings.Language);
        foreach (var (control, text, tip) in _localizedControls)
        {
            if (text is not null) control.Text = Loc.T(text);
            if (tip is not null) _toolTip.SetToolTip(control, Loc.T(tip));
        }
        foreach (var (item, text) in _localizedMenuItems) item.Text = Loc.T(text);
        if (_updateButton is RoundedButton update) update.SecondaryText = Loc.T("Nova atualização disponível");
        UpdateMainTitle();
        UpdateViewerButton();
        UpdateLoginButton(_isLoggedIn);
        ShowUpdateButton();
        SetContacts(_contacts);
        _recentList.Invalidate();
    }

    /// <summary>
    /// Fits the top row to the taller of the host and viewer cards and sets the minimum window size
    /// from it; at start-up, also restores the saved window size, rescaled from the DPI it was saved
    /// at and kept inside the screen.
    /// </summary>
    void ApplyInitialLayout()
    {
        var cardHeight = 0;
        foreach (Control card in _cardsGrid.Controls)
            if (card is CardPanel && _cardsGrid.GetRow(card) == 0)
                cardHeight = Math.Max(cardHeight, card.Controls[0].PreferredSize.Height + card.Padding.Vertical + card.Margin.Vertical);
        _cardsGrid.RowStyles[0].Height = cardHeight;
        _telemetryLabel.MinimumSize = _telemetryLabel.PreferredSize;
        var minimum = SizeFromClientSize(new Size(720, _header.Height + cardHeight + 200 + _statusBar.Height + _cardsPanel.Padding.Vertical));
        MinimumSize = minimum;
        if (IsHandleCreated) return;
        var area = Screen.PrimaryScreen.WorkingArea;
        var scale = _settings.WindowDpi > 0 ? this.Dpi() / (float)_settings.WindowDpi : 1f;
        var size = _settings.WindowWidth > 0 && _settings.WindowHeight > 0
            ? new Size((int)(_settings.WindowWidth * scale), (int)(_settings.WindowHeight * scale))
            : new Size(Math.Max(Width, minimum.Width), Math.Max(Height, minimum.Height));
        Size = new Size(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));
    }

    /// <summary>Runs on every close, close-to-tray included; saves only when the size changed.</summary>
    void SaveWindowSize()
    {
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        var dpi = this.Dpi();
        if (bounds.Width == _settings.WindowWidth && bounds.Height == _settings.WindowHeight && dpi == _settings.WindowDpi) return;
        _settings.WindowWidth = bounds.Width;
        _settings.WindowHeight = bounds.Height;
        _settings.WindowDpi = dpi;
        _settings.Save();
    }
}
