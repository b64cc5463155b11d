/*
 * TekstInfo holds a placed text's content, style and anchor. Laag holds one layer's bitmap
 * together with visibility, opacity, blend mode and effects. Copies share their bitmap
 * copy-on-write: Kopie marks both layers shared, and Bewerkbaar copies before the first edit.
 * Content past the canvas sits in Buiten at an offset; Geheel merges it with Beeld into one
 * bitmap, and ZetGeheel splits such a bitmap back. Pixel edits through Bewerkbaar or Vervang drop
 * Tekst because the letters are then part of the pixels.
 */

namespace Design;

/// <summary>Een tekst op het beeld, met zijn stijl en positie.</summary>
/// <param name="X">Waar het ophangpunt ligt, horizontaal gezien.</param>
/// <param name="Y">Waar het ophangpunt ligt, verticaal gezien.</param>
/// <param name="Kleur">AARRGGBB, met alfa.</param>
/// <param name="Vet">Vetgedrukt letterbeeld.</param>
/// <param name="Cursief">Schuingedrukt letterbeeld.</param>
/// <param name="Uitlijning">Links, midden of rechts (0, 1, 2).</param>
public sealed record TekstInfo(string Inhoud, string Lettertype, float Maat, bool Vet, bool Cursief,
    int Uitlijning, uint Kleur, float X, float Y);

/// <summary>Eén laag in het werk — een zichtbaarheidsknop, een dekking en een vermenging.</summary>
/// <param name="beeld">De afbeelding van deze laag.</param>
/// <param name="naam">De naam op het palet.</param>
public sealed class Laag(SkiaSharp.SKBitmap beeld, string naam)
{
    /// <summary>De vermengingen die het palet aanbiedt.</summary>
    public static readonly (string Naam, SkiaSharp.SKBlendMode Mode)[] Modi =
    [
        ("Normaal", SkiaSharp.SKBlendMode.SrcOver), ("Donkerder", SkiaSharp.SKBlendMode.Darken), ("Vermenigvuldigen", SkiaSharp.SKBlendMode.Multiply),
        ("Kleur doordrukken", SkiaSharp.SKBlendMode.ColorBurn), ("Lichter", SkiaSharp.SKBlendMode.Lighten), ("Bleken", SkiaSharp.SKBlendMode.Screen),
        ("Kleur tegenhouden", SkiaSharp.SKBlendMode.ColorDodge), ("Bedekken", SkiaSharp.SKBlendMode.Overlay), ("Zacht licht", SkiaSharp.SKBlendMode.SoftLight),
        ("Fel licht", SkiaSharp.SKBlendMode.HardLight), ("Verschil", SkiaSharp.SKBlendMode.Difference), ("Uitsluiting", SkiaSharp.SKBlendMode.Exclusion),
        ("Kleurtoon", SkiaSharp.SKBlendMode.Hue), ("Verzadiging", SkiaSharp.SKBlendMode.Saturation), ("Kleur", SkiaSharp.SKBlendMode.Color),
        ("Lichtsterkte", SkiaSharp.SKBlendMode.Luminosity),
    ];

    public string Naam = naam;
    public bool Zichtbaar = true;
    /// <summary>
    /// 1 is full opacity; SrcOver matches the first entry of Modi, "Normaal".
    /// </summary>
    public float Dekking = 1;
    public SkiaSharp.SKBlendMode Modus = SkiaSharp.SKBlendMode.SrcOver;
    public SkiaSharp.SKBitmap Beeld = beeld;
    /// <summary>De tekst op deze laag, als die er een is — anders zou hij bij het omspannen stom platgebrand worden.</summary>
    public TekstInfo? Tekst;

    /// <summary>Het beeld om te bewerken; een gedeeld beeld wordt eerst gekopieerd.</summary>
    public SkiaSharp.SKBitmap Bewerkbaar()
    {
        // Only this layer takes the copy. The other holder keeps its flag and makes its own copy
        // when it edits.
        if (Gedeeld) { Beeld = Beeld.Copy(); Gedeeld = false; }
        // Wie zelf aanraakt, heeft de vaste letters gewoon in het beeld staan — dan weg met de instelling erbij.
        Tekst = null;
        return Beeld;
    }

    /// <summary>Hetzelfde, voor een nieuw geschreven beeld — ook dan is de vrijheid weer terug.</summary>
    public void Vervang(SkiaSharp.SKBitmap nieuw) { Beeld = nieuw; Gedeeld = false; Tekst = null; }

    /// <summary>De effecten van deze laag, als die er zijn.</summary>
    public Effecten? Effecten;
    /// <summary>De hele inhoud van de laag als die buiten het doek uitsteekt; het deel binnen het doek staat ook in <see cref="Beeld"/>.</summary>
    public SkiaSharp.SKBitmap? Buiten;
    /// <summary>
    /// Canvas coordinates of Buiten's top-left corner; they can be negative.
    /// </summary>
    public int BuitenX, BuitenY;
    /// <summary>Zolang een afbeelding nog aan deze laag gedeeld is, wordt hij bij het aanraken eerst gekopieerd.</summary>
    internal bool Gedeeld;

