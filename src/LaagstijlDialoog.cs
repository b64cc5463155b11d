/*
 * Edits the active layer's effects live: the left list switches each of four effects on or off and
 * selects one, and the right panel is rebuilt with the selected effect's controls. Every change
 * goes through Pas, which replaces the effects value with a copy made by `with`, writes it to the
 * layer (or null when no effect is on) and repaints the document and the list. The constructor
 * opens a document step first. The close handler keeps the result only on OK with a real change;
 * otherwise it restores the old effects and forgets that step.
 */
namespace Design;

/// <summary>
/// Laagstijl — slagschaduw, lijn, gloed buiten, kleurbedekking. Vereenvoudigd
/// ten opzichte van het volle Photoshop-gamma: elk effect leest de alfa van de
/// laag en pent de kleur er doorheen, of het nu over een gave laag, over
/// transparantie of over een selectie is. Instellingen live; Esc haalt het oude
/// terug.
/// </summary>
public sealed class LaagstijlDialoog : Dialoog
{
    /// <summary>
    /// The position in this array is the effect index used by Aan, ZetAan, the switch in BouwRechts
    /// and the list rows, so the order must stay in line with those switches.
    /// </summary>
    public static readonly string[] Namen = { "Slagschaduw", "Lijn", "Gloed buiten", "Kleurbedekking" };

    private readonly Document _doc;
    private readonly Laag _laag;
    /// <summary>
    /// The effects the layer had when the dialog opened, possibly null; they are written back when
    /// the dialog closes without a kept change.
    /// </summary>
    private readonly Effecten? _oud;
    private Effecten _e;
    /// <summary>
    /// Index of the effect whose controls fill the right panel; the list paints this row as
    /// selected.
    /// </summary>
    private int _gekozen;
    private readonly EffectLijst _lijst;
    private readonly FlowLayoutPanel _rechts;

    public LaagstijlDialoog(Document doc, int kies = -1) : base("Laagstijl")
    {
        BreedLogisch = 560;
        Opzij = true;
        _doc = doc;
        _laag = doc.ActieveLaag;
        _oud = _laag.Effecten;
        _e = _oud ?? new Effecten();
        // With no explicit choice, the first effect already on is shown, e.g. only the glow on
        // gives 2; when none is on FindIndex returns -1 and Math.Max turns that into 0. This works
        // because _e is already set.
        _gekozen = kies >= 0 ? kies : Math.Max(0, Array.FindIndex(Namen, n => Aan(Array.IndexOf(Namen, n))));

        Rooster.Controls.Add(new Label
        {
            Text = "Laagstijl van “" + _laag.Naam + "”",
            AutoSize = true, Font = Stijl.Letter(11, true), ForeColor = Stijl.Tekst,
            Margin = new Padding(0, 0, 0, D(16)),
        });

        int linksB = D(176);
        var rij = new Panel { Size = new Size(Breed, D(380)), BackColor = Stijl.Achter,
                              Margin = new Padding(0, 0, 0, D(8)) };
        _lijst = new EffectLijst(this) { Bounds = new Rectangle(0, 0, linksB, rij.Height) };
        _rechts = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Stijl.Achter,
            Bounds = new Rectangle(linksB + D(24), 0, Breed - linksB - D(24), rij.Height),
        };
        rij.Controls.Add(_lijst);
        rij.Controls.Add(_rechts);
        Rooster.Controls.Add(rij);

        Ok.Text = "OK";
        // Paired with VergeetStap in the close handler, which drops this step again when the
        // dialog is cancelled or nothing changed.
        _doc.Stap("Laagstijl");
        // Een effect dat er al op zit tonen; anders het gevraagde aanzetten.
        if (kies >= 0 && !Aan(kies)) ZetAan(kies, true);
        // Runs after the ZetAan above, so the on-checkbox is built with the effect already
        // switched on.
        BouwRechts();

