/*
 * Draws the tool column beside the canvas and turns clicks on it into Werkbank changes: the chosen
 * tool, swapped or default colours, or a KleurGevraagd request for the foreground (true) or
 * background (false) colour. Indeling works out every button and swatch rectangle from Width and S
 * at the start of each paint. The mouse handlers hit-test those stored rectangles, so nothing can
 * be hovered or clicked before the first paint. The Veranderd subscription repaints the bar on any
 * Werkbank change.
 */
using System.Drawing.Drawing2D;
using SkiaSharp;

namespace Design;

/// <summary>De gereedschapsbalk: de iconen, de voorgrond- en achtergrondkleur en een
/// knop om ze te wisselen, met één bordje dat toont wat er onder de muis staat.</summary>
public sealed class Gereedschapsbalk : Getekend
{
    private readonly Werkbank _wb;

    /// <summary>De iconen in groepen: verplaatsen, selecties, bijsnijden en pipet, verf, tekst
    /// en weergave.</summary>
    private static readonly Gereedschap[][] Groepen =
    [
        [Gereedschap.Verplaatsen],
        [Gereedschap.Rechthoek, Gereedschap.Ovaal, Gereedschap.Lasso, Gereedschap.Toverstaf],
        [Gereedschap.Bijsnijden, Gereedschap.Pipet],
        [Gereedschap.Penseel, Gereedschap.Gum, Gereedschap.Emmer, Gereedschap.Verloop],
        [Gereedschap.Tekst],
        [Gereedschap.Hand, Gereedschap.Zoomen],
    ];

    /// <summary>Een kleur moet gekozen worden.</summary>
    public event Action<bool>? KleurGevraagd;

    /// <summary>
    /// Hit areas of the two swatches and of the small swap and reset marks, set in Indeling. The
    /// swap mark's lower-left corner overlaps the foreground swatch, and the two swatches overlap
    /// each other.
    /// </summary>
    private RectangleF _voor, _achter, _wissel, _standaard;

    public string TipTekst => _tip;

    public Gereedschapsbalk(Werkbank wb)
    {
        _wb = wb;
        _wb.Veranderd += Invalidate;
        Cursor = Cursors.Hand;
    }

    private readonly List<(Gereedschap Gereedschap, RectangleF Vak)> _knoppen = [];

    private void Indeling()
    {
        _knoppen.Clear();
        float k = S;
        float y = 8 * k; // ruimte boven de eerste groep
        foreach (var groep in Groepen)
        {
            foreach (var gereedschap in groep)
            {
                // Buttons are 36 by 36 scaled pixels and centred horizontally. Each one moves y
                // down by 38, which leaves a gap of 2 between buttons.
                _knoppen.Add((gereedschap, new RectangleF((Width - 36 * k) / 2, y, 36 * k, 36 * k)));
                y += 38 * k;
            }
            y += 9 * k; // een rustige tussenruimte tussen twee groepen
        }
        // NodigeHoogte adds up these same steps, with 56 for the swatch area, which reaches 42
        // below this y. At S = 1 it gives 8 + 14 × 38 + 6 × 9 + 4 + 56 = 654.
        y += 4 * k;
        float m = 22 * k;
        // The background swatch lies 12 lower and 12 further right, so the foreground covers its
        // upper-left corner. The swap mark sits above the background's right edge, and the reset
        // mark below the foreground's left edge.
        _voor = new RectangleF((Width - m) / 2 - 6 * k, y, m, m);
        _achter = new RectangleF((Width - m) / 2 + 6 * k, y + 12 * k, m, m);
        _wissel = new RectangleF(_achter.Right - 14 * k, y - 8 * k, 14 * k, 14 * k);
        _standaard = new RectangleF(_voor.X - 6 * k, _achter.Bottom - 6 * k, 14 * k, 14 * k);
    }

    /// <summary>De hoogte die de knoppen, de tussenruimtes en de kleurvakken samen nodig hebben.</summary>
    public int NodigeHoogte => (int)(8 * S + Groepen.Sum(g => g.Length) * 38 * S + 54 * S + 4 * S + 56 * S);

