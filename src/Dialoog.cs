/*
 * Provides the program's base dialog and its message box. Subclass constructors call helper
 * methods that each add a grey heading and an input control to the Rooster flow panel, in call
 * order, and return the control so its value can be read later. OK closes the dialog only when the
 * overridable Controleer returns true, so subclasses validate there and report problems through
 * Fout. On Load the buttons are sized, Herschik fits the window around the panel and buttons, and
 * the window is then placed relative to its owner. Melding builds on the same base to ask one-,
 * two- or three-button questions and report which button was pressed.
 */

namespace Design;

/// <summary>Basis voor alle dialogen: een rooster met invoer, en twee knoppen onderaan.
/// Enter is OK, Escape is annuleren.</summary>
public class Dialoog : Form
{
    protected readonly FlowLayoutPanel Rooster;
    protected readonly Knop Ok;
    protected readonly Knop Annuleer;
    private readonly FlowLayoutPanel _knoppen;
    /// <summary>
    /// Converts the logical width to device pixels for the current DPI, taking 96 dpi as 100%: at
    /// 144 dpi the default 360 becomes 540.
    /// </summary>
    protected int Breed => Stijl.D(BreedLogisch);
    protected int BreedLogisch { get; set; } = 360;
    /// <summary>Zet het dialoogvenster naast de werkplek in plaats van er in het midden</summary>
    protected bool Opzij { get; set; }

    public Dialoog(string titel)
    {
        Text = titel;
        Font = Stijl.Letter(9.75f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        // Manual placement, because the Load handler positions the window itself.
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.Dpi;

        BackColor = Stijl.Achter;
        ForeColor = Stijl.Tekst;
        // KeyPreview lets the form's KeyDown see Enter and Escape before the focused control does.
        KeyPreview = true;

        Rooster = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Stijl.Achter };
        _knoppen = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, BackColor = Stijl.Achter };
        Ok = new Knop { Text = "OK", Accent = true };
        Annuleer = new Knop { Text = "Annuleren" };
        Rooster.Padding = new(Stijl.D(24), Stijl.D(20), Stijl.D(24), 0);

        _knoppen.Controls.Add(Annuleer);
        _knoppen.Controls.Add(Ok);
        Controls.Add(_knoppen);
        Controls.Add(Rooster);

