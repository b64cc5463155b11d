/*
 * Converts between image files and Document objects. Open picks a route by extension: .design zip
 * projects, PSD and PSB layer collections through ImageMagick, and any other picture through a
 * SkiaSharp codec with ImageMagick as the fallback. Bewaar also routes by extension. It writes a
 * project zip, a layered PSD, or a flattened image encoded by Codeer. Each save route writes to a
 * ".bezig" file first and only then moves it over the target. The Opslaan and Leesbaar tables
 * drive the dialog filters, FormaatVan and KanOpenen.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using ImageMagick;
using SkiaSharp;

namespace Design;

/// <summary>
/// Leest en schrijft afbeeldingen.
/// </summary>
public static partial class Bestanden
{
    /// <summary>Design bewaart eigen projecten als zip met een JSON-beschrijving en een PNG per laag.</summary>
    public const string EigenExt = ".design";

    /// <summary>Een opslagformaat: naam, uitbreidingen, of het een kwaliteit kent en of het lagen bewaart.</summary>
    public sealed record Formaat(string Naam, string[] Ext, bool Kwaliteit, bool Lagen);

    /// <summary>De formaten waarin opgeslagen kan worden; het eerste is het eigen projectformaat.</summary>
    public static readonly Formaat[] Opslaan =
    [
        new Formaat("Design-project", [EigenExt], false, true),
        new Formaat("PNG", [".png"], false, false),
        new Formaat("JPEG", [".jpg", ".jpeg"], true, false),
        new Formaat("WebP", [".webp"], true, false),
        new Formaat("AVIF", [".avif"], true, false),
        new Formaat("Photoshop", [".psd"], false, true),
        new Formaat("TIFF", [".tif", ".tiff"], false, false),
        new Formaat("GIF", [".gif"], false, false),
        new Formaat("BMP", [".bmp"], false, false),
        new Formaat("Pictogram", [".ico"], false, false),
    ];

    /// <summary>De uitbreidingen die geopend kunnen worden.</summary>
    private static readonly string[] Leesbaar =
    [
        ".design", ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".webp", ".avif", ".heic", ".heif",
        ".gif", ".bmp", ".dib", ".ico", ".cur", ".tif", ".tiff", ".psd", ".psb", ".tga", ".jxl",
        ".svg", ".pcx", ".ppm", ".pgm", ".pbm", ".dds", ".jp2", ".exr", ".hdr", ".qoi",
    ];

    /// <summary>Het filter voor het open-dialoog – alle afbeeldingen samen, plus losse formaten.</summary>
    public static string OpenFilter =>
        $"Alle afbeeldingen|{string.Join(";", Leesbaar.Select(e => "*" + e))}" +
        $"|Design-project (*{EigenExt})|*{EigenExt}" +
        "|Photoshop (*.psd)|*.psd;*.psb" +
        "|Alle bestanden (*.*)|*.*";

    /// <summary>Het filter voor het opslaan-dialoog.</summary>
    public static string OpslaanFilter =>
        string.Join("|", Opslaan.Select(f =>
            $"{f.Naam} (*{f.Ext[0]})|{string.Join(";", f.Ext.Select(e => "*" + e))}"));

    /// <summary>Het opslaanformaat bij een bestandsnaam, of niets.</summary>
    public static Formaat? FormaatVan(string pad)
    {
        // The extension is lowercased, so "Foto.JPG" gives ".jpg" and matches JPEG; a path with no
        // extension gives "" and matches nothing, so the result is null.
        var ext = Path.GetExtension(pad).ToLowerInvariant();
        // No extension appears in two entries, so the first match is the only match.
        return Opslaan.FirstOrDefault(f => f.Ext.Contains(ext));
    }

    /// <summary>Of de uitbreiding van dit bestand op de lijst van te openen formaten staat.</summary>
    public static bool KanOpenen(string pad) => Leesbaar.Contains(Path.GetExtension(pad).ToLowerInvariant());

    /// <summary>Opent een bestand, eigen project of willekeurig beeld.</summary>
    public static Document Open(string pad)
    {
        var ext = Path.GetExtension(pad).ToLowerInvariant();
        Document doc;

        // Whatever the route, the Pad, Naam and Gewijzigd settings below are applied to the
        // result.
        if (ext == EigenExt)
            doc = OpenProject(pad);
        else if (ext is ".psd" or ".psb")
            doc = OpenMetLagen(pad);
        else
        {
            // These extensions skip the SkiaSharp attempt entirely and are read only by
            // ImageMagick.
            var skBeeld = ext is ".tif" or ".svg" or ".tga" or ".jxl" or ".tiff"
                or ".avif" or ".heic" or ".heif";

            // A null from OpenSkia (no codec, or a failed decode) falls through to ImageMagick on
            // the next line.
            SKBitmap? beeld = skBeeld ? null : OpenSkia(pad);
            beeld ??= OpenMagick(pad);
            doc = Document.Uit(beeld, "Achtergrond");
        }

        // Setting these after loading makes all three routes leave the document named after the
        // file and marked unchanged.
        doc.Pad = pad;
        doc.Naam = Path.GetFileName(pad);
        doc.Gewijzigd = false;
        return doc;
    }

    private static SKBitmap? OpenSkia(string pad)
    {
        // A null from this step or from the codec step returns null, which hands the file to
        // ImageMagick in Open.
        using var data = SKData.Create(pad);
        if (data == null) return null;

        using var codec = SKCodec.Create(data);
        if (codec == null) return null;

        var bmp = Pixels(codec);
        if (bmp == null) return null;
        // The codec's orientation tag is applied, so the bitmap that comes back is already
        // upright.
        return Rechtop(bmp, codec.EncodedOrigin);
    }

    /// <summary>Decodes the codec's pixels, or gives null when decoding fails.</summary>
    private static SKBitmap? Pixels(SKCodec codec)
    {
        // Whatever the source colour type, pixels are decoded into 32-bit BGRA with premultiplied
        // alpha.
        var straks = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);

        var bmp = new SKBitmap(straks);
        var resultaat = codec.GetPixels(straks, bmp.GetPixels());
        // IncompleteInput is accepted, so a truncated file still yields the rows decoded so far;
        // any other failure disposes the bitmap and returns null.
        if (resultaat is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            bmp.Dispose();
            return null;
        }
        return bmp;
    }

    /// <summary>Zet een camerafoto in zijn echte stand, zonder dat er een enkel beeldpunt van verloren gaat.</summary>
    private static SKBitmap Rechtop(SKBitmap bmp, SKEncodedOrigin stand)
    {
        // An upright image is returned as the same bitmap, with no copy.
        if (stand == SKEncodedOrigin.TopLeft)
            return bmp;

        // The four origins from LeftTop to LeftBottom turn the picture by a quarter, so width and
        // height swap: a 4000×3000 photo becomes 3000×4000.
        var gedraaid = stand is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;
        var recht = Document.NieuwBeeld(gedraaid ? bmp.Height : bmp.Width, gedraaid ? bmp.Width : bmp.Height);

        using var canvas = new SKCanvas(recht);
        // The matrix maps source to target as x' = scaleX·x + skewX·y + transX and y' = skewY·x +
        // scaleY·y + transY. For RightTop on a 4000×3000 source, (0,0) goes to (3000,0) and
        // (4000,3000) goes to (0,4000), which is a clockwise quarter turn.
        canvas.SetMatrix(stand switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, bmp.Width, 0, 1, 0, 0, 0, 1),  // rechts-links spiegelen
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, bmp.Width, 0, -1, bmp.Height, 0, 0, 1),// 180° draaien
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, bmp.Height, 0, 0, 1),         // boven-onder
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),                      // spiegelen langs de diagonaal
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, bmp.Height, 1, 0, 0, 0, 0, 1),           // 90° rechts
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, bmp.Height, -1, 0, bmp.Width, 0, 0, 1),
            SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, bmp.Width, 0, 0, 1),          // 90° links
            _ => SKMatrix.Identity,
        });
        // The matrix does all the positioning, so the bitmap is drawn at the origin.
        canvas.DrawBitmap(bmp, 0, 0);

        // The input bitmap is disposed here, so after a turn callers must use only the returned
        // bitmap.
        bmp.Dispose();
        return recht;
    }

    /// <summary>Opent alles wat ImageMagick lezen kan, rechtop gezet.</summary>
    private static SKBitmap OpenMagick(string pad)
    {
        using var img = new MagickImage(pad);
        // AutoOrient applies the file's orientation tag before conversion, matching what Rechtop
        // does on the SkiaSharp route.
        img.AutoOrient();
        return UitMagick(img);
    }

    /// <summary>Zet een beeld om naar een ImageMagick-beeld in sRGB.</summary>
    private static unsafe MagickImage NaarMagick(SKBitmap bmp)
    {
        // Pixels are read out as unpremultiplied BGRA bytes, matching the BGRA char mapping given
        // to ImageMagick on the next line.
        var info = new SKImageInfo(bmp.Width, bmp.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var settings = new PixelReadSettings((uint)bmp.Width, (uint)bmp.Height, StorageType.Char, PixelMapping.BGRA);

        // BytesSize covers tightly packed rows of four bytes per pixel, so a 100×50 bitmap needs
        // 20000 bytes. The array is pinned only while ReadPixels converts into it.
        byte[] kleuren = new byte[info.BytesSize];
        fixed (byte* p = kleuren)
        using (var pm = bmp.PeekPixels()) pm.ReadPixels(info, (IntPtr)p, info.RowBytes);

        var img = new MagickImage();
        img.ReadPixels(kleuren, settings);
        // The colour space is set to sRGB after the raw bytes are read.
        img.ColorSpace = ColorSpace.sRGB;
        return img;
    }

    /// <summary>Zet een ImageMagick-beeld om naar een bitmap in het gedeelde formaat (BGRA, voorvermenigvuldigd).</summary>
    private static unsafe SKBitmap UitMagick(IMagickImage<byte> img)
    {
        int w = (int)img.Width, h = (int)img.Height;
        // ImageMagick hands out unpremultiplied BGRA bytes; reading them through a pixmap of that
        // kind converts them into the premultiplied layout of the rest of the program.
        byte[] kleuren = img.GetPixelsUnsafe().ToByteArray(PixelMapping.BGRA)!;
        var bmp = Document.NieuwBeeld(w, h);
        fixed (byte* p = kleuren)
        using (var pm = new SKPixmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul), (IntPtr)p, w * 4))
            pm.ReadPixels(bmp.Info, bmp.GetPixels(), bmp.RowBytes);
        return bmp;
    }

    // ─── Open ───────────────────────────────────────────────────────────

    /// <summary>Opent een Photoshop-bestand laag voor laag; het eerste beeld is het samengevoegde geheel.</summary>
    private static Document OpenMetLagen(string pad)
    {
        // ImageMagick reads a PSD as a collection: image 0 is the merged composite and the rest
        // are the layers.
        using var col = new MagickImageCollection(pad);

        // A file with a single image becomes a one-layer document.
        if (col.Count <= 1)
            return Document.Uit(UitMagick(col[0]), "Achtergrond");

        // The canvas takes its size from the composite, not from the individual layers.
        var w = (int)col[0].Width;
        var h = (int)col[0].Height;
        var d = new Document(w, h);

        for (var i = 1; i < col.Count; i++)
        {
            var frame = col[i];
            // Each layer gets a full-canvas bitmap and the frame is drawn at its page offset. A
            // 200×100 layer at Page (50,30) on an 800×600 canvas covers x 50–249 and y 30–129.
            var bmp = Document.NieuwBeeld(w, h);
            using (var f = UitMagick(frame))
            using (var c = new SKCanvas(bmp))
                c.DrawBitmap(f, frame.Page.X, frame.Page.Y);

            // Unnamed layers are numbered from 1, because index 0 is the composite.
            var naam = frame.GetAttribute("label") ?? $"Laag {i}";
            // The blend table mirrors the one in BewaarPsd, so each of the fifteen mapped modes
            // survives a save and reopen. Any other operator becomes normal SrcOver blending.
            var laag = new Laag(bmp, naam)
            {
                Modus = frame.Compose switch
                {
                    CompositeOperator.Multiply => SKBlendMode.Multiply,
                    CompositeOperator.Screen => SKBlendMode.Screen,
                    CompositeOperator.Overlay => SKBlendMode.Overlay,
                    CompositeOperator.Darken => SKBlendMode.Darken,
                    CompositeOperator.Lighten => SKBlendMode.Lighten,
                    CompositeOperator.ColorDodge => SKBlendMode.ColorDodge,
                    CompositeOperator.ColorBurn => SKBlendMode.ColorBurn,
                    CompositeOperator.SoftLight => SKBlendMode.SoftLight,
                    CompositeOperator.HardLight => SKBlendMode.HardLight,
                    CompositeOperator.Difference => SKBlendMode.Difference,
                    CompositeOperator.Exclusion => SKBlendMode.Exclusion,
                    CompositeOperator.Hue => SKBlendMode.Hue,
                    CompositeOperator.Saturate => SKBlendMode.Saturation,
                    CompositeOperator.Colorize => SKBlendMode.Color,
                    CompositeOperator.Luminize => SKBlendMode.Luminosity,
                    _ => SKBlendMode.SrcOver,
                },
            };

            // Only the exact artifact value "0" hides a layer.
            if (frame.GetArtifact("psd:layer.visible") == "0")
                laag.Zichtbaar = false;
            // The opacity attribute is read on a 0–255 scale: 128 gives about 0.502. A missing or
            // unparseable value leaves Dekking at the Laag default.
            if (double.TryParse(frame.GetAttribute("psd:layer.opacity"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity))
                laag.Dekking = (float)Math.Clamp(opacity / 255.0, 0.0, 1.0);

            d.Lagen.Add(laag);
        }

        // The last layer added, the topmost one read from the file, becomes the active layer.
        d.Actief = d.Lagen.Count - 1;
        return d;
    }

    /// <summary>Opent een eigen project: een zip met design.json en een PNG per laag.</summary>
    private static Document OpenProject(string pad)
    {
        using var zip = ZipFile.OpenRead(pad);

        var json = zip.GetEntry("design.json")!.Open();
        // A JSON body that deserializes to null is rejected like any other malformed project.
        var info = JsonSerializer.Deserialize<ProjectInfo>(json)
            ?? throw new InvalidDataException("Dit is geen Design-project.");

        // The size product is computed as a long so it cannot wrap around. 30000×20000×4 is 2.4
        // billion, over int.MaxValue, and is rejected; 20000×20000×4 is 1.6 billion and is
        // accepted.
        if (info.Breedte <= 0 || info.Hoogte <= 0 || (long)info.Breedte * info.Hoogte * 4 > int.MaxValue
            || info.Lagen == null)
            throw new InvalidDataException("Dit is geen Design-project.");

        var d = new Document(info.Breedte, info.Hoogte);

        // Layers are rebuilt in the order design.json lists them, which is the order BewaarProject
        // wrote them.
        foreach (var l in info.Lagen)
        {
            // A listed layer PNG that is missing from the zip rejects the whole project.
            var entry = zip.GetEntry(l.Bestand)
                ?? throw new InvalidDataException("Dit is geen Design-project.");
            using var stream = entry.Open();
            // The zip entry is buffered in memory and rewound so that decoding starts at byte 0.
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;

            using var bmp = SKBitmap.Decode(ms)
                ?? throw new InvalidDataException("Dit is geen Design-project.");
            // The 1×1 bitmap is only a placeholder. ZetGeheel then receives the decoded PNG, its
            // stored offset, the canvas size and the text info. Modus is parsed from the enum name
            // that BewaarProject wrote, with unknown names falling back to SrcOver, and effects
            // are kept only when Iets is true.
            var laag = new Laag(Document.NieuwBeeld(1, 1), l.Naam)
            {
                Zichtbaar = l.Zichtbaar,
                Dekking = l.Dekking,
                Modus = Enum.TryParse<SKBlendMode>(l.Modus, out var m) ? m : SKBlendMode.SrcOver,
                Effecten = l.Effecten is { Iets: true } ? l.Effecten : null,
            };

            laag.ZetGeheel(bmp, l.X, l.Y, info.Breedte, info.Hoogte, l.Tekst);
            d.Lagen.Add(laag);
        }

        // A stored active index outside the layer range falls back to the top layer: Actief 5 with
        // three layers gives 2.
        d.Actief = info.Actief >= 0 && info.Actief < d.Lagen.Count ? info.Actief : d.Lagen.Count - 1;
        return d;
    }

    // ─── Opslaan ────────────────────────────────────────────────────────

    /// <summary>Bewaart een eigen project: per laag een PNG, de beschrijving in JSON en een voorbeeld.</summary>
    private static void BewaarProject(Document doc, string pad)
    {
        // The whole archive is written and closed before the move, so the file at pad is not
        // touched until a complete project exists.
        var tijdelijk = pad + ".bezig";
        using (var bestand = File.Create(tijdelijk))
        using (var zip = new ZipArchive(bestand, ZipArchiveMode.Create))
        {
            var lagen = new List<LaagInfo>();
            for (var i = 0; i < doc.Lagen.Count; i++)
            {
                var laag = doc.Lagen[i];
                // Entry names are the index plus one, padded to three digits: lagen/001.png,
                // lagen/002.png and so on.
                var naam = $"lagen/{i + 1:D3}.png";
                // The entry is stored without zip compression, since PNG data is already
                // compressed.
                var entry = zip.CreateEntry(naam, CompressionLevel.NoCompression);

                // Geheel returns the pixels to store and, through plek, their offset on the
                // canvas. The offset is saved as X and Y and handed back to ZetGeheel on opening.
                var beeld = laag.Geheel(out var plek);
                using (var s = entry.Open())
                using (var data = beeld.Encode(SKEncodedImageFormat.Png, 100))
                    data.SaveTo(s);
                // Only a bitmap that Geheel created is disposed here; disposing the layer's own
                // Beeld would destroy the layer.
                if (!ReferenceEquals(beeld, laag.Beeld))
                    beeld.Dispose();

                // The blend mode is stored by enum name, which OpenProject reads back with
                // Enum.TryParse.
                lagen.Add(new LaagInfo(laag.Naam, laag.Zichtbaar, laag.Dekking, laag.Modus.ToString(), naam,
                    laag.Effecten is { Iets: true } ? laag.Effecten : null, plek.X, plek.Y, laag.Tekst));
            }

            // The version is written as 2.
            var info = new ProjectInfo(2, doc.Breedte, doc.Hoogte, doc.Actief, lagen);
            using (var s = zip.CreateEntry("design.json").Open())
                JsonSerializer.Serialize(s, info, new JsonSerializerOptions { WriteIndented = true });

            // A flattened preview is stored beside the layers; OpenProject does not read it.
            using (var s = zip.CreateEntry("voorbeeld.png", CompressionLevel.NoCompression).Open())
            using (var plat = doc.Plat())
            using (var data = plat.Encode(SKEncodedImageFormat.Png, 100))
                data.SaveTo(s);
        }
        // Overwrite is true, so an existing file at pad is replaced in one step.
        File.Move(tijdelijk, pad, true);
    }

    /// <summary>
    /// Bewaart het document in <paramref name="pad"/>; het formaat volgt uit de uitbreiding.
    /// </summary>
    public static void Bewaar(Document doc, string pad, int kwaliteit = 90)
    {
        // An extension that is not in Opslaan is rejected before any file is created.
        if (FormaatVan(pad) == null)
            throw new NotSupportedException("Dit formaat kan Design niet opslaan.");

        var ext = Path.GetExtension(pad).ToLowerInvariant();

        if (ext == EigenExt)
        {
            BewaarProject(doc, pad);
            return;
        }

        // Only .psd reaches this branch, because .psb is not in Opslaan and FormaatVan has already
        // rejected it.
        if (ext == ".psd")
        {
            BewaarPsd(doc, pad);
            return;
        }

        using var plat = doc.Plat();

        // The temporary file takes the full encoded bytes before replacing the target, as the
        // other two save routes do.
        var tijdelijk = pad + ".bezig";
        File.WriteAllBytes(tijdelijk, Codeer(plat, ext, kwaliteit));
        File.Move(tijdelijk, pad, true);
    }

    /// <summary>
    /// Codeert het platte beeld naar het formaat van <paramref name="ext"/>.
    /// </summary>
    public static byte[] Codeer(SKBitmap plat, string ext, int kwaliteit = 90)
    {
        // The extension is lowercased again because Codeer is public and may be called directly.
        ext = ext.ToLowerInvariant();
        switch (ext)
        {
            case ".png":
                // PNG ignores kwaliteit and always uses all row filters with zlib level 6.
                return Bytes(plat.PeekPixels().Encode(new SKPngEncoderOptions(
                    SKPngEncoderFilterFlags.AllFilters, zLibLevel: 6)));

            // JPEG kent geen alfa: eerst op wit
            case ".jpg": case ".jpeg":
                // Transparent areas are composited onto white, so a half-transparent red pixel
                // becomes pink. A kwaliteit of 90 or more keeps full chroma (4:4:4), while 85, for
                // example, uses 4:2:0.
                using (var wit = OpWit(plat))
                    return Bytes(wit.PeekPixels().Encode(new SKJpegEncoderOptions(
                        kwaliteit, kwaliteit >= 90
                            ? SKJpegEncoderDownsample.Downsample444
                            : SKJpegEncoderDownsample.Downsample420,
                        SKJpegEncoderAlphaOption.Ignore)));

            // A kwaliteit of 100 or more switches to lossless mode; below that, kwaliteit is the
            // lossy quality, for example 80.
            case ".webp":
                // vanaf 100 zonder verlies
                var options = kwaliteit >= 100
                    ? new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossless, 75f)
                    : new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossy, kwaliteit);
                return Bytes(plat.PeekPixels().Encode(options));

            // Al het overige via ImageMagick.
            default:
                // The default branch covers AVIF, TIFF, GIF, BMP and ICO, all converted to an sRGB
                // ImageMagick image first.
                using (var img = NaarMagick(plat))
                {
                    if (ext == ".avif")
                        img.Quality = (uint)kwaliteit;

                    // BMP zonder alfakanaal als er niets doorzichtig is
                    if (ext == ".bmp" && !HeeftTransparantie(plat))
                        img.HasAlpha = false;

                    // ICO is hoogstens 256 bij 256
                    if (ext == ".ico" && (img.Width > 256 || img.Height > 256))
                        img.Resize(new MagickGeometry(256, 256));

                    if (ext is ".tif" or ".tiff")
                        img.Settings.Compression = CompressionMethod.LZW;

                    // Any extension that reaches this point and has no entry in the list, such as
                    // .psd or .design passed straight to Codeer, throws NotSupportedException.
                    return img.ToByteArray(ext switch
                    {
                        ".avif" => MagickFormat.Avif,
                        ".tif" or ".tiff" => MagickFormat.Tiff,
                        ".gif" => MagickFormat.Gif,
                        ".bmp" => MagickFormat.Bmp,
                        ".ico" => MagickFormat.Ico,
                        _ => throw new NotSupportedException(ext),
                    });
                }
        }
    }

    private static byte[] Bytes(SKData? data)
    {
        // A null result means encoding failed and is reported as an IOException; otherwise the
        // bytes are copied out and the SKData is disposed.
        if (data == null)
            throw new IOException("Het beeld kon niet worden omgezet.");
        using (data)
            return data.ToArray();
    }

    private static void Schrijf(SKData? data, string pad)
    {
        // Unlike the save routes, this writes straight to pad with no temporary file.
        if (data == null)
            throw new IOException("Het beeld kon niet worden omgezet.");
        using (data)
        using (FileStream stream = File.Create(pad))
            data.SaveTo(stream);
    }

    /// <summary>Het beeld op een witte achtergrond, voor formaten zonder transparantie.</summary>
    private static SKBitmap OpWit(SKBitmap bmp)
    {
        // The result is a new bitmap the caller must dispose. Drawing with normal blending leaves
        // fully transparent areas pure white.
        var db = Document.NieuwBeeld(bmp.Width, bmp.Height, SKColors.White);
        using var canvas = new SKCanvas(db);
        canvas.DrawBitmap(bmp, 0, 0);
        return db;
    }

    private static bool HeeftTransparantie(SKBitmap b)
    {
        unsafe
        {
            // The scan assumes four bytes per pixel, alpha as the fourth byte and tightly packed
            // rows, so pixel 10 has its alpha at byte 43. It runs from the last pixel backwards
            // and stops at the first alpha below 255.
            var p = (byte*)b.GetPixels();
            for (var i = (long)b.Width * b.Height; i-- > 0;)
                if (p[i * 4 + 3] != 255)
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Bewaart een Photoshop-bestand: eerst het samengevoegde geheel, daarna de zichtbare lagen.
    /// </summary>
    private static void BewaarPsd(Document doc, string pad)
    {
        // Image 0 must be the composite, because OpenMetLagen reads col[0] that way.
        using var col = new MagickImageCollection();

        using (var plat = doc.Plat())
            col.Add(NaarMagick(plat));

        // Hidden layers are left out of the file completely.
        foreach (var l in doc.Lagen.Where(l => l.Zichtbaar))
        {
            // Dekking en effecten worden in de pixels van de laag ingebakken.
            MagickImage img;
            // Opacity below 1 or active effects are baked into the pixels by Effecten.Ingebakken.
            // The baked bitmap can be disposed right away because NaarMagick copies its pixels
            // into a new array.
            if (l.Dekking < 1f || l.Effecten is { Iets: true })
            {
                using var gebakken = Effecten.Ingebakken(l, l.Dekking);
                img = NaarMagick(gebakken);
            }
            else
                img = NaarMagick(l.Beeld);
            // The label is what OpenMetLagen reads back as the layer name.
            img.SetAttribute("label", l.Naam);

            img.Settings.Compression = CompressionMethod.RLE;
            // This is the reverse of the table in OpenMetLagen; any other mode is written as Over.
            img.Compose = l.Modus switch
            {
                SKBlendMode.Multiply => CompositeOperator.Multiply,
                SKBlendMode.Screen => CompositeOperator.Screen,
                SKBlendMode.Overlay => CompositeOperator.Overlay,
                SKBlendMode.Darken => CompositeOperator.Darken,
                SKBlendMode.Lighten => CompositeOperator.Lighten,
                SKBlendMode.ColorDodge => CompositeOperator.ColorDodge,
                SKBlendMode.ColorBurn => CompositeOperator.ColorBurn,
                SKBlendMode.SoftLight => CompositeOperator.SoftLight,
                SKBlendMode.HardLight => CompositeOperator.HardLight,
                SKBlendMode.Difference => CompositeOperator.Difference,
                SKBlendMode.Exclusion => CompositeOperator.Exclusion,
                SKBlendMode.Hue => CompositeOperator.Hue,
                SKBlendMode.Saturation => CompositeOperator.Saturate,
                SKBlendMode.Color => CompositeOperator.Colorize,
                SKBlendMode.Luminosity => CompositeOperator.Luminize,
                _ => CompositeOperator.Over,
            };

            col.Add(img);
        }

        var tijdelijk = pad + ".bezig";
        // The composite gets the same RLE compression as the layers.
        col[0].Settings.Compression = CompressionMethod.RLE;
        col.Write(tijdelijk, MagickFormat.Psd);
        File.Move(tijdelijk, pad, true);
    }

    public static byte[] Png(SKBitmap bmp)
    {
        // This uses SkiaSharp's default PNG settings, not the filter and zlib options that Codeer
        // uses.
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Leest een beeld uit bytes; wat SkiaSharp niet kent, gaat naar ImageMagick.</summary>
    public static SKBitmap? Decode(byte[] bytes)
    {
        // The bytes are copied into SKData, so the caller's array is not held by the codec.
        using var data = SKData.CreateCopy(bytes);
        using var cod = SKCodec.Create(data);
        // Without a SkiaSharp codec, ImageMagick gets the bytes; any exception it throws turns
        // into a null result.
        if (cod == null)
        {
            try
            {
                using var img = new MagickImage(bytes);
                return UitMagick(img);
            }
            catch
            {
                return null;
            }
        }
        // Decoding uses the same premultiplied BGRA layout and the same check of the result as
        // OpenSkia.
        return Pixels(cod);
    }

    /// <summary>
    /// This holds one layer entry of design.json. When X, Y, Effecten or Tekst are absent from the
    /// JSON, the parameter defaults apply: offset 0,0 and no effects or text.
    /// </summary>
    private sealed record LaagInfo(string Naam, bool Zichtbaar, float Dekking, string Modus, string Bestand,
        Effecten? Effecten = null, int X = 0, int Y = 0, TekstInfo? Tekst = null);

    /// <summary>
    /// This is the root of design.json. Breedte and Hoogte are the canvas size, and Actief is the
    /// index of the active layer in Lagen.
    /// </summary>
    private sealed record ProjectInfo(int Versie, int Breedte, int Hoogte, int Actief, List<LaagInfo> Lagen);
}
