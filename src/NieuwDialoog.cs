/*
 * Collects the pixel size and fill for a new image. Choosing a preset copies its size into the
 * width and height fields, which stay editable. Controleer checks both values and the total pixel
 * count before setting Breedte and Hoogte, and Vulling is the index of the chosen fill: 0 white, 1
 * black, 2 background colour, 3 transparent.
 */
namespace Design;

/// <summary>Nieuw beeld: breedte en hoogte in pixels, gevuld met wit, zwart, de
/// achtergrondkleur of doorzichtig.</summary>
public sealed class NieuwDialoog : Dialoog
{
    public int Breedte { get; private set; }
    public int Hoogte { get; private set; }
    public int Vulling => _vul.Index;
    private readonly TextBox _b, _h;
    private readonly Keuzelijst _vul;

    /// <summary>
    /// Entry 0 has size 0 x 0, so choosing it leaves the fields as they are.
    /// </summary>
    private static readonly (string Naam, int B, int H)[] Maten =
    [
        ("Eigen maat", 0, 0),
        ("Full HD (1920 x 1080)", 1920, 1080),
        ("HD (1280 x 720)", 1280, 720),
        ("4K (3840 x 2160)", 3840, 2160),
        ("Vierkant (1080 x 1080)", 1080, 1080),
        ("Staand bericht (1080 x 1350)", 1080, 1350),
        ("Verhaal (1080 x 1920)", 1080, 1920),
        ("A4 op 300 dpi (2480 x 3508)", 2480, 3508),
        ("A4 op 150 dpi (1240 x 1754)", 1240, 1754),
        ("Pictogram (512 x 512)", 512, 512),
        ("Webbanner (728 x 90)", 728, 90)
    ];

    public NieuwDialoog(int b, int h) : base("Nieuw beeld")
    {
        var voorinst = Keuze("Voorinstelling", Maten.Select(m => m.Naam));
        (_b, _h) = Paar("Breedte", b.ToString(), "Hoogte", h.ToString(), "px");
        _vul = Keuze("Achtergrond", new[] { "Wit", "Zwart", "Achtergrondkleur", "Doorzichtig" });
        voorinst.Veranderd += () =>
        {
            var m = Maten[voorinst.Index];
            if (m.B > 0) { _b.Text = m.B.ToString(); _h.Text = m.H.ToString(); }
        };
        Ok.Text = "Maken";
    }

    protected override bool Controleer()
    {
        if (!Getal(_b, out var b)) { Fout(_b, "Vul een breedte in tussen 1 en 30000 pixels."); return false; }
        if (!Getal(_h, out var h)) { Fout(_h, "Vul een hoogte in tussen 1 en 30000 pixels."); return false; }
        // Multiplies as long. 20000 x 20000 = 400,000,000 passes exactly, while 20000 x 20001 is
        // rejected.
        if ((long)b * h > 400_000_000) { Fout(_b, "Dat beeld is te groot (meer dan 400 megapixel)."); return false; }
        Breedte = b; Hoogte = h;
        return true;
    }
}
