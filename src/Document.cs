/*
 * Holds an ordered stack of layer bitmaps, a selection mask and undo and redo snapshots, and
 * produces a cached composite that is redrawn only inside an accumulated dirty rectangle. Edits
 * report changed areas through Vuil or AllesVuil, which grow the dirty rectangle and raise
 * Veranderd. Samengesteld later clears and repaints just that rectangle by drawing each visible
 * layer in list order. Stap records a snapshot before an action, and Terug and Vooruit swap the
 * current state with a stored one through Neem and Zet. Setting a selection mask also derives its
 * bounding box and a pixel-edge outline, and VervangAlles resamples every layer through one matrix
 * and resizes the document.
 */

namespace Design;

/// <summary>Een document: een lijst lagen, actieve laag, selectie, stappen terug en vooruit.
/// <para>De samengestelde beeld wordt <b>beperkt</b> bijgewerkt: van het vuile rechthoekje,
/// afkomstig van penseel of netvlies, over alle lagen heen. Alleen dat stuk wordt opnieuw
/// gerekend, en het scherm krijgt alleen dat stuk terug.</para></summary>
public sealed class Document : IDisposable
{
    /// <summary>
    /// TekenLagen draws the layers in list order, so index 0 is the bottom layer and later layers
    /// are composited over it.
    /// </summary>
    public List<Laag> Lagen { get; private set; } = new();
    private int _actief;
    /// <summary>
    /// Caps the undo list; Stap drops the oldest snapshot once a 61st is added.
    /// </summary>
    private const int MaxStappen = 60;
    /// <summary>
    /// Undo stack: the last entry is the state Terug restores next.
    /// </summary>
    private readonly List<Stand> _terug = new();
    /// <summary>
    /// Redo stack, filled by Terug and cleared by every new Stap.
    /// </summary>
    private readonly List<Stand> _vooruit = new();

    public int Breedte { get; private set; }
    public int Hoogte { get; private set; }
    public string Naam { get; set; } = "Naamloos";
    public string? Pad { get; set; }
    public bool Gewijzigd { get; set; }

    /// <summary>De samengestelde beeld. Is zo groot als het document.
    /// <para>Wordt beperkt bijgewerkt: alleen het vuile stuk wordt opnieuw gerekend.</para></summary>
    private SkiaSharp.SKBitmap? _samen;
    /// <summary>Het vuile gebied dat nog opnieuw samengesteld moet worden.</summary>
    private SkiaSharp.SKRectI _vuil;
    /// <summary>
    /// Starts true so the first Samengesteld paints everything; while false, _vuil is stale and
    /// Vuil replaces it instead of merging.
    /// </summary>
    private bool _isVuil = true;

    public int Actief
    {
        get => _actief;
        // Clamped into the layer index range, and with no layers the value becomes 0. Example:
        // with 3 layers, setting 5 gives 2 and -1 gives 0.
        set => _actief = Math.Clamp(value, 0, Math.Max(0, Lagen.Count - 1));
    }

    public Laag ActieveLaag => Lagen[Actief];

    /// <summary>Selectie: een binair masker als bitmap, ter grootte van het beeld.
    /// Null als er geen selectie is.</summary>
    public SkiaSharp.SKBitmap? Selectie { get; private set; }
    /// <summary>Omtreklijnen van de selectie, op basis van het masker.</summary>
    public SkiaSharp.SKPath? SelectieRand { get; private set; }
    /// <summary>Vakje van de selectie op basis van het masker.</summary>
    public SkiaSharp.SKRectI SelectieVak { get; private set; }

    /// <summary>Wordt na elke wijziging aangeroepen: geschiedenis, vuile stukken of selectie veranderd.</summary>
    public event Action? Veranderd;
    /// <summary>Wordt aangeroepen als het aantal lagen of de namen anders zijn geworden.</summary>
    public event Action? LagenVeranderd;