        // Setting DialogResult on a modal form closes it, so a failed Controleer leaves the dialog
        // open with the input intact.
        Ok.Click += (_, _) => { if (Controleer()) DialogResult = DialogResult.OK; };
        Annuleer.Click += (_, _) => DialogResult = DialogResult.Cancel;

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; e.Handled = true; }
            else if (e.KeyCode == Keys.Enter && ActiveControl is not TextBox { Multiline: true })
            {
                // Multiline text boxes keep Enter for new lines. Everywhere else the key press is
                // suppressed so the focused control does not also act on it, and it is handed to
                // the OK button instead.
                e.SuppressKeyPress = true;
                Ok.KlikVanuitCode();
            }
        };

        Stijl.Titelbalk(this);
        Load += (_, _) =>
        {
            foreach (var k in new[] { Ok, Annuleer })
            {
                // Each button is at least 96 logical pixels wide, or wider if PassendeBreedte asks
                // for more, and 36 high.
                k.Size = new Size(Math.Max(Stijl.D(96), k.PassendeBreedte()), Stijl.D(36));
                k.Margin = new(Stijl.D(8), 0, 0, 0);
            }
            // Runs after the buttons are sized, because Herschik reads the buttons panel's
            // preferred size.
            Herschik();
            // Een dialoog komt midden op zijn eigenaar te staan, zonder eigenaar midden op het scherm.
            if (Owner != null) CenterToParent(); else CenterToScreen();
            // Op de proefbank ergens buiten beeld.
            if (Program.Proef) Location = new(-4000, 0);
            // Of, bij een venster dat in de weg staat, zo dicht bij het werk als het beeld toelaat.
            else if (Opzij && Owner != null)
            {
                var ruimte = Screen.FromControl(Owner).WorkingArea;
                // Right edge sits 16 px inside the owner's right edge, but never past the screen's
                // working area. For example, with the owner's right edge at 1900, a width of 400
                // and a screen edge at 1920, x is min(1484, 1520) = 1484.
                var x = Math.Min(Owner.Right - Width - D(16), ruimte.Right - Width);
                // The inner Math.Max keeps Clamp's upper bound from falling below its lower bound
                // when the dialog is taller than the working area.
                var y = Math.Clamp(Owner.Top + D(110), ruimte.Top, Math.Max(ruimte.Top, ruimte.Bottom - Height));
                Location = new(Math.Max(ruimte.Left, x), y);
            }
        };
    }

    /// <summary>
    /// Accepts everything by default. Overrides validate the fields and fill the result properties
    /// before returning true.
    /// </summary>
    protected virtual bool Controleer() => true;


    protected int D(int v) => Stijl.D(v);

    /// <summary>
    /// Window width is the larger of the panel's preferred width and Breed plus a 24 px margin on
    /// each side. The buttons go 8 px below the panel, right-aligned with a 24 px margin; for
    /// example, pr.Width 400 with Breed 360 gives a width of max(400, 408) = 408.
    /// </summary>
    protected void Herschik()
    {
        var marge = D(24);
        Rooster.Location = Point.Empty;
        var pr = Rooster.PreferredSize;
        var pk = _knoppen.PreferredSize;
        // Het venster blijft even breed als de vulling, zodat de knoppen rechts kunnen staan.
        var breed = Math.Max(pr.Width, Breed + 2 * marge);
        ClientSize = new(breed, pr.Height + D(8) + pk.Height + marge);
        _knoppen.Location = new(breed - marge - pk.Width, pr.Height + D(8));
    }

    /// <summary>
    /// Grey heading label. The onder parameter is the gap below it, in logical pixels.
    /// </summary>
    protected Label Kop(string tekst, int onder = 6) => new()
    {
        Text = tekst,
        AutoSize = true,
        ForeColor = Stijl.Sub,
        Font = Stijl.Letter(9f),
        Margin = new(0, 0, 0, D(onder))
    };

    /// <summary>Losse regel in grijze letters, bijvoorbeeld om iets uit te leggen</summary>
    protected void Tekst(string tekst, bool sub = false)
    {
        var label = new Label
        {
            Text = tekst,
            AutoSize = true,
            MaximumSize = new Size(Breed, 0),
            ForeColor = sub ? Stijl.Sub : Stijl.Tekst,
            Font = Stijl.Letter(sub ? 9f : 9.75f),
            Margin = new(0, 0, 0, D(16))
        };
        // Mono reports a wrapped AutoSize label's preferred size as one unwrapped line, which made
        // the dialog too short for it; the label's own measure at width Breed is what Windows gives.
        label.MinimumSize = new Size(Breed, label.GetPreferredSize(new Size(Breed, 0)).Height);
        Rooster.Controls.Add(label);
    }

    /// <summary>Een kop met daaronder een invoerveld. Geeft het invoerveld terug.</summary>
    protected TextBox Invoer(string label, string waarde = "", string eenheid = "", int? breed = null)
    {
        Rooster.Controls.Add(Kop(label));
        // An explicit width is used as given, without DPI scaling, whereas the default Breed is
        // already scaled.
        var veld = new Veld(10f) { Size = new((int?)breed ?? Breed, D(36)), Margin = new(0, 0, 0, D(16)), Eenheid = eenheid };
        veld.Invoer.Text = waarde;
        Rooster.Controls.Add(veld);
        return veld.Invoer;
    }

    /// <summary>Twee invoervelden naast elkaar, elk met een kop erboven. Geeft beide
    /// invoervelden terug.</summary>
    protected (TextBox, TextBox) Paar(string labelEen, string waardeEen, string labelTwee,
        string waardeTwee, string eenheid)
    {
        var marge = D(16);
        // Splits the width into two fields with a 16 px gap: Breed 360 gives (360 - 16) / 2 = 172
        // each, with the second field starting at 188.
        var breedte = (Breed - marge) / 2;
        var hoogte = D(36);

        var koppen = new Panel { Size = new(Breed, D(22)), BackColor = Stijl.Achter, Margin = Padding.Empty };
        koppen.Controls.Add(new Label
        {
            Text = labelEen, AutoSize = true, ForeColor = Stijl.Sub,
            Font = Stijl.Letter(9f), Location = Point.Empty
        });
        koppen.Controls.Add(new Label
        {
            Text = labelTwee, AutoSize = true, ForeColor = Stijl.Sub,
            Font = Stijl.Letter(9f), Location = new(breedte + marge, 0)
        });

        var velden = new Panel { Size = new(Breed, hoogte), BackColor = Stijl.Achter, Margin = new(0, 0, 0, D(16)) };
        var een = new Veld(10f) { Bounds = new(0, 0, breedte, hoogte), Eenheid = eenheid };
        var twee = new Veld(10f) { Bounds = new(breedte + marge, 0, breedte, hoogte), Eenheid = eenheid };
        een.Invoer.Text = waardeEen;
        twee.Invoer.Text = waardeTwee;
        velden.Controls.Add(een);
        velden.Controls.Add(twee);

        Rooster.Controls.Add(koppen);
        Rooster.Controls.Add(velden);
        return (een.Invoer, twee.Invoer);
    }

    protected Keuzelijst Keuze(string label, IEnumerable<string> opties, int index = 0)
    {
        Rooster.Controls.Add(Kop(label));
        var kl = new Keuzelijst { Size = new(Breed, D(36)), Margin = new(0, 0, 0, D(16)) };
        kl.Opties.AddRange(opties);
        kl.Index = index;
        Rooster.Controls.Add(kl);
        return kl;
    }

    protected Schuif Regelaar(string label, double min, double max, double waarde,
        int decimalen = 0, string eenheid = "")
    {
        Rooster.Controls.Add(Kop(label, 2));
        var s = new Schuif
        {
            Min = min,
            Max = max,
            Decimalen = decimalen,
            Eenheid = eenheid,
            GetalBreedte = 72,
            Size = new(Breed, D(34)),
            Margin = new(0, 0, 0, D(12))
        };
        s.Waarde = waarde;
        Rooster.Controls.Add(s);
        return s;
    }

    protected Vinkje Vink(string tekst, bool aan)
    {
        var v = new Vinkje { Text = tekst, Size = new(Breed, D(28)), Margin = new(0, 0, 0, D(12)) };
        v.Aan = aan;
        Rooster.Controls.Add(v);
        return v;
    }

    /// <summary>Controleert of het veld een geheel getal is binnen de grenzen</summary>
    protected static bool Getal(TextBox t, out int waarde, int min = 1, int max = 30000) =>
        int.TryParse(t.Text.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out waarde) && waarde >= min && waarde <= max;

    /// <summary>
    /// Shows the message modally, then puts focus back on the offending field.
    /// </summary>
    protected void Fout(Control veld, string melding)
    {
        Melding.Toon(this, melding, "Controleer de invoer");
        veld.Focus();
    }
}

