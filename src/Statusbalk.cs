// De statusbalk · TEKSTEN NAAR HET SCHERM.
// Zoom, grootte, cursorpositie, en één regel taal daartussen.

namespace Design;

using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Paints a border line along the top edge, then the zoom, size and position strings in fixed-width
/// columns in the muted colour, then the message in whatever width is left; callers set the four
/// strings before each repaint.
/// </summary>
public sealed class Statusbalk : Getekend
{
    public string Zoom = "";
    public string Maat = "";
    public string Plek = "";
    public string Melding = "";

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Stijl.Achter);
        using (var pen = new Pen(Stijl.Rand)) g.DrawLine(pen, 0, 0, Width, 0);

        const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        int x = D(16);
        (string Tekst, int Breedte)[] delen = { (Zoom, 64), (Maat, 140), (Plek, 120) };
        foreach (var (tekst, breedte) in delen)
        {
            TextRenderer.DrawText(g, tekst, Font, new Rectangle(x, 0, D(breedte), Height), Stijl.Sub, flags);
            // With D taken as identity, the columns start at 16, 96 and 252, and the message at
            // 388.
            x += D(breedte) + D(16);
        }
        // The message keeps a right margin of D(16). When it is too long, the end is cut off with
        // an ellipsis instead of wrapping.
        TextRenderer.DrawText(g, Melding, Font, new Rectangle(x, 0, Width - x - D(16), Height), Stijl.Tekst, flags | TextFormatFlags.EndEllipsis);
    }
}
