/*
 * The tool tip of the program, drawn in its own colours instead of the system's.
 */
namespace Design;

/// <summary>Een bordje met uitleg onder de muis.</summary>
public sealed class Tip : ToolTip
{
    public Tip()
    {
        OwnerDraw = true;
        BackColor = Stijl.Uitklap;
        ForeColor = Stijl.Tekst;
        Draw += (_, e) =>
        {
            using (var vul = new SolidBrush(Stijl.Uitklap)) e.Graphics.FillRectangle(vul, e.Bounds);
            using (var rand = new Pen(Stijl.UitklapRand)) e.Graphics.DrawRectangle(rand, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, e.Font, e.Bounds, Stijl.Tekst,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
    }
}
