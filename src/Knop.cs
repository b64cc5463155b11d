/*
 * A self-painted button: a rounded card with an optional glyph and a caption. Accent fills it in
 * the accent colour, Plat leaves it without a fill until the pointer is over it.
 */
namespace Design;

/// <summary>Een knop in de stijl van het programma.</summary>
public sealed class Knop : Getekend
{
    private string _pictogram = "";
    private bool _accent, _plat;

    public Knop() => Cursor = Cursors.Hand;

    /// <summary>Een teken uit het symbolenlettertype voor de tekst, of leeg.</summary>
    public string Pictogram { get => _pictogram; set { _pictogram = value; Invalidate(); } }
    public bool Accent { get => _accent; set { _accent = value; Invalidate(); } }
    public bool Plat { get => _plat; set { _plat = value; Invalidate(); } }

    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    /// <summary>Zo breed als het pictogram en de tekst samen met hun marges.</summary>
    public int PassendeBreedte() =>
        TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width + D(32) + (_pictogram == "" ? 0 : D(24));

    /// <summary>Klikt de knop zoals de muis dat zou doen.</summary>
    public void KlikVanuitCode() => OnClick(EventArgs.Empty);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        var vak = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        Color vul = _accent ? (MuisNeer ? Stijl.Selectie : Stijl.Accent)
            : MuisNeer ? Stijl.UitklapHover : MuisBoven ? Stijl.KaartHover : _plat ? (Parent?.BackColor ?? Stijl.Achter) : Stijl.Knopvlak;
        Color rand = _accent ? vul : _plat && !MuisBoven ? vul : MuisBoven ? Stijl.RandHover : Stijl.Rand;
        if (!Enabled) vul = rand = Stijl.Achter;
        Stijl.Vlak(g, vak, 6 * S, vul, rand);
        var kleur = !Enabled ? Stijl.Zwak : _accent ? Color.White : Stijl.Tekst;
        var tekst = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding);
        float breed = tekst.Width + (_pictogram == "" ? 0 : (Text == "" ? D(16) : D(24)));
        float x = (Width - breed) / 2;
        if (_pictogram != "")
        {
            Stijl.Glyph(g, _pictogram, 14 * S, kleur, new RectangleF(x, 0, D(16), Height));
            x += Text == "" ? D(16) : D(24);
        }
        TextRenderer.DrawText(g, Text, Font, new Rectangle((int)x, 0, tekst.Width + D(2), Height), kleur,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
