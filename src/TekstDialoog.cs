/*
 * Lets the user type text and choose font, size, bold, italic, alignment and colour, and raises
 * Veranderd on every edit so the caller can preview the result before confirming. Each style
 * change goes through ToonStijl, which recolours and realigns the text box. Once the box has a
 * window handle, ToonStijl also rebuilds a GDI font through ZetLetter; the dialog owns that font
 * handle and frees it when it is replaced or on Dispose. Info packs the choices and the caller's
 * position into a TekstInfo, and Vul loads one back for editing. Controleer rejects empty text and
 * stores font and size for the next dialog.
 */
namespace Design;

/// <summary>Het tekstvenster: kies het letter, de maat, de uitlijning en de kleur.</summary>
public sealed class TekstDialoog : Dialoog
{
    /// <summary>
    /// These statics are shared by every instance: the constructor reads them, and only a
    /// successful Controleer writes them.
    /// </summary>
    public static string LaatsteFont = "Segoe UI";
    public static double LaatsteMaat = 48;
    private readonly TextBox _tekst;
    private readonly Lettertypekeuze _font;
    private readonly Schuif _maat;
    private readonly Vinkje _vet;
    private readonly Vinkje _cursief;
    private readonly Keuzelijst _uitlijning;
    private readonly Kleurvak _kleur;
    private readonly Veld _vak;
    /// <summary>
    /// GDI font currently set on the text box. It is zero until the first ZetLetter and is deleted
    /// when replaced or on Dispose.
    /// </summary>
    private IntPtr _letter;
    /// <summary>
    /// Font, bold, italic and pixel height last applied, so ToonStijl can skip rebuilding the font
    /// when only colour or alignment changed.
    /// </summary>
    private (string, bool, bool, int) _getoond;

    public string Inhoud => _tekst.Text;
    public string Lettertype => _font.Naam;
    public float Maat => (float)_maat.Waarde;
    public bool Vet => _vet.Aan;
    public bool Cursief => _cursief.Aan;
    public int Uitlijning => _uitlijning.Index;
    public SkiaSharp.SKColor Kleur => _kleur.Kleur;

    /// <summary>Iets wat wordt getypt of veranderd, nog vóór er op OK wordt gedrukt.</summary>
    public event Action? Veranderd;

    public void ZetTekst(string t) => _tekst.Text = t;

    /// <summary>Opent de lettertypevensters naast dit venster — om keuzes erbij te toetsen.</summary>
    public LettertypePaneel ProefLettertypen() => _font.Open();

    /// <summary>De tekst zoals het venster zelf bedoelt; de positie zit nog bij de aanroeper.</summary>
    public TekstInfo Info(float x, float y) =>
        new(Inhoud, Lettertype, Maat, Vet, Cursief, Uitlijning, (uint)Kleur.WithAlpha(255), x, y);

    /// <summary>Zet een bestaande tekst in het venster, zodat hij opnieuw aangepast kan worden.</summary>
    public void Vul(TekstInfo t)
    {
        _tekst.Text = t.Inhoud;
        _font.Naam = t.Lettertype;
        _maat.Waarde = t.Maat;
        _uitlijning.Index = t.Uitlijning;
        _vet.Aan = t.Vet;
        _cursief.Aan = t.Cursief;
        _kleur.Kleur = new SkiaSharp.SKColor(t.Kleur).WithAlpha(255);
        // Nothing here reacts to setting the colour from code, so ToonStijl is called to show the
        // loaded colour, font and alignment.
        ToonStijl();
        Ok.Text = "Toepassen";
        // This runs in addition to the constructor's Focus handler, so the box gets focus with all
        // text selected and typing replaces it.
        Shown += (_, _) => _tekst.SelectAll();
    }

