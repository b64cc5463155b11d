/*
 * Builds new bitmaps from a source bitmap without changing the source, using three techniques.
 * Colour adjustments become a 4×5 colour matrix drawn through a paint, tone curves become
 * per-channel 256-entry lookup tables applied pixel by pixel, and blur, convolution and resampling
 * are drawn through SkiaSharp filters and sampling options. Composite filters chain these steps:
 * sharpening blurs first, and emboss and edges run a convolution and then the grey matrix. Every
 * result is a new bitmap that the caller must dispose, including the no-op blur.
 */
using SkiaSharp;

namespace Design;

/// <summary>Beeldaanpassingen — kleur, zwart-wit en overgangen. Elk filter maakt een nieuw niveau.</summary>
public static partial class Filters
{
    public delegate void PixelActie(ref byte b, ref byte g, ref byte r, byte a);

    /// <summary>
    /// Runs the action over every pixel in place. The action sees the colour without the
    /// premultiplied alpha, and what it writes is multiplied back; with lezen nothing is written.
    /// </summary>
    static unsafe void PerPixel(SKBitmap beeld, PixelActie actie, bool lezen = false)
    {
        byte* f = (byte*)beeld.GetPixels();
        for (int y = 0; y < beeld.Height; y++)
        {
            byte* p = f + (long)y * beeld.RowBytes;
            for (int x = 0; x < beeld.Width; x++, p += 4)
            {
                byte a = p[3];
                byte b = Los(p[0], a), g = Los(p[1], a), r = Los(p[2], a);
                actie(ref b, ref g, ref r, a);
                if (lezen) continue;
                p[0] = (byte)((b * a + 127) / 255); p[1] = (byte)((g * a + 127) / 255); p[2] = (byte)((r * a + 127) / 255);
            }
        }
        static byte Los(byte v, byte a) => a == 0 ? (byte)0 : (byte)Math.Min(255, (v * 255 + a / 2) / a);
    }

    /// <summary>
    /// Draws the source once at the origin with the given paint into a fresh bitmap of the same
    /// size, so whatever colour or image filter sits on the paint is baked into the result.
    /// </summary>
    static SKBitmap Teken(SKBitmap bron, SKPaint p)
    {
        var uit = Document.NieuwBeeld(bron.Width, bron.Height);
        using var c = new SKCanvas(uit);
        c.DrawBitmap(bron, 0, 0, p);
        return uit;
    }

    /// <summary>
    /// The matrix is 4 rows by 5 columns, row-major. The fifth column is an offset in the 0–1
    /// range, which is why inverting uses −1 with an offset of 1.
    /// </summary>
    static SKBitmap Kleurmatrix(SKBitmap bron, float[] m)
    {
        using var f = SKColorFilter.CreateColorMatrix(m);
        using var p = new SKPaint { ColorFilter = f };
        return Teken(bron, p);
    }

    /// <summary>Helderheid en contrast — van −100 tot 100.</summary>
    public static SKBitmap HelderheidContrast(SKBitmap bron, double helder, double contrast)
    {
        // Positive contrast climbs faster than negative contrast falls: 50 gives a gain of 2 and
        // −50 gives 0.5.
        float c = (float)(contrast >= 0 ? 1 + contrast / 100 * 2 : 1 + contrast / 100);
        // The offset keeps middle grey fixed. With a gain of 2 and brightness 0, the offset is
        // −0.5, so 0.5·2 − 0.5 = 0.5. Brightness 100 then adds a further 0.5.
        float b = 0.5f * (1 - c) + (float)(helder / 100 * 0.5);
        return Kleurmatrix(bron, [
            c, 0, 0, 0, b,
            0, c, 0, 0, b,
            0, 0, c, 0, b,
            0, 0, 0, 1, 0]);
    }

