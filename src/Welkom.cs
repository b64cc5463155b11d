/*
 * Draws the start screen, with a title, a hint line, three buttons and up to eight recent files
 * from the shared settings. The buttons only raise events for the owner to handle. The recent rows
 * are painted directly, and their rectangles are recorded during each paint. Mouse moves and
 * clicks hit-test against those recorded rectangles, so they only see what the last paint drew.
 * The hover index selects which row is highlighted on the next paint.
 */
namespace Design;

/// <summary>Het beginscherm — zonder document, zonder lege documentvensters.</summary>
public sealed class Welkom : Getekend
{
    readonly Instellingen _inst;
    public event Action? Nieuw, Openen, Omzetten;
    public event Action<string>? Open;

    readonly Knop _nieuw = new() { Text = "Nieuw beeld", Accent = true, Pictogram = "\uE710" };
    readonly Knop _openen = new() { Text = "Openen", Pictogram = "\uE8E5" };
    readonly Knop _omzetten = new() { Text = "Bestanden omzetten", Pictogram = "\uE8AB" };

    /// <summary>
    /// Rebuilt on each paint as the row rectangle and full path per visible entry. It is empty when
    /// there is nothing recent, so clicks then do nothing.
    /// </summary>
    readonly List<(RectangleF r, string pad)> _recent = [];
    /// <summary>
    /// Index into _recent of the hovered row, or −1 when no row is hovered.
    /// </summary>
    int _boven = -1;

    public Welkom(Instellingen inst)
    {
        _inst = inst;
        BackColor = Stijl.Plakbord;
        _nieuw.Click += (_, _) => Nieuw?.Invoke();
        _openen.Click += (_, _) => Openen?.Invoke();
        _omzetten.Click += (_, _) => Omzetten?.Invoke();
        Controls.Add(_nieuw);
        Controls.Add(_openen);
        Controls.Add(_omzetten);
    }

    /// <summary>
    /// Repaints so that a changed recent list is picked up. The row rectangles are rebuilt as part
    /// of that paint.
    /// </summary>
    public void Ververs() => Invalidate();

    /// <summary>
    /// Centres a 520-wide column but never lets it come closer than D(48) to the left edge. Boven
    /// works the same way vertically.
    /// </summary>
    float Links => Math.Max(D(48), (Width - D(520)) / 2f);
    float Boven => Math.Max(D(48), Height / 2f - D(220));

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The order matters: each button is sized before the next one is placed against its Right
        // edge.
        _nieuw.Size = new Size(Math.Max(D(150), _nieuw.PassendeBreedte()), D(36));
        _openen.Size = new Size(Math.Max(D(120), _openen.PassendeBreedte()), D(36));
        _nieuw.Location = new Point((int)Links, (int)Boven + D(96));
        _openen.Location = new Point(_nieuw.Right + D(8), _nieuw.Top);
        _omzetten.Size = new Size(_omzetten.PassendeBreedte(), D(36));
        _omzetten.Location = new Point(_openen.Right + D(8), _nieuw.Top);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Stijl.Plakbord);
        Stijl.Hoogkwaliteit(g);
        float x = Links, y = Boven;
        TextRenderer.DrawText(g, "Design", Stijl.Letter(22, true), new Point((int)x - D(2), (int)y), Stijl.Tekst, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, "Sleep een afbeelding hierheen, of begin met een nieuw beeld.", Stijl.Letter(10),
            new Point((int)x, (int)y + D(48)), Stijl.Sub, TextFormatFlags.NoPadding);

        // Cleared first, so that stale rectangles from a previous, longer list cannot be hit.
        _recent.Clear();
        if (_inst.Recent.Count == 0) return;
        y += D(168);
        TextRenderer.DrawText(g, "Recent geopend", Stijl.Letter(9), new Point((int)x, (int)y), Stijl.Sub, TextFormatFlags.NoPadding);
        y += D(26);
        var tf = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        // At most eight entries are shown.
        foreach (var pad in _inst.Recent.Take(8))
        {
            var r = new RectangleF(x - D(10), y, D(540), D(36));
            _recent.Add((r, pad));
            // The row whose index matches the hover index gets a highlight card.
            if (_recent.Count - 1 == _boven) Stijl.Vlak(g, r, 5 * S, Stijl.KaartHover, Stijl.KaartHover);
            // The file name takes a fixed 200-wide column. The folder fills the rest, with
            // ellipsis in the middle of the path.
            TextRenderer.DrawText(g, Path.GetFileName(pad), Font, Rectangle.Round(new RectangleF(r.X + D(10), r.Y, D(200), r.Height)), Stijl.Tekst, tf);
            TextRenderer.DrawText(g, Path.GetDirectoryName(pad) ?? "", Stijl.Letter(9), Rectangle.Round(new RectangleF(r.X + D(220), r.Y, r.Width - D(230), r.Height)), Stijl.Zwak,
                tf | TextFormatFlags.PathEllipsis);
            y += D(36);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int i = _recent.FindIndex(r => r.r.Contains(e.Location));
        // Only a change of hovered row repaints and swaps the cursor, so ordinary mouse movement
        // does not trigger repaints.
        if (i != _boven) { _boven = i; Cursor = i >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        int i = _recent.FindIndex(r => r.r.Contains(e.Location));
        // Raises Open with the full path of the row that was clicked. Clicks outside any row are
        // ignored.
        if (i >= 0) Open?.Invoke(_recent[i].pad);
        base.OnMouseClick(e);
    }
}
