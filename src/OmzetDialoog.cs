/*
 * Collects a list of image paths without duplicates from a file picker, a whole folder or
 * drag-and-drop, then converts each one to the chosen format using one quality and an optional
 * maximum size. Controleer checks the fields, saves the choices to the settings and starts Zet
 * without awaiting it. Zet runs ZetEenOm on several threads and sends progress back to the UI with
 * BeginInvoke. While a run is going, _bezig blocks new files and a second start; after a run
 * finishes, _klaar turns OK into a close button. Workers share a dictionary to reserve output
 * names, so two of them cannot pick the same name.
 */
using System.Collections.Concurrent;

namespace Design;

/// <summary>
/// Zet meer dan één bestand om, in alle formaten die het programma leest. Eén instelling geldt voor alle
/// bestanden: het doelformaat, de kwaliteit en de maximale maat.
/// </summary>
public sealed class OmzetDialoog : Dialoog
{
    /// <summary>
    /// Display name and output extension for each format. A position in this array is also the
    /// index in the format list, and Ext reads the extension back by that index.
    /// </summary>
    private static readonly (string Naam, string Ext)[] Formaten =
        [("JPEG", ".jpg"), ("WebP", ".webp"), ("AVIF", ".avif"), ("PNG", ".png"), ("TIFF", ".tif"),
         ("GIF", ".gif"), ("BMP", ".bmp")];

    private readonly Instellingen _inst;
    private readonly Label _gekozen, _voortgang;
    private readonly Keuzelijst _formaat;
    private readonly Schuif _kwaliteit;
    private readonly TextBox _mb, _mh, _map;
    private readonly List<string> _bestanden = [];
    private CancellationTokenSource? _stop;
    /// <summary>
    /// _bezig is true while Zet runs. _klaar is true after a finished run, until new files are
    /// added.
    /// </summary>
    private bool _klaar, _bezig;
    /// <summary>The earlier run's handler on the cancel button, which a new run replaces.</summary>
    private EventHandler? _mapOpenen;