/// <summary>Een eigen meldingsvenster, met de look van het programma. Gekozen keuze na afloop.</summary>
public sealed class Melding : Dialoog
{
    /// <summary>
    /// Stays -1 when no button was clicked, for example when the window is closed with the
    /// title-bar cross.
    /// </summary>
    public int Gekozen { get; private set; } = -1;

    private Melding(string titel, string tekst, string[] knoppen) : base(titel)
    {
        Tekst(tekst);
        // The first label goes on OK and the last on Annuleer. With a single label, Annuleer is
        // hidden.
        Ok.Text = knoppen[0];
        if (knoppen.Length == 1) Annuleer.Visible = false;
        else Annuleer.Text = knoppen[^1];

        Ok.Click += (_, _) => Gekozen = 0;
        // Annuleer reports the last index: 1 with two buttons, 2 with three.
        Annuleer.Click += (_, _) => Gekozen = knoppen.Length - 1;
        // Labels between the first and the last appear only when there are exactly three.
        if (knoppen.Length == 3)
        {
            var midden = new Knop { Text = knoppen[1] };
            midden.Click += (_, _) =>
            {
                Gekozen = 1;
                // Any DialogResult closes the modal form, and Gekozen = 1 tells the caller which
                // button it was.
                DialogResult = DialogResult.No;
            };
            Load += (_, _) =>
            {
                midden.Size = new(Math.Max(D(96), midden.PassendeBreedte()), D(36));
                midden.Margin = new(D(8), 0, 0, 0);
                // The base Load handler was registered first and has already run. So the middle
                // button is inserted at index 1, between Annuleer and OK, and Herschik fits the
                // window again.
                Ok.Parent!.Controls.Add(midden);
                Ok.Parent.Controls.SetChildIndex(midden, 1);
                Herschik();
            };
        }
    }

    public static void Toon(IWin32Window eigenaar, string tekst, string titel = "Design")
    {
        using var m = new Melding(titel, tekst, ["OK"]);
        m.ShowDialog(eigenaar);
    }

    public static int Vraag(IWin32Window eigenaar, string tekst, string titel, params string[] knoppen)
    {
        using var m = new Melding(titel, tekst, knoppen);
        m.ShowDialog(eigenaar);
        // Sluit je het met het kruisje, dan telt dat als annuleren.
        return m.Gekozen < 0 ? knoppen.Length - 1 : m.Gekozen;
    }
}