    /// <summary>Een kopie die het beeld deelt; wie een van beide bewerkt, kopieert het beeld eerst.</summary>
    public Laag Kopie(string? naam = null)
    {
        // Het beeld wordt GEDEELD, niet gekopieerd — anders kwam er elke keer dat er aan een laag gewerkt werd
        // een vol stuk geheugen bij.
        Gedeeld = true;
        // The new layer starts with the same Tekst, so it can still be re-edited as text until
        // either layer's pixels change.
        return new Laag(Beeld, naam ?? Naam) { Zichtbaar = Zichtbaar, Dekking = Dekking, Modus = Modus, Effecten = Effecten, Buiten = Buiten, BuitenX = BuitenX, BuitenY = BuitenY, Tekst = Tekst, Gedeeld = true };
    }

    /// <summary>De omvang van de hele laag, ook het buiten-deel — dat kan buiten het doek uitsteken.</summary>
    public SkiaSharp.SKRectI Omvang => Buiten is null
        ? new SkiaSharp.SKRectI(0, 0, Beeld.Width, Beeld.Height)
        : SkiaSharp.SKRectI.Union(new SkiaSharp.SKRectI(0, 0, Beeld.Width, Beeld.Height), new SkiaSharp.SKRectI(BuitenX, BuitenY, BuitenX + Buiten.Width, BuitenY + Buiten.Height));

    /// <summary>De hele laag als één rechthoekige afbeelding, met de linkerbovenhoek ervan in <paramref name="oorsprong"/>.</summary>
    public SkiaSharp.SKBitmap Geheel(out SkiaSharp.SKPointI oorsprong)
    {
        // With nothing outside the canvas, Beeld itself is returned at origin (0,0), not a fresh
        // bitmap.
        if (Buiten is null) { oorsprong = default; return Beeld; }
        // Example: Beeld 100×100 and Buiten 50×50 at (-20,10) give bounds (-20,0)–(100,100), so
        // the origin is (-20,0) and the bitmap is 120×100.
        SkiaSharp.SKRectI o = Omvang; oorsprong = new SkiaSharp.SKPointI(o.Left, o.Top);
        SkiaSharp.SKBitmap geheel = Document.NieuwBeeld(o.Width, o.Height);
        using SkiaSharp.SKCanvas c = new(geheel);
        // Buiten goes down first, shifted into the merged bitmap. In the example it lands at
        // (0,10).
        c.DrawBitmap(Buiten, BuitenX - o.Left, BuitenY - o.Top);
        using SkiaSharp.SKPaint p = new() { BlendMode = SkiaSharp.SKBlendMode.Src };
        // Src makes Beeld's pixels, transparent ones included, replace Buiten inside the canvas
        // area, so Beeld wins where both exist. In the example Beeld lands at (20,0).
        c.DrawBitmap(Beeld, -o.Left, -o.Top, p);
        return geheel;
    }

    /// <summary>Zet een beeld terug zoals <see cref="Geheel"/> het leverde.</summary>
    public void ZetGeheel(SkiaSharp.SKBitmap geheel, int x, int y, int b, int h, TekstInfo? tekst = null)
    {
        // The canvas-sized result, b×h. x and y place geheel's top-left corner on the canvas, as
        // the origin from Geheel does.
        SkiaSharp.SKBitmap oppervlak = Document.NieuwBeeld(b, h);
        using (SkiaSharp.SKCanvas c = new(oppervlak)) c.DrawBitmap(geheel, x, y);
        // Content bounds of geheel, moved into canvas coordinates.
        SkiaSharp.SKRectI omv = Doek.Inhoud(geheel); omv.Offset(x, y);
        Buiten = null; BuitenX = BuitenY = 0;
        // Buiten is kept only when the content crosses the canvas edge; empty content or content
        // fully inside leaves it cleared.
        if (!omv.IsEmpty && (omv.Left < 0 || omv.Top < 0 || omv.Right > b || omv.Bottom > h))
        {
            SkiaSharp.SKBitmap d = Document.NieuwBeeld(omv.Width, omv.Height);
            using SkiaSharp.SKCanvas c = new(d);
            // Stores only the content rectangle, not all of geheel, with BuitenX and BuitenY at
            // its canvas position.
            c.DrawBitmap(geheel, x - omv.Left, y - omv.Top);
            Buiten = d; BuitenX = omv.Left; BuitenY = omv.Top;
        }
        // The new surface belongs to this layer alone, and Tekst becomes the given text or null.
        Beeld = oppervlak; Gedeeld = false; Tekst = tekst;
    }
}
