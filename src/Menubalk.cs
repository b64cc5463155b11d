/*
 * Draws one block per registered menu, laid out left to right during each paint, and on mouse-down
 * opens a Menupaneel beneath the block. The menu's Regels function is called at that moment to
 * supply its lines. While a panel is open, moving over another block switches to that menu. The
 * panel's FormClosed handler clears the open state and records which menu closed and when;
 * OnMouseDown uses that record to ignore a press on the same block within 250 ms.
 */
using System.Windows.Forms;
using SkiaSharp;

namespace Design;

/// <summary>De menubalk: één blokje per menu, met een kleine ruimte ertussen.</summary>
public sealed class Menubalk : Getekend
{
    private readonly List<(string Naam, Func<List<Regel>> Regels)> _menus = [];
    private readonly List<RectangleF> _vakken = [];
    private int _boven = -1, _open = -1;
    private Menupaneel? _paneel; // het paneel van het open menu, om te weten of het open staat
    private DateTime _gesloten; // wanneer het menu het laatst sloot, zodat de klik die het sloot
    // het niet meteen weer opent

    /// <summary>Voegt een menu toe; de regels worden pas bij het openen opgevraagd, zodat ze de
    /// toestand van het werk volgen.</summary>
    public void Voeg(string naam, Func<List<Regel>> regels) => _menus.Add((naam, regels));
    int _geslotenIndex = -1; // welk menu tegengehouden mag worden, zie hieronder

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        _vakken.Clear();
        float x = 6 * S;
        for (int i = 0; i < _menus.Count; i++)
        {
            // Block width is the measured name plus 20 logical pixels. Blocks are 28 scaled pixels
            // high, centred vertically, with 2 between them.
            int breed = TextRenderer.MeasureText(_menus[i].Naam, Font, Size.Empty, TextFormatFlags.NoPadding).Width + D(20);
            var vak = new RectangleF(x, (Height - 28 * S) / 2, breed, 28 * S);
            _vakken.Add(vak);
            // The open menu gets the drop-down hover colour, and a block that is only hovered gets
            // the card hover colour.
            if (i == _open || i == _boven)
            {
                Stijl.Vlak(g, vak, 5 * S, i == _open ? Stijl.UitklapHover : Stijl.KaartHover,
                    i == _open ? Stijl.UitklapHover : Stijl.KaartHover);
            }
            TextRenderer.DrawText(g, _menus[i].Naam, Font, Rectangle.Round(vak),
                Stijl.Tekst, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            x += breed + 2 * S;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int i = _vakken.FindIndex(v => v.Contains(e.Location));
        if (i != _boven)
        {
            _boven = i;
            Invalidate();
        }
        // zodra een menu open is, schuift het vanzelf naar het menu waar je overheen gaat, zonder
        // klikken: je kunt binnen de menubalk overstappen.
        if (i >= 0 && _paneel is { Visible: true } && i != _open)
            Open(i);
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _boven = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        int i = _vakken.FindIndex(v => v.Contains(e.Location));
        if (i < 0) return;
        // Een klik die dit menu net sloot, opent het niet meteen weer.
        if (i == _geslotenIndex && (DateTime.Now - _gesloten).TotalMilliseconds < 250) return;
        Open(i);
        base.OnMouseDown(e);
    }

    private void Open(int i)
    {
        // The previous panel is closed before _open and _paneel point to the new one.
        _paneel?.Close();
        _open = i;
        Invalidate();
        var vak = _vakken[i];
        var hoofd = new Menupaneel(_menus[i].Regels(), null, 0, 300); // de inhoud, zoals die nu hoort te zijn
        // The handler acts only while this panel is still the current one, so a panel that closes
        // after being replaced leaves the newer menu's state alone.
        hoofd.FormClosed += (_, _) => { if (_paneel != hoofd) return; _paneel = null; _gesloten = DateTime.Now; _geslotenIndex = _open; _open = -1; Invalidate(); };
        _paneel = hoofd;
        hoofd.Toon(PointToScreen(new Point((int)vak.X, (int)vak.Bottom + D(2))), FindForm());
    }
}
