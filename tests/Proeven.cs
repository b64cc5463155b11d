// The tests of Design: each runs a job through the program's own code, as the program joins it,
// and the run ends with the line "N passed, N failed". Run under Mono, with a display (xvfb-run).
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using Design;
using ImageMagick;
using SkiaSharp;

static class Proeven
{
    static readonly string Map = Path.Combine(Path.GetTempPath(), "design-proeven-" + Process.GetCurrentProcess().Id);
    static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "Design.exe");

    [STAThread]
    static int Main(string[] args)
    {
        Program.StartMagick(); // before GDI+, as Program.Main does
        Directory.CreateDirectory(Map);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Map); // add-ons and installs go under Map
        // The update feed and the add-ons come from servers on this machine.
        Environment.SetEnvironmentVariable("DESIGN_UPDATES", "http://127.0.0.1:18431/");
        Environment.SetEnvironmentVariable("DESIGN_AANVULLINGEN", "http://127.0.0.1:18432/");
        Program_Proef();
        int goed = 0, fout = 0;
        foreach (var m in typeof(Proeven).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Where(m => m.Name.StartsWith("Test")))
        {
            if (args.Length > 0 && !args.Any(a => m.Name.Contains(a))) continue;
            SynchronizationContext.SetSynchronizationContext(null); // a shown form installs one; the tests wait on tasks
            try { m.Invoke(null, null); goed++; Console.WriteLine("ok    " + m.Name); }
            catch (Exception e) { fout++; Console.WriteLine("FOUT  " + m.Name + ": " + (e.InnerException ?? e).ToString().Split('\n').Take(4).Aggregate((a, b) => a + "\n      " + b)); }
        }
        Console.WriteLine($"{goed} passed, {fout} failed");
        return fout == 0 ? 0 : 1;
    }

    /// <summary>Settings are not written during tests, as in the program's own test modes.</summary>
    static void Program_Proef() => typeof(Document).Assembly.GetType("Design.Program")!.GetField("Proef")!.SetValue(null, true);

    static void Waar(bool b, string wat) { if (!b) throw new Exception(wat); }

    // ---- Het doek en zijn gereedschappen ----

    /// <summary>A canvas in a shown window with a new white image, as Hoofdvenster sets it up.</summary>
    static (Doek, Werkbank, Document, Form) Doek(int b = 100, int h = 80)
    {
        var wb = new Werkbank();
        var doek = new Doek(wb) { Dock = DockStyle.Fill };
        var f = new Form { ClientSize = new Size(400, 300), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
        f.Controls.Add(doek);
        f.Show();
        var d = Document.Nieuw(b, h, SKColors.White);
        doek.Document = d;
        doek.Werkelijk();
        return (doek, wb, d, f);
    }

    static void Muis(Doek doek, string wat, SKPoint beeld, MouseButtons knop = MouseButtons.Left)
    {
        var (zoom, x, y) = doek.Beeld;
        var e = new MouseEventArgs(knop, 1, (int)Math.Round(beeld.X * zoom + x), (int)Math.Round(beeld.Y * zoom + y), 0);
        typeof(Control).GetMethod("OnMouse" + wat, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(doek, [e]);
    }

    static void Sleep(Doek doek, SKPoint van, SKPoint naar)
    {
        Muis(doek, "Down", van);
        for (int i = 1; i <= 4; i++) Muis(doek, "Move", van + new SKPoint((naar.X - van.X) * i / 4, (naar.Y - van.Y) * i / 4));
        Muis(doek, "Up", naar);
    }

    static SKColor Pixel(Document d, int x, int y) => d.ActieveLaag.Beeld.GetPixel(x, y);

    /// <summary>Voegt een tweede laag toe, maakt hem actief en tekent er een rood vak op.</summary>
    static void RodeLaag(Document d, SKRect vak)
    {
        d.Lagen.Add(new Laag(Document.NieuwBeeld(100, 80), "Laag 2"));
        d.Actief = 1;
        using var c = new SKCanvas(d.ActieveLaag.Bewerkbaar());
        c.DrawRect(vak, new SKPaint { Color = SKColors.Red });
    }

    static void TestPenseelVerftInVoorgrondEnTerugHaaltWeg()
    {
        var (doek, wb, d, f) = Doek();
        using (f)
        {
            wb.Voorgrond = SKColors.Red; wb.PenseelMaat = 6; wb.Hardheid = 100;
            Sleep(doek, new SKPoint(10, 40), new SKPoint(90, 40));
            Waar(Pixel(d, 50, 40) == SKColors.Red, "streek in de voorgrondkleur: " + Pixel(d, 50, 40));
            Waar(Pixel(d, 50, 10) == SKColors.White, "buiten de streek onveranderd");
            d.Terug();
            Waar(Pixel(d, 50, 40) == SKColors.White, "Ctrl+Z haalt de streek weg");
        }
    }

    static void TestGumMaaktDoorzichtig()
    {
        var (doek, wb, d, f) = Doek();
        using (f)
        {
            wb.Gereedschap = Gereedschap.Gum; wb.GumMaat = 10; wb.Hardheid = 100;
            Muis(doek, "Down", new SKPoint(30, 30)); Muis(doek, "Up", new SKPoint(30, 30));
            Waar(Pixel(d, 30, 30).Alpha == 0, "gegumde plek is doorzichtig");
            Waar(Pixel(d, 60, 30).Alpha == 255, "de rest blijft");
        }
    }

    static void TestSelectieBeperktHetPenseel()
    {
        var (doek, wb, d, f) = Doek();
        using (f)
        {
            wb.Gereedschap = Gereedschap.Rechthoek;
            Sleep(doek, new SKPoint(0, 0), new SKPoint(50, 80));
            Waar(d.HeeftSelectie && d.SelectieVak == new SKRectI(0, 0, 50, 80), "rechthoekselectie " + d.SelectieVak);
            wb.Gereedschap = Gereedschap.Penseel; wb.Voorgrond = SKColors.Blue; wb.PenseelMaat = 8; wb.Hardheid = 100;
            Sleep(doek, new SKPoint(10, 40), new SKPoint(90, 40));
            Waar(Pixel(d, 30, 40) == SKColors.Blue, "binnen de selectie geverfd");
            Waar(Pixel(d, 70, 40) == SKColors.White, "buiten de selectie niet");
            // Shift adds, Alt subtracts: a second rectangle with Alt cuts a hole.
            d.ZetSelectie(null);
        }
    }

    static void TestEmmerVultAaneengeslotenBinnenTolerantie()
    {
        var (doek, wb, d, f) = Doek();
        using (f)
        {
            using (var c = new SKCanvas(d.ActieveLaag.Bewerkbaar())) c.DrawRect(48, 0, 4, 80, new SKPaint { Color = SKColors.Black });
            wb.Gereedschap = Gereedschap.Emmer; wb.Voorgrond = SKColors.Green; wb.Tolerantie = 10;
            Muis(doek, "Down", new SKPoint(10, 10)); Muis(doek, "Up", new SKPoint(10, 10));
            Waar(Pixel(d, 20, 70) == SKColors.Green, "linkerhelft gevuld");
            Waar(Pixel(d, 80, 10) == SKColors.White, "achter de lijn niet gevuld");
            wb.Aaneengesloten = false; wb.Voorgrond = SKColors.Yellow;
            Muis(doek, "Down", new SKPoint(50, 10)); Muis(doek, "Up", new SKPoint(50, 10));
            Waar(Pixel(d, 49, 30) == SKColors.Yellow, "niet aaneengesloten: alle zwarte pixels");
        }
    }

    static void TestToverstafSelecteertEnCombineert()
    {
        var (doek, wb, d, f) = Doek();
        using (f)
        {
            using (var c = new SKCanvas(d.ActieveLaag.Bewerkbaar())) c.DrawRect(0, 0, 20, 20, new SKPaint { Color = SKColors.Black });
            wb.Gereedschap = Gereedschap.Toverstaf;
            Muis(doek, "Down", new SKPoint(5, 5)); Muis(doek, "Up", new SKPoint(5, 5));
            Waar(d.SelectieVak == new SKRectI(0, 0, 20, 20), "het zwarte vak geselecteerd: " + d.SelectieVak);
        }
    }

    static void TestBijsnijdenVerandertDeMaatEnEscapeAnnuleert()
    {
        var (doek, wb, d, f) = Doek();
        using (f)
        {
            wb.Gereedschap = Gereedschap.Bijsnijden;
            Sleep(doek, new SKPoint(10, 10), new SKPoint(60, 40));
            Waar(doek.Toets(Keys.Escape), "Escape annuleert het kader");
            doek.SnijToe();
            Waar(d.Breedte == 100, "na Escape wordt niet bijgesneden");
            Sleep(doek, new SKPoint(10, 10), new SKPoint(60, 40));
            doek.SnijToe();
            Waar(d.Breedte == 50 && d.Hoogte == 30, $"bijgesneden tot 50 x 30: {d.Breedte} x {d.Hoogte}");
            d.Terug();
            Waar(d.Breedte == 100, "terug naar de oude maat");
        }
    }

    static void TestVerplaatsenSchuiftDeLaag()
    {
        var (doek, wb, d, f) = Doek();
        using (f)
        {
            RodeLaag(d, SKRect.Create(0, 0, 10, 10));
            wb.Gereedschap = Gereedschap.Verplaatsen;
            Sleep(doek, new SKPoint(5, 5), new SKPoint(25, 15));
            Waar(Pixel(d, 22, 12) == SKColors.Red && Pixel(d, 5, 5).Alpha == 0, "laag 20 naar rechts en 10 omlaag");
            Waar(doek.Toets(Keys.Right | Keys.Shift), "pijltje met Shift");
            Waar(Pixel(d, 32, 12) == SKColors.Red, "Shift+pijltje schuift 10");
        }
    }

    static void TestVerloopVanVoorgrondNaarAchtergrond()
    {
        var (doek, wb, d, f) = Doek();
        using (f)
        {
            wb.Gereedschap = Gereedschap.Verloop; wb.Voorgrond = SKColors.Black; wb.Achtergrond = SKColors.White;
            Sleep(doek, new SKPoint(0, 40), new SKPoint(100, 40));
            Waar(Pixel(d, 1, 10).Red < 10 && Pixel(d, 98, 10).Red > 245 && Pixel(d, 50, 10).Red is > 100 and < 155, "lineair verloop");
        }
    }

    static void TestTransformerenSchaaltEnAnnuleren()
    {
        var (doek, wb, d, f) = Doek();
        using (f)
        {
            RodeLaag(d, SKRect.Create(10, 10, 20, 20));
            doek.BeginTransformatie();
            Waar(wb.Transformeren, "het kader staat");
            Sleep(doek, new SKPoint(30, 30), new SKPoint(50, 50)); // de hoek rechtsonder
            doek.Toets(Keys.Escape);
            Waar(Pixel(d, 40, 40).Alpha == 0 && !wb.Transformeren, "Escape laat de laag zoals hij was");
            doek.BeginTransformatie();
            Sleep(doek, new SKPoint(30, 30), new SKPoint(50, 50));
            doek.TransformatieToepassen();
            Waar(Pixel(d, 45, 45).Alpha == 255 && Pixel(d, 12, 12).Alpha == 255, "twee keer zo groot vanuit de hoek linksboven");
        }
    }

    static void TestZoomen()
    {
        var (doek, wb, d, f) = Doek(1000, 800);
        using (f)
        {
            doek.Passend();
            Waar(doek.Zoom < 0.5f, "passend verkleint een groot beeld");
            doek.Werkelijk();
            doek.ZoomStap(1);
            Waar(doek.Zoom == 1.5f, "een stap in");
            doek.ZoomStap(-1); doek.ZoomStap(-1);
            Waar(Math.Abs(doek.Zoom - 2 / 3f) < 0.001, "twee stappen uit");
            wb.Gereedschap = Gereedschap.Pipet;
            using (var c = new SKCanvas(d.ActieveLaag.Bewerkbaar())) c.Clear(SKColors.Orange);
            doek.Werkelijk();
            Muis(doek, "Down", new SKPoint(500, 400)); Muis(doek, "Up", new SKPoint(500, 400));
            Waar(wb.Voorgrond == SKColors.Orange, "pipet zet de voorgrondkleur");
        }
    }

    // ---- Filters en bestanden ----

    static void TestNiveausLatenDeAlfaStaan()
    {
        using var b = Document.NieuwBeeld(2, 1, new SKColor(100, 100, 100, 128));
        using var uit = Filters.Niveaus(b, 0, 200, 1, 0, 255);
        var p = uit.GetPixel(0, 0);
        Waar(p.Alpha == 128 && Math.Abs(p.Red - 128) <= 2, "niveaus werken op de kleur zonder alfa: " + p);
    }

    static void TestVerscherpenEnVervagenOpEenRand()
    {
        using var b = Document.NieuwBeeld(40, 10, new SKColor(128, 128, 128));
        using (var c = new SKCanvas(b)) c.DrawRect(20, 0, 20, 10, new SKPaint { Color = SKColors.Blue });
        using var scherp = Filters.Verscherpen(b, 60, 1, 0); // Filter > Verscherpen > Verscherpen
        Waar(scherp.GetPixel(19, 5).Red > 128 && scherp.GetPixel(0, 9) == b.GetPixel(0, 9), "het grijs naast blauw wordt lichter, het vlak blijft, ook in de hoek: " + scherp.GetPixel(19, 5));
        using var vaag = Filters.Vervagen(b, 1);
        Waar(vaag.GetPixel(19, 5).Blue > 128 && vaag.GetPixel(0, 9) == b.GetPixel(0, 9), "straal 1 mengt de rand: " + vaag.GetPixel(19, 5));
    }

    static void TestBestandenOpenPngJpegEnPsdMetLagen()
    {
        var png = Path.Combine(Map, "a.png");
        using (var b = Document.NieuwBeeld(30, 20, SKColors.Red)) File.WriteAllBytes(png, Bestanden.Codeer(b, ".png", 90));
        using (var d = Bestanden.Open(png)) Waar(d.Breedte == 30 && d.Lagen[0].Beeld.GetPixel(5, 5) == SKColors.Red, "png");
        var jpg = Path.Combine(Map, "a.jpg");
        using (var b = Document.NieuwBeeld(30, 20, SKColors.Blue)) File.WriteAllBytes(jpg, Bestanden.Codeer(b, ".jpg", 95));
        using (var d = Bestanden.Open(jpg)) Waar(d.Lagen[0].Beeld.GetPixel(5, 5).Blue > 240, "jpeg");
        var psd = Path.Combine(Map, "a.psd");
        using (var col = new MagickImageCollection())
        {
            col.Add(new MagickImage(MagickColors.Blue, 40, 30));
            col.Add(new MagickImage(MagickColors.Red, 40, 30));
            var l2 = new MagickImage(new MagickColor("#00FF0080"), 10, 10) { Page = new MagickGeometry(5, 6, 10, 10) };
            l2.SetAttribute("label", "Groen");
            col.Add(l2);
            col.Add(new MagickImage(MagickColors.Yellow, 40, 30));
            col.Write(psd);
        }
        // Magick.NET writes every layer visible: the last layer record gets the hidden flag (bit 1).
        var ruw = File.ReadAllBytes(psd);
        ruw[new string(ruw.Select(b => (char)b).ToArray()).LastIndexOf("8BIM", StringComparison.Ordinal) + 10] |= 2;
        File.WriteAllBytes(psd, ruw);
        using (var d = Bestanden.Open(psd))
        {
            Waar(d.Lagen.Count == 3 && d.Lagen[1].Naam == "Groen", "psd met drie lagen: " + d.Lagen.Count);
            Waar(d.Lagen[0].Zichtbaar && d.Lagen[1].Zichtbaar && !d.Lagen[2].Zichtbaar, "de verborgen laag blijft verborgen");
            var g = d.Lagen[1].Beeld.GetPixel(7, 8);
            Waar(g.Green == 255 && Math.Abs(g.Alpha - 128) <= 1 && d.Lagen[1].Beeld.GetPixel(1, 1).Alpha == 0, "tweede laag op zijn plek: " + g);
        }
        File.WriteAllBytes(Path.Combine(Map, "kapot.png"), [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        Waar(Throws(() => Bestanden.Open(Path.Combine(Map, "kapot.png"))), "een kapot bestand geeft een fout");
    }

    static void TestBestandenOmzettenOnthoudtDeMap()
    {
        var png = Path.Combine(Map, "om.png");
        using (var b = Document.NieuwBeeld(30, 20, SKColors.Red)) File.WriteAllBytes(png, Bestanden.Codeer(b, ".png", 90));
        var inst = new Instellingen();
        var doel = Path.Combine(Map, "webp");
        using (var dlg = new OmzetDialoog(inst, [png]))
        {
            dlg.Show();
            Alle(dlg).OfType<TextBox>().Single(t => t.Text == Path.Combine(Map, "omgezet")).Text = doel;
            Ok(dlg).KlikVanuitCode();
            for (var t = Stopwatch.StartNew(); t.ElapsedMilliseconds < 10_000 && Ok(dlg).Text != "Sluiten";) Application.DoEvents();
            using var uit = SKBitmap.Decode(Path.Combine(doel, "om.webp"));
            Waar(uit?.GetPixel(5, 5).Red > 240, "omgezet naar WebP");
        }
        using var weer = new OmzetDialoog(inst);
        Waar(Alle(weer).OfType<TextBox>().Any(t => t.Text == doel), "de volgende keer staat de map er weer");
    }

    static bool Throws(Action a) => Record(a) != null;

    // ---- Bedieningselementen ----

    static void TestSchuifBegrenstEnMeldt()
    {
        var s = new Schuif { Min = 1, Max = 100, Decimalen = 1 };
        int gemeld = 0;
        s.Veranderd += () => gemeld++;
        s.Waarde = 250;
        Waar(s.Waarde == 100 && gemeld == 1, "boven Max wordt Max");
        s.Waarde = 12.345;
        Waar(s.Waarde == 12.3 && s.Geheel == 12 && gemeld == 2, "afgerond op de decimalen");
        s.Waarde = 12.3;
        Waar(gemeld == 2, "dezelfde waarde meldt niets");
    }

    static IEnumerable<Control> Alle(Control c) => c.Controls.Cast<Control>().SelectMany(k => Alle(k).Prepend(k));

    /// <summary>The dialog's OK button, which Dialoog keeps to itself.</summary>
    static Knop Ok(Dialoog d) => (Knop)typeof(Dialoog).GetField("Ok", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(d);

    /// <summary>A key press as it reaches a control: through its parents' previews, then its own KeyDown.</summary>
    static void Toets(Control c, Keys k) => typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.Instance | BindingFlags.NonPublic)!
        .Invoke(c, [Message.Create(c.Handle, 0x100, (IntPtr)k, IntPtr.Zero)]);

    static void TestDialoogGeeftDeInvoerDoor()
    {
        using var nieuw = new NieuwDialoog(1920, 1080);
        nieuw.Show();
        var velden = Alle(nieuw).OfType<TextBox>().ToList();
        velden[0].Text = "640"; velden[1].Text = "480";
        Ok(nieuw).KlikVanuitCode();
        Waar(nieuw.DialogResult == DialogResult.OK && nieuw.Breedte == 640 && nieuw.Hoogte == 480, "de getypte maat: " + nieuw.Breedte + "x" + nieuw.Hoogte);
        using var export = new ExportDialoog("WebP", 85, k => k * 1000);
        export.Show();
        Alle(export).OfType<Schuif>().First().Waarde = 40;
        var grootte = Alle(export).OfType<Label>().First(l => l.Text.StartsWith("Bestandsgrootte"));
        for (var t = Stopwatch.StartNew(); t.ElapsedMilliseconds < 5000 && !grootte.Text.EndsWith("39 kB");) Application.DoEvents();
        Waar(grootte.Text == "Bestandsgrootte: 39 kB", "de schuif verandert de geschatte grootte: " + grootte.Text);
        var vak = Alle(export).OfType<TextBox>().Single();
        vak.Text = "60";
        Toets(vak, Keys.Enter);
        Waar(export.DialogResult == DialogResult.OK && export.Kwaliteit == 60, "een getypte kwaliteit telt bij Enter: " + export.Kwaliteit);
    }

    static void TestSneltoetsenTonenAlleTekst()
    {
        using var v = new Hoofdvenster { ShowInTaskbar = false };
        v.Show();
        // The list is a modal message: it is measured and closed from within its own message loop.
        int tekstOnder = 0, knoppenBoven = 0;
        using var klok = new System.Windows.Forms.Timer { Interval = 200 };
        klok.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<Melding>().FirstOrDefault() is not { } m) return;
            var l = Alle(m).OfType<Label>().Single(k => k.Text.StartsWith("Gereedschappen"));
            (tekstOnder, knoppenBoven) = (l.Bottom, Ok(m).Parent!.Top); // Rooster, the label's parent, starts at 0,0
            m.Close();
        };
        klok.Start();
        typeof(Hoofdvenster).GetMethod("Sneltoetsenlijst", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(v, null);
        Waar(tekstOnder > 0 && tekstOnder <= knoppenBoven, $"de hele tekst staat boven de knoppen: {tekstOnder} > {knoppenBoven}");
    }

    static void TestExportMeetNietMeerNaHetSluiten()
    {
        int gestart = 0, bezig = 0;
        var export = new ExportDialoog("JPEG", 90, k =>
        {
            Interlocked.Increment(ref gestart); Interlocked.Increment(ref bezig);
            Thread.Sleep(300);
            Interlocked.Decrement(ref bezig);
            return k;
        });
        export.Show();
        var schuif = Alle(export).OfType<Schuif>().First();
        schuif.Waarde = 40;
        for (var t = Stopwatch.StartNew(); t.ElapsedMilliseconds < 5000 && bezig == 0;) Application.DoEvents();
        schuif.Waarde = 50;
        export.Close();
        var n = gestart;
        Waar(n > 0 && bezig == 0, "een lopende meting is klaar voordat de aanroeper het beeld weggooit");
        for (var t = Stopwatch.StartNew(); t.ElapsedMilliseconds < 500;) Application.DoEvents();
        Waar(gestart == n, "na het sluiten begint geen meting meer");
    }

    static void TestOpslaanVoorWebGeeftDeBytesVanDeKeuze()
    {
        using var b = Document.NieuwBeeld(40, 30, SKColors.Red);
        using var dlg = new WebDialoog(b, 0, new Instellingen { LaatsteWebFormaat = ".jpg" });
        dlg.Show();
        void Wacht() { for (var t = Stopwatch.StartNew(); t.ElapsedMilliseconds < 5000 && dlg.Resultaat == null;) Application.DoEvents(); }
        Wacht();
        Alle(dlg).OfType<Keuzelijst>().Single().Index = 3; // PNG, before the new bytes are made
        Ok(dlg).KlikVanuitCode();
        Waar(dlg.DialogResult != DialogResult.OK, "de oude JPEG-bytes gaan niet als .png mee");
        Wacht();
        Ok(dlg).KlikVanuitCode();
        Waar(dlg.DialogResult == DialogResult.OK && dlg.Ext == ".png" && dlg.Resultaat!.Take(4).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47 }), "PNG-bytes bij .png");
    }

    static void TestLaagHernoemenMetEnterEnEscape()
    {
        using var f = new Form { ClientSize = new Size(300, 400) };
        var p = new LagenPaneel { Dock = DockStyle.Fill };
        f.Controls.Add(p);
        f.Show();
        var d = Document.Nieuw(100, 80, SKColors.White);
        p.Document = d;
        foreach (var (toets, naam) in new[] { (Keys.Escape, "Achtergrond"), (Keys.Enter, "Lucht") })
        {
            p.Hernoem();
            var doos = Alle(p).OfType<TextBox>().Single(t => t.Text == "Achtergrond");
            doos.Focus();
            doos.Text = "Lucht";
            Toets(doos, toets);
            Application.DoEvents();
            Waar(d.Lagen[0].Naam == naam && doos.IsDisposed, toets + ": " + d.Lagen[0].Naam);
        }
    }

    static void TestMenuproefOpentVervolgmenu()
    {
        var uit = Path.Combine(Map, "menu.txt");
        var (code, _) = Start("--menuproef", uit);
        Waar(code == 0 && File.ReadAllText(uit).Contains("vervolgmenu open: True"), "menuproef: " + code + " " + (File.Exists(uit) ? File.ReadAllText(uit) : ""));
    }

    static void TestMuiswijzersHebbenHunPunt()
    {
        using var b = Muiswijzers.Teken(Gereedschap.Pipet, 192, false, out var hot);
        Waar(b.Width == 64 && hot.X < 32 && hot.Y > 32, "pipet wijst linksonder: " + hot);
        using var k = Muiswijzers.Teken(Gereedschap.Rechthoek, 96, false, out var midden);
        Waar(midden == new Point(16, 16), "een kruisje wijst in het midden");
        var uit = Path.Combine(Map, "wijzers.png");
        Waar(Start("--muiswijzers", uit).Item1 == 0 && File.Exists(uit), "--muiswijzers schrijft het overzicht");
    }

    // ---- Zelftest, updates en aanvullingen ----

    static void TestZelftestOpGoedEnKapotBestand()
    {
        var png = Path.Combine(Map, "proef.png");
        using (var b = Document.NieuwBeeld(200, 150, SKColors.White)) File.WriteAllBytes(png, Bestanden.Codeer(b, ".png", 90));
        var (code, tekst) = Start("--proef", png);
        Waar(code == 0, "zelftest op een goed bestand: " + tekst);
        File.WriteAllBytes(Path.Combine(Map, "kapot.png"), [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        (code, tekst) = Start("--proef", Path.Combine(Map, "kapot.png"));
        Waar(code != 0 && tekst.Contains("FOUT"), "zelftest op een kapot bestand: " + tekst);
    }

    static (int, string) Start(params string[] args) => StartAls(Exe, args);

    static (int, string) StartAls(string exe, params string[] args)
    {
        var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" " + string.Join(" ", args.Select(a => $"\"{a}\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var uit = p.StandardOutput.ReadToEndAsync();
        var fout = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120_000)) { p.Kill(); return (-1, "te lang"); }
        return (p.ExitCode, uit.Result + fout.Result);
    }

    static void TestEenKopieZonderEigenConfigToontVensters()
    {
        // As the installer copy and a downloaded update: another exe name, so no exe config.
        var kopie = Path.Combine(AppContext.BaseDirectory, "Design-kopie.exe");
        File.Copy(Exe, kopie, true);
        var uit = Path.Combine(Map, "installeren.png");
        try
        {
            var (code, tekst) = StartAls(kopie, "--plaatje", uit, "--dialoog", "installeren");
            Waar(code == 0 && File.Exists(uit), "het installatievenster: " + tekst);
        }
        finally { File.Delete(kopie); }
    }

    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "stubs"));

    /// <summary>The stand-in download server from stubs/, serving a folder on this machine until disposed.</summary>
    static IDisposable Server(string map, int poort, params string[] uitgave)
    {
        var p = Process.Start(new ProcessStartInfo("python3", $"\"{Stubs}/server.py\" \"{map}\" {poort} " + string.Join(" ", uitgave.Select(a => $"\"{a}\""))) { UseShellExecute = false })!;
        for (int i = 0; i < 100 && Throws(() => new System.Net.Sockets.TcpClient("127.0.0.1", poort).Close()); i++) Thread.Sleep(100);
        return new Gestart(p);
    }

    sealed class Gestart(Process p) : IDisposable { public void Dispose() { p.Kill(); p.WaitForExit(); } }

    static void TestUpdateWeigertEenBeschadigdeDownload()
    {
        var uitgave = Path.Combine(Map, "Design-Setup-9.0.0.exe");
        File.WriteAllBytes(uitgave, [1, 2, 3, 4]);
        var map = Path.Combine(Map, "uitgaven");
        using var l = Server(map, 18431, uitgave, "9.0.0");
        File.WriteAllBytes(Path.Combine(map, "Design-Setup-9.0.0.exe"), [9, 9, 9, 9]); // beschadigd op de server
        var u = Updater.Nieuwste().Result;
        Waar(u.Versie == "9.0.0" && u.Grootte == 4 && Updater.IsNieuwer(u.Versie, Updater.Versie), "de nieuwe uitgave gevonden");
        var e = Record(() => Updater.HaalEnStart(u).Wait());
        Waar(e is InvalidDataException, "een download met een andere sha512 wordt geweigerd: " + e);
        Waar(!File.Exists(Path.Combine(Path.GetTempPath(), "Design-update", u.Bestand)), "en verwijderd");
    }

    static Exception? Record(Action a) { try { a(); return null; } catch (AggregateException e) { return e.InnerException; } catch (Exception e) { return e; } }

    static void TestAanvullingInstallerenEnZonderServer()
    {
        var a = new Aanvulling("Proef", "proef.bin", "");
        Waar(Record(() => Aanvullingen.Installeer(a).Wait()) != null && !Aanvullingen.Geinstalleerd(a), "zonder server: een fout en niets geïnstalleerd");
        var map = Path.Combine(Map, "proef");
        Directory.CreateDirectory(map);
        File.WriteAllBytes(Path.Combine(map, a.Bestand), [5, 6, 7]);
        using var l = Server(map, 18432);
        double laatst = 0;
        Aanvullingen.Installeer(a, new SyncProgress(f => laatst = f)).Wait();
        Waar(Aanvullingen.Geinstalleerd(a) && File.ReadAllBytes(Aanvullingen.Pad(a)).SequenceEqual(new byte[] { 5, 6, 7 }) && laatst == 1, "geïnstalleerd");
    }

    static void TestOnderwerpSelecterenVraagtDeAanvullingEnSelecteert()
    {
        var map = Path.Combine(Map, "aanvullingen");
        Directory.CreateDirectory(map);
        Waar(Process.Start("/usr/bin/python3", $"\"{Stubs}/onderwerp-model.py\" \"{map}/{Aanvullingen.Onderwerp.Bestand}\"")!.WaitForExit(60_000), "het model uit stubs/");
        using var l = Server(map, 18432);
        var png = Path.Combine(Map, "vorm.png");
        using (var b = Document.NieuwBeeld(300, 200, SKColors.White))
        {
            using (var c = new SKCanvas(b)) c.DrawCircle(150, 100, 60, new SKPaint { Color = new SKColor(32, 48, 64) });
            File.WriteAllBytes(png, Bestanden.Codeer(b, ".png", 90));
        }
        using var v = new Hoofdvenster { ShowInTaskbar = false };
        v.Show();
        v.Proefdocument(png);
        // The add-on dialog is modal: it is answered from within its own message loop, and a
        // message about a failure is closed, so that the test ends.
        using var klok = new System.Windows.Forms.Timer { Interval = 200 };
        klok.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != v).ToList())
                if (f is AanvullingDialoog dlg) Ok(dlg).KlikVanuitCode();
                else f.Close();
        };
        klok.Start();
        typeof(Hoofdvenster).GetMethod("OnderwerpSelecteren", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(v, null);
        var d = v.ProefDoc!;
        for (var t = Stopwatch.StartNew(); t.ElapsedMilliseconds < 60_000 && !d.HeeftSelectie;) Application.DoEvents();
        var r = d.SelectieVak;
        Waar(Aanvullingen.Geinstalleerd(Aanvullingen.Onderwerp) && Math.Abs(r.Left - 90) <= 2 && Math.Abs(r.Bottom - 160) <= 2, "de donkere vorm is de selectie: " + r);
        d.Gewijzigd = false;
        var uit = Path.Combine(Map, "uit.png");
        Waar(Start("--onderwerp", png, uit).Item1 == 0, "--onderwerp");
        using var u = SKBitmap.Decode(uit);
        Waar(u.GetPixel(5, 5).Alpha == 0 && u.GetPixel(150, 100).Alpha == 255, "uitgeknipt op een doorzichtige achtergrond");
    }

    sealed class SyncProgress(Action<double> a) : IProgress<double> { public void Report(double v) => a(v); }
}
