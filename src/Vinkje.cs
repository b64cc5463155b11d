/*
 * A self-painted check box: a small rounded square with a check mark, and its caption beside it.
 * A click flips Aan; every change of Aan, from a click or from code, raises Veranderd.
 */
namespace Design;

/// <summary>Een vinkje met een tekst ernaast.</summary>
public sealed class Vinkje : Getekend
{
    private bool _aan;

    public event Action? Veranderd;

    public Vinkje() => Cursor = Cursors.Hand;

    public bool Aan
    {
        get => _aan;
        set { if (_aan == value) return; _aan = value; Invalidate(); Veranderd?.Invoke(); }
    }

    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    /// <summary>Het vakje, de ruimte erna en de tekst.</summary>
    public int PassendeBreedte() => D(28) + TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width + D(4);

    protected override void OnClick(EventArgs e)
    {
        Aan = !Aan;
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        var vak = new RectangleF(0.5f, (Height - D(18)) / 2f, D(18), D(18));
        if (_aan)
        {
            Stijl.Vlak(g, vak, 4 * S, Stijl.Accent, Stijl.Accent);
            using var pen = new Pen(Color.White, 2 * S) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            g.DrawLines(pen, new[]
            {
                new PointF(vak.X + vak.Width * .25f, vak.Y + vak.Height * .52f),
                new PointF(vak.X + vak.Width * .43f, vak.Y + vak.Height * .7f),
                new PointF(vak.X + vak.Width * .76f, vak.Y + vak.Height * .32f),
            });
        }
        else Stijl.Vlak(g, vak, 4 * S, Stijl.Veld, MuisBoven ? Stijl.Sub : Stijl.RandHover);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(D(28), 0, Width - D(28), Height), Stijl.Tekst,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }
}
