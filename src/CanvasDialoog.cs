/*
 * Asks for a new canvas size and where the current image sits in it. The anchor is an index from 0
 * to 8 in a 3 by 3 grid of buttons, read row by row: 0 is top left, 4 the centre, 8 bottom right.
 * Clicking a button stores its index and highlights only that button.
 */
namespace Design;

/// <summary>Canvasgrootte met een rasterkeuze voor waar het oude beeld komt te staan.</summary>
public sealed class CanvasDialoog : Dialoog
{
    public int Breedte { get; private set; }
    public int Hoogte { get; private set; }
    public int Anker => _anker;
    private readonly TextBox _b, _h;
    private int _anker = 4; // midden

    public CanvasDialoog(int b, int h) : base("Canvasgrootte")
    {
        Tekst($"Nu {b} x {h} pixels. Nieuwe ruimte wordt doorzichtig.", sub: true);
        (_b, _h) = Paar("Breedte", b.ToString(), "Hoogte", h.ToString(), "px");

        Rooster.Controls.Add(Kop("Plek van het huidige beeld"));
        var raster = new Panel { Size = new(D(116), D(116)), BackColor = Stijl.Achter, Margin = new(0, 0, 0, D(16)) };
        var knoppen = new List<Knop>();
        for (var i = 0; i < 9; i++)
        {
            // Copies the loop variable so each click handler keeps its own index.
            var idx = i;
            // Cells are 40 px apart with 36 px buttons, leaving a 4 px gap. Index 5 lands in
            // column 2, row 1.
            var k = new Knop { Bounds = new(i % 3 * D(40), i / 3 * D(40), D(36), D(36)) };
            k.Click += (_, _) =>
            {
                _anker = idx;
                foreach (var kk in knoppen) kk.Accent = knoppen.IndexOf(kk) == _anker;
                raster.Invalidate(true);
            };
            knoppen.Add(k);
            raster.Controls.Add(k);
        }
        knoppen[4].Accent = true;
        Rooster.Controls.Add(raster);
    }

    protected override bool Controleer()
    {
        if (!Getal(_b, out var b)) { Fout(_b, "Vul een breedte in tussen 1 en 30000 pixels."); return false; }
        if (!Getal(_h, out var h)) { Fout(_h, "Vul een hoogte in tussen 1 en 30000 pixels."); return false; }
        Breedte = b;
        Hoogte = h;
        return true;
    }
}