    /// <summary>Tint en verzadiging. Tint in graden, verzadiging −100 tot (veel) meer, licht −100 tot 100.</summary>
    public static SKBitmap TintVerzadiging(SKBitmap bron, double tint, double verzadiging, double licht)
    {
        // Tint draait de kleurruimte om de witas, verzadiging mengt met het grijs.
        float F(double x) => (float)x;
        // The hue matrix rotates around the grey axis using the luminance weights
        // 0.213/0.715/0.072, so an angle of 0 gives the identity.
        double hoek = tint * Math.PI / 180;
        double cos = Math.Cos(hoek), sin = Math.Sin(hoek);
        // Standaard tintdraaimatrix.
        var t = new double[] {
            .213 + cos * .787 + sin * -.213, .715 + cos * -.715 + sin * -.715, .072 + cos * -.072 + sin * .928,
            .213 + cos * -.213 + sin * .143, .715 + cos * .285 + sin * .14, .072 + cos * -.072 + sin * -.283,
            .213 + cos * -.213 + sin * -.787, .715 + cos * -.715 + sin * .715, .072 + cos * .928 + sin * .072 };
        // s is the saturation gain. At −100, s is 0 and every row of v becomes the luminance
        // weights, which gives pure grey. At 0, v is the identity.
        double s = 1 + verzadiging / 100;
        var v = new double[] {
            .213 * (1 - s) + s, .715 * (1 - s), .072 * (1 - s),
            .213 * (1 - s), .715 * (1 - s) + s, .072 * (1 - s),
            .213 * (1 - s), .715 * (1 - s), .072 * (1 - s) + s };
        // m = v × t, so saturation is applied to the hue-rotated colours. Row i of v is multiplied
        // by column j of t.
        var m = new double[9];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                m[i * 3 + j] = v[i * 3] * t[j] + v[i * 3 + 1] * t[3 + j] + v[i * 3 + 2] * t[6 + j];
        // Licht mengt naar wit (positief) of naar zwart (negatief).
        double l = licht / 100, schaal = l >= 0 ? 1 - l : 1 + l, bij = l >= 0 ? l : 0;
        // Light 50 scales colours by 0.5 and adds 0.5, which lands halfway to white. Light −50
        // scales by 0.5 and adds nothing, which lands halfway to black. Alpha passes unchanged.
        return Kleurmatrix(bron, [
            F(m[0] * schaal), F(m[1] * schaal), F(m[2] * schaal), 0, F(bij),
            F(m[3] * schaal), F(m[4] * schaal), F(m[5] * schaal), 0, F(bij),
            F(m[6] * schaal), F(m[7] * schaal), F(m[8] * schaal), 0, F(bij),
            0, 0, 0, 1, 0]);
    }

    /// <summary>Zwart-wit, met de waarneming van het menselijk oog.</summary>
    public static SKBitmap ZwartWit(SKBitmap bron) =>
        Kleurmatrix(bron, [
            .2126f, .7152f, .0722f, 0, 0,
            .2126f, .7152f, .0722f, 0, 0,
            .2126f, .7152f, .0722f, 0, 0,
            0, 0, 0, 1, 0]);

    /// <summary>Sepia — het bruine geelt van oude foto's.</summary>
    public static SKBitmap Sepia(SKBitmap bron) =>
        Kleurmatrix(bron, [
            .393f, .769f, .189f, 0, 0,
            .349f, .686f, .168f, 0, 0,
            .272f, .534f, .131f, 0, 0,
            0, 0, 0, 1, 0]);

    /// <summary>Kleuren omkeren.</summary>
    public static SKBitmap Omkeren(SKBitmap bron) =>
        Kleurmatrix(bron, [
            -1, 0, 0, 0, 1,
            0, -1, 0, 0, 1,
            0, 0, -1, 0, 1,
            0, 0, 0, 1, 0]);

