/*
 * Draws one tab per entry in Documenten, left to right with no gaps. During paint it stores each
 * tab's area and its close area, which the mouse handlers then hit-test. A click raises Gekozen or
 * Sluiten with the document. The bar itself does not change Documenten or Actief, so the owner has
 * to update them and trigger a repaint.
 */

namespace Design;

/// <summary>De tabbalk: één kaartje per document, het actieve in de plakbordkleur met een
/// accentstreepje; de afsluitknop wordt alleen bij hover of bij het actieve getekend.</summary>
public sealed class Tabbalk : Getekend
{
    public List<Document> Documenten { get; } = [];
    public Document? Actief { get; set; }

    /// <summary>Een document is met een klik gekozen.</summary>
    public event Action<Document>? Gekozen;
    /// <summary>Een document moet worden afgesloten.</summary>
    public event Action<Document>? Sluiten;

    private readonly List<(RectangleF Vak, RectangleF Kruis)> _vakken = [];
    /// <summary>
    /// Indexes of the tab and of the close area under the pointer; -1 means none.
    /// </summary>
    private int _boven = -1, _sluitBoven = -1;

    public Tabbalk() => BackColor = Stijl.Achter;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        _vakken.Clear();
        float x = 0;
        using (var rand = new Pen(Stijl.Rand))
            g.DrawLine(rand, 0, Height - 1, Width, Height - 1);
        var fmt = TextFormatFlags.EndEllipsis | TextFormatFlags.Left | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        for (int i = 0; i < Documenten.Count; i++)
        {
            var doc = Documenten[i];
            // A trailing " *" marks a document with unsaved changes.
            var naam = doc.Naam + (doc.Gewijzigd ? " *" : "");
            // Een kaartje dat precies bij de naam past, tot een grens: de letterbreedte vooraf meten.
            int tekstmax = Math.Min(D(260), TextRenderer.MeasureText(naam, Font, Size.Empty, TextFormatFlags.NoPadding).Width + D(56));
            var vak = new RectangleF(x, 0, tekstmax, Height);
            // The close area is 22 pixels square and ends 8 pixels before the tab's right edge. It
            // sits in the room the text rectangle, 50 pixels narrower than the tab, leaves free.
            var kruis = new RectangleF(vak.Right - D(30), (Height - D(22)) / 2f, D(22), D(22));
            _vakken.Add((vak, kruis));
            bool heeft = doc == Actief;
            using (var vul = new SolidBrush(heeft ? Stijl.Plakbord : (i == _boven ? Stijl.KaartHover : Stijl.Achter)))
                g.FillRectangle(vul, vak);
            if (heeft)
                using (var wit = new SolidBrush(Stijl.Accent))
                    g.FillRectangle(wit, vak.X, 0, vak.Width, 2 * S); // een accentstreepje boven het actieve kaartje
            using (var rand = new Pen(Stijl.Rand))
                g.DrawLine(rand, vak.Right - 0.5f, 0, vak.Right - 0.5f, Height); // een scheidingslijn tot aan de bodem
            TextRenderer.DrawText(g, naam, Font,
                Rectangle.Round(new RectangleF(vak.X + D(14), 0, vak.Width - D(50), Height)),
                heeft ? Stijl.Tekst : Stijl.Sub, fmt);
            // The close mark appears only on the active or hovered tab, with a highlight behind it
            // while the pointer is over it.
            if (heeft || i == _boven)
            {
                if (i == _sluitBoven)
                    Stijl.Vlak(g, kruis, 4 * S, Stijl.RandHover, Stijl.RandHover);
                Stijl.Glyph(g, "\uE711", 9 * S, Stijl.Sub, kruis);
            }
            x = vak.Right;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int i = _vakken.FindIndex(v => v.Vak.Contains(e.Location));
        int k = _vakken.FindIndex(v => v.Kruis.Contains(e.Location));
        // Repaints only when the hovered tab or the hovered close area changes.
        if (i != _boven || k != _sluitBoven) { _boven = i; _sluitBoven = k; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _boven = _sluitBoven = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        int i = _vakken.FindIndex(v => v.Vak.Contains(e.Location));
        if (i < 0) { base.OnMouseUp(e); return; }
        // A middle click anywhere on a tab, or any button released on its close area, asks for the
        // tab to be closed. A left click elsewhere on the tab selects it, and a right click there
        // does nothing.
        if (e.Button == MouseButtons.Middle || (_vakken[i].Kruis.Contains(e.Location)))
            Sluiten?.Invoke(Documenten[i]);
        else if (e.Button == MouseButtons.Left)
            Gekozen?.Invoke(Documenten[i]);
        base.OnMouseUp(e);
    }
}
