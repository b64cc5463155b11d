/*
 * Shows a font name in a clickable box and opens a LettertypePaneel with the preview text from
 * Voorbeeld. While the panel is open, each font it previews is applied to Naam at once, raising
 * Veranderd. On close, Naam becomes the panel's Keuze, or the name from before opening when Keuze
 * is null. The closing time blocks a reopen from the same click that closed it.
 */
namespace Design;

#pragma warning disable CS1591

/// <summary>Keuzevak voor een lettertype; opent een paneel met voorbeelden.</summary>
public sealed class Lettertypekeuze : Getekend
{
    private bool _boven;
    /// <summary>
    /// Time the last panel closed; the default value leaves the first click unblocked.
    /// </summary>
    private DateTime _dicht;

    /// <summary>Levert de voorbeeldtekst voor het paneel.</summary>
    public Func<string>? Voorbeeld;
    public event Action? Veranderd;

    private string _naam = "Segoe UI";

    public Lettertypekeuze()
    {
        Cursor = Cursors.Hand;
    }

    /// <summary>De gekozen lettertypenaam; een lege naam wordt genegeerd.</summary>
    public string Naam
    {
        get => _naam;
        set
        {
            // Setting the same or an empty name does nothing and raises no event.
            if (value == _naam || value == "") return;
            _naam = value;
            Invalidate();
            Veranderd?.Invoke();
        }
    }

    protected override void OnMouseEnter(EventArgs e) { _boven = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _boven = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // Het vorige paneel sluit zelf bij dit klikken; anders opent hij nog eens.
        if ((DateTime.Now - _dicht).TotalMilliseconds > 250) Open();
    }

    /// <summary>Opent het lettertypepaneel bij dit vak.</summary>
    public LettertypePaneel Open()
    {
        var oud = _naam;
        var p = new LettertypePaneel(Lettertypen.Namen(), oud, Voorbeeld?.Invoke() ?? "");
        p.Bekeken += n => Naam = n;
        // A null Keuze restores the name from before opening, undoing the previews.
        p.FormClosed += (_, _) => { _dicht = DateTime.Now; Naam = p.Keuze ?? oud; };
        p.Toon(this);
        return p;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        Stijl.Vlak(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 6 * S,
             _boven ? Stijl.KaartHover : Stijl.Knopvlak, _boven ? Stijl.RandHover : Stijl.Rand);
        TextRenderer.DrawText(g, _naam, Font,
            new Rectangle(D(12), 0, Width - D(40), Height), Stijl.Tekst,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        Stijl.Glyph(g, "\uE70D", 10 * S, Stijl.Sub, new RectangleF(Width - D(30), 0, D(20), Height));
    }
}
