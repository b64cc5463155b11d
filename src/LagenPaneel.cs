/*
 * Keeps the blend-mode picker and opacity slider in step with the active layer of the attached
 * document, and writes user edits back to that layer as undo steps. A nested list control draws
 * one row per layer with the top layer first, caches thumbnails, and handles visibility toggling,
 * drag reordering and inline renaming itself. Setting Document subscribes Ververs to layer changes
 * and the list's delayed repaint to general changes, after unsubscribing from the previous
 * document. The toolbar buttons, thumbnail double clicks and the context menu do not act on layers
 * directly: they raise Opdracht or call Laagmenu for the host to handle.
 */
using SkiaSharp;

namespace Design;

#pragma warning disable CS1591

/// <summary>Lagenpaneel: overvloeimodus, dekking, de lijst en de laagknoppen.</summary>
public sealed class LagenPaneel : Panel
{
    /// <summary>
    /// When null, the mode and opacity controls are hidden and the list draws nothing.
    /// </summary>
    private Document? _doc;
    private readonly Keuzelijst _modus = new();
    private readonly Schuif _dekking = new()
    { Min = 0, Max = 100, Eenheid = "%", GetalBreedte = 60 };
    private readonly FlowLayoutPanel _knoppen = new()
    { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Stijl.Achter };
    private readonly Tip _tip = new();
    private readonly Lijst _lijst;
    /// <summary>
    /// _bijwerken is true while Ververs pushes document values into the controls, so their change
    /// events record no undo step; _dekkingStap makes one slider drag record a single step.
    /// </summary>
    private bool _bijwerken, _dekkingStap;
    /// <summary>
    /// Supplies the entries of the right-click menu; when null, a right click only selects the
    /// layer.
    /// </summary>
    public Func<IEnumerable<Regel>>? Laagmenu;

    /// <summary>Naam direct bewerkbaar maken (Ctrl+R).</summary>
    public void Hernoem() => _lijst.HernoemActief();

    /// <summary>Rechtsklik op een rij nabootsen en het geopende menu teruggeven.</summary>
    public Menupaneel? ProefRechts(int rij) => _lijst.ProefRechts(rij);

    public event Action<string>? Opdracht;

    public LagenPaneel()
    {
        BackColor = Stijl.Achter;
        _lijst = new Lijst(this);
        // The option index equals the index in Laag.Modi, which the handler below relies on to map
        // the selection back to a blend mode.
        foreach (var m in Laag.Modi) _modus.Opties.Add(m.Naam);
        _modus.Veranderd += () =>
        {
            if (_bijwerken || _doc is null) return;
            _doc.Stap("Overvloeimodus");
            _doc.ActieveLaag.Modus = Laag.Modi[_modus.Index].Mode;
            _doc.MeldLagen();
        };
        _dekking.Veranderd += () =>
        {
            if (_bijwerken || _doc is null) return;
            // Only the first change of a drag records an undo step; later changes in the same drag
            // fall under it.
            if (!_dekkingStap) { _doc.Stap("Dekking"); _dekkingStap = true; }
            // The slider runs from 0 to 100, so 75 becomes 0.75.
            _doc.ActieveLaag.Dekking = (float)(_dekking.Waarde / 100);
            _doc.AllesVuil();
            _lijst.Invalidate();
        };
        // Klaar ends the drag, so the next change starts a new undo step.
        _dekking.Klaar += () => _dekkingStap = false;
        var knoppen = new (string glyph, string opdracht, string tip)[]
        {
            ("\uE710", "nieuw", "Nieuwe laag (Ctrl+Shift+N)"),
            ("\uE8C8", "dupliceer", "Laag dupliceren (Ctrl+J)"),
            ("\uE74A", "omhoog", "Laag omhoog (Ctrl+])"),
            ("\uE74B", "omlaag", "Laag omlaag (Ctrl+[)"),
            ("\uE74D", "verwijder", "Laag verwijderen"),
        };
        foreach (var (g, opdracht, tip) in knoppen)
        {
            var b = new Knop { Pictogram = g, Plat = true };
            // Each button only raises its command word; the host performs the layer action.
            b.Click += (_, _) => Opdracht?.Invoke(opdracht);
            _tip.SetToolTip(b, tip);
            _knoppen.Controls.Add(b);
        }
        Controls.Add(_modus);
        Controls.Add(_dekking);
        Controls.Add(_lijst);
        Controls.Add(_knoppen);
    }

