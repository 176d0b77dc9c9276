using System.Drawing.Drawing2D;

namespace EndpointPilot;

/// <summary>
/// The white surface of every card in the main window: rounded corners with a light border. Child
/// labels inherit the white background.
/// </summary>
internal sealed class CardPanel : Panel
{
    public CardPanel()
    {
        BackColor = Color.White;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The corners outside the rounded border show the parent's colour.
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Form1.RoundedInputPanel.CreateRoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), 12f * this.Dpi() / 96f);
        using var fill = new SolidBrush(BackColor);
        using var border = new Pen(Color.FromArgb(226, 232, 240));
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(border, path);
    }
}
