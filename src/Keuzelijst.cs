/*
 * A drop-down list: shows the chosen option in a clickable box and opens the options as a
 * Menupaneel below it, the chosen one ticked. Every change of Index, from the menu or from code,
 * raises Veranderd.
 */
namespace Design;

/// <summary>Een keuzelijst die zijn opties als menu uitklapt.</summary>
public sealed class Keuzelijst : Getekend
{
    private int _index;
    /// <summary>
    /// When the last menu closed, so the click that closed it does not open it again.
    /// </summary>
    private DateTime _dicht;

    public List<string> Opties { get; } = [];
    public event Action? Veranderd;

    public Keuzelijst() => Cursor = Cursors.Hand;

    public int Index
    {
        get => _index;
        set { if (_index == value) return; _index = value; Invalidate(); Veranderd?.Invoke(); }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if ((DateTime.Now - _dicht).TotalMilliseconds < 250 || Opties.Count == 0) return;
        var regels = Opties.Select((o, i) => new Regel { Tekst = o, Vink = i == _index, Actie = () => Index = i });
        var menu = new Menupaneel(regels, null, 0, (int)Math.Round(Width / S));
        menu.FormClosed += (_, _) => _dicht = DateTime.Now;
        menu.Toon(PointToScreen(new Point(0, Height + D(2))), FindForm());
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        Stijl.Vlak(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 6 * S,
            MuisBoven ? Stijl.KaartHover : Stijl.Knopvlak, MuisBoven ? Stijl.RandHover : Stijl.Rand);
        var tekst = _index >= 0 && _index < Opties.Count ? Opties[_index] : "";
        TextRenderer.DrawText(g, tekst, Font, new Rectangle(D(12), 0, Width - D(40), Height), Stijl.Tekst,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        Stijl.Glyph(g, "\uE70D", 10 * S, Stijl.Sub, new RectangleF(Width - D(30), 0, D(20), Height));
    }
}