    /// <summary>
    /// default(SKColor) is zero, which becomes black; any other colour is made fully opaque.
    /// </summary>
    public TekstDialoog(SkiaSharp.SKColor kleur = default)
        : base("Tekst")
    {
        BreedLogisch = 400;
        Opzij = true;
        Rooster.Controls.Add(Kop("Tekst", 6));
        Veld vak = new(11) { Size = new Size(Breed, D(128)), Margin = new Padding(0, 0, 0, D(16)) };
        _vak = vak;
        // AcceptsReturn makes Enter insert a line break instead of pressing the dialog's default
        // button.
        vak.Invoer.Multiline = true;
        vak.Invoer.AcceptsReturn = true;
        vak.Invoer.Height = D(112);
        Rooster.Controls.Add(vak);
        _tekst = vak.Invoer;
        // Het lettertype kan pas op het tekstvak gezet worden zodra het een handle heeft.
        _tekst.HandleCreated += (_, _) => ZetLetter();
        // Het tekstvak volgt de maat van het gekleurde blok.
        vak.Layout += (_, _) =>
        {
            // Insets of 12 left and right and 8 top and bottom, hence the 24 and 16 subtracted
            // from the size.
            _tekst.Location = new Point(D(12), D(8));
            _tekst.Size = new Size(vak.Width - D(24), vak.Height - D(16));
        };

        Rooster.Controls.Add(Kop("Lettertype", 6));
        // The font picker gets the typed text on demand through Voorbeeld, not as a copy taken
        // now.
        _font = new Lettertypekeuze { Naam = LaatsteFont, Voorbeeld = () => Inhoud, Size = new Size(Breed, D(36)), Margin = new Padding(0, 0, 0, D(16)) };
        Rooster.Controls.Add(_font);
        // Range 4 to 1000 px, starting from the size confirmed last time.
        _maat = Regelaar("Grootte", 4, 1000, LaatsteMaat, 0, "px");
        _maat.Kwadratisch = true;
        // Indices 0, 1 and 2 match TekstInfo.Uitlijning and the switch in ToonStijl.
        _uitlijning = Keuze("Uitlijning", new[] { "Links", "Midden", "Rechts" }, 0);
        _vet = Vink("Vet", false);
        _cursief = Vink("Cursief", false);

        Rooster.Controls.Add(Kop("Kleur", 6));
        _kleur = new Kleurvak { Kleur = kleur == default ? SkiaSharp.SKColors.Black : kleur.WithAlpha(255), Size = new Size(D(72), D(32)), Margin = new Padding(0, 0, 0, D(16)) };
        _kleur.Click += (_, _) =>
        {
            using KleurDialoog kv = new(_kleur.Kleur, "Tekstkleur");
            if (kv.ShowDialog(this) == DialogResult.OK)
            {
                // Alpha is dropped because Info and Vul also treat the text colour as opaque.
                _kleur.Kleur = kv.Kleur.WithAlpha(255);
                ToonStijl();
                Veranderd?.Invoke();
            }
        };
        Rooster.Controls.Add(_kleur);
        Tekst("Sleep op het beeld om de tekst te verplaatsen.", true);

        // Caption for new text; Vul replaces it with "Toepassen" when editing existing text.
        Ok.Text = "Plaatsen";
        Shown += (_, _) => _tekst.Focus();

        // Typing changes no style, so it only raises Veranderd and skips ToonStijl.
        _tekst.TextChanged += (_, _) => Veranderd?.Invoke();
        void Stijlkeuze() { ToonStijl(); Veranderd?.Invoke(); }
        _font.Veranderd += Stijlkeuze;
        _maat.Veranderd += Stijlkeuze;
        _uitlijning.Veranderd += Stijlkeuze;
        _vet.Veranderd += Stijlkeuze;
        _cursief.Veranderd += Stijlkeuze;

        // At this point the box has no handle yet, so only colours and alignment are applied; the
        // font follows from HandleCreated.
        ToonStijl();
    }

    private void ToonStijl()
    {
        System.Drawing.Color ink = System.Drawing.Color.FromArgb(Kleur.Red, Kleur.Green, Kleur.Blue);
        // The usual field background is kept if the ink reaches a contrast of at least 3:1 against
        // it; otherwise Stijl.Tekst is used. For example, ink equal to Stijl.Veld scores 1 and
        // forces the swap.
        System.Drawing.Color veld = Contrast(ink, Stijl.Veld) >= 3 ? Stijl.Veld : Stijl.Tekst;
        // Compared first so the block is repainted only when its fill actually changes.
        if (_vak.Vulling != veld) { _vak.Vulling = veld; _vak.Invalidate(); }
        _tekst.BackColor = veld;
        _tekst.ForeColor = ink;
        HorizontalAlignment stand = Uitlijning switch { 1 => HorizontalAlignment.Center, 2 => HorizontalAlignment.Right, _ => HorizontalAlignment.Left };
        if (_tekst.TextAlign != stand) _tekst.TextAlign = stand;
        // The font is rebuilt only with a live handle and only when name, weight, slant or shown
        // size differ.
        if (_tekst.IsHandleCreated && _getoond != Gevraagd()) ZetLetter();
    }

    /// <summary>
    /// Only the preview size is clamped, while Maat itself is untouched. For example, a chosen 48
    /// px becomes D(32), and 8 px becomes D(14).
    /// </summary>
    private (string, bool, bool, int) Gevraagd() =>
        (Lettertype, Vet, Cursief, D((int)Math.Clamp(Maat, 14, 32)));

