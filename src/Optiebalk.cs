/*
 * Fills the bar with the controls for the active tool, laid out left to right: a bold tool name,
 * then sliders, a choice list, check boxes, buttons or hint text. On each Werkbank change it
 * rebuilds the whole set when the tool or the transform mode differs from what was built.
 * Otherwise it only moves the size slider to the current Maat. Control changes write straight back
 * into the Werkbank through the setters passed in. The crop and transform buttons only raise
 * events for the owner to handle.
 */
using System.Windows.Forms;

namespace Design;

/// <summary>De optiebalk laat zien wat het actieve gereedschap te bieden heeft: met schuiven, een
/// keuzelijst, vinkjes of knoppen.</summary>
public sealed class Optiebalk : Panel
{
    private readonly Werkbank _wb;
    /// <summary>
    /// The tool and transform flag the current controls were built for. Bouw sets them, and the
    /// Veranderd handler compares against them.
    /// </summary>
    private Gereedschap? _getoond;
    private bool _transGetoond;
    /// <summary>
    /// Set only for the brush and eraser, so Ververs does nothing while another tool is shown.
    /// </summary>
    private Schuif? _maat; // de hoofdschuif: met het toetsenbord ook in te stellen

    public event Action? BijsnijdenToepassen, BijsnijdenAnnuleren;
    public event Action? TransformatieToepassen, TransformatieAnnuleren;

    public Optiebalk(Werkbank wb)
    {
        _wb = wb;
        BackColor = Stijl.Achter;
        DoubleBuffered = true;
        _wb.Veranderd += () =>
        {
            // Bij een ander gereedschap of bij het begin of einde van transformeren opnieuw
            // opbouwen; anders alleen de waarden bijwerken.
            if (_getoond != _wb.Gereedschap || _transGetoond != _wb.Transformeren) Bouw();
            else Ververs();
        };
    }

    /// <summary>Zet de hoofdschuif op de huidige maat.</summary>
    private void Ververs()
    {
        // When the slider is within 0.01 of the current size it is left alone, so a value it
        // already shows is not set again.
        if (_maat != null && Math.Abs(_maat.Waarde - _wb.Maat) > 0.01) _maat.Waarde = _wb.Maat;
    }

    /// <summary>Logische pixels naar apparaatpixels.</summary>
    private int D(int v) => Stijl.D(v);

