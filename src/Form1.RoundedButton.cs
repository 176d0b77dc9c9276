using System.Drawing.Drawing2D;

namespace EndpointPilot;

public partial class Form1
{
    private sealed partial class RoundedButton
    {
        protected override void OnPaint(PaintEventArgs paintEventArgs)
        {
            var graphics = paintEventArgs.Graphics;
            graphics.Clear(Parent?.BackColor ?? Color.White);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Icon buttons stay transparent until the pointer is over them.
            if (!TransparentBackground || Enabled && (_hovered || _pressed))
            {
                var fill = !Enabled ? Color.FromArgb(241, 245, 249) : _pressed ? PressedColor : _hovered ? HoverColor : NormalColor;
                using var path = RoundedInputPanel.CreateRoundedRectangle(new RectangleF(0, 0, Width - 1, Height - 1), Math.Min(Height / 2f, 8f * this.Dpi() / LayoutBaselineDpi));
                using var brush = new SolidBrush(fill);
                graphics.FillPath(brush, path);
            }
            var color = Enabled ? ForeColor : Color.FromArgb(148, 163, 184);
            const TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
            // A single private-use character is a Segoe MDL2 Assets glyph, whatever the button's font.
            var font = Text.Length == 1 && Text[0] is >= '\uE000' and <= '\uF8FF' ? _glyphFont ??= new Font("Segoe MDL2 Assets", 18f) : Font;
            if (string.IsNullOrEmpty(_secondaryText))
            {
                TextRenderer.DrawText(graphics, Text, font, ClientRectangle, color, flags);
                return;
            }
            // The glyph fills a Height-sided square and the secondary text follows on its right.
            TextRenderer.DrawText(graphics, Text, font, new Rectangle(0, 0, Height, Height), color, flags);
            TextRenderer.DrawText(graphics, _secondaryText, GetSecondaryFont(), new Rectangle(Height, 0, Width - Height, Height), color,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _glyphFont?.Dispose();
                _secondaryFont?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
