/*
 * Turns a text description into pixels: the font is looked up from family, bold and italic, the
 * content is split into lines, and each line is measured and drawn onto a transparent bitmap that
 * is then placed on a layer. Vak and Teken share the font and the line splitting, so the measured
 * box and the drawn pixels agree, and Naam gives a short one-line label for the text.
 */
using SkiaSharp;

namespace Design;

/// <summary>Een tekst op een eigen laag, met het lettertype, de maat in beeldeenheden, de kleur en de
/// uitlijning. `X`/`Y` zijn de linkerbovenhoek van de tekst, in documentcoördinaten.</summary>
public static class Tekstlaag
{
    /// <summary>Het SKFont bij een tekst — hetzelfde lettertype-en-stijl-zoeken als bij tekenen en meten.</summary>
    static SKFont Lettertype(TekstInfo t)
        => new(Lettertypen.Zoek(t.Lettertype, t.Vet, t.Cursief), t.Maat, 1, 0)
        {
            Subpixel = true,
            Edging = SKFontEdging.Antialias,
        };

    /// <summary>De regels van de tekst, elk omgezet naar de tekens die het lettertype toont.</summary>
    static string[] Regels(TekstInfo t)
    {
        var letter = Lettertypen.Zoek(t.Lettertype, t.Vet, t.Cursief);
        // Windows line endings are folded into \n first, so "a\r\nb" becomes two lines without a
        // stray \r. Splitting a non-empty text always yields at least one line, which the Max
        // calls in Vak and Teken rely on.
        return t.Inhoud.Replace("\r\n", "\n").Split('\n')
            .Select(r => Lettertypen.Tekens(letter, r)).ToArray();
    }

    /// <summary>Het vak dat de tekst inneemt, in documentcoördinaten.</summary>
    public static SKRect Vak(TekstInfo t)
    {
        if (t.Inhoud == "" || t.Maat <= 0) return SKRect.Empty;
        using var font = Lettertype(t);
        var regels = Regels(t);
        float breedte = regels.Max(r => font.MeasureText(r));
        // The box is as wide as the widest line but never narrower than half the size, so at size
        // 40 a line measuring 10 still gives width 20. The height is the font's line spacing times
        // the number of lines.
        return new SKRect(t.X, t.Y, t.X + Math.Max(breedte, t.Maat / 2), t.Y + font.Spacing * regels.Length);
    }

    /// <summary>De tekst als een beeld met alleen de tekst erop (doorzichtig waar niet geschreven is) en
    /// de linkerbovenhoek ervan, in documentpixels. Rondom ligt een marge van één lettermaat.</summary>
    public static (SKBitmap Beeld, int X, int Y) Teken(TekstInfo t)
    {
        if (t.Inhoud == "" || t.Maat <= 0) return (Document.NieuwBeeld(1, 1), 0, 0);
        using var font = Lettertype(t);
        using var verf = new SKPaint { Color = new SKColor(t.Kleur).WithAlpha(255), IsAntialias = true };
        var regels = Regels(t);
        float regelHoog = font.Spacing;
        float breedte = regels.Max(r => font.MeasureText(r));
        // Een marge van één lettermaat rondom, zodat uitstekende letterdelen er nog op passen.
        float marge = t.Maat;
        // Example: X = 10.5 and size 20 give x0 = floor(-9.5) = -10; the 2 extra pixels on width
        // and height absorb the rounding of both edges.
        int x0 = (int)Math.Floor(t.X - marge), y0 = (int)Math.Floor(t.Y - marge);
        int breed = (int)Math.Ceiling(breedte + 2 * marge) + 2,
            hoog = (int)Math.Ceiling(regelHoog * regels.Length + 2 * marge) + 2;
        var beeld = Document.NieuwBeeld(Math.Clamp(breed, 1, 30000), Math.Clamp(hoog, 1, 30000));
        using var doek = new SKCanvas(beeld);
        doek.Translate(-x0, -y0);
        float basis = t.Y - font.Metrics.Ascent;        // de grondlijn van de eerste regel
        foreach (var regel in regels)
        {
            float breedteRegel = font.MeasureText(regel);
            float x = t.Uitlijning switch { 1 => t.X + (breedte - breedteRegel) / 2, 2 => t.X + breedte - breedteRegel, _ => t.X };
            doek.DrawText(regel, x, basis, SKTextAlign.Left, font, verf);
            basis += regelHoog;
        }
        return (beeld, x0, y0);
    }

    /// <summary>Zet de tekst als pixels op `laag`.</summary>
    public static void Zet(Laag laag, TekstInfo t, int breedte, int hoogte)
    {
        var (beeld, x0, y0) = Teken(t);
        // The bitmap is disposed as soon as ZetGeheel returns, so nothing may keep a reference to
        // it beyond that call.
        using (beeld)
            laag.ZetGeheel(beeld, x0, y0, breedte, hoogte, t);
    }

    /// <summary>De tekst op één regel (ingekort tot 30 tekens), of "Tekst" als die leeg is.</summary>
    public static string Naam(TekstInfo t)
    {
        string s = t.Inhoud.Replace("\r", "").Replace("\n", " ").Trim();
        // Example: a 45-character text becomes its first 30 characters plus "...", so the label is
        // at most 33 characters long.
        return s.Length == 0 ? "Tekst" : (s.Length <= 30 ? s : s[..30] + "...");
    }
}