    private int _boven = -1;
    private string _tip = "";
    private readonly Tip _tooltip = new();

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The index is -1 when the pointer is over no tool button. The bar repaints only when the
        // hovered index changes.
        int i = _knoppen.FindIndex(k => k.Vak.Contains(e.Location));
        if (i != _boven)
        {
            _boven = i;
            Invalidate();
        }
        string tip = i >= 0 ? $"{Werkbank.Naam(_knoppen[i].Gereedschap)} ({Werkbank.Toets(_knoppen[i].Gereedschap)})"
            : _voor.Contains(e.Location) ? "Voorgrondkleur"
            : _achter.Contains(e.Location) ? "Achtergrondkleur" : "";
        // The tooltip is reset only when its text changes. An empty text is passed as null, so no
        // tip shows over empty space.
        if (tip != _tip) { _tip = tip; _tooltip.SetToolTip(this, tip == "" ? null : tip); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _boven = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Tool buttons are tested first, then the swap mark before the foreground swatch, since
        // those overlap. Where the two swatches overlap, the foreground wins, matching it being
        // painted on top.
        var i = _knoppen.FindIndex(k => k.Vak.Contains(e.Location));
        if (i >= 0) _wb.Gereedschap = _knoppen[i].Gereedschap;
        else if (_wissel.Contains(e.Location)) (_wb.Voorgrond, _wb.Achtergrond) = (_wb.Achtergrond, _wb.Voorgrond);
        else if (_standaard.Contains(e.Location)) { _wb.Voorgrond = SKColors.Black; _wb.Achtergrond = SKColors.White; }
        else if (_voor.Contains(e.Location)) KleurGevraagd?.Invoke(true);
        else if (_achter.Contains(e.Location)) KleurGevraagd?.Invoke(false);
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Layout is redone on every paint, so a new Width or scale takes effect at the next
        // repaint.
        Indeling();
        var g = e.Graphics;
        g.Clear(Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        float k = S;
        using (var rand = new Pen(Stijl.Rand))
            g.DrawLine(rand, Width - 1, 0, Width - 1, Height);

        for (int i = 0; i < _knoppen.Count; i++)
        {
            var (iets, vak) = _knoppen[i];
            bool kies = _wb.Gereedschap == iets;
            // The selected tool keeps the selection fill even while hovered. Otherwise only the
            // hovered button gets a fill.
            if (kies) Stijl.Vlak(g, vak, 6 * k, Stijl.Selectie, Stijl.Selectie);
            else if (i == _boven) Stijl.Vlak(g, vak, 6 * k, Stijl.KaartHover, Stijl.KaartHover);
            // A 20-pixel icon, inset 8 on each side, sits centred in the 36-pixel button.
            var icoon = new RectangleF(vak.X + 8 * k, vak.Y + 8 * k, 20 * k, 20 * k);
            Iconen.Teken(g, iets, icoon, kies ? Color.White : (i == _boven ? Stijl.Tekst : Stijl.Sub));
        }

        // De twee kleurvakken: de achtergrond rechtsonder, de voorgrond erboven.
        Kleurvak(g, _achter, _wb.Achtergrond);
        // Painted after the background swatch so that it lies on top where they overlap.
        Kleurvak(g, _voor, _wb.Voorgrond);
        // De wissel-pijltjes en het pijltje naar de standaardkleuren.
        using (var pen = new Pen(Stijl.Sub, 1.2f * k) { EndCap = LineCap.Round, StartCap = LineCap.Round })
        {
            var w = _wissel;
            // A quarter arc from 180 to 270 degrees, with two short strokes making an arrowhead at
            // its right end.
            g.DrawArc(pen, w.X + 2 * k, w.Y + 3 * k, w.Width - 5 * k, w.Height - 5 * k, 180, 90);
            g.DrawLine(pen, w.Right - 3 * k, w.Y + 3 * k, w.Right - 5 * k, w.Y + 1.5f * k);
            g.DrawLine(pen, w.Right - 3 * k, w.Y + 3 * k, w.Right - 5 * k, w.Y + 4.5f * k);
            var s = _standaard;
            // A white square behind and a black one in front, offset by 3 scaled pixels, picture
            // the default colours.
            using var rand = new Pen(Stijl.Sub);
            g.FillRectangle(Brushes.White, s.X + 4 * k, s.Y + 4 * k, 7 * k, 7 * k);
            g.DrawRectangle(rand, s.X + 4 * k, s.Y + 4 * k, 7 * k, 7 * k);
            g.FillRectangle(Brushes.Black, s.X + 1 * k, s.Y + 1 * k, 7 * k, 7 * k);
            g.DrawRectangle(rand, s.X + 1 * k, s.Y + 1 * k, 7 * k, 7 * k);
        }
    }

    private void Kleurvak(Graphics g, RectangleF r, SKColor k)
    {
        using var pad = Stijl.Rond(r, 4 * S);
        // Color.FromArgb with three components yields an opaque colour, so the swatch ignores the
        // SKColor's alpha.
        using (var vul = new SolidBrush(Color.FromArgb(k.Red, k.Green, k.Blue)))
            g.FillPath(vul, pad);
        using (var wit = new Pen(Stijl.Achter, 2 * S))
            g.DrawPath(wit, pad); // een witrand schei de kleur van de grijze balk
        using var buiten = Stijl.Rond(RectangleF.Inflate(r, 1, 1), 5 * S);
        using (var rand = new Pen(Stijl.RandHover))
            g.DrawPath(rand, buiten);
    }
}