    public OmzetDialoog(Instellingen inst, IEnumerable<string>? bestanden = null)
        : base("Bestanden omzetten")
    {
        BreedLogisch = 480;
        _inst = inst;
        ((Form)this).AllowDrop = true;

        var rij = new FlowLayoutPanel
        {
            Size = new Size(Breed, D(36)), BackColor = Stijl.Achter,
            Margin = new Padding(0, 0, 0, D(8)), WrapContents = false
        };
        var kies  = new Knop { Text = "Bestanden kiezen...", Pictogram = "\uE8E5" };
        var map   = new Knop { Text = "Hele map...",         Pictogram = "\uE8B7" };
        foreach (var k in (Knop[])[kies, map])
        {
            k.Size = new Size(k.PassendeBreedte(), D(36));
            k.Margin = new Padding(0, 0, D(8), 0);
            ((Control)rij).Controls.Add((Control)k);
        }
        ((Control)Rooster).Controls.Add((Control)rij);

        _gekozen = Kop("Nog geen bestanden. Je kunt ze ook hierheen slepen.", 16);
        ((Control)_gekozen).ForeColor = Stijl.Tekst;
        ((Control)Rooster).Controls.Add((Control)_gekozen);

        // Preselects the last used format, or .webp if none is stored. For an unknown extension
        // FindIndex gives -1, which Math.Max turns into 0, the JPEG entry.
        _formaat = Keuze("Naar formaat", Formaten.Select(f => f.Naam),
            Math.Max(0, Array.FindIndex(Formaten, f => f.Ext == (inst.LaatsteWebFormaat ?? ".webp"))));
        _kwaliteit = Regelaar("Kwaliteit", 1, 100, inst.KwaliteitVoor(Ext));
        (_mb, _mh) = Paar("Maximale breedte", "", "Maximale hoogte", "", "px");
        Tekst("Leeg laten is niet verkleinen. Kleinere afbeeldingen worden nooit vergroot; "
            + "de verhouding blijft gelijk.", true);
        _map = Invoer("Opslaan in map", inst.LaatsteOmzetMap ?? "");
        _voortgang = Kop("", 8);
        ((Control)_voortgang).ForeColor = Stijl.Tekst;
        ((Control)Rooster).Controls.Add((Control)_voortgang);
        Ok.Text = "Omzetten";

        _formaat.Veranderd += () =>
        {
            // Each extension has its own remembered quality. The slider is enabled only for JPEG,
            // WebP and AVIF.
            _kwaliteit.Waarde = inst.KwaliteitVoor(Ext);
            _kwaliteit.Enabled = Ext is ".jpg" or ".webp" or ".avif";
        };
        _kwaliteit.Enabled = Ext is ".jpg" or ".webp" or ".avif";

        kies.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Filter = Bestanden.OpenFilter, Multiselect = true,
                InitialDirectory = inst.LaatsteMap ?? ""
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) Voeg(dlg.FileNames);
        };
        map.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "Kies de map met afbeeldingen",
                SelectedPath = inst.LaatsteMap ?? ""
            };
            // Only files directly in the chosen folder are listed, not files in subfolders, and
            // files ending in .design are left out.
            if (dlg.ShowDialog(this) == DialogResult.OK)
                Voeg(Directory.EnumerateFiles(dlg.SelectedPath)
                    .Where(f => Bestanden.KanOpenen(f) && !f.EndsWith(Bestanden.EigenExt, StringComparison.OrdinalIgnoreCase)));
        };
        base.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true
            ? DragDropEffects.Copy : DragDropEffects.None;
        base.DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paden) return;
            // A dropped folder adds its top-level files and a dropped file adds itself. Both pass
            // the same KanOpenen filter.
            Voeg(paden.SelectMany(p => Directory.Exists(p) ? Directory.EnumerateFiles(p) : [p])
                .Where(Bestanden.KanOpenen));
        };
        // Both cancelling and closing signal a running conversion. Before the first run _stop is
        // null, so the ?. makes these calls do nothing.
        Annuleer.Click += (_, _) => _stop?.Cancel();
        base.FormClosing += (_, _) => _stop?.Cancel();
        if (bestanden is not null) Voeg(bestanden);
    }

    private string Ext => Formaten[_formaat.Index].Ext;

    private void Voeg(IEnumerable<string> paden)
    {
        // Files are refused during a run, so none can join a run partway through.
        if (_bezig) return;
        // Paths are compared without regard to case, so a file picked twice is listed once.
        foreach (var p in paden)
            if (!_bestanden.Contains(p, StringComparer.OrdinalIgnoreCase)) _bestanden.Add(p);
        // A file that cannot be read counts as 0 bytes in the total instead of breaking the
        // update.
        var grootte = _bestanden.Sum(p =>
        {
            try { return new FileInfo(p).Length; }
            catch { return 0L; }
        });
        _gekozen.Text = _bestanden.Count > 0
            ? $"{_bestanden.Count} bestand{(_bestanden.Count == 1 ? "" : "en")} gekozen, samen {ExportDialoog.Bytes(grootte)}"
            : "Nog geen bestanden.";
        // The target folder is only filled in when the field is empty: a first file at
        // C:\Foto\a.jpg gives C:\Foto\omgezet.
        if (_map.Text.Trim() == "" && _bestanden.Count > 0)
            _map.Text = Path.Combine(Path.GetDirectoryName(_bestanden[0])!, "omgezet");
        // New files make the dialog ready to convert again after an earlier run.
        _klaar = false;
        Ok.Text = "Omzetten";
        Herschik();
    }

    protected override bool Controleer()
    {
        // After a finished run, OK means close and passes. While a run is busy, OK is refused.
        if (_klaar) return true;
        if (_bezig) return false;
        if (_bestanden.Count == 0)
        {
            Melding.Toon(this, "Kies eerst de bestanden die je wilt omzetten.", "Omzetten");
            return false;
        }
        // An empty size field keeps 0, which ZetEenOm treats as no limit. A filled-in field must
        // hold a number from 1 to 30000.
        var mb = 0; var mh = 0;
        if (_mb.Text.Trim() != "" && !Getal(_mb, out mb, 1, 30000))
        {
            Fout(_mb, "Vul een maximale breedte in, of laat het veld leeg."); return false;
        }
        if (_mh.Text.Trim() != "" && !Getal(_mh, out mh, 1, 30000))
        {
            Fout(_mh, "Vul een maximale hoogte in, of laat het veld leeg."); return false;
        }
        var doel = _map.Text.Trim();
        if (doel == "") { Fout(_map, "Vul de map in waar de bestanden heen moeten."); return false; }
        try
        {
            // The folder is created before the run, so a path that cannot be made is reported once
            // on the field instead of as one error per file.
            Directory.CreateDirectory(doel);
        }
        catch (Exception ex)
        {
            Fout(_map, "Die map kan niet worden gemaakt: " + ex.Message); return false;
        }
        _inst.LaatsteOmzetMap = doel;
        // Quality is stored per extension, so choosing that format later restores this value.
        _inst.Kwaliteit[Ext] = _kwaliteit.Geheel;
        _inst.LaatsteWebFormaat = Ext;
        _inst.Bewaar();
        // The task runs on without being awaited and false is returned. Zet later sets _klaar, so
        // the next press returns true.
        _ = Zet(doel, mb, mh);
        return false;
    }

    private async Task Zet(string doel, int mb, int mh)
    {
        _bezig = true;
        Ok.Enabled = false;
        _stop = new CancellationTokenSource();
        // The extension and quality are read here on the UI thread, because the workers must not
        // touch controls.
        var ext = Ext;
        var k = _kwaliteit.Geheel;
        // The run works on a copy of the list.
        var lijst = _bestanden.ToList();
        var gedaan = 0;
        long voor = 0, na = 0;
        var fouten = new ConcurrentBag<string>();
        // Output paths claimed during this run, shared by all workers. The comparer ignores case,
        // as Windows file names do.
        var bezet = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        _voortgang.Text = $"Bezig: 0 van {lijst.Count}...";
        try
        {
            // Uses half the processor cores, with a minimum of one: 8 cores give 4 files at a
            // time. The token stops new files from starting, but a file already being converted
            // finishes.
            await Parallel.ForEachAsync(lijst,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2), CancellationToken = _stop.Token },
                (pad, _) =>
                {
                    try
                    {
                        var (uit, voorB, naB) = ZetEenOm(pad, doel, ext, k, mb, mh, bezet);
                        Interlocked.Add(ref voor, voorB);
                        Interlocked.Add(ref na, naB);
                    }
                    catch (Exception ex)
                    {
                        // A failing file is recorded with only the first line of its message, and
                        // the other files carry on.
                        fouten.Add(Path.GetFileName(pad) + ": " + ex.Message.Split('\n')[0]);
                    }
                    // Counts both converted and failed files, so the progress count reaches the
                    // list length.
                    var n = Interlocked.Increment(ref gedaan);
                    try
                    {
                        // The label is changed on the UI thread through BeginInvoke. If the form
                        // can no longer take the call, that update is dropped.
                        if (!IsDisposed) BeginInvoke(() => _voortgang.Text = $"Bezig: {n} van {lijst.Count}...");
                    }
                    catch (InvalidOperationException) { }
                    return ValueTask.CompletedTask;
                });
            // Only failures are subtracted, so te is the number of converted files.
            var te = lijst.Count - fouten.Count;
            // Savings are shown only when the output is smaller: 1,000,000 bytes becoming 250,000
            // gives 100 − 25 = 75% smaller.
            var uitslag = $"Klaar: {te} omgezet, {ExportDialoog.Bytes(voor)} werd {ExportDialoog.Bytes(na)}"
                + (voor > 0 && na < voor ? $" ({Math.Round(100.0 - na * 100.0 / voor)}% kleiner)." : ".");
            // At most three failures are named, followed by "; ..." when more failed.
            if (!fouten.IsEmpty) uitslag += $"\n{fouten.Count} niet gelukt: "
                + string.Join("; ", fouten.Take(3)) + (fouten.Count > 3 ? "; ..." : "");
            // If the dialog was closed during the run, there is nothing left to update.
            if (IsDisposed) return;
            _voortgang.Text = uitslag;
            // The width is limited to the dialog, so the longer summary wraps.
            _voortgang.MaximumSize = new Size(Breed, 0);
            _klaar = true;
            Ok.Text = "Sluiten";
            // After a run, the cancel button opens the target folder in Explorer, with the path in
            // quotes so spaces survive.
            Annuleer.Text = "Map openen";
            Annuleer.Click -= _mapOpenen;
            Annuleer.Click += _mapOpenen = OpenMap;
            void OpenMap(object? o, EventArgs e) =>
                System.Diagnostics.Process.Start("explorer.exe", "\"" + doel + "\"");
        }
        catch (OperationCanceledException)
        {
            // gedaan includes failed files, so this is how many were handled before the stop.
            if (!IsDisposed) _voortgang.Text = $"Gestopt na {gedaan} bestanden.";
        }
        finally
        {
            // This runs after success, cancellation and errors alike, so new files and a new start
            // are allowed again.
            _bezig = false;
            if (!IsDisposed) { Ok.Enabled = true; Herschik(); }
        }
    }

    /// <summary>
    /// Zet één bestand om en schrijft het in de gekozen map. Geeft het pad, de grootte vóór en ná
    /// terug. Een bezette naam wordt met "(2)" en "(3)" opgelost, ook wanneer meerdere draden tegelijk
    /// bestanden naar dezelfde map schrijven.
    /// </summary>
    public static (string Naam, long Voor, long Na) ZetEenOm(string pad, string doel, string ext,
        int kwaliteit, int mb, int mh, ConcurrentDictionary<string, bool> bezet)
    {
        using var doc = Bestanden.Open(pad);
        using var plat = doc.Plat();
        // The factor starts at 1 and can only shrink, so images are never enlarged and both sides
        // keep their ratio: 4000×3000 with a maximum width of 1000 gives 0.25, which makes
        // 1000×750.
        var factor = 1.0;
        if (mb > 0) factor = Math.Min(factor, (double)mb / plat.Width);
        if (mh > 0) factor = Math.Min(factor, (double)mh / plat.Height);
        // The copy keeps uit separate from plat, since each is disposed by its own using.
        using var uit = factor < 1
            ? Filters.Schalen(plat, Math.Max(1, (int)Math.Round(plat.Width * factor)),
                Math.Max(1, (int)Math.Round(plat.Height * factor)))
            : plat.Copy()!;
        var inhoud = Bestanden.Codeer(uit, ext, kwaliteit);
        var stam = Path.GetFileNameWithoutExtension(pad);
        var doelPad = Path.Combine(doel, stam + ext);
        var v = 2;
        // A name is used only if no file has it and no worker in this run has claimed it, and
        // TryAdd claims it atomically. Converting foto.jpg to .webp tries foto.webp, then foto
        // (2).webp, then foto (3).webp, and so on.
        while (File.Exists(doelPad) || !bezet.TryAdd(doelPad, true))
            doelPad = Path.Combine(doel, $"{stam} ({v++}){ext}");
        File.WriteAllBytes(doelPad, inhoud);
        // The sizes compared are the source file on disk and the encoded bytes.
        return (doelPad, new FileInfo(pad).Length, inhoud.Length);
    }
}
