/*
 * A two-pane file transfer window: the left list browses this computer's file system directly, and
 * the right list shows folder listings handed in through ShowRemoteListing. Remote folders are
 * never read here; navigation on that side only calls the requestRemoteFolder callback. The Send
 * and Receive buttons collect the selected files and ask about name clashes against the
 * destination list currently shown. They then pass the files, destination folder and names to
 * replace to the sendFiles or receiveFiles callback. A busy flag blocks a second transfer while
 * one is awaited, and SetStatus lets code on other threads update the footer text.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using RemoteTransfer;

namespace EndpointPilot;

internal sealed class FileTransferForm : Form
{
    private static readonly Color Accent = Color.FromArgb(37, 99, 235);
    private static readonly Color AccentHover = Color.FromArgb(29, 78, 216);
    private static readonly Color AccentDisabled = Color.FromArgb(147, 177, 242);
    private static readonly Color Ink = Color.FromArgb(30, 41, 59);
    private static readonly Color Muted = Color.FromArgb(100, 116, 139);
    private static readonly Color Border = Color.FromArgb(226, 232, 240);
    private static readonly Color Surface = Color.FromArgb(241, 245, 249);

    /// <summary>
    /// Asks the other side for a folder listing. Nothing is awaited here, and _remotePath only
    /// changes when ShowRemoteListing is later called with a successful listing.
    /// </summary>
    private readonly Action<string> _requestRemoteFolder;
    /// <summary>
    /// Each transfer callback receives full source paths, the destination folder, and the sanitized
    /// names the user chose to replace.
    /// </summary>
    private readonly Func<string[], string, ISet<string>, Task> _sendFiles;
    private readonly Func<string[], string, ISet<string>, Task> _receiveFiles;
    private readonly TextBox _localPathBox;
    private readonly TextBox _remotePathBox;
    private readonly SmoothListView _localList;
    private readonly SmoothListView _remoteList;
    private readonly Button _sendButton;
    private readonly Button _receiveButton;
    private readonly Label _statusLabel;
    private readonly ProgressBar _progress;
    /// <summary>
    /// Holds the bitmaps drawn for the image list, so that Dispose can release them as well as the
    /// list itself.
    /// </summary>
    private readonly List<Bitmap> _iconBitmaps = new();
    private readonly ImageList _icons;
    /// <summary>
    /// An empty local path means the drive list is shown. An empty remote path means no remote
    /// folder is open yet, which keeps Send disabled.
    /// </summary>
    private string _localPath = string.Empty;
    private string _remotePath = string.Empty;
    /// <summary>
    /// Set only through SetBusy while a transfer callback is awaited. It disables both buttons and
    /// makes repeated clicks return early.
    /// </summary>
    private bool _busy;

    public FileTransferForm(
        string contactName,
        Action<string> requestRemoteFolder,
        Func<string[], string, ISet<string>, Task> sendFiles,
        Func<string[], string, ISet<string>, Task> receiveFiles)
    {
        _requestRemoteFolder = requestRemoteFolder;
        _sendFiles = sendFiles;
        _receiveFiles = receiveFiles;
        _localPathBox = CreatePathBox();
        _remotePathBox = CreatePathBox();
        _localList = new SmoothListView();
        _remoteList = new SmoothListView();
        _statusLabel = new Label();
        _progress = new ProgressBar();
        _icons = CreateIcons();

        Text = Loc.F("EndpointPilot | Transferência de ficheiros - {0}", contactName);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1120, 680);
        MinimumSize = new Size(860, 480);
        BackColor = Surface;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.5f);
        // Reuses the icon of the first open form, if there is one.
        Icon = Application.OpenForms.Count > 0 ? Application.OpenForms[0]?.Icon : null;

        ConfigureList(_localList);
        ConfigureList(_remoteList);
        _sendButton = CreateActionButton(Loc.T("Enviar  ›"));
        _receiveButton = CreateActionButton(Loc.T("‹  Receber"));
        _sendButton.Click += async (_, _) => await SendSelectedAsync();
        _receiveButton.Click += async (_, _) => await ReceiveSelectedAsync();

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(16, 12, 16, 8),
            BackColor = Surface
        };
        // The side panes split whatever width is left after the fixed 140-pixel column that holds
        // the buttons.
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.Controls.Add(CreatePane(Loc.T("Este computador"), Loc.T("Origem do envio e destino da receção"),
            _localPathBox, _localList, () => GoUp(true), () => NavigateTyped(true)), 0, 0);

        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Surface
        };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The two 50% rows around the fixed 48-pixel button rows keep the buttons vertically
        // centred.
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        actions.Controls.Add(_sendButton, 0, 1);
        actions.Controls.Add(_receiveButton, 0, 2);
        content.Controls.Add(actions, 1, 0);

        content.Controls.Add(CreatePane(Loc.T("Computador remoto"), Loc.T("Destino do envio e origem da receção"),
            _remotePathBox, _remoteList, () => GoUp(false), () => NavigateTyped(false)), 2, 0);

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(20, 10, 20, 12),
            BackColor = Color.White
        };
        header.Paint += (_, e) =>
        {
            using var pen = new Pen(Border);
            e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        header.Controls.Add(new Label
        {
            Text = Loc.T("Transferência de ficheiros"),
            Font = new Font("Segoe UI Semibold", 13f),
            ForeColor = Ink,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 2)
        }, 0, 0);
        header.Controls.Add(new Label
        {
            Text = Loc.F("Ligado a {0}", contactName),
            ForeColor = Muted,
            AutoSize = true,
            Margin = new Padding(1, 0, 0, 0)
        }, 0, 1);

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            BackColor = Color.White,
            Padding = new Padding(20, 0, 20, 0)
        };
        footer.Paint += (_, e) => { using var pen = new Pen(Border); e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
        _progress.Style = ProgressBarStyle.Marquee;
        _progress.MarqueeAnimationSpeed = 30;
        _progress.Dock = DockStyle.Right;
        _progress.Width = 140;
        _progress.Visible = false;
        _statusLabel.Dock = DockStyle.Fill;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _statusLabel.ForeColor = Muted;
        _statusLabel.AutoEllipsis = true;
        _statusLabel.Text = Loc.T("Selecione os ficheiros e use Enviar ou Receber.");
        footer.Controls.Add(_statusLabel);
        footer.Controls.Add(_progress);

        // Docking runs from the last added control back to the first, so the header and footer
        // take their edges before the content fills the rest.
        Controls.Add(content);
        Controls.Add(header);
        Controls.Add(footer);

        _localList.ItemActivate += (_, _) => OpenSelected(local: true);
        _remoteList.ItemActivate += (_, _) => OpenSelected(local: false);
        _localList.SelectedIndexChanged += (_, _) => UpdateButtons();
        _remoteList.SelectedIndexChanged += (_, _) => UpdateButtons();
        UpdateButtons();
        // The first listings load only once the window is shown. Local loading starts at the
        // Desktop, and the remote side is sent its own desktop request.
        Shown += (_, _) =>
        {
            LoadLocal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            _requestRemoteFolder(RemoteFileBrowser.DesktopRequest);
        };
    }

    private static TextBox CreatePathBox() => new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = Ink };

    private static Button CreateActionButton(string text)
    {
        var button = new Button
        {
            Text = text,
            Dock = DockStyle.Fill,
            Margin = new Padding(8, 4, 8, 4),
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 10f),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = AccentHover;
        button.FlatAppearance.MouseDownBackColor = AccentHover;
        // Keeps the fill colour and cursor in step with the Enabled state, so a disabled button
        // shows the paler accent and the default cursor.
        button.EnabledChanged += (_, _) =>
        {
            button.BackColor = button.Enabled ? Accent : AccentDisabled;
            button.Cursor = button.Enabled ? Cursors.Hand : Cursors.Default;
        };
        return button;
    }

    private static void ConfigureList(ListView list)
    {
        list.Dock = DockStyle.Fill;
        list.View = View.Details;
        list.FullRowSelect = true;
        list.MultiSelect = true;
        list.HideSelection = false;
        list.BorderStyle = BorderStyle.None;
        list.BackColor = Color.White;
        list.ForeColor = Ink;
        list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        list.Columns.Add(Loc.T("Nome"), 280);
        list.Columns.Add(Loc.T("Tipo"), 70);
        list.Columns.Add(Loc.T("Tamanho"), 90, HorizontalAlignment.Right);
        // Recomputes columns on every resize. Type and Size scale with DPI: at 144 dpi, 70 becomes
        // 105 and 90 becomes 135. Name takes the rest, less the scrollbar width and 4 pixels, but
        // never less than 140. For example, a 500-pixel client at 96 dpi with a 17-pixel scrollbar
        // gives 500 − 70 − 90 − 17 − 4 = 319.
        list.SizeChanged += (_, _) =>
        {
            var dpi = list.Dpi();
            var typeWidth = (int)Math.Round(70.0 * dpi / 96.0);
            var sizeWidth = (int)Math.Round(90.0 * dpi / 96.0);
            list.Columns[1].Width = typeWidth;
            list.Columns[2].Width = sizeWidth;
            list.Columns[0].Width = Math.Max(140, list.ClientSize.Width - typeWidth - sizeWidth - SystemInformation.VerticalScrollBarWidth - 4);
        };
    }

    /// <summary>
    /// Draws two 18×18 icons in a fixed order. Index 0 is the folder and index 1 is the file, and
    /// Populate relies on those indexes.
    /// </summary>
    private ImageList CreateIcons()
    {
        var icons = new ImageList { ImageSize = new Size(18, 18), ColorDepth = ColorDepth.Depth32Bit };
        var folderBitmap = new Bitmap(18, 18);
        using (var g = Graphics.FromImage(folderBitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var tab = new SolidBrush(Color.FromArgb(245, 158, 11));
            using var folder = new SolidBrush(Color.FromArgb(251, 191, 36));
            g.FillRectangle(tab, 1, 3, 7, 4);
            g.FillRectangle(folder, 1, 5, 16, 11);
            icons.Images.Add(folderBitmap);
            _iconBitmaps.Add(folderBitmap);
        }
        var fileBitmap = new Bitmap(18, 18);
        using (var g = Graphics.FromImage(fileBitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var page = new SolidBrush(Surface);
            using var outline = new Pen(Muted);
            using var line = new Pen(Color.FromArgb(148, 163, 184));
            g.FillRectangle(page, 3, 1, 12, 16);
            g.DrawRectangle(outline, 3, 1, 12, 16);
            g.DrawLine(line, 6, 6, 12, 6);
            g.DrawLine(line, 6, 9, 12, 9);
            g.DrawLine(line, 6, 12, 12, 12);
            icons.Images.Add(fileBitmap);
            _iconBitmaps.Add(fileBitmap);
        }
        return icons;
    }

    /// <summary>
    /// Builds one white card holding a title block, a navigation row with the up button and path
    /// box, and the list. goUp and navigate let the same layout serve both sides.
    /// </summary>
    private Control CreatePane(string title, string subtitle, TextBox pathBox, ListView list, Action goUp, Action navigate)
    {
        list.SmallImageList = _icons;
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14, 12, 14, 12), Margin = new Padding(0) };
        card.Paint += (_, e) => { using var pen = new Pen(Border); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0),
            BackColor = Color.White
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0, 0, 0, 8),
            BackColor = Color.White
        };
        header.Controls.Add(new Label
        {
            Text = title,
            Font = new Font("Segoe UI Semibold", 11.5f),
            ForeColor = Ink,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 2)
        }, 0, 0);
        header.Controls.Add(new Label
        {
            Text = subtitle,
            ForeColor = Muted,
            Font = new Font("Segoe UI", 8.5f),
            AutoSize = true,
            Margin = new Padding(1, 0, 0, 0)
        }, 0, 1);
        layout.Controls.Add(header, 0, 0);

        var nav = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0), BackColor = Color.White };
        nav.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
        nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        nav.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var upButton = new Button
        {
            Text = "↑",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 6, 0),
            Padding = new Padding(0),
            Font = new Font("Segoe UI Symbol", 11f),
            TextAlign = ContentAlignment.MiddleCenter,
            FlatStyle = FlatStyle.Flat,
            BackColor = Surface,
            ForeColor = Ink,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        upButton.FlatAppearance.BorderColor = Border;
        upButton.FlatAppearance.MouseOverBackColor = Border;
        upButton.Click += (_, _) => goUp();
        var pathHost = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(10, 0, 10, 0), BackColor = Color.White };
        pathHost.Paint += (_, e) =>
        {
            using var pen = new Pen(Border);
            e.Graphics.DrawRectangle(pen, 0, 0, pathHost.Width - 1, pathHost.Height - 1);
        };
        // A borderless text box is placed by hand instead of docked, so it can sit vertically
        // centred inside a host panel that draws its own border.
        pathBox.Dock = DockStyle.None;
        pathBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        // Stretches the box across the host minus its padding, with a minimum of 10 pixels, and
        // centres it vertically. With a 44-pixel host and a 20-pixel box, the top is at 12.
        pathHost.Resize += (_, _) =>
        {
            pathBox.Width = Math.Max(10, pathHost.ClientSize.Width - pathHost.Padding.Horizontal);
            pathBox.Location = new Point(pathHost.Padding.Left, Math.Max(0, (pathHost.ClientSize.Height - pathBox.Height) / 2));
        };
        pathHost.Controls.Add(pathBox);
        pathBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Stops the Enter key from reaching the text box, then navigates to the typed
                // path.
                e.SuppressKeyPress = true;
                navigate();
            }
        };
        nav.Controls.Add(upButton, 0, 0);
        nav.Controls.Add(pathHost, 1, 0);
        layout.Controls.Add(nav, 0, 1);

        var listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Border };
        listHost.Controls.Add(list);
        layout.Controls.Add(listHost, 0, 2);
        card.Controls.Add(layout);
        return card;
    }

    /// <summary>
    /// Each button needs three things: no transfer running, at least one file (not folder) selected
    /// on its source side, and an open destination folder on the other side.
    /// </summary>
    private void UpdateButtons()
    {
        _sendButton.Enabled = !_busy
            && _localList.SelectedItems.Cast<ListViewItem>().Any(item => item.Tag is FolderEntry { IsFolder: false })
            && _remotePath.Length > 0;
        _receiveButton.Enabled = !_busy
            && _remoteList.SelectedItems.Cast<ListViewItem>().Any(item => item.Tag is FolderEntry { IsFolder: false })
            && _localPath.Length > 0;
    }

    private void SetBusy(bool busy)
    {
        // The flag must be set before UpdateButtons runs so the buttons reflect the new state.
        _busy = busy;
        _progress.Visible = busy;
        UpdateButtons();
    }

    /// <summary>
    /// On success this replaces the current path, the path box text and the list. On any of the
    /// caught errors the previous folder stays shown and only the footer text changes.
    /// </summary>
    private void LoadLocal(string path)
    {
        var entries = new List<FolderEntry>();
        try
        {
            // An empty path lists the root of every ready drive as a folder. This is what GoUp and
            // an empty typed path lead to.
            if (path.Length == 0)
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.IsReady) entries.Add(new FolderEntry(true, drive.Name, 0));
                }
            }
            else
            {
                // Resolves relative or untidy typed paths, so _localPath always holds the full
                // form.
                path = Path.GetFullPath(path);
                // Skips entries that cannot be accessed instead of failing the whole listing.
                var options = new EnumerationOptions { IgnoreInaccessible = true };
                foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", options))
                    entries.Add(info is FileInfo file ? new FolderEntry(false, info.Name, file.Length) : new FolderEntry(true, info.Name, 0));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _statusLabel.Text = Loc.F("Não foi possível abrir \"{0}\".", path);
            return;
        }
        _localPath = path;
        _localPathBox.Text = path;
        Populate(_localList, entries, _icons);
        UpdateButtons();
    }

    /// <summary>
    /// Sorts folders before files, because false sorts before true on !IsFolder. Within each group,
    /// names sort case-insensitively by the current culture. Each entry is stored in Tag so
    /// selection code can read it back.
    /// </summary>
    private static void Populate(ListView list, IEnumerable<FolderEntry> entries, ImageList icons)
    {
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var entry in entries.OrderBy(entry => !entry.IsFolder).ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new ListViewItem(entry.Name) { Tag = entry, ImageIndex = entry.IsFolder ? 0 : 1 };
            item.SubItems.Add(entry.IsFolder ? Loc.T("Pasta") : Loc.T("Ficheiro"));
            // Folders show no size, since they are always created with a size of 0.
            item.SubItems.Add(entry.IsFolder ? string.Empty : FormatSize(entry.Size));
            list.Items.Add(item);
        }
        list.EndUpdate();
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or GB is reached, then prints at most one
    /// decimal. For example, 1536 gives "1.5 KB", 1048576 gives "1 MB", 1023 gives "1023 B", and 2
    /// TiB stays at "2048 GB".
    /// </summary>
    internal static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return string.Create(CultureInfo.CurrentCulture, $"{value:0.#} {units[index]}");
    }

    /// <summary>
    /// Opens only the first selected item, and only when it is a folder. In the drive list the
    /// current path is empty, so the drive name itself becomes the target.
    /// </summary>
    private void OpenSelected(bool local)
    {
        var list = local ? _localList : _remoteList;
        if (list.SelectedItems.Count == 0 || list.SelectedItems[0].Tag is not FolderEntry entry || !entry.IsFolder) return;
        var current = local ? _localPath : _remotePath;
        var target = current.Length == 0 ? entry.Name : Path.Combine(current, entry.Name);
        Navigate(local, target);
    }

    /// <summary>
    /// Strips a trailing separator before taking the parent, so "C:\Users\" goes up to "C:\". At a
    /// root such as "C:\" there is no parent, and the empty string falls back to the drive list.
    /// The same string logic is applied to remote paths before they are requested.
    /// </summary>
    private void GoUp(bool local)
    {
        var current = local ? _localPath : _remotePath;
        if (current.Length == 0) return;
        Navigate(local, Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(current)) ?? string.Empty);
    }

    private void NavigateTyped(bool local) => Navigate(local, (local ? _localPathBox : _remotePathBox).Text.Trim());

    private void Navigate(bool local, string path)
    {
        if (local) LoadLocal(path);
        else _requestRemoteFolder(path);
    }

    /// <summary>
    /// Folder entries are dropped, so selecting only folders, or anything in the drive list, yields
    /// an empty array.
    /// </summary>
    private static string[] SelectedFiles(ListView list, string folder) =>
        list.SelectedItems.Cast<ListViewItem>().Select(item => item.Tag).OfType<FolderEntry>()
            .Where(entry => !entry.IsFolder).Select(entry => Path.Combine(folder, entry.Name)).ToArray();

    /// <summary>
    /// Compares names after passing both sides through FileReceiver.SanitizeFileName, ignoring
    /// case. A prompt appears only for names already present in the destination list. Yes adds the
    /// sanitized name to replaceNames. No, the default button, leaves it out. Cancel returns false
    /// at once, and answers already given are dropped.
    /// </summary>
    private bool TryResolveConflicts(ref string[] files, IEnumerable<string> existingNames, string where, out ISet<string> replaceNames)
    {
        // existingNames is a lazy query over the destination list, and it is read here when the
        // set is built.
        var existing = new HashSet<string>(existingNames.Select(FileReceiver.SanitizeFileName), StringComparer.OrdinalIgnoreCase);
        replaceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            if (!existing.Contains(FileReceiver.SanitizeFileName(name))) continue;
            var answer = MessageBox.Show(
                this,
                Loc.F("Já existe \"{0}\" na pasta de destino {1}.\n\nSim: substituir\nNão: manter os dois\nCancelar: parar", name, where),
                Loc.T("Ficheiro já existe"),
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2);
            if (answer == DialogResult.Cancel) return false;
            if (answer == DialogResult.Yes) replaceNames.Add(FileReceiver.SanitizeFileName(name));
        }
        return true;
    }

    private async Task SendSelectedAsync()
    {
        // Guards against a second send while one is still awaited; the button may be clicked again
        // before it redraws as disabled.
        if (_busy) return;
        var files = SelectedFiles(_localList, _localPath);
        if (files.Length == 0)
        {
            _statusLabel.Text = Loc.T("Selecione na lista da esquerda os ficheiros a enviar.");
            return;
        }
        if (_remotePath.Length == 0)
        {
            _statusLabel.Text = Loc.T("Abra a pasta de destino, à direita.");
            return;
        }
        // Only files in the remote list currently shown count as clashes, so a listing that has
        // become stale or was truncated can miss some.
        var existingNames = _remoteList.Items.Cast<ListViewItem>().Select(item => item.Tag).OfType<FolderEntry>()
            .Where(entry => !entry.IsFolder).Select(entry => entry.Name);
        if (!TryResolveConflicts(ref files, existingNames, Loc.T("no computador remoto"), out var replaceNames))
        {
            _statusLabel.Text = Loc.T("Envio cancelado.");
            return;
        }
        if (files.Length == 0)
        {
            _statusLabel.Text = Loc.T("Nenhum ficheiro para enviar.");
            return;
        }
        SetBusy(true);
        try
        {
            await _sendFiles(files, _remotePath, replaceNames);
        }
        finally
        {
            // The window may be closed while the send is awaited, so controls are touched again
            // only if it still exists.
            if (!IsDisposed) SetBusy(false);
        }
    }

    private async Task ReceiveSelectedAsync()
    {
        if (_busy) return;
        var files = SelectedFiles(_remoteList, _remotePath);
        if (files.Length == 0)
        {
            _statusLabel.Text = Loc.T("Selecione na lista da direita os ficheiros a receber.");
            return;
        }
        if (_localPath.Length == 0)
        {
            _statusLabel.Text = Loc.T("Abra a pasta onde quer guardar, à esquerda.");
            return;
        }
        var existingNames = _localList.Items.Cast<ListViewItem>().Select(item => item.Tag).OfType<FolderEntry>()
            .Where(entry => !entry.IsFolder).Select(entry => entry.Name);
        // The receive path checks clashes against the local list currently shown, in the same way
        // as sending.
        if (!TryResolveConflicts(ref files, existingNames, Loc.T("neste computador"), out var replaceNames))
        {
            _statusLabel.Text = Loc.T("Receção cancelada.");
            return;
        }
        SetBusy(true);
        try
        {
            await _receiveFiles(files, _localPath, replaceNames);
        }
        finally
        {
            if (!IsDisposed)
            {
                SetBusy(false);
                // Reloads the local folder after receiving so new or replaced files appear.
                LoadLocal(_localPath);
            }
        }
    }

    /// <summary>
    /// Can be called from any thread. Before a handle exists, or after disposal, the text is
    /// dropped. Off the UI thread the update is queued with BeginInvoke. An
    /// InvalidOperationException, raised if the handle goes away between the check and the call, is
    /// ignored.
    /// </summary>
    public void SetStatus(string text)
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(() => _statusLabel.Text = text); }
            catch (InvalidOperationException) { }
            return;
        }
        _statusLabel.Text = text;
    }

    /// <summary>
    /// Shares SetStatus's behaviour and thread handling.
    /// </summary>
    public void SetMessage(string text) => SetStatus(text);

    /// <summary>
    /// A listing with an error leaves the previous remote folder and list in place. A successful
    /// one replaces them and clears the footer unless the listing was truncated.
    /// </summary>
    public void ShowRemoteListing(FolderListing listing)
    {
        if (listing.Error != null)
        {
            _statusLabel.Text = Loc.F("Não foi possível abrir \"{0}\" no outro computador.", listing.Path);
            return;
        }
        _remotePath = listing.Path;
        _remotePathBox.Text = listing.Path;
        Populate(_remoteList, listing.Entries, _icons);
        _statusLabel.Text = listing.Truncated ? Loc.T("Pasta com itens a mais; só os primeiros são mostrados.") : string.Empty;
        UpdateButtons();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the image list and also the source bitmaps kept in _iconBitmaps.
            _icons.Dispose();
            foreach (var bitmap in _iconBitmaps) bitmap.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// A list view with double buffering turned on, and the window theme switched to "explorer"
    /// every time its handle is created, since the theme call needs a live handle.
    /// </summary>
    private sealed class SmoothListView : ListView
    {
        public SmoothListView() => DoubleBuffered = true;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            SetWindowTheme(Handle, "explorer", null);
        }

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(nint hwnd, string subAppName, string? subIdList);
    }
}