    /// <summary>Niveaus — invoer- en uitvoertonen met gamma.</summary>
    public static SKBitmap Niveaus(SKBitmap bron, int inZwart, int inWit, double gamma, int uitZwart, int uitWit)
    {
        // One table serves all three channels. Worked example with inZwart 20, inWit 220 and gamma
        // 2: for i = 120, x = 0.5, then 0.5^0.5 ≈ 0.707, which maps to about 180 over an output of
        // 0–255.
        var tabel = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            // Max(1, …) avoids dividing by zero or by a negative range when the white point is not
            // above the black point. Values outside the input range clamp to the output ends.
            double x = Math.Clamp((i - (double)inZwart) / Math.Max(1, inWit - inZwart), 0, 1);
            x = Math.Pow(x, 1 / gamma);
            tabel[i] = (byte)Math.Round(uitZwart + x * (uitWit - uitZwart));
        }
        return Tabel(bron, tabel, tabel, tabel);
    }

    /// <summary>Automatisch contrast — de zwartste en witste 0,1% worden zwart en wit.</summary>
    public static SKBitmap AutoContrast(SKBitmap bron)
    {
        // One histogram row per memory channel: 0 is blue, 1 is green, 2 is red.
        var hist = new long[3, 256];
        long n = 0;
        PerPixel(bron, (ref byte b, ref byte g, ref byte r, byte a) =>
        {
            // Nearly transparent pixels are left out, so invisible areas do not shift the clip
            // points.
            if (a < 8) return;
            hist[0, b]++; hist[1, g]++; hist[2, r]++;
            n++;
        }, lezen: true);

        // Per kanaal afknijpen op 0,1% van de pixels.
        var tabel = new byte[3][];
        for (int kanaal = 0; kanaal < 3; kanaal++)
        {
            // With 1,000,000 counted pixels, 1000 may be clipped at each end. With no counted
            // pixels, the clip is 0, the loops never pass it, and the table stays the identity
            // 0→0, 255→255.
            long afknip = n / 1000, som = 0;
            int zwart = 0, wit = 255;
            // The black point is the first level where the running count from the dark end exceeds
            // the clip.
            for (int i = 0; i < 256; i++) { som += hist[kanaal, i]; if (som > afknip) { zwart = i; break; } }
            som = 0;
            for (int i = 255; i >= 0; i--) { som += hist[kanaal, i]; if (som > afknip) { wit = i; break; } }
            var t = new byte[256];
            for (int i = 0; i < 256; i++)
                t[i] = (byte)Math.Clamp((i - zwart) * 255.0 / Math.Max(1, wit - zwart), 0, 255);
            tabel[kanaal] = t;
        }
        // BGRA-geheugenindeling: kanaal 0 = blauw.
        return Tabel(bron, tabel[2], tabel[1], tabel[0]);
    }

    /// <summary>Kleine, vaste lookuptabellen per kanaal.</summary>
    static SKBitmap Tabel(SKBitmap bron, byte[] rood, byte[] groen, byte[] blauw)
    {
        // Works on a copy and leaves alpha untouched. Only the three colour bytes go through their
        // own table.
        var uit = bron.Copy();
        PerPixel(uit, (ref byte b, ref byte g, ref byte r, byte a) =>
        {
            b = blauw[b]; g = groen[g]; r = rood[r];
        });
        return uit;
    }

    /// <summary>Gaussiaanse vervaging.</summary>
    public static SKBitmap Vervagen(SKBitmap bron, double straal)
    {
        // A non-positive radius still returns a new bitmap, so callers can always dispose the
        // result.
        if (straal <= 0) return bron.Copy();
        // The radius is halved and used as the blur sigma on both axes.
        float s = (float)(straal / 2);
        if (s < 1) return KleinVervagen(bron, s);
        using var f = SKImageFilter.CreateBlur(s, s, SKShaderTileMode.Clamp);
        using var p = new SKPaint { ImageFilter = f };
        return Teken(bron, p);
    }

    /// <summary>
    /// Skia's blur leaves a sigma below 1 unblurred, so such a sigma is done here: the Gaussian
    /// kernel, reaching 3 sigma from the centre, goes first along the rows and then along the
    /// columns, with the edge pixels repeated beyond the image as Skia's blur does.
    /// </summary>
    private static unsafe SKBitmap KleinVervagen(SKBitmap bron, double s)
    {
        int r = (int)Math.Ceiling(3 * s), b = bron.Width, h = bron.Height, rij = bron.RowBytes;
        var kern = Enumerable.Range(-r, 2 * r + 1).Select(i => Math.Exp(-i * i / (2 * s * s))).ToArray();
        var som = kern.Sum();
        for (int i = 0; i < kern.Length; i++) kern[i] /= som;
        using var tussen = bron.Copy();
        var uit = bron.Copy();
        Pas((byte*)bron.GetPixels(), (byte*)tussen.GetPixels(), true);
        Pas((byte*)tussen.GetPixels(), (byte*)uit.GetPixels(), false);
        return uit;

        // stap is the distance in bytes to the next pixel in the pass's direction, lengte the
        // number of pixels that way. All four bytes of a pixel are weighted, alpha included.
        void Pas(byte* van, byte* naar, bool langsRij) => Parallel.For(0, h, y =>
        {
            long stap = langsRij ? 4 : rij;
            int lengte = langsRij ? b : h;
            for (int x = 0; x < b; x++)
            {
                byte* p = van + (long)y * rij + x * 4;
                int plek = langsRij ? x : y;
                double t0 = 0, t1 = 0, t2 = 0, t3 = 0;
                for (int j = -r; j <= r; j++)
                {
                    byte* q = p + (Math.Clamp(plek + j, 0, lengte - 1) - plek) * stap;
                    double w = kern[j + r];
                    t0 += w * q[0]; t1 += w * q[1]; t2 += w * q[2]; t3 += w * q[3];
                }
                byte* n = naar + (long)y * rij + x * 4;
                n[0] = (byte)Math.Round(t0); n[1] = (byte)Math.Round(t1);
                n[2] = (byte)Math.Round(t2); n[3] = (byte)Math.Round(t3);
            }
        });
    }

    /// <summary>Bewegingsvervaging — het beeld wordt veelmaals verschoven in een richting.</summary>
    public static SKBitmap BewegingVervagen(SKBitmap bron, double hoek, double afstand)
    {
        var uit = Document.NieuwBeeld(bron.Width, bron.Height);
        // At least two copies, so the step formula below never divides by zero. A distance of 10
        // gives 10 copies.
        int n = Math.Max(2, (int)Math.Ceiling(afstand));
        double r = hoek * Math.PI / 180;
        using var c = new SKCanvas(uit);
        using var p = new SKPaint { BlendMode = SKBlendMode.Plus };
        using var beeld = SKImage.FromBitmap(bron);
        var mode = new SKSamplingOptions(SKFilterMode.Linear);
        // Each copy carries about 1/n of full strength and the Plus blend sums them, approximating
        // an average. For n = 10, alpha is 26.
        byte alfa = (byte)Math.Max(1, Math.Round(255.0 / n));
        p.Color = SKColors.White.WithAlpha(alfa);
        for (int i = 0; i < n; i++)
        {
            // Offsets run evenly from −afstand/2 to +afstand/2, centring the streak on the
            // original position. Y is negated so that a positive angle points up on screen.
            double stap = (i / (double)(n - 1) - .5) * afstand;
            c.DrawImage(beeld, (float)(Math.Cos(r) * stap), (float)(-Math.Sin(r) * stap), mode, p);
        }
        return uit;
    }

    /// <summary>Onscherp masker — het verschil met een vervaagde kopie wordt versterkt.</summary>
    public static unsafe SKBitmap Verscherpen(SKBitmap bron, double hoeveelheid, double straal, int drempel)
    {
        // The blurred copy only serves as a reference and is disposed when the method returns.
        using var vaag = Vervagen(bron, straal);
        var uit = bron.Copy();
        double k = hoeveelheid / 100;
        byte* v = (byte*)vaag.GetPixels();
        byte* u = (byte*)uit.GetPixels();
        int rij = uit.RowBytes;
        // Rows are independent, so they run in parallel. Each row is read from the blurred copy
        // and written in place in the output copy through raw pointers, which assumes 4 bytes per
        // pixel.
        Parallel.For(0, uit.Height, y =>
        {
            byte* vr = v + (long)y * rij;
            byte* ur = u + (long)y * rij;
            for (int x = 0; x < uit.Width * 4; x += 4)
            {
                int a = ur[x + 3];
                for (int kanaal = 0; kanaal < 3; kanaal++)
                {
                    // Worked example: a value of 120 against a blurred 100 with an amount of 50
                    // gives 120 + 0.5·20 = 130. A difference below the threshold leaves the byte
                    // as it is.
                    int waarde = ur[x + kanaal];
                    int verschil = waarde - vr[x + kanaal];
                    // Voorvermenigvuldigd: een kanaal blijft onder de alfa.
                    if (Math.Abs(verschil) >= drempel)
                        ur[x + kanaal] = (byte)Math.Clamp(waarde + k * verschil, 0, a);
                }
            }
        });
        return uit;
    }

    /// <summary>Ruis — gelijk over de kanalen, of per kanaal in kleur.</summary>
    public static SKBitmap Ruis(SKBitmap bron, double hoeveel, bool kleur)
    {
        var uit = bron.Copy();
        // At 100, offsets reach about ±128.
        double s = hoeveel / 100 * 128;
        PerPixel(uit, (ref byte b, ref byte g, ref byte r, byte a) =>
        {
            var rnd = Random.Shared;
            // In grey mode the same offset goes to all three channels, so hue is kept. In colour
            // mode red uses d while blue and green each draw their own offset.
            int d = (int)((rnd.NextDouble() * 2 - 1) * s);
            if (kleur)
            {
                b = (byte)Math.Clamp(b + (int)((rnd.NextDouble() * 2 - 1) * s), 0, 255);
                g = (byte)Math.Clamp(g + (int)((rnd.NextDouble() * 2 - 1) * s), 0, 255);
                r = (byte)Math.Clamp(r + d, 0, 255);
                return;
            }
            b = (byte)Math.Clamp(b + d, 0, 255);
            g = (byte)Math.Clamp(g + d, 0, 255);
            r = (byte)Math.Clamp(r + d, 0, 255);
        });
        return uit;
    }

    /// <summary>Pixelvorming — het beeld wordt verkleind en zonder vervaging weer vergroot.</summary>
    public static SKBitmap Pixelvorming(SKBitmap bron, int blok)
    {
        // Worked example: a 1000-pixel-wide image with a block size of 30 gives 34 cells. These
        // are drawn 1020 wide, and the extra 20 pixels fall outside the bitmap, so the last column
        // of blocks is still full size.
        blok = Math.Max(2, blok);
        int b = Math.Max(1, (int)Math.Ceiling(bron.Width / (double)blok));
        int h = Math.Max(1, (int)Math.Ceiling(bron.Height / (double)blok));
        // Mipmapped linear sampling averages each block's area instead of picking single pixels.
        using var klein = bron.Resize(new SKImageInfo(b, h, SKColorType.Bgra8888, SKAlphaType.Premul),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        var uit = Document.NieuwBeeld(bron.Width, bron.Height);
        using var c = new SKCanvas(uit);
        using var beeld = SKImage.FromBitmap(klein);
        c.DrawImage(beeld, new SKRect(0, 0, b * blok, h * blok), new SKSamplingOptions(SKFilterMode.Nearest), null);
        return uit;
    }

    /// <summary>Reliëf — in grijs.</summary>
    public static SKBitmap Relief(SKBitmap bron)
    {
        // The kernel weights sum to 1, so flat areas keep their colour and only diagonal slopes
        // turn light or dark before the grey step.
        float[] kern = [-2, -1, 0, -1, 1, 1, 0, 1, 2];
        using var f = SKImageFilter.CreateMatrixConvolution(new SKSizeI(3, 3), kern, 1, 0, new SKPointI(1, 1), SKShaderTileMode.Clamp, false);
        using var p = new SKPaint { ImageFilter = f };
        using var reliëf = Teken(bron, p);
        return ZwartWit(reliëf);
    }

    /// <summary>Randen — donkere lijnen op wit.</summary>
    public static SKBitmap Randen(SKBitmap bron)
    {
        // The kernel weights sum to 0, so flat areas become black and edges bright. Grey and
        // invert then turn this into dark lines on white.
        float[] kern = [-1, -1, -1, -1, 8, -1, -1, -1, -1];
        using var f = SKImageFilter.CreateMatrixConvolution(new SKSizeI(3, 3), kern, 1, 0, new SKPointI(1, 1), SKShaderTileMode.Clamp, false);
        using var p = new SKPaint { ImageFilter = f };
        using var randen = Teken(bron, p);
        using var grijs = ZwartWit(randen);
        return Omkeren(grijs);
    }

    /// <summary>Bemonstering naar schaal — mipmaps bij sterk verkleinen, kubisch daarboven.</summary>
    public static SKSamplingOptions Bemonstering(double schaal)
    {
        // Worked example: a reduction from 4000 to 1000 is a scale of 0.25, which gets mipmaps. A
        // scale of 0.5 to just under 1 gets Mitchell, and 1 or more gets Catmull-Rom.
        if (schaal < 0.5) return new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
        if (schaal < 1) return new SKSamplingOptions(SKCubicResampler.Mitchell);
        return new SKSamplingOptions(SKCubicResampler.CatmullRom);
    }

    /// <summary>Schalen naar een nieuwe maat.</summary>
    public static SKBitmap Schalen(SKBitmap bron, int b, int h)
    {
        var uit = Document.NieuwBeeld(b, h);
        using var c = new SKCanvas(uit);
        using var beeld = SKImage.FromBitmap(bron);
        // The image is stretched to b×h regardless of aspect ratio. The sampling is chosen by the
        // stronger of the two reductions.
        c.DrawImage(beeld, new SKRect(0, 0, b, h), Bemonstering(Math.Min(b / (double)bron.Width, h / (double)bron.Height)), null);
        return uit;
    }

    /// <summary>Een masker schalen naar een nieuwe maat.</summary>
    public static SKBitmap SchaalMasker(SKBitmap bron, int b, int h)
    {
        var uit = Document.NieuwMasker(b, h);
        using var c = new SKCanvas(uit);
        using var beeld = SKImage.FromBitmap(bron);
        c.DrawImage(beeld, new SKRect(0, 0, b, h), new SKSamplingOptions(SKFilterMode.Linear), null);
        return uit;
    }

    /// <summary>Transformeren met een matrix, naar een beeld of een masker.</summary>
    public static SKBitmap Transformeer(SKBitmap bron, int b, int h, SKMatrix m, bool masker = false, bool scherp = true)
    {
        // The matrix maps source coordinates into the output. The source is drawn at the origin,
        // and anything falling outside b×h is cut off. Nearest sampling is the default; otherwise
        // Mitchell is used.
        var uit = masker ? Document.NieuwMasker(b, h) : Document.NieuwBeeld(b, h);
        using var c = new SKCanvas(uit);
        c.SetMatrix(m);
        using var beeld = SKImage.FromBitmap(bron);
        c.DrawImage(beeld, 0, 0,
            scherp ? new SKSamplingOptions(SKFilterMode.Nearest) : new SKSamplingOptions(SKCubicResampler.Mitchell), null);
        return uit;
    }
}