    /// <summary>Zet het gekozen lettertype en de stijl op het grote tekstvak, met een maat tussen 14 en 32.</summary>
    private void ZetLetter()
    {
        // Recorded first so the next ToonStijl sees this request as already shown.
        _getoond = Gevraagd();
        IntPtr oud = _letter;
        // A negative height asks GDI for that character height rather than the cell height. Weight
        // 700 is bold and 400 is regular.
        _letter = CreateFont(-_getoond.Item4, 0, 0, 0, Vet ? 700 : 400, Cursief ? 1 : 0, 0, 0, 1, 0, 0, 5, 0, Lettertypen.WindowsNaam(Lettertype));
        // WM_SETFONT with lParam 1 makes the box redraw with the new font.
        SendMessage(_tekst.Handle, 0x30 /* WM_SETFONT */, _letter, (IntPtr)1);
        // The old font is deleted only after the box holds the new one, so the control is never
        // left pointing at a freed handle.
        if (oud != IntPtr.Zero) DeleteObject(oud);
        _tekst.Invalidate();
    }

    [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "CreateFontW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr CreateFont(int h, int b, int hoek, int stand, int dikte, int cursief, int streep, int door, int tekenset, int uit, int knip, int kwaliteit, int soort, string naam);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr h);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr h);
    [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "GetTextFaceW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetTextFace(IntPtr dc, int n, System.Text.StringBuilder naam);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern IntPtr SendMessage(IntPtr h, int bericht, IntPtr w, IntPtr l);

    /// <summary>Het contrast tussen twee kleuren, volgens de WCAG-formule: 1 is geen verschil, 21 het grootst mogelijke.</summary>
    private static double Contrast(System.Drawing.Color a, System.Drawing.Color b)
    {
        double L(System.Drawing.Color e)
        {
            // Converts an sRGB channel to linear light before weighting.
            double K(byte v) { double k = v / 255.0; return k <= 0.04045 ? k / 12.92 : Math.Pow((k + 0.055) / 1.055, 2.4); }
            return 0.2126 * K(e.R) + 0.7152 * K(e.G) + 0.0722 * K(e.B);
        }
        double x = L(a), y = L(b);
        // Relative luminance plus 0.05 on both sides. Black against white gives (1 + 0.05) / (0 +
        // 0.05) = 21, and equal colours give 1.
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    protected override void Dispose(bool disposing)
    {
        // Base disposal runs first so the text box is gone before its font is deleted. Zeroing
        // afterwards stops a second Dispose from deleting it again.
        base.Dispose(disposing);
        if (_letter != IntPtr.Zero) DeleteObject(_letter);
        _letter = IntPtr.Zero;
    }

    /// <summary>Vult de stijl vanuit code in, voor een geautomatiseerde proef.</summary>
    public void ProefStijl(string letter, double maat, bool vet, int uitlijning)
    {
        _font.Naam = letter;
        _maat.Waarde = maat;
        _vet.Aan = vet;
        _uitlijning.Index = uitlijning;
    }

    /// <summary>Bevestigt het venster, net alsof er OK was ingedrukt.</summary>
    public void ProefOk() => Ok.KlikVanuitCode();

    /// <summary>De naam van het lettertype dat Windows in het grote tekstvak gebruikt — waarmee een proef kan controleren dat het lettertype ook echt aankomt.</summary>
    public string ProefTypvak()
    {
        using Graphics g = _tekst.CreateGraphics();
        IntPtr dc = g.GetHdc();
        try
        {
            // Selects the box's own font, obtained by WM_GETFONT, into the device context so
            // GetTextFace reports the face Windows actually resolved.
            IntPtr oud = SelectObject(dc, SendMessage(_tekst.Handle, 0x31 /* WM_GETFONT */, IntPtr.Zero, IntPtr.Zero));
            System.Text.StringBuilder naam = new(64);
            GetTextFace(dc, 64, naam);
            // The previous object is restored before the context is released in finally.
            SelectObject(dc, oud);
            return naam.ToString();
        }
        finally { g.ReleaseHdc(dc); }
    }

    protected override bool Controleer()
    {
        // Whitespace-only text counts as empty.
        if (Inhoud.Trim() == "") { Fout(_tekst, "Typ eerst de tekst."); return false; }
        // Defaults are updated only after validation, so a rejected or cancelled dialog leaves
        // them unchanged.
        LaatsteFont = Lettertype;
        LaatsteMaat = _maat.Waarde;
        return true;
    }
}
