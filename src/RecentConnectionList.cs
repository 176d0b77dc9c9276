namespace EndpointPilot;

/// <summary>
/// The recent outgoing connections, newest first: the thumbnail of the last frame, the name, the
/// code and how long ago. A left click raises ConnectionActivated; a right click raises
/// ConnectionMenuRequested with the point relative to the list.
/// </summary>
internal sealed class RecentConnectionList : ScrollableControl
{
    private static readonly Color Ink = Color.FromArgb(15, 23, 42);
    private static readonly Color Muted = Color.FromArgb(100, 116, 139);
    private readonly List<(RecentConnection Connection, Image? Thumbnail)> _rows = [];
    private int _hoverIndex = -1;

    public event Action<RecentConnection>? ConnectionActivated;
    public event Action<RecentConnection, Point>? ConnectionMenuRequested;

    public RecentConnectionList()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        AutoScroll = true;
        BackColor = Color.White;
    }

    // Four text lines tall, so rows follow the font and the DPI.
    private int RowHeight => Font.Height * 4;

    public void SetConnections(IEnumerable<RecentConnection> connections)
    {
        foreach (var row in _rows) row.Thumbnail?.Dispose();
        _rows.Clear();
        foreach (var connection in connections)
            _rows.Add((connection, string.IsNullOrEmpty(connection.Code) ? null : ThumbnailStore.Load(connection.Code!)));
        _hoverIndex = -1;
        AutoScrollMinSize = new Size(0, _rows.Count * RowHeight);
        Invalidate();
    }

    // AutoScrollPosition.Y is zero or negative, so the content offset is the point minus it.
    private int RowAt(Point location)
    {
        var index = (location.Y - AutoScrollPosition.Y) / RowHeight;
        return index < _rows.Count ? index : -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SetHover(RowAt(e.Location));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHover(-1);
    }

    private void SetHover(int index)
    {
        if (index == _hoverIndex) return;
        _hoverIndex = index;
        Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var index = RowAt(e.Location);
        if (index < 0) return;
        if (e.Button == MouseButtons.Left) ConnectionActivated?.Invoke(_rows[index].Connection);
        else if (e.Button == MouseButtons.Right) ConnectionMenuRequested?.Invoke(_rows[index].Connection, e.Location);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        if (_rows.Count == 0)
        {
            TextRenderer.DrawText(e.Graphics, Loc.T("Ainda não há ligações recentes."), Font, ClientRectangle, Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        var rowHeight = RowHeight;
        var pictureHeight = rowHeight - 12;
        using var bold = new Font(Font, FontStyle.Bold);
        using var hover = new SolidBrush(Color.FromArgb(241, 245, 249));
        using var empty = new SolidBrush(Color.FromArgb(226, 232, 240));
        for (var index = 0; index < _rows.Count; index++)
        {
            var (connection, thumbnail) = _rows[index];
            var row = new Rectangle(0, AutoScrollPosition.Y + index * rowHeight, ClientSize.Width, rowHeight);
            if (!row.IntersectsWith(e.ClipRectangle)) continue;
            if (index == _hoverIndex) e.Graphics.FillRectangle(hover, row);
            // A 16:9 picture box, grey until a frame was saved for the code.
            var picture = new Rectangle(row.Left + 6, row.Top + 6, pictureHeight * 16 / 9, pictureHeight);
            if (thumbnail is null) e.Graphics.FillRectangle(empty, picture);
            else e.Graphics.DrawImage(thumbnail, picture);
            var text = new Rectangle(picture.Right + 12, row.Top + 6, Math.Max(0, row.Right - picture.Right - 18), pictureHeight / 2);
            TextRenderer.DrawText(e.Graphics, connection.Name, bold, text, Ink, flags);
            text.Offset(0, pictureHeight / 2);
            TextRenderer.DrawText(e.Graphics, $"{connection.Code}  ·  {DescribeAge(connection.TimeUtc)}", Font, text, Muted, flags);
        }
    }

    private static string DescribeAge(DateTime timeUtc)
    {
        var age = DateTime.UtcNow - timeUtc;
        if (age.TotalMinutes < 1) return Loc.T("agora mesmo");
        if (age.TotalHours < 1) return Loc.F("há {0} min", (int)age.TotalMinutes);
        return age.TotalDays < 1 ? Loc.F("há {0} h", (int)age.TotalHours) : timeUtc.ToLocalTime().ToString("g");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) foreach (var row in _rows) row.Thumbnail?.Dispose();
        base.Dispose(disposing);
    }
}