    /// <summary>
    /// Converts logical pixels to device pixels for the control's current DPI; all layout numbers
    /// go through it.
    /// </summary>
    private int D(int v) => Stijl.D(v);

    public Document? Document
    {
        get => _doc;
        set
        {
            // Unsubscribing first stops a replaced document from still refreshing this panel.
            if (_doc is not null) { _doc.LagenVeranderd -= Ververs; _doc.Veranderd -= _lijst.Later; }
            _doc = value;
            if (_doc is not null) { _doc.LagenVeranderd += Ververs; _doc.Veranderd += _lijst.Later; }
            // Also runs for null, which hides the controls and drops every cached thumbnail.
            Ververs();
        }
    }

    public void Ververs()
    {
        _bijwerken = true;
        if (_doc is not null)
        {
            var i = Array.FindIndex(Laag.Modi, m => m.Mode == _doc.ActieveLaag.Modus);
            // If the active layer's mode is not in Laag.Modi, FindIndex gives -1 and the picker
            // falls back to the first entry.
            _modus.Index = Math.Max(0, i);
            _modus.Invalidate();
            // An opacity of 0.456 shows as 46.
            _dekking.Waarde = Math.Round(_doc.ActieveLaag.Dekking * 100);
        }
        _modus.Visible = _dekking.Visible = _doc is not null;
        Invalidate();
        _bijwerken = false;
        _lijst.Ververs();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        var m = D(12);
        var w = Width - 2 * m - 1;
        // The opacity slider starts 64 px further right than the picker, leaving room for the
        // "Dekking" label that OnPaint draws at the same height.
        _modus.Bounds = new Rectangle(m, D(44), w, D(32));
        _dekking.Bounds = new Rectangle(m + D(64), D(84), w - D(64), D(32));
        foreach (Control c in _knoppen.Controls) { c.Size = new Size(D(32), D(32)); c.Margin = new Padding(0, 0, D(4), 0); }
        _knoppen.Bounds = new Rectangle(m - D(4), Height - D(44), w + D(8), D(36));
        // The list fills the space between the divider lines that OnPaint draws at 124 px from the
        // top and 52 px from the bottom.
        _lijst.Bounds = new Rectangle(1, D(128), Width - 2, Height - D(128) - D(52));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Stijl.Achter);
        using var rand = new Pen(Stijl.Rand);
        g.DrawLine(rand, 0, 0, 0, Height);
        g.DrawLine(rand, 0, D(124), Width, D(124));
        g.DrawLine(rand, 0, Height - D(52), Width, Height - D(52));
        TextRenderer.DrawText(g, "Lagen", Stijl.Letter(9.75f, true),
            new Rectangle(D(12), 0, Width, D(40)), Stijl.Tekst, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // Without a document only the title is drawn, matching the hidden controls.
        if (_doc is null) return;
        TextRenderer.DrawText(g, "Dekking", Stijl.Letter(9, false),
            new Rectangle(D(12), D(84), D(64), D(32)), Stijl.Sub, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    /// <summary>De lagenlijst zelf: duimen, oog, versleepbare volgorde.</summary>
    private sealed class Lijst : Getekend
    {
        private readonly LagenPaneel _p;
        /// <summary>
        /// Pixel offset of the visible area from the top of the first row.
        /// </summary>
        private int _scroll;
        /// <summary>
        /// _neer is the press point; _sleep is the dragged row, or -1; _sleepNaar is the gap
        /// between rows where it would land, from 0 to the row count, or -1; _boven is the hovered
        /// row, or -1.
        /// </summary>
        private Point _neer; private int _sleep = -1, _sleepNaar = -1, _boven = -1;
        private TextBox? _hernoem;
        private const int RijH = 48;
        private Menupaneel? _menu;
        /// <summary>
        /// Per layer: the bitmap the thumbnail was made from, null when made from a preview, and
        /// the thumbnail itself.
        /// </summary>
        private readonly Dictionary<Laag, (SKBitmap? spiegel, Bitmap duim)> _duimen = [];
        /// <summary>
        /// Collects a burst of document changes into one repaint 350 ms after the first.
        /// </summary>
        private readonly System.Windows.Forms.Timer _later = new() { Interval = 350 };

        public Lijst(LagenPaneel p)
        {
            _p = p;
            _later.Tick += (_, _) => { _later.Stop(); Invalidate(); };
        }

        private Document? Doc => _p._doc;

        /// <summary>Vertraagd opnieuw tekenen na een wijziging in het document.</summary>
        public void Later()
        {
            if (!_later.Enabled) _later.Start();
        }

        public void Ververs()
        {
            // Iterates a copy because entries are removed in the loop; thumbnails of layers no
            // longer in the document are disposed.
            foreach (var l in _duimen.Keys.ToList())
                if (Doc is null || !Doc.Lagen.Contains(l)) { _duimen[l].duim.Dispose(); _duimen.Remove(l); }
            Invalidate();
        }

        private int Aantal => Doc?.Lagen.Count ?? 0;
        // Boven: de bovenste laag, zoals in elke tekenbak.
        private int LaagIndex(int rij) => Aantal - 1 - rij;
        /// <summary>
        /// With 48 px rows, a scroll of 30 and y 20, the row is (20 + 30) / 48 = 1.
        /// </summary>
        private int Rij(int y) => (y + _scroll) / D(RijH);
        private Rectangle RijVak(int rij) => new(0, rij * D(RijH) - _scroll, Width, D(RijH));
        private Rectangle Oog(int rij) { var r = RijVak(rij); return new Rectangle(D(8), r.Y, D(32), r.Height); }

        // De duim met SkiaSharp getekend, rechtstreeks in de bitmap. Zolang
        // het beeld van de laag hetzelfde is, blijft de vorige duim staan;
        // tijdens een voorbeeld wordt hij telkens opnieuw gemaakt.
        private Bitmap Duim(Laag l, int maat)
        {
            // The drawing callback of a preview running on this layer, if any.
            var voor = _p._doc?.Voorbeeld is { } v && v.laag == l ? v.teken : null;
            // A cached thumbnail is reused only without a preview, when the layer still holds the
            // same bitmap object and the size is unchanged.
            if (voor is null && _duimen.TryGetValue(l, out var was)
                && ReferenceEquals(was.spiegel, l.Beeld) && was.duim.Width == maat) return was.duim;
            if (_duimen.TryGetValue(l, out var oud)) oud.duim.Dispose();
            var duim = new Bitmap(maat, maat, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var gr = duim.LockBits(new Rectangle(0, 0, maat, maat), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // The surface draws straight into the locked bitmap memory; Bgra8888 premultiplied
            // matches the Format32bppPArgb layout.
            using (var vl = SKSurface.Create(new SKImageInfo(maat, maat, SKColorType.Bgra8888, SKAlphaType.Premul), gr.Scan0, gr.Stride))
            {
                var c = vl.Canvas;
                c.Clear(new SKColor(Stijl.Achter.R, Stijl.Achter.G, Stijl.Achter.B));
                // Fits the image in the square keeping its aspect ratio: a 200 by 100 image at
                // size 36 gives f 0.18, a 36 by 18 image area, and dst at (0, 9).
                var f = Math.Min(maat / (float)l.Beeld.Width, maat / (float)l.Beeld.Height);
                // Keeps an extremely thin image at least one pixel wide or high.
                float bw = Math.Max(1, l.Beeld.Width * f), bh = Math.Max(1, l.Beeld.Height * f);
                var dst = SKRect.Create((float)Math.Floor((maat - bw) / 2), (float)Math.Floor((maat - bh) / 2),
                    (float)Math.Round(bw), (float)Math.Round(bh));
                // Een schaakbord binnen het beeldvlak, zodat de duim laat
                // zien wat transparant is.
                c.Save();
                c.ClipRect(dst, SKClipOperation.Intersect);
                c.Clear(SKColors.White);
                using (var prik = new SKPaint { Color = new SKColor(212, 212, 212) })
                {
                    // Squares are an eighth of the thumbnail but at least 3 px: size 36 gives 4 px
                    // squares.
                    int ps = Math.Max(3, maat / 8);
                    for (int y = 0; y < maat; y += ps)
                        for (int x = 0; x < maat; x += ps)
                            if ((x / ps + y / ps) % 2 == 0) c.DrawRect(x, y, ps, ps, prik);
                }
                // Alleen binnen het beeldvlak, zodat de laag niet buiten de
                // rand van de duim tekent.
                if (voor is not null)
                {
                    // The preview draws in layer coordinates, so the canvas is shifted and scaled
                    // to map the layer onto dst.
                    c.Translate(dst.Left, dst.Top);
                    c.Scale(dst.Width / l.Beeld.Width, dst.Height / l.Beeld.Height);
                    voor(c);
                }
                else using (var spiegel = SKImage.FromBitmap(l.Beeld))
                    c.DrawImage(spiegel, dst, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                c.Restore();
            }
            duim.UnlockBits(gr);
            // Storing null after a preview forces a rebuild from the real bitmap once the preview
            // ends.
            _duimen[l] = (voor is not null ? null : l.Beeld, duim);
            return duim;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Stijl.Achter);
            Stijl.Hoogkwaliteit(g);
            if (Doc is null) return;
            var vlag = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            for (int i = 0; i < Aantal; i++)
            {
                // Van boven naar beneden: de bovenste laag bovenaan.
                var vak = RijVak(i);
                // Rows wholly above or below the visible area are skipped.
                if (vak.Bottom < 0 || vak.Top > Height) continue;
                int li = LaagIndex(i);
                var l = Doc.Lagen[li];
                bool actief = li == Doc.Actief;
                if (actief || i == _boven)
                    Stijl.Vlak(g, new RectangleF(D(4), vak.Y + D(2), Width - D(8), vak.Height - D(4)), 5 * S,
                        actief ? Stijl.Selectie : Stijl.KaartHover, actief ? Stijl.Selectie : Stijl.KaartHover);
                Stijl.Glyph(g, l.Zichtbaar ? "\uE7B3" : "\uED1A", 14 * S, l.Zichtbaar ? Stijl.Sub : Stijl.Zwak, Oog(i));
                int duim = D(36);
                var doos = new Rectangle(D(44), vak.Y + (vak.Height - duim) / 2, duim, duim);
                g.DrawImage(Duim(l, duim), doos);
                var tekst = new Rectangle(doos.Right + D(12), vak.Y + D(6), Width - doos.Right - D(20), vak.Height / 2 - D(4));
                TextRenderer.DrawText(g, l.Naam, Font, tekst, l.Zichtbaar ? Stijl.Tekst : Stijl.Sub, vlag);
                // Soort, overvloeimodus en dekking in het klein, zoals andere
                // tekenbakken dat doen; alleen wat werkelijk wijkt van de norm.
                string regeltje =
                    (l.Tekst is not null ? "Tekst  " : "") +
                    (l.Modus == SKBlendMode.SrcOver ? "" : Laag.Modi.First(m => m.Mode == l.Modus).Naam + "  ") +
                    (l.Dekking < 1 ? $"{Math.Round(l.Dekking * 100)}%  " : "") +
                    (l.Effecten?.Iets == true ? "fx" : "");
                if (regeltje != "")
                    TextRenderer.DrawText(g, regeltje, Stijl.Letter(8.5f, false),
                        new Rectangle(tekst.X, vak.Y + vak.Height / 2, tekst.Width, vak.Height / 2 - D(6)), Stijl.Zwak, vlag);
            }
            // The drop marker is a 2 px bar at the top edge of gap _sleepNaar.
            if (_sleep >= 0 && _sleepNaar >= 0)
            {
                var y = _sleepNaar * D(RijH) - _scroll;
                using var blok = new SolidBrush(Stijl.Accent);
                g.FillRectangle(blok, D(8), y - D(1), Width - D(16), D(2));
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Positions below the last row count as no hovered row.
            int r = Rij(e.Y); if (r >= Aantal) r = -1;
            if (r != _boven) { _boven = r; Invalidate(); }
            // A drag starts only after the pointer moves more than 6 logical px vertically from
            // the press point.
            if (e.Button == MouseButtons.Left && _sleep >= 0 && Math.Abs(e.Y - _neer.Y) > D(6))
            {
                // Adding half a row rounds to the nearest gap: with 48 px rows, no scroll and y
                // 70, (70 + 24) / 48 gives gap 1, between rows 0 and 1.
                _sleepNaar = Math.Clamp((e.Y + _scroll + D(RijH) / 2) / D(RijH), 0, Aantal);
                Invalidate();
            }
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
            // Moving focus away from an open rename box makes it lose focus, which commits the
            // name.
            _hernoem?.Parent?.Focus();
            int rij = Rij(e.Y);
            if (Doc is null || rij >= Aantal || e.Button is not (MouseButtons.Left or MouseButtons.Right)) return;
            int i = LaagIndex(rij);
            // Rechts klikken maakt de laag ook de actieve, dan hoort het menu erbij.
            if (e.Button == MouseButtons.Right)
            {
                // A right press only selects the layer; the menu opens on release.
                if (Doc.Actief != i) { Doc.Actief = i; Doc.MeldLagen(); }
                return;
            }
            // The eye toggles visibility as an undo step without changing the selection or
            // starting a drag.
            if (Oog(rij).Contains(e.Location))
            {
                Doc.Stap(Doc.Lagen[i].Zichtbaar ? "Laag verbergen" : "Laag tonen");
                Doc.Lagen[i].Zichtbaar = !Doc.Lagen[i].Zichtbaar;
                Doc.MeldLagen(); return;
            }
            if (Doc.Actief != i) { Doc.Actief = i; Doc.MeldLagen(); }
            _sleep = rij; _sleepNaar = -1; _neer = e.Location;
            base.OnMouseDown(e);
        }

        /// <summary>Rechtsklik op een rij nabootsen en het geopende menu teruggeven.</summary>
        public Menupaneel? ProefRechts(int rij)
        {
            var v = RijVak(rij);
            // Simulates a right press and release at the row's centre and returns the most
            // recently built menu.
            var m = new MouseEventArgs(MouseButtons.Right, 1, v.X + v.Width / 2, v.Y + v.Height / 2, 0);
            OnMouseDown(m);
            OnMouseUp(m);
            return _menu;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Rechts klikken: het menu voor de actieve laag.
            if (e.Button == MouseButtons.Right)
            {
                int r = Rij(e.Y);
                // The menu opens only when the released row is the active layer, which the right
                // press made it.
                if (Doc is not null && r < Aantal && LaagIndex(r) == Doc.Actief && _p.Laagmenu is not null)
                {
                    _menu = new Menupaneel(_p.Laagmenu(), null, 0, 320);
                    _menu.Toon(PointToScreen(e.Location), FindForm());
                }
                base.OnMouseUp(e);
                return;
            }
            // Neerzetten direct boven of onder de eigen plek verandert niets.
            if (Doc is not null && _sleep >= 0 && _sleepNaar >= 0 && _sleepNaar != _sleep && _sleepNaar != _sleep + 1)
            {
                int van = LaagIndex(_sleep);
                // Als de bovenste boven is, loopt sleepNaar omgekeerd op laag.
                int doel = Aantal - _sleepNaar;
                // Removing a lower index shifts the later ones down: dragging row 3 (index 0) to
                // gap 0 gives 4, reduced to 3, the top of the shortened list.
                if (doel > van) doel--;
                Doc.Stap("Laagvolgorde");
                var l = Doc.Lagen[van];
                Doc.Lagen.RemoveAt(van);
                Doc.Lagen.Insert(Math.Clamp(doel, 0, Doc.Lagen.Count), l);
                // The moved layer stays the active one at its new index.
                Doc.Actief = Doc.Lagen.IndexOf(l);
                Doc.MeldLagen();
            }
            // Drag state is cleared on every left or middle release, whether or not anything
            // moved.
            _sleep = _sleepNaar = -1;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            int rij = Rij(e.Y);
            if (e.Button != MouseButtons.Left || Doc is null || rij >= Aantal || Oog(rij).Contains(e.Location)) return;
            var l = Doc.Lagen[LaagIndex(rij)];
            // The left 88 px hold the eye, which was excluded above, and the thumbnail: there the
            // layer is selected and the host gets "tekst" for a text layer or "stijl" otherwise;
            // elsewhere the name is edited.
            if (e.X < D(88))
            {
                Doc.Actief = LaagIndex(rij);
                _p.Opdracht?.Invoke(l.Tekst is not null ? "tekst" : "stijl");
            }
            else Hernoem(rij);
        }

        /// <summary>De actieve laag in beeld schuiven en direct bewerkbaar maken (Ctrl+R).</summary>
        public void HernoemActief()
        {
            if (Doc is null) return;
            int rij = Aantal - 1 - Doc.Actief;
            // Alleen schuiven als hij niet al geheel in beeld staat.
            if (RijVak(rij).Top < 0) _scroll = rij * D(RijH);
            else if (RijVak(rij).Bottom > Height) _scroll = (rij + 1) * D(RijH) - Height;
            Invalidate();
            Hernoem(rij);
        }

        private void Hernoem(int rij)
        {
            // Callers check Doc before calling.
            var l = Doc!.Lagen[LaagIndex(rij)];
            var vak = RijVak(rij);
            _hernoem = new TextBox
            {
                Text = l.Naam, BorderStyle = BorderStyle.FixedSingle, BackColor = Stijl.Veld,
                ForeColor = Stijl.Tekst, Font = Font,
                Bounds = new Rectangle(D(90), vak.Y + D(8), Width - D(100), D(24)),
            };
            // Each box keeps its own reference, because a newer box can replace _hernoem before
            // this one closes.
            var doos = _hernoem;
            var klaar = false;
            void Klaar(bool bewaar)
            {
                // Enter closes the box and its removal can fire LostFocus (under Mono before the
                // box counts as disposed), so a second call must do nothing.
                if (klaar || doos.IsDisposed) return;
                klaar = true;
                // Blank or unchanged names are discarded without an undo step; names are stored
                // trimmed.
                if (bewaar && doos.Text.Trim() != "" && doos.Text.Trim() != l.Naam && Doc is not null)
                {
                    Doc.Stap("Laag hernoemen");
                    l.Naam = doos.Text.Trim();
                    Doc.MeldLagen();
                }
                Controls.Remove(doos);
                doos.Dispose();
                if (ReferenceEquals(_hernoem, doos)) _hernoem = null;
            }
            doos.KeyDown += (_, k) =>
            {
                if (k.KeyCode == Keys.Enter) { k.SuppressKeyPress = true; Klaar(true); }
                else if (k.KeyCode == Keys.Escape) { k.SuppressKeyPress = true; Klaar(false); }
            };
            // Clicking elsewhere commits the name, as Enter does.
            doos.LostFocus += (_, _) => Klaar(true);
            Controls.Add(doos);
            doos.Focus();
            doos.SelectAll();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Largest scroll that still ends the last row at the bottom edge; 0 when all rows fit.
            int top = Math.Max(0, Aantal * D(RijH) - Height);
            // Each 120-unit wheel notch scrolls one row; integer division makes smaller deltas
            // scroll nothing.
            _scroll = Math.Clamp(_scroll - e.Delta / 120 * D(RijH), 0, top);
            Invalidate();
            base.OnMouseWheel(e);
        }
    }
}
