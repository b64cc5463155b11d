/*
 * Picks one startup mode from the command-line arguments, checking them in a fixed order, and
 * returns its exit code. The modes are uninstall, install, icon writing, a subject-mask export, a
 * menu test, a cursor sheet, a self-test, and a screenshot mode that drives the main window off
 * screen. With none of these, the main window runs and opens each argument that names an existing
 * file once it is shown. The test modes set the shared Proef flag before they call into the rest
 * of the program.
 */
using System.Runtime.InteropServices;
using Imaging = System.Drawing.Imaging;
using Forms = System.Windows.Forms;
using SkiaSharp;
using Drawing = System.Drawing;
namespace Design;
static class Program
{
    /// <summary>
    /// Set to true by the --onderwerp, --proef and --plaatje modes and never reset within this
    /// class.
    /// </summary>
    public static bool Proef;
    [DllImport("libdl.so.2")]
    static extern IntPtr dlopen(string file, int flags);
    /// <summary>
    /// ImageMagick's native library carries its own GLib and cairo. It is set up before GDI+ loads
    /// the system's GLib (the other order aborts on Linux), and on Linux the system's cairo is
    /// loaded globally first (RTLD_NOW | RTLD_GLOBAL), so that GDI+ does not bind to Magick's.
    /// </summary>
    internal static void StartMagick()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) dlopen("libcairo.so.2", 0x102);
        ImageMagick.MagickNET.Initialize();
    }
    [STAThread]
    static int Main(string[] args)
    {
        StartMagick();
        // These WinForms settings have to be applied before the first window is created;
        // SetCompatibleTextRenderingDefault throws after that point.
        Forms.Application.EnableVisualStyles();
        Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Uninstall is checked before installer detection, so it is handled whatever IsInstaller
        // would report.
        if (args.Length >= 1 && args[0]=="--verwijderen")
        {
            return Installeren.Verwijder(args);
        }
        // The --plaatje exclusion lets the screenshot mode run even when IsInstaller reports true
        // for the same arguments.
        if (Installatie.IsInstaller(args) && !args.Contains("--plaatje"))
        {
            return Installeren.Draai(args);
        }
        // When running installed, a file named like the executable with ".oud" appended is
        // deleted; a missing or locked file is silently ignored.
        if (Installatie.DraaitGeinstalleerd)
        {
            try
            { File.Delete(Installatie.Exe+ ".oud"); }
            catch { }
        }
        if (args.Length >= 2 && args[0] == "--icoon")
        {
            // On failure the exception text goes beside the target, for example icon.ico.fout.txt,
            // and the exit code is 1.
            try { Pictogram.Schrijf(args[1]); return 0; }
            catch(Exception ex) { File.WriteAllText(args[1] + ".fout.txt", ex.ToString()); return 1; }
        }
        // Usage: --onderwerp <input> <output.png>; the flattened document is cut out by the
        // computed subject mask and saved as PNG.
        if(args.Length>=3 && args[0]=="--onderwerp")
        {
            Proef = true;
            using Document doc = Bestanden.Open(args[1]);
            using var plat = doc.Plat();
            using var masker = Onderwerp.Masker(plat);
            using var toon = plat.Copy();
            // DstIn scales each pixel of the copy by the mask's alpha, so mask alpha 0 clears a
            // pixel and 255 keeps it unchanged.
            using(var c = new SKCanvas(toon))
                using(var p = new SKPaint { BlendMode = SKBlendMode.DstIn })
                c.DrawBitmap(masker, 0, 0, p);
            File.WriteAllBytes(args[2], Bestanden.Codeer(toon, ".png", 90));
            return 0;
        }
        // Runs the menu off screen at -3000 with an owner form at -5000, then steps it with
        // ProefMuis(0), (1) and (2); exit code 0 only if a submenu was open after the first step
        // and the menu was still visible after the last.
        if (args.Length >= 2 && args[0] == "--menuproef")
        {
            var fo = new Forms.Form { ShowInTaskbar = false, StartPosition = Forms.FormStartPosition.Manual, Location = new Drawing.Point(-5000, 0), Size = new Drawing.Size(300, 300) };
            fo.Show();
            // Static local factory given as the first row's Onder; each call builds two fresh
            // rows.
            static List<Regel> onder() => [new Regel { Tekst = "a.png" }, new Regel { Tekst = "b.png" }];
            var m = new Menupaneel([
                new Regel { Tekst = "Recent geopend", Onder = onder },
                new Regel { Tekst = "Opslaan" },
                new Regel { Tekst = "Sluiten" }], null, 0, 280);
            m.Toon(new Drawing.Point(-3000, 100), fo);
            // Each pump processes messages 15 times with 30 ms sleeps, about 450 ms, so the menu
            // can react between steps.
            void Pomp() { for (int i = 0; i < 15; i++) { Forms.Application.DoEvents(); Thread.Sleep(30); } }
            Pomp();
            m.ProefTeken();
            m.ProefMuis(0);
            Pomp();
            bool onderOpen = m.HeeftOnder;
            m.ProefMuis(1);
            Pomp();
            m.ProefMuis(2);
            Pomp();
            bool nog = m.Visible && !m.IsDisposed;
            File.WriteAllText(args[1], $"vervolgmenu open: {onderOpen}, menu nog open na verder omlaag: {nog}");
            return onderOpen && nog ? 0 : 1;
        }
        if (args.Length >= 2 && args[0] == "--muiswijzers")
        {
            // Every tool with fijn false, plus Zoom with fijn true, minus Tekst; Item1 is the tool
            // value.
            var wijzers = Enum.GetValues<Gereedschap>().Select(g => (g, fijn: false)).Append((Gereedschap.Zoomen, fijn: true)).Where(x => x.Item1 != Gereedschap.Tekst).ToList();
            // Each cursor gets a 100-pixel-wide column; rows 0 to 299 are white, black and gray
            // bands and rows 300 to 499 are steel blue.
            using (var strip = new Drawing.Bitmap(wijzers.Count * 100, 500))
            using (var g = Drawing.Graphics.FromImage(strip))
            {
                // Nearest-neighbour sampling with half-pixel offset copies pixel blocks without
                // smoothing when images are scaled.
                g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = Drawing.Drawing2D.PixelOffsetMode.Half;
                var gronden = new[] { Drawing.Color.White, Drawing.Color.Black, Drawing.Color.Gray };
                for (int i = 0; i < 3; i++)
                    using (var b = new Drawing.SolidBrush(gronden[i]))
                        g.FillRectangle(b, 0, i * 100, strip.Width, 100);
                g.FillRectangle(Drawing.Brushes.SteelBlue, 0, 300, strip.Width, 200);
                for (int i = 0; i < wijzers.Count; i++)
                {
                    using var beeld = Muiswijzers.Teken(wijzers[i].Item1, 96, wijzers[i].fijn, out Drawing.Point hot);
                    for (int k = 0; k < 3; k++)
                        g.DrawImage(beeld, new Drawing.Rectangle(i * 100 + 2, k * 100 + 2, 96, 96));
                    // The red 3x3 marker sits at the hotspot times three from the tile corner, for
                    // example hot (10,4) in column 0 lands at (32,14).
                    g.FillRectangle(Drawing.Brushes.Red, i * 100 + 2 + hot.X * 3, 2 + hot.Y * 3, 3, 3);
                    Muiswijzers.ProefTeken(g, Muiswijzers.Voor(wijzers[i].Item1, 96, wijzers[i].fijn), i * 100 + 32 + 2, 334);
                    Muiswijzers.ProefTeken(g, Muiswijzers.Voor(wijzers[i].Item1, 192, wijzers[i].fijn), i * 100 + 16 + 2, 418);
                }
                strip.Save(args[1], Imaging.ImageFormat.Png);
            }
            return 0;
        }
        if (args.Length >= 2 && args[0] == "--proef") {
            Proef = true;
            return Zelftest.Draai(args[1]); }
        if (args.Length >= 2 && args[0] == "--plaatje")
            return Plaatje(args);
        // Files are opened only after Shown so the window exists; arguments that are not existing
        // files, such as flags, are skipped.
        Hoofdvenster v = new();
        v.Shown += (_, _) =>
        {
            foreach (string p in args.Where(File.Exists))
                v.Open(p);
        };
        Forms.Application.Run(v);
        return 0;
    }
    /// <summary>
    /// Screenshot mode: --plaatje &lt;out.png&gt; with optional --maat WxH, --leeg, --bestand,
    /// --gereedschap, --transformeer, --plaats, --dialoog and --hoofd; the process ends through
    /// Environment.Exit.
    /// </summary>
    private static int Plaatje(string[] args)
    {
        Proef = true;
        Menupaneel.Proef = true;
        string uit = args[1];
        // Unhandled UI-thread exceptions are written to <out>.fout.txt and end the process with
        // code 3.
        Forms.Application.ThreadException += (_, e) => { File.WriteAllText(uit + ".fout.txt", e.Exception.ToString()); Environment.Exit(3); };
        // Returns the argument after the named flag, or null when the flag is absent or is the
        // last argument.
        string? Waarde(string naam) { int i = Array.IndexOf(args, naam); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
        // "1600x1000" becomes [1600, 1000]; a malformed size makes int.Parse throw.
        var maat = (Waarde("--maat") ?? "1600x1000").Split('x').Select(int.Parse).ToArray();
        var v = new Hoofdvenster { StartPosition = Forms.FormStartPosition.Manual, ShowInTaskbar = false,
            Location = new Drawing.Point(-maat[0] - 200, 0), Size = new Drawing.Size(maat[0], maat[1]) };
        bool leeg = args.Contains("--leeg");
        v.Shown += (_, _) =>
        {
            // The window is placed left of the screen again after it is shown, at -width-200, so
            // it stays out of view.
            v.Location = new Drawing.Point(-maat[0] - 200, 0);
            if (!leeg)
                v.Proefdocument(Waarde("--bestand"));
            if (Waarde("--gereedschap") is string gt && Enum.TryParse(gt, out Gereedschap g))
                v.ProefGereedschap(g);
            if (args.Contains("--transformeer"))
                v.ProefTransformatie();
            if (Waarde("--plaats") is string pad)
                v.Plaats([pad]);
            // Stopped on its first tick, so the capture runs once, 600 ms after Shown.
            var t = new Forms.Timer { Interval = 600 };
            t.Tick += (_, _) =>
            {
                t.Stop();
                Forms.Form doel = v;
                if (Waarde("--dialoog") is string naam)
                {
                    doel = naam switch
                    {
                        "kleur" => new KleurDialoog(new SKColor(46, 107, 216), "Voorgrondkleur"),
                        "nieuw" => new NieuwDialoog(1920, 1080),
                        "grootte" => new GrootteDialoog(1600, 1000),
                        "tekst" => new TekstDialoog(new SKColor()),
                        "export" => new ExportDialoog("WebP", 85, _ => 245_000),
                        "web" => new WebDialoog(ProefFoto(), 4_400_000, new Instellingen()),
                        "laagstijl" => v.ProefLaagstijl(),
                        "lagenmenu" => v.ProefLagenmenu(0),
                        "tekstlive" => v.ProefTekst(),
                        "lettertypen" => ProefLettertypen(v, Waarde("--zoek")),
                        "tekststijl" => ProefTekststijl(v, Waarde("--letter") ?? "Segoe Script", Waarde("--kleur") ?? "C03030"),
                        "aanvulling" => new AanvullingDialoog(Aanvullingen.Onderwerp, true),
                        "omzet" => new OmzetDialoog(new Instellingen(), Waarde("--bestand") is string zp ? [zp] : null),
                        "vraag" => new ProefMelding(),
                        "installeren" => new InstallatieDialoog(),
                        "verwijderen" => new VerwijderDialoog(),
                        _ => v,
                    };
                    if (doel is Menupaneel || doel is LettertypePaneel)
                        // die openen zelf, gewone daarbuiten
                        Forms.Application.DoEvents();
                    else if (doel != v)
                    {
                        doel.StartPosition = Forms.FormStartPosition.Manual;
                        doel.Location = new Drawing.Point(-3000, 0);
                        doel.Show(v);
                        Forms.Application.DoEvents();
                        // About two seconds of message pumping lets the dialog lay itself out
                        // before capture.
                        for (int i = 0; i < 20; i++)
                        {
                            Thread.Sleep(100);
                            Forms.Application.DoEvents();
                        }
                    }
                }
                // Local functions can be called from the switch above even though they are
                // declared after it; the colour is a hex string such as "C03030".
                TekstDialoog ProefTekststijl(Hoofdvenster v, string letter, string kleur)
                {
                    TekstDialoog d = new(SKColor.Parse(kleur));
                    d.ZetTekst("Zomerfeest" + Environment.NewLine + "bij de buren");
                    d.ProefStijl(letter, 80, false, 1);
                    return d;
                }
                // The text dialog must be shown, off screen and owned by the main window, before
                // its font panel is requested.
                LettertypePaneel ProefLettertypen(Hoofdvenster v, string? zoek)
                {
                    var td = (TekstDialoog)v.ProefTekst();
                    td.StartPosition = Forms.FormStartPosition.Manual;
                    td.Location = new Drawing.Point(-3000, 0);
                    td.Show(v);
                    var p = td.ProefLettertypen();
                    if (zoek != null)
                        p.ProefZoek(zoek);
                    return p;
                }
                // --hoofd captures the main window even when a dialog was opened on top of it.
                if (args.Contains("--hoofd"))
                    doel = v;
                var bmp = new Drawing.Bitmap(doel.Width, doel.Height);
                doel.DrawToBitmap(bmp, new Drawing.Rectangle(0, 0, doel.Width, doel.Height));
                // Mono's DrawToBitmap paints the form alone; there its controls are painted onto
                // the picture here, each after its parent, the last in z-order first.
                if (Type.GetType("Mono.Runtime") != null)
                    using (var g = Drawing.Graphics.FromImage(bmp))
                        TekenKinderen(g, doel, new Drawing.Rectangle(Drawing.Point.Empty, doel.ClientSize));
                void TekenKinderen(Drawing.Graphics g, Forms.Control c, Drawing.Rectangle grens)
                {
                    for (int i = c.Controls.Count - 1; i >= 0; i--)
                    {
                        var k = c.Controls[i];
                        if (!k.Visible) continue;
                        var plek = new Drawing.Rectangle(doel.PointToClient(k.PointToScreen(Drawing.Point.Empty)), k.ClientSize);
                        var binnen = Drawing.Rectangle.Intersect(grens, plek);
                        if (binnen.IsEmpty) continue;
                        var staat = g.Save();
                        g.SetClip(binnen);
                        g.TranslateTransform(plek.X, plek.Y);
                        var pe = new Forms.PaintEventArgs(g, k.ClientRectangle);
                        foreach (var naam in new[] { "OnPaintBackground", "OnPaintBackgroundInternal", "OnPaintInternal", "OnPaint" })
                            typeof(Forms.Control).GetMethod(naam, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(k, new object[] { pe });
                        g.Restore(staat);
                        TekenKinderen(g, k, binnen);
                    }
                }
                bmp.Save(uit, Imaging.ImageFormat.Png);
                Environment.Exit(0);
            };
            t.Start();
        };
        Forms.Application.Run(v);
        return 0;
    }
    /// <summary>
    /// A 1600x1000 tan image overlaid with fractal Perlin noise; the fixed seed 7 gives the same
    /// picture on every run.
    /// </summary>
    private static SKBitmap ProefFoto()
    {
        SKBitmap b = Document.NieuwBeeld(1600, 1000);
        using var c = new SKCanvas(b);
        using var shader = SKShader.CreatePerlinNoiseFractalNoise(0.006f, 0.006f, 4, 7);
        using var p = new SKPaint { Shader = shader };
        c.Clear(new SKColor(200, 150, 90));
        c.DrawRect(0, 0, 1600, 1000, p);
        return b;
    }
    /// <summary>
    /// Empty form returned for the "vraag" dialog name.
    /// </summary>
    private sealed class ProefMelding : Forms.Form
    {
    }
}