    /// <summary>Voorbeeld van lopend werk, getekend op de achtergrond.
    /// <para>Een opstaand paneel dat al werkt, toont zo het resultaat terwijl het nog niet is afgelopen.</para></summary>
    public (Laag laag, Action<SkiaSharp.SKCanvas> teken)? Voorbeeld { get; private set; }

    public Document(int breedte, int hoogte)
    {
        Breedte = breedte;
        Hoogte = hoogte;
    }

    /// <summary>Een doorzichtige bitmap ter grootte van het document.</summary>
    public static SkiaSharp.SKBitmap NieuwBeeld(int b, int h, SkiaSharp.SKColor? vul = null)
    {
        // Premultiplied BGRA is the format shared by the layer, composite and helper bitmaps here;
        // Erase fills every pixel with the given colour or with transparent.
        var beeld = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(b, h, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        beeld.Erase(vul ?? SkiaSharp.SKColors.Transparent);
        return beeld;
    }

    /// <summary>Nieuw document met één laag, desgewenst opgevuld met een kleur of doorzichtig.</summary>
    public static Document Nieuw(int b, int h, SkiaSharp.SKColor? achtergrond)
    {
        var d = new Document(b, h);
        // A filled first layer is named as a background, and a transparent one as an ordinary
        // layer.
        d.Lagen.Add(new Laag(NieuwBeeld(b, h, achtergrond), achtergrond is null ? "Laag 1" : "Achtergrond"));
        return d;
    }

    /// <summary>Uit een beeld, als laag van normale dekking over het geheel.</summary>
    public static Document Uit(SkiaSharp.SKBitmap beeld, string naam = "Achtergrond")
    {
        var d = new Document(beeld.Width, beeld.Height);
        d.Lagen.Add(new Laag(beeld, naam));
        return d;
    }

    // ---- Geschiedenis ----

    public SkiaSharp.SKRectI Vlak => new(0, 0, Breedte, Hoogte);

    /// <summary>Kopie van de lagen en selectie; de bitmaps worden gedeeld met behulp van alleen-lezen vlaggen.</summary>
    private Stand Neem(string naam)
    {
        // Each live layer is flagged Gedeeld before Kopie is taken; per the summary, the bitmaps
        // are then shared under read-only flags rather than duplicated.
        foreach (var l in Lagen) l.Gedeeld = true;
        var kopie = Lagen.Select(l => l.Kopie()).ToList();
        // The selection mask is stored by reference in the snapshot.
        return new Stand(naam, Breedte, Hoogte, kopie, Actief, Selectie);
    }

    private void Zet(Stand s)
    {
        Breedte = s.Breedte; Hoogte = s.Hoogte;
        // Bij het terughalen maken we weer eigen exemplaren, zodat het opslaan van de stand
        // zelf niet veranderd kan worden.
        Lagen = s.Lagen.Select(l => l.Kopie()).ToList();
        // Set after Lagen so the clamp in Actief uses the restored layer count.
        Actief = s.Actief;
        // Recomputes the outline and bounds from the restored mask.
        ZetSelectie(s.Selectie, zonderStap: true);
        // A preview refers to a layer object of the replaced list, which ReferenceEquals would no
        // longer match, so it is dropped.
        Voorbeeld = null;
        AllesVuil();
        Gewijzigd = true;
        LagenVeranderd?.Invoke();
        Veranderd?.Invoke();
    }

    /// <summary>Slaat de huidige stand op, zodat het volgende werk teruggedraaid kan worden.</summary>
    public void Stap(string naam)
    {
        _terug.Add(Neem(naam));
        // Keeps at most MaxStappen entries by removing the oldest from the front.
        if (_terug.Count > MaxStappen) _terug.RemoveAt(0);
        // A new action invalidates everything that could have been redone.
        _vooruit.Clear();
        Gewijzigd = true;
    }

    /// <summary>Vergeet de laatste stap in de geschiedenis.</summary>
    public void VergeetStap()
    {
        // Removes the newest undo snapshot without applying it; with an empty stack it does
        // nothing.
        if (_terug.Count > 0) _terug.RemoveAt(_terug.Count - 1);
    }

    public bool KanTerug => _terug.Count > 0;
    public bool KanVooruit => _vooruit.Count > 0;
    /// <summary>Naam van de stap die teruggehaald wordt, voor in de menutekst.</summary>
    public string? TerugNaam => _terug.Count > 0 ? _terug[^1].Naam : null;
    public string? VooruitNaam => _vooruit.Count > 0 ? _vooruit[^1].Naam : null;

    public void Terug()
    {
        if (_terug.Count == 0) return;
        var s = _terug[^1]; _terug.RemoveAt(_terug.Count - 1);
        // The current state is saved under the same step name so Vooruit can reapply it.
        _vooruit.Add(Neem(s.Naam));
        Zet(s);
    }

    public void Vooruit()
    {
        if (_vooruit.Count == 0) return;
        var s = _vooruit[^1]; _vooruit.RemoveAt(_vooruit.Count - 1);
        // Mirrors Terug: the current state goes to the undo stack under the same name.
        _terug.Add(Neem(s.Naam));
        Zet(s);
    }

    /// <summary>Geschiedenis: namen van de stappen, onderste eerst; de bovenste is de laatste actie.</summary>
    public IReadOnlyList<string> Geschiedenis => _terug.Select(s => s.Naam).ToList();

    // ---- Samengestelde beeld ----

    /// <summary>Markeert een gebied als vuil. Een gebied buiten het document wordt er eerst afgesneden.
    /// <para>Met een effectlaag worden de laaggrenzen uitgebreid, want het effect kan buiten de tekening raken.</para></summary>
    public void Vuil(SkiaSharp.SKRectI r)
    {
        // Widest Uitloop among layers with an active effect; the rectangle grows by it on every
        // side. Example: r = (10,10,20,20) with Uitloop 4 becomes (6,6,24,24) before clipping.
        int marge = 0;
        foreach (var l in Lagen)
            if (l.Effecten is { Iets: true } e) marge = Math.Max(marge, e.Uitloop);
        if (marge > 0)
            r = new SkiaSharp.SKRectI(r.Left - marge, r.Top - marge, r.Right + marge, r.Bottom + marge);
        // A rectangle wholly outside the document changes nothing and raises no event.
        if (!r.IntersectsWith(Vlak)) return;
        r.Intersect(Vlak);
        // Pending dirt is merged as a bounding union; after a repaint the new rectangle replaces
        // the stale one.
        _vuil = _isVuil ? SkiaSharp.SKRectI.Union(_vuil, r) : r;
        _isVuil = true;
        Veranderd?.Invoke();
    }

    /// <summary>Verandert de zichtbare beeld van de samenstelling geheel. Niet gebruiken voor
    /// geschiedenismarkering, deze gebeurt met <see cref="Stap"/>, enzovoorts.
    /// En de samenstelling wordt opnieuw geschreven en getoond.</summary>
    public void AllesVuil()
    {
        _vuil = Vlak;
        _isVuil = true;
        Veranderd?.Invoke();
    }

    /// <summary>Wordt aangeroepen na het veranderen van de lagen zelf (effecten, grenzen), niet van de pixels;
    /// daardoor kan de hele samenstelling nu anders zijn.</summary>
    public void MeldLagen()
    {
        AllesVuil();
        LagenVeranderd?.Invoke();
    }

    /// <summary>Zet het voorbeeld van lopend werk op de achtergrond, in het gegeven vierkant.
    /// <para><paramref name="gebied"/> is het gebied dat getekend kan worden; alleen dit hoeft opnieuw gerekend te worden.
    /// Zonder gebied wordt de hele afbeelding vuil gemarkeerd.</para></summary>
    public void ZetVoorbeeld(Laag laag, Action<SkiaSharp.SKCanvas> teken, SkiaSharp.SKRectI? gebied = null)
    {
        Voorbeeld = (laag, teken);
        // With an area given, only that area, widened for effects, is repainted; without one,
        // everything is.
        if (gebied is { } r) Vuil(r); else AllesVuil();
    }

    public void GeenVoorbeeld()
    {
        // Repaints only when a preview was actually showing.
        if (Voorbeeld is null) return;
        Voorbeeld = null;
        AllesVuil();
    }

    /// <summary>De samengestelde beeld, bijgewerkt over het vuile gebied.
    /// <para>Het resultaat is de bitmap van het document, niet een kopie;
    /// het mag dus niet bewerkt worden. De hele afbeelding wordt alleen opnieuw geschreven
    /// wanneer de afmeting van het document verandert.</para></summary>
    public SkiaSharp.SKBitmap Samengesteld()
    {
        // A missing or wrongly sized cache, as after VervangAlles changes the size, is reallocated
        // and fully dirtied.
        if (_samen is null || _samen.Width != Breedte || _samen.Height != Hoogte)
        {
            _samen?.Dispose();
            _samen = NieuwBeeld(Breedte, Hoogte);
            _vuil = Vlak;
            _isVuil = true;
        }
        // With nothing pending, the cached bitmap is returned as is.
        if (!_isVuil) return _samen;
        using (var c = new SkiaSharp.SKCanvas(_samen))
        {
            // The clip comes first so Clear and the layer draws touch only the dirty rectangle,
            // while pixels outside it keep their earlier composite.
            c.ClipRect(_vuil);
            c.Clear(SkiaSharp.SKColors.Transparent);
            TekenLagen(c, _vuil);
        }
        _isVuil = false;
        return _samen;
    }

    /// <summary>Tekent de zichtbare lagen over het gegeven vlak van het document.
    /// <para>Andere gebieden blijven doorzichtig.</para></summary>
    private void TekenLagen(SkiaSharp.SKCanvas c, SkiaSharp.SKRectI gebied)
    {
        using var verf = new SkiaSharp.SKPaint();
        foreach (var l in Lagen)
        {
            if (!l.Zichtbaar || l.Dekking <= 0) continue;
            // Opacity from 0 to 1 becomes the paint alpha, which scales the bitmap draw. Example:
            // 0.5 × 255 = 127.5, which rounds to 128.
            verf.Color = SkiaSharp.SKColors.White.WithAlpha((byte)Math.Round(l.Dekking * 255f));
            verf.BlendMode = l.Modus;
            // The previous layer's filter is released before this layer's filter replaces it; the
            // filter is null when the layer has no effects.
            verf.ImageFilter?.Dispose();
            verf.ImageFilter = l.Effecten?.Filter();
            if (Voorbeeld is { } v && ReferenceEquals(v.laag, l))
            {
                // Dit is de laag die bewerkt wordt: het opstaande paneel toont het voorbeeld.
                // Het wordt op een hulplaag getekend, want het bewerken kan ook delen die
                // nog niet geschilderd waren, en alleen daarvan wordt hieronder het effect gerekend.
                if (_hulp is null || _hulp.Width != Breedte || _hulp.Height != Hoogte)
                {
                    _hulp?.Dispose();
                    _hulp = NieuwBeeld(Breedte, Hoogte);
                }
                // The helper is cleared only within the dirty area and the preview callback draws
                // into it. It is then composited with this layer's opacity, blend mode and effects
                // instead of the layer's own bitmap.
                using (var hc = new SkiaSharp.SKCanvas(_hulp)) { hc.ClipRect(gebied); hc.Clear(SkiaSharp.SKColors.Transparent); v.teken(hc); }
                c.DrawBitmap(_hulp, 0, 0, verf);
            }
            else
            {
                c.DrawBitmap(l.Beeld, 0, 0, verf);
            }
        }
        // Releases the last layer's filter, which the loop leaves attached to the paint.
        verf.ImageFilter?.Dispose();
    }

    /// <summary>Beeld in het <b>volle</b> document, alle lagen samengesteld, alles ingevuld.
    /// <para>Vooral voor het netvlies: dat verzamelt het hele document door het te delen.</para></summary>
    public SkiaSharp.SKBitmap Plat()
    {
        var beeld = NieuwBeeld(Breedte, Hoogte);
        using var c = new SkiaSharp.SKCanvas(beeld);
        // Cleared for the duration so TekenLagen draws the real layer bitmaps, then restored.
        var bewaard = Voorbeeld; Voorbeeld = null; // Het voorbeeld hoort niet in het resultaat
        // The canvas is unclipped, so every layer is drawn over the full document.
        TekenLagen(c, Vlak);
        Voorbeeld = bewaard;
        return beeld;
    }

    /// <summary>
    /// Reusable full-size scratch bitmap for the preview, allocated on first use and replaced when
    /// the size changes.
    /// </summary>
    private SkiaSharp.SKBitmap? _hulp;

    // ---- Selectie ----

    public bool HeeftSelectie => Selectie is not null;

    /// <summary>Zet de selectie op het gegeven masker (zo groot als het document; buiten het masker
    /// beperkt tot de afmeting). Null betekent geen selectie. De omtreklijnen en het vakje
    /// worden meteen uit het masker uitgerekend.</summary>
    public void ZetSelectie(SkiaSharp.SKBitmap? masker, bool zonderStap = false)
    {
        // A mask with no nonzero byte counts as no selection, so HeeftSelectie stays false for
        // empty results.
        if (masker is not null && Leeg(masker)) masker = null;
        Selectie = masker;
        // The previous outline path is released before the new one is built.
        SelectieRand?.Dispose();
        SelectieRand = masker is null ? null : Rand(masker);
        SelectieVak = masker is null ? SkiaSharp.SKRectI.Empty : Grens(masker);
        // Geen stap in de geschiedenis: bij opnieuw selecteren staat vorige weergave op voor terugdraaien.
        Veranderd?.Invoke();
    }

    /// <summary>Maskerbeeld leeg (alles buiten selectie), ter grootte van het document.</summary>
    public static SkiaSharp.SKBitmap NieuwMasker(int b, int h)
    {
        // One byte per pixel; Leeg, Grens and Rand read it as a plain byte array with a RowBytes
        // stride.
        var m = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(b, h, SkiaSharp.SKColorType.Alpha8, SkiaSharp.SKAlphaType.Premul));
        m.Erase(SkiaSharp.SKColors.Transparent);
        return m;
    }