        FormClosed += (_, _) =>
        {
            // Annuleren — ook sluitknop, Esc — brengt de laag terug.
            Effecten? nieuw = _e.Iets ? _e : null;
            // nieuw uses the same null-when-empty rule as Pas, so switching everything off matches
            // an old null. OK without a difference also falls through, which restores the layer
            // and forgets the step instead of keeping an empty one.
            if (DialogResult == DialogResult.OK && !Equals(nieuw, _oud)) return;
            _laag.Effecten = _oud;
            _doc.VergeetStap();
            _doc.AllesVuil();
            _doc.MeldLagen();
        };
    }

    private bool Aan(int i) => _e.Aan(i);

    /// <summary>
    /// Any index other than 0, 1 or 2 falls to the colour overlay.
    /// </summary>
    private void ZetAan(int i, bool aan) => Pas(i switch
    {
        0 => _e with { SchaduwAan = aan },
        1 => _e with { LijnAan = aan },
        2 => _e with { GloedAan = aan },
        _ => _e with { BedekkingAan = aan },
    });

    /// <summary>
    /// _e is set before the layer and the list are updated because the list paints its checkboxes
    /// from _e through Aan.
    /// </summary>
    private void Pas(Effecten nieuw)
    {
        _e = nieuw;
        _laag.Effecten = _e.Iets ? _e : null;
        _doc.AllesVuil();
        _doc.MeldLagen();
        _lijst.Invalidate();
    }

    /// <summary>
    /// Rebuilds the right panel on every call, even when the same row is clicked again.
    /// </summary>
    private void Kies(int i)
    {
        _gekozen = i;
        _lijst.Invalidate();
        BouwRechts();
    }

    /// <summary>Schuiven en knoppen per effect. Eén getal gaat per keer heen en
    /// weer; het volle pak maakt de rechterkant onbegrijpelijk.</summary>
    private void BouwRechts()
    {
        _rechts.SuspendLayout();
        // The controls are copied to a list first, because removing them while enumerating the
        // live collection would change it mid-loop; each is disposed as it is removed.
        foreach (Control c in _rechts.Controls.Cast<Control>().ToList())
        {
            _rechts.Controls.Remove(c);
            c.Dispose();
        }

        // Elk effect hangt aan een eigen aan-knop, net als de lagenlijst elke laag.
        var aan = new Vinkje
        {
            Text = Namen[_gekozen] + " aan",
            Size = new Size(_rechts.Width, D(28)),
            Margin = new Padding(0, 0, 0, D(12)),
            Font = Stijl.Letter(9.75f, true),
            Aan = Aan(_gekozen),
        };
        // The handler reads _gekozen when it fires. That stays correct because the panel is
        // rebuilt whenever the selection changes.
        aan.Veranderd += () => ZetAan(_gekozen, aan.Aan);
        _rechts.Controls.Add(aan);

        switch (_gekozen)
        {
            case 0:
                Kleurrij(_e.SchaduwKleur, k => Pas(Doe(_e with { SchaduwKleur = k })));
                // Opacity is stored as 0..1 and shown as 0..100: 0.75 shows as 75, and moving the
                // slider to 40 stores 0.4.
                Regel("Dekking", 0, 100, _e.SchaduwDekking * 100, "%",
                      v => Pas(Doe(_e with { SchaduwDekking = (float)v / 100 })));
                Regel("Hoek", -180, 180, _e.SchaduwHoek, "°",
                      v => Pas(Doe(_e with { SchaduwHoek = (float)v })));
                Regel("Afstand", 0, 200, _e.SchaduwAfstand, "px",
                      v => Pas(Doe(_e with { SchaduwAfstand = (float)v })));
                Regel("Grootte (zachtheid)", 0, 150, _e.SchaduwGrootte, "px",
                      v => Pas(Doe(_e with { SchaduwGrootte = (float)v })));
                break;
            case 1:
                Kleurrij(_e.LijnKleur, k => Pas(Doe(_e with { LijnKleur = k })));
                Regel("Dikte", 1, 50, _e.LijnGrootte, "px",
                      v => Pas(Doe(_e with { LijnGrootte = (float)v })));
                break;
            case 2:
                Kleurrij(_e.GloedKleur, k => Pas(Doe(_e with { GloedKleur = k })));
                Regel("Dekking", 0, 100, _e.GloedDekking * 100, "%",
                      v => Pas(Doe(_e with { GloedDekking = (float)v / 100 })));
                Regel("Grootte", 1, 150, _e.GloedGrootte, "px",
                      v => Pas(Doe(_e with { GloedGrootte = (float)v })));
                break;
            default:
                Kleurrij(_e.BedekkingKleur, k => Pas(Doe(_e with { BedekkingKleur = k })));
                Regel("Dekking", 0, 100, _e.BedekkingDekking * 100, "%",
                      v => Pas(Doe(_e with { BedekkingDekking = (float)v / 100 })));
                break;
        }

        // Het gekozen effect moet aan staan om iets te zien.
        void Doe2(Effecten v) { if (!aan.Aan) aan.Aan = true; }
        Effecten Doe(Effecten v) { Doe2(v);
            return _gekozen switch
            {
                0 => v with { SchaduwAan = true },
                1 => v with { LijnAan = true },
                2 => v with { GloedAan = true },
                _ => v with { BedekkingAan = true },
            };
        }
        _rechts.ResumeLayout();
    }

    /// <summary>
    /// Adds a label and a slider; the starting value is rounded, so a stored 12.6 px shows as 13,
    /// and each Veranderd passes the slider's current value to zet.
    /// </summary>
    private void Regel(string label, double min, double max, double waarde, string eenheid,
                       Action<double> zet)
    {
        _rechts.Controls.Add(new Label
        {
            Text = label, AutoSize = true, ForeColor = Stijl.Sub,
            Font = Stijl.Letter(9, false), Margin = new Padding(0, 0, 0, D(2)),
        });
        var s = new Schuif
        {
            Min = min, Max = max, Eenheid = eenheid, GetalBreedte = 72,
            Size = new Size(_rechts.Width, D(34)), Margin = new Padding(0, 0, 0, D(10)),
            Waarde = Math.Round(waarde),
        };
        s.Veranderd += () => zet(s.Waarde);
        _rechts.Controls.Add(s);
    }

    /// <summary>
    /// Adds a label and a swatch; a click opens the colour dialog, and only OK updates the swatch
    /// and calls zet.
    /// </summary>
    private void Kleurrij(uint argb, Action<uint> zet)
    {
        _rechts.Controls.Add(new Label
        {
            Text = "Kleur", AutoSize = true, ForeColor = Stijl.Sub,
            Font = Stijl.Letter(9, false), Margin = new Padding(0, 0, 0, D(4)),
        });
        var vak = new Kleurvak { Kleur = new SkiaSharp.SKColor(argb),
                                 Size = new Size(D(72), D(32)), Margin = new Padding(0, 0, 0, D(14)) };
        vak.Click += (_, _) =>
        {
            using var dlg = new KleurDialoog(vak.Kleur, "Kleur");
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            vak.Kleur = dlg.Kleur;
            // Alpha is forced to 255, so any transparency chosen in the dialog is dropped; opacity
            // comes from the Dekking sliders instead.
            zet((uint)dlg.Kleur.WithAlpha(255));
        };
        _rechts.Controls.Add(vak);
    }

    /// <summary>De vier effecten, elk met vinkje.</summary>
    private sealed class EffectLijst : Getekend
    {
        private readonly LaagstijlDialoog _d;
        /// <summary>
        /// Row under the mouse, or -1 when the pointer is outside every row.
        /// </summary>
        private int _boven = -1;

        public EffectLijst(LaagstijlDialoog d) { _d = d; Cursor = Cursors.Hand; }
        private int RijH => D(40);

        /// <summary>
        /// Checkbox square of 18 by 18, 10 from the left, centred in its row; in unscaled units row
        /// 1 gives y = 40 + (40 − 18) / 2 = 51.
        /// </summary>
        private Rectangle Vink(int i) =>
            new(D(10), i * RijH + (RijH - D(18)) / 2, D(18), D(18));

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Stijl.Achter);
            Stijl.Hoogkwaliteit(g);
            for (int i = 0; i < Namen.Length; i++)
            {
                var rij = new Rectangle(0, i * RijH, Width, RijH);
                // The selection fill wins over the hover fill when both apply to a row.
                if (i == _d._gekozen)
                    Stijl.Vlak(g, new RectangleF(0, rij.Y + D(2), Width, rij.Height - D(4)),
                               6 * S, Stijl.Selectie, Stijl.Selectie);
                else if (i == _boven)
                    Stijl.Vlak(g, new RectangleF(0, rij.Y + D(2), Width, rij.Height - D(4)),
                               6 * S, Stijl.KaartHover, Stijl.KaartHover);

                var v = Vink(i);
                if (_d.Aan(i))
                {
                    Stijl.Vlak(g, v, 4 * S, Stijl.Accent, Stijl.Accent);
                    Stijl.Glyph(g, "\uE73E", 12 * S, Color.White, v);
                }
                else Stijl.Vlak(g, v, 4 * S, Stijl.Veld, Stijl.RandHover);

                TextRenderer.DrawText(g, Namen[i], Font,
                    new Rectangle(v.Right + D(10), rij.Y, Width - v.Right - D(14), rij.Height),
                    Stijl.Tekst, TextFormatFlags.VerticalCenter | TextFormatFlags.Left
                               | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The row follows from Y by integer division; below the last row it becomes -1, and a
            // repaint happens only when the row changes.
            int h = e.Y / RijH;
            if (h >= Namen.Length) h = -1;
            if (h != _boven) { _boven = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { _boven = -1; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            int i = e.Y / RijH;
            if (i >= Namen.Length) return;
            // In unscaled units the checkbox ends at x 28, so a click left of 34 toggles the
            // effect; a click further right can switch it on but never off. Both cases then select
            // the row.
            if (e.X < Vink(i).Right + D(6)) _d.ZetAan(i, !_d.Aan(i));   // vinkje
            else if (!_d.Aan(i)) _d.ZetAan(i, true);                    // een effect dat nog uit staat wordt aan
            _d.Kies(i);
            base.OnMouseDown(e);
        }
    }
}