    /// <summary>De opties van het actieve gereedschap.</summary>
    public void Bouw()
    {
        var wb = _wb;
        SuspendLayout();
        // Every child is removed and disposed. _maat is cleared so that Ververs never reaches a
        // disposed slider.
        foreach (var c in Controls.Cast<Control>().ToList()) { Controls.Remove(c); c.Dispose(); }
        _maat = null;
        _getoond = _wb.Gereedschap;
        _transGetoond = _wb.Transformeren;
        // x is the running left edge. Each helper places its control at x, centres it in the
        // height read at build time, and then moves x past the control plus a gap.
        int x = D(16);
        int h = Height;
        void Tekst(string t, bool kop = false)
        {
            var l = new Tekstje(t, !kop, kop ? 9.75f : 9f);
            if (kop) l.Font = Stijl.Letter(9.75f, true);
            Controls.Add(l);
            l.Location = new Point(x, (h - l.PreferredHeight) / 2);
            // A heading is followed by a 24-pixel gap, other text by 8.
            x += l.PreferredWidth + D(kop ? 24 : 8);
        }
        // Een schuif met zijn label ervoor, verticaal gecentreerd.
        Schuif Sch(string label, double min, double max, double waarde, string eenheid, Action<double> zet, int breed = 180, bool kwadr = false)
        {
            Tekst(label);
            var s = new Schuif { Min = min, Max = max, Eenheid = eenheid, Kwadratisch = kwadr, GetalBreedte = 64 };
            // The starting value is set before Veranderd is subscribed, so building the slider
            // does not write back into the Werkbank.
            s.Waarde = waarde;
            s.Bounds = new Rectangle(x, (h - D(32)) / 2, D(breed), D(32));
            s.Veranderd += () => zet(s.Waarde);
            Controls.Add(s);
            x += s.Width + D(20);
            return s;
        }
        void Vink(string label, bool aan, Action<bool> zet)
        {
            var v = new Vinkje { Text = label, Aan = aan };
            v.Size = new Size(v.PassendeBreedte(), D(32));
            v.Location = new Point(x, (h - v.Height) / 2);
            v.Veranderd += () => zet(v.Aan);
            Controls.Add(v);
            x += v.Width + D(20);
        }
        void Actie(string tekst, bool accent, Action actie)
        {
            var b = new Knop { Text = tekst, Accent = accent };
            // precies zo breed als de tekst
            b.Size = new Size(b.PassendeBreedte(), D(30));
            b.Location = new Point(x, (h - b.Height) / 2);
            b.Click += (_, _) => actie();
            Controls.Add(b);
            x += b.Width + D(8);
        }

        // Transformeren: de optiebalk wordt hier de bediening van het kader op het doek en nergens
        // anders.
        if (_wb.Transformeren)
        {
            // In transform mode only this heading, the two buttons and a hint appear, whatever
            // tool is active.
            Tekst("Vrij transformeren", kop: true);
            Actie("Toepassen", accent: true, () => TransformatieToepassen?.Invoke());
            Actie("Annuleren", accent: false, () => TransformatieAnnuleren?.Invoke());
            x += D(12);
            Tekst("Binnen het kader slepen verplaatst, aan een hoek schalen (Shift: vrij), buiten het kader draaien (Shift: per 15°)");
            // ResumeLayout is needed here too, to balance SuspendLayout before the early return.
            ResumeLayout(); Invalidate();
            return;
        }
        Tekst(Werkbank.Naam(_wb.Gereedschap), kop: true);
        switch (_wb.Gereedschap)
        {
            case Gereedschap.Penseel or Gereedschap.Gum:
                // Brush and eraser share these three sliders. The size slider, ranging from 1 to
                // 1000 and 200 wide, is the only one kept in _maat.
                _maat = Sch("Grootte", 1, 1000, _wb.Maat, "px", v => wb.Maat = v, 200, kwadr: true);
                Sch("Hardheid", 0, 100, _wb.Hardheid, "%", v => wb.Hardheid = v);
                Sch("Dekking", 1, 100, _wb.Dekking, "%", v => wb.Dekking = v);
                Tekst("[ en ] maken het penseel kleiner en groter");
                break;
            case Gereedschap.Emmer:
                // The double slider value is truncated by the int cast, so 12.9 becomes 12.
                Sch("Tolerantie", 0, 255, _wb.Tolerantie, "", v => wb.Tolerantie = (int)v);
                Sch("Dekking", 1, 100, _wb.Dekking, "%", v => wb.Dekking = v);
                Vink("Aaneengesloten", _wb.Aaneengesloten, v => wb.Aaneengesloten = v);
                Vink("Alle lagen", _wb.AlleLagen, v => wb.AlleLagen = v);
                break;
            case Gereedschap.Toverstaf:
                Sch("Tolerantie", 0, 255, _wb.Tolerantie, "", v => wb.Tolerantie = (int)v);
                Vink("Aaneengesloten", _wb.Aaneengesloten, v => wb.Aaneengesloten = v);
                Vink("Alle lagen", _wb.AlleLagen, v => wb.AlleLagen = v);
                Tekst("Shift voegt toe, Alt haalt weg");
                break;
            case Gereedschap.Verloop:
                Tekst("Soort");
                var soort = new Keuzelijst();
                soort.Opties.AddRange(["Lineair", "Radiaal"]);
                // The index follows the order of Opties: 0 is Lineair and 1 is Radiaal.
                soort.Index = _wb.VerloopSoort;
                soort.Bounds = new Rectangle(x, (h - D(30)) / 2, D(130), D(30));
                soort.Veranderd += () => wb.VerloopSoort = soort.Index;
                Controls.Add(soort);
                x += soort.Width + D(20);
                Sch("Dekking", 1, 100, _wb.Dekking, "%", v => wb.Dekking = v);
                Tekst("Van voorgrond- naar achtergrondkleur; Shift houdt de hoek recht");
                break;
            case Gereedschap.Rechthoek or Gereedschap.Ovaal:
                Tekst("Shift voegt toe, Alt haalt weg; met Shift bij het begin wordt het een vierkant of cirkel");
                break;
            case Gereedschap.Lasso:
                Tekst("Sleep rond het gebied; Shift voegt toe, Alt haalt weg");
                break;
            case Gereedschap.Bijsnijden:
                // These buttons only raise events; the crop itself is carried out by whoever
                // handles them.
                Actie("Toepassen", accent: true, () => BijsnijdenToepassen?.Invoke());
                Actie("Annuleren", accent: false, () => BijsnijdenAnnuleren?.Invoke());
                x += D(12);
                Tekst("Sleep een kader; Enter snijdt bij, Escape annuleert");
                break;
            case Gereedschap.Verplaatsen:
                Tekst("Sleep de laag of de selectie; pijltjestoetsen schuiven 1 pixel, met Shift 10");
                break;
            case Gereedschap.Pipet:
                Tekst("Klik: voorgrondkleur, rechtermuisknop: achtergrondkleur");
                break;
            case Gereedschap.Tekst:
                Tekst("Klik in het beeld waar de tekst moet komen");
                break;
            case Gereedschap.Hand:
                Tekst("Sleep om te schuiven; met de spatiebalk kan dat ook vanuit elk ander gereedschap");
                break;
            case Gereedschap.Zoomen:
                Tekst("Klik om in te zoomen, met Alt of de rechtermuisknop om uit te zoomen");
                break;
        }
        ResumeLayout();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var rand = new Pen(Stijl.Rand);
        // Border lines along the bottom and top edges of the bar.
        e.Graphics.DrawLine(rand, 0, Height - 1, Width, Height - 1);
        e.Graphics.DrawLine(rand, 0, 0, Width, 0);
    }
}