    /// <summary>Masker met gegeven getekend pad, wit op transparant, ter grootte van het document.</summary>
    public SkiaSharp.SKBitmap MaskerVanPad(SkiaSharp.SKPath pad, bool zacht = true)
    {
        var m = NieuwMasker(Breedte, Hoogte);
        using var c = new SkiaSharp.SKCanvas(m);
        // With zacht, antialiasing leaves partial coverage values along the path's edge.
        using var verf = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White, IsAntialias = zacht, Style = SkiaSharp.SKPaintStyle.Fill };
        c.DrawPath(pad, verf);
        return m;
    }

    /// <summary>Nieuw masker combineren met de bestaande selectie.</summary>
    public enum Combinatie { Nieuw, Erbij, Eraf, Doorsnede }

    public SkiaSharp.SKBitmap Combineer(SkiaSharp.SKBitmap nieuw, Combinatie hoe)
    {
        // Without an existing selection, every mode except Eraf returns the new mask itself, and
        // subtracting from nothing consumes it and yields an empty mask.
        if (hoe == Combinatie.Nieuw || Selectie is null)
        {
            if (hoe != Combinatie.Eraf) return nieuw;
            nieuw.Dispose();
            return NieuwMasker(Breedte, Hoogte);
        }
        // Works on a copy, so the current Selectie bitmap is not drawn into.
        var resultaat = Selectie.Copy();
        using var c = new SkiaSharp.SKCanvas(resultaat);
        using var verf = new SkiaSharp.SKPaint
        {
            BlendMode = hoe switch
            {
                Combinatie.Erbij => SkiaSharp.SKBlendMode.SrcOver,
                Combinatie.Eraf => SkiaSharp.SKBlendMode.DstOut,
                _ => SkiaSharp.SKBlendMode.DstIn,
            },
        };
        // SrcOver adds the new coverage, DstOut removes it, and DstIn keeps only what both masks
        // cover.
        c.DrawBitmap(nieuw, 0, 0, verf);
        // The input mask is consumed on this path, and the caller gets a separate bitmap back.
        nieuw.Dispose();
        return resultaat;
    }

    public SkiaSharp.SKBitmap OmgekeerdeSelectie()
    {
        var m = NieuwMasker(Breedte, Hoogte);
        // Starts fully selected, which is the inverse when nothing is selected.
        m.Erase(SkiaSharp.SKColors.White);
        if (Selectie is null) return m;
        using var c = new SkiaSharp.SKCanvas(m);
        using var verf = new SkiaSharp.SKPaint { BlendMode = SkiaSharp.SKBlendMode.DstOut };
        // DstOut clears coverage wherever the selection has it, so soft edges become complementary
        // partial values.
        c.DrawBitmap(Selectie, 0, 0, verf);
        return m;
    }

    private static unsafe bool Leeg(SkiaSharp.SKBitmap m)
    {
        // Reads one byte per pixel, which matches the Alpha8 layout from NieuwMasker.
        var f = (byte*)m.GetPixels(); int rij = m.RowBytes;
        for (int y = 0; y < m.Height; y++)
        {
            var r = f + y * rij;
            for (int x = 0; x < m.Width; x++) if (r[x] != 0) return false;
        }
        return true;
    }

    private static unsafe SkiaSharp.SKRectI Grens(SkiaSharp.SKBitmap m)
    {
        var f = (byte*)m.GetPixels(); int rij = m.RowBytes;
        // Starts from an inverted box so any nonzero pixel tightens it; re stays -1 if none is
        // found.
        int li = m.Width, bo = m.Height, re = -1, on = -1;
        for (int y = 0; y < m.Height; y++)
        {
            var r = f + y * rij;
            for (int x = 0; x < m.Width; x++) if (r[x] != 0) { if (x < li) li = x; if (x > re) re = x; if (y < bo) bo = y; on = y; }
        }
        // Right and bottom are exclusive. Example: nonzero pixels spanning x 2..4 and y 1..3 give
        // (2,1,5,4).
        return re < 0 ? SkiaSharp.SKRectI.Empty : new(li, bo, re + 1, on + 1);
    }

    private static unsafe SkiaSharp.SKPath Rand(SkiaSharp.SKBitmap m)
    {
        var pad = new SkiaSharp.SKPath();
        var f = (byte*)m.GetPixels();
        int rij = m.RowBytes, b = m.Width, h = m.Height;
        // A pixel counts as inside at coverage 128 or more, a stricter test than the nonzero check
        // in Leeg and Grens; coordinates beyond the bitmap count as outside, so edges on the
        // border are found.
        bool In(int x, int y) => x >= 0 && y >= 0 && x < b && y < h && f[y * rij + x] >= 128;
        // Horizontal pass: for each row boundary y from 0 to h, each run of columns where the
        // pixels above and below differ becomes one line segment.
        for (int y = 0; y <= h; y++)
        {
            int begin = -1;
            for (int x = 0; x <= b; x++)
            {
                // Position x == b is never an edge, which closes a run that reaches the right
                // side.
                bool rand = x < b && In(x, y - 1) != In(x, y);
                if (rand && begin < 0) begin = x;
                else if (!rand && begin >= 0) { pad.MoveTo(begin, y); pad.LineTo(x, y); begin = -1; }
            }
        }
        // Vertical pass, the same over column boundaries. Example: in a 2 by 2 mask with only
        // (0,0) selected, the two passes yield the four unit segments around that pixel.
        for (int x = 0; x <= b; x++)
        {
            int begin = -1;
            for (int y = 0; y <= h; y++)
            {
                bool rand = y < h && In(x - 1, y) != In(x, y);
                if (rand && begin < 0) begin = y;
                else if (!rand && begin >= 0) { pad.MoveTo(x, begin); pad.LineTo(x, y); begin = -1; }
            }
        }
        return pad;

    }

    /// <summary>
    /// Replaces the layer's pixels with nieuw, limited to the selection through MetSelectie.
    /// </summary>
    public void BinnenSelectie(Laag laag, SkiaSharp.SKBitmap nieuw)
    {
        // Zonder selectie krijgt de laag het nieuwe beeld zelf. Met selectie houden de pixels
        // buiten de selectie hun oude waarde; anders verlies je onbedoeld alles buiten de selectie.
        laag.Vervang(MetSelectie(laag.Beeld, nieuw));
    }

    public SkiaSharp.SKBitmap MetSelectie(SkiaSharp.SKBitmap oud, SkiaSharp.SKBitmap nieuw)
    {
        // Without a selection, nieuw itself is returned.
        if (Selectie is null) return nieuw;
        // De pixels in de selectie krijgen de nieuwe waarde, de rest de oude.
        using (var c = new SkiaSharp.SKCanvas(nieuw))
        {
            // Beperken tot de selectie: verf met transparantie kan ook de hele laag veranderen, niet alleen het penseelstreek.
            using var verf = new SkiaSharp.SKPaint { BlendMode = SkiaSharp.SKBlendMode.DstIn };
            // DstIn keeps nieuw only where the mask covers it, scaled by that coverage.
            c.DrawBitmap(Selectie, 0, 0, verf);
        }
        var buiten = oud.Copy();
        using (var c = new SkiaSharp.SKCanvas(buiten))
        {
            // DstOut removes the selected part from the copy of the old pixels.
            using (var uit = new SkiaSharp.SKPaint { BlendMode = SkiaSharp.SKBlendMode.DstOut })
                c.DrawBitmap(Selectie, 0, 0, uit);
            using var plus = new SkiaSharp.SKPaint { BlendMode = SkiaSharp.SKBlendMode.Plus };
            // Plus adds both parts; with coverage a the result is new × a + old × (1 − a), so soft
            // selection edges blend.
            c.DrawBitmap(nieuw, 0, 0, plus);
        }
        // nieuw is consumed here, and the returned bitmap is a new one.
        nieuw.Dispose();
        return buiten;
    }

    /// <summary>Past een werk toe op alle lagen tegelijk.
    /// <para><paramref name="omzetten"/>: de nieuwe inhoud van een laag.
    /// Met <paramref name="m"/> als overgang wordt de inhoud verplaatst, gedraaid, geschaald en vervormd.</para>
    /// <para><paramref name="scherp"/>: bemonsterd per pixel (geen uitsmeren).</para></summary>
    public void VervangAlles(int b, int h, SkiaSharp.SKMatrix m,
        Func<SkiaSharp.SKBitmap, SkiaSharp.SKBitmap> omzetten,
        Func<SkiaSharp.SKBitmap, SkiaSharp.SKBitmap>? masker = null,
        bool scherp = true)
    {
        // True when the matrix has unit scale and no skew, Persp0 or Persp1 term, so it only
        // translates.
        bool simpel = m.ScaleX == 1 && m.ScaleY == 1 && m.SkewX == 0 && m.SkewY == 0
                      && m.Persp0 == 0 && m.Persp1 == 0;
        // Bij een zuivere verplaatsing schuiven de teksten mee, op hun punten berekend.
        foreach (var l in Lagen)
        {
            // Text data moves with the translation only in that case; otherwise null is passed on
            // to ZetGeheel.
            var tekst = simpel && l.Tekst is { } t
                ? t with { X = t.X + m.TransX, Y = t.Y + m.TransY }
                : null;
            // Met uitsmeren, terwijl de laag niets buiten zich heeft, wordt de laag met
            // omzetten zelf vervangen.
            // Anders wordt de hele laag, ook wat buiten het document ligt, overgenomen
            // en wordt de transformatie daarop toegepast.
            // Als alle pixels wegvallen, wordt de laag leeg.
            if (!scherp && l.Buiten is null)
            {
                // On the smooth path without an outside part, the caller's omzetten builds the new
                // bitmap directly.
                l.Vervang(omzetten(l.Beeld));
                continue;
            }
            bool heeftBuiten = l.Buiten is not null;
            var geheel = l.Geheel(out var oorsprong);
            // The content's full rectangle, placed at oorsprong, is mapped through m to find where
            // it lands.
            SkiaSharp.SKRect bestemming = m.MapRect(new SkiaSharp.SKRect(
                oorsprong.X, oorsprong.Y, oorsprong.X + geheel.Width, oorsprong.Y + geheel.Height));
            // Rounded outward to whole pixels with a 0.001 tolerance, so float noise adds no extra
            // row or column. Example: Left 9.9996 gives floor(10.0006) = 10, and Right 20.0004
            // gives ceil(19.9994) = 20.
            int links = (int)Math.Floor(bestemming.Left + 0.001f);
            int boven = (int)Math.Floor(bestemming.Top + 0.001f);
            int rechts = (int)Math.Ceiling(bestemming.Right - 0.001f);
            int onder = (int)Math.Ceiling(bestemming.Bottom - 0.001f);
            var afmeting = new SkiaSharp.SKRectI(links, boven, rechts, onder);
            // Less than one pixel wide or tall after rounding.
            if (afmeting.Width < 1 || afmeting.Height < 1)
            {
                // Volledig weggeschaald: alles verdwijnt.
                l.Vervang(NieuwBeeld(b, h));
                l.Buiten = null;
                // geheel is released only for layers that had an outside part.
                if (heeftBuiten) geheel.Dispose();
                continue;
            }
            using (var nieuwGeheel = NieuwBeeld(afmeting.Width, afmeting.Height))
            {
                using (var c = new SkiaSharp.SKCanvas(nieuwGeheel))
                {
                    using var bron = SkiaSharp.SKImage.FromBitmap(geheel);
                    // Applies m first, then shifts by (−links, −boven) so the destination's top-left
                    // lands on pixel 0,0 of nieuwGeheel.
                    var overgang = SkiaSharp.SKMatrix.CreateTranslation(-links, -boven).PreConcat(m);
                    c.SetMatrix(ref overgang);
                    // Drawn at oorsprong so the mapped position matches bestemming; scherp selects
                    // nearest-neighbour sampling, and otherwise Mitchell cubic resampling is used.
                    c.DrawImage(bron, oorsprong.X, oorsprong.Y, scherp
                        ? new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Nearest)
                        : new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));
                }
                // Hands over the new content with its document offset, the new document size and
                // the shifted text.
                l.ZetGeheel(nieuwGeheel, links, boven, b, h, tekst);
            }
            if (heeftBuiten) geheel.Dispose();
        }
        // The size changes only after all layers are done, so the next Samengesteld reallocates
        // its cache.
        Breedte = b; Hoogte = h;
        // The caller's masker function transforms the selection when both exist; otherwise the
        // selection is cleared.
        ZetSelectie(Selectie is not null && masker is not null ? masker(Selectie) : null, zonderStap: true);
        Voorbeeld = null;
        // Repaints the whole composite and raises both events.
        MeldLagen();
    }

    public void Dispose()
    {
        // Releases the cached composite and the preview helper bitmap.
        _samen?.Dispose();
        _hulp?.Dispose();
    }
}
