/*
 * Main window of the editor. It owns one Werkbank, shared by the option bar, tool bar and canvas,
 * and keeps the open Documents as tabs. It turns menu items, shortcuts, file drops and clipboard
 * data into edits on the active document. Many edits follow the same order: apply any pending
 * transform on the canvas, call Stap to open an undo step, change the layers or the selection,
 * then call AllesVuil or MeldLagen so the canvas and layer panel redraw. Kies and Wissel point the
 * canvas, layer panel, title and status bar at the active tab and keep each document's canvas
 * view. While a text dialog is open, a message filter and WndProc hold back input to the window,
 * except mouse input on the canvas.
 */
using SkiaSharp;
using System.Drawing.Imaging;

namespace Design;

public sealed class Hoofdvenster : Form, IMessageFilter
{
    // Bijwerken. De achtergrondklok zoekt twee keer per dag naar een nieuwe versie; Help > Bijwerken doet dat op verzoek meteen.
    private Updater.Uitgave? _update;
    private bool _updateGevraagd; // zodra de klok iets vond, is een volgende vondst een melding
    /// <summary>
    /// Set only while Bijwerken downloads and starts the installer. ZoekUpdate returns at once
    /// while it is set, so a timer tick cannot start a second download.
    /// </summary>
    private bool _updateBezig;
    /// <summary>
    /// Created only when BeginUpdates passes its checks. The first tick comes 8 seconds after the
    /// window is shown, and each later tick comes every 12 hours.
    /// </summary>
    private System.Windows.Forms.Timer? _updateKlok;

    private readonly Optiebalk _opties;
    private readonly Gereedschapsbalk _gereedschap;
    private readonly Doek _doek;
    private readonly Welkom _welkom;
    /// <summary>
    /// True while ZoekOnderwerp runs its model on a background task. OnderwerpSelecteren and
    /// AchtergrondVerwijderen return early while it is set, so only one run happens at a time.
    /// </summary>
    private bool _aiBezig;
    /// <summary>
    /// Non-null exactly while ToonTekstvenster shows a text dialog. HoudTegen, WndProc,
    /// OnActivated, FormClosing and Neergezet all check it to keep the main window passive.
    /// </summary>
    private TekstDialoog? _tekstvenster;

    private void BeginUpdates()
    {
        // No timer is created in the test mode (Program.Proef) or when the program is not running
        // from an installation, so an update check can then only come from the Help menu.
        if (Program.Proef || !Installatie.DraaitGeinstalleerd) return;
        _updateKlok = new System.Windows.Forms.Timer { Interval = 8000 }; // even wachten met opstarten
        _updateKlok.Tick += (_, _) =>
        {
            // 43,200,000 ms is 12 hours. The interval is changed inside the first tick, so only
            // the first check comes after the short start-up delay.
            _updateKlok.Interval = 43_200_000; // daarna twice-daily; Help > Bijwerken werkt gewoon ertussendoor
            // The task is discarded on purpose. ZoekUpdate catches its own exceptions and shows
            // nothing on failure when gevraagd is false.
            _ = ZoekUpdate(gevraagd: false);
        };
        _updateKlok.Start();
    }

    /// <summary>
    /// Checks for a newer release and, depending on who asked, shows a dialog or only a status bar
    /// text. gevraagd is true for Help &gt; Bijwerken and false for the timer. Errors reach the
    /// user only when gevraagd is true.
    /// </summary>
    private async Task ZoekUpdate(bool gevraagd)
    {
        if (_updateBezig) return;
        try
        {
            if (gevraagd) Meld("Zoeken naar updates...");
            var u = await Updater.Nieuwste();
            // When the remote version is not newer, the stored release is cleared so the Help menu
            // falls back to "Zoeken naar updates...".
            if (!Updater.IsNieuwer(u.Versie, Updater.Versie))
            {
                _update = null;
                if (gevraagd)
                {
                    Meld("");
                    Melding.Toon(this, $"Je hebt de nieuwste versie: Design {Updater.Versie}.", "Updates");
                }
                return;
            }
            _update = u;
            // The first release found by the timer raises the full dialog. Once _updateGevraagd is
            // set, later timer finds only put a hint in the status bar instead of interrupting
            // again. A request from the Help menu always gets the dialog.
            if (!gevraagd && _updateGevraagd)
            {
                Meld($"Design {u.Versie} is beschikbaar: Help > Bijwerken");
                return;
            }
            _updateGevraagd = true;

            // Reachable only from the Help menu, because BeginUpdates never starts the timer for a
            // copy that is not installed. Such a copy only gets a message and no download.
            if (!Installatie.DraaitGeinstalleerd)
            {
                Melding.Toon(this, $"Design {u.Versie} is beschikbaar. Deze Design is niet geïnstalleerd; haal de nieuwe versie op via www.voorbeeld.example/software/design/.", "Updates");
                return;
            }

            var keus = Melding.Vraag(this,
                $"Design {u.Versie} is beschikbaar (je hebt {Updater.Versie}).\n\nBijwerken haalt de nieuwe versie op ({ExportDialoog.Bytes(u.Grootte)}), sluit Design en start het daarna opnieuw. Open bestanden die nog niet bewaard zijn, kun je eerst opslaan.",
                "Update", new[] { "Nu bijwerken", "Later" });
            // Choice 0 is "Nu bijwerken". "Later", or any other result of the dialog, leaves a
            // status bar hint so the update stays one menu click away.
            if (keus != 0)
            {
                Meld($"Design {u.Versie} is beschikbaar: Help > Bijwerken");
                return;
            }
            await Bijwerken(u);
        }
        catch (Exception e)
        {
            if (gevraagd)
            {
                Meld("");
                Melding.Toon(this, "Zoeken naar updates is niet gelukt.\n\n" + e.Message, "Updates");
            }
        }
    }

    /// <summary>
    /// Downloads the release with progress in the status bar, starts it through
    /// Updater.HaalEnStart, then closes this window. _updateBezig stays set for the whole run and
    /// is cleared in finally, also on failure.
    /// </summary>
    private async Task Bijwerken(Updater.Uitgave u)
    {
        _updateBezig = true;
        try
        {
            // Progress<T> reports on the thread that created it, here the UI thread, so Meld may
            // touch the status bar. Example: a fraction of 0.456 shows as "46%".
            var voortgang = new Progress<double>(f => Meld($"Design {u.Versie} ophalen... {Math.Round(f * 100)}%"));
            await Updater.HaalEnStart(u, voortgang);
            Meld($"Design {u.Versie} wordt geïnstalleerd...");
            // Close runs FormClosing, which can be cancelled by an open text dialog or by a
            // document whose save prompt is answered with Annuleren.
            Close(); // de updater wacht op het verlaten van het venster en installeert dan
            // If the window is still visible after Close, closing was cancelled, so the user is
            // told to close Design themselves.
            if (!IsDisposed && Visible) Meld("Bijwerken wacht tot Design gesloten is. Sluit Design om de nieuwe versie te krijgen.");
        }
        catch (Exception e)
        {
            Meld("");
            Melding.Toon(this, "Bijwerken is niet gelukt.\n\n" + e.Message, "Update");
        }
        finally
        {
            _updateBezig = false;
        }
    }

    // De tabbalk bestaat altijd en is leeg bij de startpagina.
    private Document? Doc => _tabs.Actief;

    /// <summary>
    /// Shared tool state (current tool, fore and background colour, brush size). The option bar,
    /// tool bar and canvas are built around this same instance.
    /// </summary>
    private readonly Werkbank _wb = new();
    /// <summary>
    /// Settings loaded once at construction. Recent files, last folder, per-extension quality and
    /// window bounds are read from here and written back with Bewaar.
    /// </summary>
    private readonly Instellingen _inst = Instellingen.Laad();
    private readonly Menubalk _menu = new();
    private readonly LagenPaneel _lagen = new();
    private readonly Statusbalk _status = new();
    private readonly Tabbalk _tabs = new();
    /// <summary>
    /// Holds the tab bar, the canvas and the welcome page. Wissel shows either the canvas or the
    /// welcome page, depending on whether a document is active.
    /// </summary>
    private readonly Panel _midden = new() { BackColor = Stijl.Plakbord };
    /// <summary>
    /// The canvas view (_doek.Beeld) of each open document that is not shown. Kies stores the view
    /// when leaving a tab and restores it when returning. Sluit drops the entry of a closed
    /// document.
    /// </summary>
    private readonly Dictionary<Document, (float, float, float)> _beelden = new();
    /// <summary>
    /// Shortcut table filled by Sneltoetsen, keyed on the full key combination including modifiers.
    /// ProcessCmdKey looks each key press up here.
    /// </summary>
    private readonly Dictionary<Keys, Action> _toetsen = new();

    public Hoofdvenster()
    {
        Text = "Design";
        Font = Stijl.Letter();
        BackColor = Stijl.Achter;
        ForeColor = Stijl.Tekst;
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;
        AllowDrop = true;
        MinimumSize = new Size(900, 600);
        Icon = Pictogram.Maak();
        // Stijl.Titelbalk receives the form itself, so the title bar styling is applied to this
        // window.
        Stijl.Titelbalk(this);

        _opties = new Optiebalk(_wb);
        _gereedschap = new Gereedschapsbalk(_wb);
        // AllowDrop on the canvas lets it take its own DragDrop, which places files as layers.
        // Drops elsewhere on the form open them instead.
        _doek = new Doek(_wb) { Dock = DockStyle.Fill, AllowDrop = true };
        _welkom = new Welkom(_inst) { Dock = DockStyle.Fill };
        _welkom.Nieuw += Nieuw;
        _welkom.Openen += Openen;
        // Welcome page events are wired to the same methods as the File menu, so both routes
        // behave the same.
        _welkom.Open += p => Open(p);
        _welkom.Omzetten += () => Omzetten();
        _menu.Dock = DockStyle.Top;
        _opties.Dock = DockStyle.Top;
        _gereedschap.Dock = DockStyle.Left;
        _lagen.Dock = DockStyle.Right;
        _status.Dock = DockStyle.Bottom;
        _tabs.Dock = DockStyle.Top;
        _midden.Dock = DockStyle.Fill;
        // WinForms docks the last control in a collection first. Adding _tabs last in _midden
        // makes it claim the top strip before the canvas and welcome page fill the rest.
        _midden.Controls.Add(_doek);
        _midden.Controls.Add(_welkom);
        _midden.Controls.Add(_tabs);

        // Same docking rule for the form: _menu is added last and takes the top edge first, then
        // _opties below it, then the status bar, tool bar and layer panel. _midden, added first,
        // gets the remaining space.
        Controls.Add(_midden);
        Controls.Add(_lagen);
        Controls.Add(_gereedschap);
        Controls.Add(_status);
        Controls.Add(_opties);
        Controls.Add(_menu);

        _tabs.Gekozen += Kies;
        _tabs.Sluiten += d => Sluit(d);
        _doek.ZoomVeranderd += WerkStatus;
        _doek.Positie += p =>
        {
            // Canvas coordinates are floored for display, so a pointer at 12.7, 3.2 reads "x 12, y
            // 3". A null position, or no document, clears the field.
            _status.Plek = p == null || Doc == null ? "" : $"x {Math.Floor(p.Value.X)}, y {Math.Floor(p.Value.Y)}";
            _status.Invalidate();
        };
        _doek.Melding += Meld;
        _doek.TekstGevraagd += PlaatsTekst;
        _gereedschap.KleurGevraagd += voor => KiesKleur(voor);
        _opties.BijsnijdenToepassen += () => _doek.SnijToe();
        // Cancelling a crop is routed through the canvas's Escape key handling rather than a
        // dedicated method.
        _opties.BijsnijdenAnnuleren += () => _doek.Toets(Keys.Escape);
        _opties.TransformatieToepassen += _doek.TransformatieToepassen;
        _opties.TransformatieAnnuleren += _doek.TransformatieAnnuleren;
        _lagen.Opdracht += LaagOpdracht;
        // Laagmenu is handed over as a function, so the layer panel's context menu reflects the
        // active layer each time it is built.
        _lagen.Laagmenu = Laagmenu;

        // Only file lists are accepted. Any other drag data shows the "no drop" cursor.
        DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += (_, e) => Neergezet(e, false);
        // Op het doek landt plaatsen; loszetten elders opent het bestand apart.
        _doek.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        _doek.DragDrop += (_, e) => Neergezet(e, true);

        Menus();
        // Sneltoetsen fills _toetsen. Registering this form as a message filter makes
        // PreFilterMessage see every message of the application thread before it is dispatched.
        Sneltoetsen();
        Application.AddMessageFilter(this);

        // Bar sizes are set in Load; Stijl.D converts them to the screen's DPI. Example: 36
        // logical pixels become 54 device pixels at 150% scaling.
        Load += (_, _) =>
        {
            // Maten in schermpixels.
            _menu.Height = Stijl.D(36);
            _opties.Height = Stijl.D(48);
            _gereedschap.Width = Stijl.D(52);
            _lagen.Width = Stijl.D(288);
            _status.Height = Stijl.D(28);
            _tabs.Height = Stijl.D(34);
            // Bouw runs only after _opties has its final height.
            _opties.Bouw();
            // ZetVenster restores the saved bounds. Wissel then shows the welcome page, because no
            // document is open yet.
            ZetVenster();
            Wissel();
        };
        // The update timer starts only once the window is on screen, so its 8-second delay counts
        // from the moment it is visible.
        Shown += (_, _) => BeginUpdates();
        FormClosing += (_, e) =>
        {
            // A user close is refused while the text dialog is open. Other close reasons, such as
            // Windows shutting down, go on to the save prompts.
            if (_tekstvenster != null && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
            // Each document with changes gets its own prompt. The first Annuleren, or a failed
            // save, cancels the whole close, and the window bounds are then not stored.
            foreach (var d in _tabs.Documenten.ToList()) if (!MagSluiten(d)) { e.Cancel = true; return; }
            // When maximized, RestoreBounds is stored, so the normal size comes back after
            // restarting. The fifth element is 1 for maximized and 0 otherwise.
            _inst.Venster = WindowState == FormWindowState.Maximized
                ? [RestoreBounds.X, RestoreBounds.Y, RestoreBounds.Width, RestoreBounds.Height, 1]
                : [Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height, 0];
            _inst.Bewaar();
        };
    }

    /// <summary>
    /// Puts the window back where it was last closed, but only when the saved rectangle overlaps
    /// the working area of some connected screen. Otherwise the window is centered on 5/6 of the
    /// current screen.
    /// </summary>
    private void ZetVenster()
    {
        // The list pattern matches only an array of exactly five values, so a missing or
        // differently sized setting falls through to the default placement.
        if (_inst.Venster is [var x, var y, var w, var h, var max]
            && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(new Rectangle(x, y, w, h))))
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(x, y, w, h);
            // Bounds are set before maximizing, so the saved normal size is kept as the restore
            // size.
            if (max == 1) WindowState = FormWindowState.Maximized;
            return;
        }
        if (!Program.Proef)
        {
            var r = Screen.FromControl(this).WorkingArea;
            // Margin of 1/12 on each side. Example: a 1920x1080 working area at 0,0 gives x 160, y
            // 90, width 1600, height 900. Test mode keeps the form's own size.
            Bounds = new Rectangle(r.X + r.Width / 12, r.Y + r.Height / 12, r.Width * 5 / 6, r.Height * 5 / 6);
        }
    }

    /// <summary>
    /// Adds a document as a new tab, makes it active and fits it to the canvas. Its change events
    /// only repaint the tab bar while it is the active tab.
    /// </summary>
    public void Voeg(Document d)
    {
        _tabs.Documenten.Add(d);
        d.Veranderd += () => { if (d == Doc) _tabs.Invalidate(); };
        d.LagenVeranderd += () => { if (d == Doc) _tabs.Invalidate(); };
        Kies(d);
        // Passend runs after Kies, so a new document starts fitted even if an older view was
        // stored for it.
        _doek.Passend();
    }

    /// <summary>
    /// Switches to a document. The order matters: the old document's view is stored before Actief
    /// changes, and the new document's stored view is applied after Wissel has given the canvas the
    /// new document.
    /// </summary>
    private void Kies(Document d)
    {
        if (Doc != null && Doc != d) _beelden[Doc] = _doek.Beeld;
        _tabs.Actief = d;
        Wissel();
        if (_beelden.TryGetValue(d, out var b)) _doek.Beeld = b;
    }

    /// <summary>
    /// Points every view at the active document, or at nothing. With no document, the welcome page
    /// replaces the canvas and the tab bar is hidden. The title becomes "name - Design", and the
    /// zoom and size in the status bar are refreshed.
    /// </summary>
    private void Wissel()
    {
        var d = Doc;
        _doek.Document = d;
        _lagen.Document = d;
        _doek.Visible = d != null;
        _welkom.Visible = d == null;
        if (d == null) _welkom.Ververs();
        _tabs.Visible = d != null;
        _tabs.Invalidate();
        Text = d == null ? "Design" : $"{d.Naam} - Design";
        WerkStatus();
    }

    private void WerkStatus()
    {
        var d = Doc;
        // Below 10% zoom one decimal is kept, so 0.0625 shows "6.3%", while 1.5 shows "150%".
        _status.Zoom = d == null ? "" : $"{Math.Round(_doek.Zoom * 100, _doek.Zoom < 0.1f ? 1 : 0)}%";
        _status.Maat = d == null ? "" : $"{d.Breedte} x {d.Hoogte} px";
        _status.Invalidate();
    }

    private void Meld(string tekst)
    {
        _status.Melding = tekst;
        _status.Invalidate();
    }

    /// <summary>
    /// Opens a file in a new tab. A path that is already open, compared case-insensitively, only
    /// switches to its tab. On success the path goes to the recent list and its folder becomes the
    /// starting folder for the next file dialog.
    /// </summary>
    public void Open(string pad)
    {
        // Al open: die tab tonen en niet dubbel openen.
        if (_tabs.Documenten.FirstOrDefault(d => string.Equals(d.Pad, pad, StringComparison.OrdinalIgnoreCase)) is { } vorig)
        {
            Kies(vorig);
            return;
        }
        try
        {
            Cursor = Cursors.WaitCursor;
            var d = Bestanden.Open(pad);
            Voeg(d);
            _inst.VoegRecent(pad);
            _inst.LaatsteMap = Path.GetDirectoryName(pad);
            Meld($"{Path.GetFileName(pad)} geopend");
        }
        catch (Exception e)
        {
            // Any read error is shown in a message box and no tab is added. The wait cursor is
            // reset in finally either way.
            Melding.Toon(this, $"{Path.GetFileName(pad)} kon niet worden geopend.\n\n{e.Message}", "Openen");
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Asks for the size and fill of a new document. It starts at 1920x1080, or at the size of the
    /// image on the clipboard if there is one.
    /// </summary>
    private void Nieuw()
    {
        var w = 1920;
        var h = 1080;
        if (UitKlembord() is { } b)
        {
            w = b.Width;
            h = b.Height;
            // The clipboard bitmap is only read for its size and disposed right away.
            b.Dispose();
        }
        using var dlg = new NieuwDialoog(w, h);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Fill choice 0 is white, 1 black, 2 the current background colour. Any other choice
        // passes null to Document.Nieuw.
        var d = Document.Nieuw(dlg.Breedte, dlg.Hoogte, dlg.Vulling switch { 0 => SKColors.White, 1 => SKColors.Black, 2 => _wb.Achtergrond, _ => null });
        // The number comes from the count of open tabs. With two tabs open the new one is
        // "Naamloos-3".
        d.Naam = $"Naamloos-{_tabs.Documenten.Count + 1}";
        Voeg(d);
    }

    private void Openen()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = Bestanden.OpenFilter,
            Multiselect = true,
            InitialDirectory = _inst.LaatsteMap ?? "",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Elk gekozen bestand in een eigen tab.
        foreach (var pad in dlg.FileNames) Open(pad);
    }

    /// <summary>Vraagt om de wijzigingen te bewaren; false als het sluiten moet worden afgebroken.</summary>
    private bool MagSluiten(Document d)
    {
        // Unchanged documents close without a question. Otherwise the document's tab is shown
        // first, so the user sees which image the prompt is about.
        if (!d.Gewijzigd) return true;
        Kies(d);
        var keus = Melding.Vraag(this, $"Wijzigingen in {d.Naam} opslaan?", "Sluiten", new[] { "Opslaan", "Niet opslaan", "Annuleren" });
        // Choice 0 saves and allows closing only if the save succeeded. Choice 1 discards the
        // changes. Annuleren, or any other result, stops the close.
        if (keus == 0) return Opslaan(d);
        return keus == 1;
    }

    /// <summary>
    /// Closes one tab after the save prompt and disposes the document. Returns false when the user
    /// cancelled.
    /// </summary>
    private bool Sluit(Document d)
    {
        if (!MagSluiten(d)) return false;
        var i = _tabs.Documenten.IndexOf(d);
        _tabs.Documenten.Remove(d);
        _beelden.Remove(d);
        if (_tabs.Actief == d)
        {
            // The tab that took the closed tab's index becomes active, clamped to the last tab.
            // Example: closing index 2 of three tabs leaves two tabs and picks index 1. With no
            // tabs left, the welcome page appears.
            _tabs.Actief = _tabs.Documenten.Count == 0 ? null : _tabs.Documenten[Math.Clamp(i, 0, _tabs.Documenten.Count - 1)];
            Wissel();
            if (Doc != null && _beelden.TryGetValue(Doc, out var b)) _doek.Beeld = b;
        }
        // Disposed last, after no view refers to it any more.
        d.Dispose();
        return true;
    }

    /// <summary>
    /// Saves to the document's own path and format. Without a path, or with an extension Bestanden
    /// does not know, it goes to Save As. Returns whether the file was written.
    /// </summary>
    private bool Opslaan(Document d)
    {
        if (d.Pad == null) return OpslaanAls(d, exporteren: false);
        var f = Bestanden.FormaatVan(d.Pad);
        if (f == null) return OpslaanAls(d, exporteren: false);

        // Meer lagen in een formaat zonder lagen: eerst vragen.
        if (d.Lagen.Count > 1 && !f.Lagen)
        {
            var keus = Melding.Vraag(this,
                $"{f.Naam} bewaart geen lagen. Alle lagen worden samengevoegd in het bestand.\n\nWil je de lagen houden, sla dan op als Design-project of Photoshop-bestand.",
                "Opslaan", new[] { "Toch opslaan", "Opslaan als...", "Annuleren" });
            if (keus == 1) return OpslaanAls(d, exporteren: false);
            if (keus == 2) return false;
        }
        // The stored quality for the file's extension is used without showing a dialog. wordtPad
        // is true, so the document is marked saved.
        return Schrijf(d, d.Pad, _inst.KwaliteitVoor(Path.GetExtension(d.Pad).ToLowerInvariant()), wordtPad: true);
    }

    /// <summary>
    /// Save As, or export when exporteren is true. An export writes a copy without changing the
    /// document's path, name or modified flag.
    /// </summary>
    private bool OpslaanAls(Document d, bool exporteren)
    {
        var naam = Path.GetFileNameWithoutExtension(d.Pad ?? d.Naam);
        // The proposed extension is the document's own. An unsaved document with more than one
        // layer gets ".design", so layers are kept. Otherwise ".png".
        var ext = d.Pad != null ? Path.GetExtension(d.Pad).ToLowerInvariant()
            : d.Lagen.Count > 1 && !exporteren ? Bestanden.EigenExt : ".png";
        if (exporteren && ext == Bestanden.EigenExt) ext = ".png"; // een exportkopie is plat tenzij die zelf .design wordt
        // Position of the first format whose extension list contains the proposed extension. It
        // preselects that filter in the dialog.
        var i = Array.FindIndex(Bestanden.Opslaan, f => f.Ext.Contains(ext));

        using var dlg = new SaveFileDialog
        {
            Filter = Bestanden.OpslaanFilter,
            FilterIndex = i < 0 ? 2 : i + 1,
            FileName = naam,
            InitialDirectory = (d.Pad != null ? Path.GetDirectoryName(d.Pad) : _inst.LaatsteMap) ?? "",
            AddExtension = true,
            OverwritePrompt = true,
            Title = exporteren ? "Exporteren" : "Opslaan als",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return false;

        var pad = dlg.FileName;
        var f = Bestanden.FormaatVan(pad); // onbekende extensie: die van het gekozen filter
        if (f == null)
        {
            // A typed name with an unknown extension gets the first extension of the filter the
            // user selected. Example: "kaart" with the third filter selected becomes "kaart" plus
            // Bestanden.Opslaan[2].Ext[0].
            pad = Path.ChangeExtension(pad, Bestanden.Opslaan[dlg.FilterIndex - 1].Ext[0]);
            f = Bestanden.FormaatVan(pad);
        }
        ext = Path.GetExtension(pad).ToLowerInvariant();
        var kwaliteit = _inst.KwaliteitVoor(ext);

        if (f.Kwaliteit) // toont ook hoe groot het bestand wordt, en verandert tijdens het slepen
        {
            // The flat image is made once and reused by the size estimate each time the quality
            // slider moves. It is disposed when the dialog closes.
            using var plat = d.Plat();
            using var kies = new ExportDialoog(f.Naam, kwaliteit, k => Meet(plat, ext, k));
            if (kies.ShowDialog(this) != DialogResult.OK) return false;
            kwaliteit = kies.Kwaliteit;
            // ".jpeg" is stored under ".jpg", so both extensions share one remembered quality.
            _inst.Kwaliteit[ext == ".jpeg" ? ".jpg" : ext] = kwaliteit;
        }

        _inst.LaatsteMap = Path.GetDirectoryName(pad);
        // wordtPad is !exporteren, so only Save As takes over the new path and clears the modified
        // flag.
        return Schrijf(d, pad, kwaliteit, !exporteren);
    }

    /// <summary>Hoe groot het bestand nu wordt; een fout ergens in de codec geeft gewoon nul.</summary>
    private static long Meet(SKBitmap plat, string ext, int kwaliteit)
    {
        // Encodes the whole image in memory just to measure its length, so the dialog can show the
        // file size for that quality.
        try { return Bestanden.Codeer(plat, ext, kwaliteit).Length; }
        catch { return 0; }
    }

    /// <summary>
    /// Writes the document through Bestanden.Bewaar. On success it updates the recent list, the tab
    /// and the title, and reports the size of the written file. Errors become a message box and a
    /// false result.
    /// </summary>
    private bool Schrijf(Document d, string pad, int kwaliteit, bool wordtPad)
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            Bestanden.Bewaar(d, pad, kwaliteit);
            if (wordtPad)
            {
                // Only a real save moves the document to the new path and marks it unchanged. An
                // export leaves all three as they were.
                d.Pad = pad;
                d.Naam = Path.GetFileName(pad);
                d.Gewijzigd = false;
            }
            _inst.VoegRecent(pad);
            _tabs.Invalidate();
            Wissel();
            // The size is read back from disk after writing, so it is the real file size.
            Meld($"Opgeslagen als {Path.GetFileName(pad)} ({ExportDialoog.Bytes(new FileInfo(pad).Length)})");
            return true;
        }
        catch (Exception e)
        {
            Melding.Toon(this, "Opslaan is niet gelukt.\n\n" + e.Message, "Opslaan");
            return false;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Reads an image from the clipboard in order of preference: PNG data, the first file of a file
    /// list, then a plain bitmap. Returns null if none is usable or the clipboard cannot be read.
    /// The caller owns the returned bitmap.
    /// </summary>
    private static SKBitmap? UitKlembord()
    {
        try
        {
            var data = System.Windows.Forms.Clipboard.GetDataObject();
            if (data == null) return null;
            // Png van een andere app komt doorzichtig mee; een gewone bitmap krijgt een witte achtergrond.
            if (data.GetDataPresent("PNG") && data.GetData("PNG") is MemoryStream ms) return Bestanden.Decode(ms.ToArray());
            // Only the first copied file is used, and only when Bestanden can open it. A layered
            // file is flattened into one image.
            if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] bestanden && bestanden.Length > 0 && Bestanden.KanOpenen(bestanden[0]))
            {
                using var doc = Bestanden.Open(bestanden[0]);
                return doc.Plat();
            }
            if (System.Windows.Forms.Clipboard.ContainsImage() && System.Windows.Forms.Clipboard.GetImage() is Bitmap b32)
                using (b32) using (var m = new MemoryStream())
                {
                    // The plain bitmap is converted to PNG bytes so the same decoder as the other
                    // two routes reads it.
                    b32.Save(m, ImageFormat.Png);
                    if (Bestanden.Decode(m.ToArray()) is { } g)
                    {
                        // The decoded image is drawn over an opaque white canvas, so transparent
                        // or undefined pixels of a plain bitmap become white.
                        var w = Document.NieuwBeeld(g.Width, g.Height, SKColors.White);
                        using var c = new SKCanvas(w);
                        c.DrawBitmap(g, 0, 0, null);
                        g.Dispose();
                        return w;
                    }
                }
        }
        catch
        {
            // het klembord is soms bezet door een andere app
        }
        return null;
    }

    /// <summary>
    /// Puts one image on the clipboard in two formats: the PNG bytes, which keep transparency, and
    /// a 24-bit bitmap on white for programs that only read bitmaps.
    /// </summary>
    private static void NaarKlembord(SKBitmap bmp)
    {
        var data = new System.Windows.Forms.DataObject();
        // Transparantie blijft met png; de bitmap krijgt een witte achtergrond voor apps die geen png lezen.
        var png = Bestanden.Png(bmp);
        data.SetData("PNG", false, new MemoryStream(png));
        using (var m = new MemoryStream(png))
        using (var b = new Bitmap(m))
        {
            // 24 bits per pixel has no alpha, so transparent areas come out white after the Clear
            // and DrawImage below.
            var wit = new Bitmap(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(wit))
            {
                g.Clear(Color.White);
                g.DrawImage(b, 0, 0, b.Width, b.Height);
            }
            data.SetData(DataFormats.Bitmap, true, wit);
        }
        // With copy set to true, Windows keeps the data on the clipboard after this program exits.
        System.Windows.Forms.Clipboard.SetDataObject(data, true);
    }

    /// <summary>De actieve laag of het samengevoegde beeld, bij een selectie uitgesneden tot het selectievak.</summary>
    private SKBitmap? Uitsnede(bool samengevoegd)
    {
        // Works on a copy, so the document is not changed. The caller owns and disposes the
        // result.
        if (Doc is not { } d) return null;
        var beeld = samengevoegd ? d.Plat() : d.ActieveLaag.Beeld.Copy();
        if (d.Selectie == null) return beeld;
        // DstIn keeps the image's pixels only where the selection mask has coverage, and in the
        // mask's proportion. Everything outside becomes transparent.
        using (var c = new SKCanvas(beeld))
        using (var p = new SKPaint { BlendMode = SKBlendMode.DstIn })
        {
            c.DrawBitmap(d.Selectie, 0, 0, p);
        }
        var vak = d.SelectieVak;
        var uit = Document.NieuwBeeld(vak.Width, vak.Height);
        // Drawing at minus the box's top-left moves the box to 0,0. Example: a box at Left 50, Top
        // 20, 100 by 80 gives a 100x80 bitmap drawn at -50, -20.
        using (var c = new SKCanvas(uit)) c.DrawBitmap(beeld, -vak.Left, -vak.Top, null);
        beeld.Dispose();
        return uit;
    }

    /// <summary>
    /// Copies the selected part of the active layer, or of the flattened image when samengevoegd is
    /// true. With no document, nothing happens and no message is shown.
    /// </summary>
    private void Kopieer(bool samengevoegd)
    {
        using var b = Uitsnede(samengevoegd);
        if (b == null) return;
        NaarKlembord(b);
        Meld(samengevoegd ? "Samengevoegd gekopieerd" : "Gekopieerd");
    }

    /// <summary>
    /// Pastes the clipboard image. With alsNieuw, or with no document open, it becomes a new tab.
    /// Otherwise it becomes a new layer above the active one and the transform box starts on it.
    /// </summary>
    private void Plak(bool alsNieuw)
    {
        var b = UitKlembord();
        if (b == null)
        {
            Meld("Er staat geen afbeelding op het klembord");
            return;
        }
        if (alsNieuw || Doc == null)
        {
            var nieuw = Document.Uit(b, "Laag 1");
            nieuw.Naam = $"Geplakt-{_tabs.Documenten.Count + 1}";
            // Marked modified, so closing the pasted image asks to save it.
            nieuw.Gewijzigd = true;
            Voeg(nieuw);
            return;
        }
        var d = Doc;
        // The undo step is opened before the layer is added, so one undo removes the whole paste.
        d.Stap("Plakken");
        var laag = Document.NieuwBeeld(d.Breedte, d.Hoogte);
        // In het selectievak, anders midden op het doek.
        var x = d.HeeftSelectie ? d.SelectieVak.Left : (d.Breedte - b.Width) / 2;
        var y = d.HeeftSelectie ? d.SelectieVak.Top : (d.Hoogte - b.Height) / 2;
        using (var c = new SKCanvas(laag)) c.DrawBitmap(b, x, y, null);
        b.Dispose();
        NieuweLaag(laag, "Geplakt");
        // The selection is cleared before the transform starts.
        d.ZetSelectie(null, false);
        _doek.BeginTransformatie();
    }

    /// <summary>
    /// Inserts the bitmap directly above the active layer and makes it active. A higher index is
    /// higher in the stack, index 0 is the bottom layer. The document takes over the bitmap.
    /// </summary>
    private void NieuweLaag(SKBitmap beeld, string naam)
    {
        var d = Doc!;
        d.Lagen.Insert(d.Actief + 1, new Laag(beeld, naam));
        d.Actief++;
        d.MeldLagen();
    }

    /// <summary>
    /// Uses the layer count, so a document with three layers proposes "Laag 4". The name can repeat
    /// after layers are removed.
    /// </summary>
    private string VolgendeNaam() => $"Laag {Doc!.Lagen.Count + 1}";

    private void Laagstijl(int kies = -1)
    {
        if (Doc == null) return;
        // A pending transform is applied first, so the style dialog sees the final pixels.
        _doek.TransformatieToepassen();
        using var dlg = new LaagstijlDialoog(Doc, kies);
        dlg.ShowDialog(this);
    }

    /// <summary>Het rechtsklikmenu van het lagenpaneel.</summary>
    private IEnumerable<Regel> Laagmenu()
    {
        var d = Doc!;
        var l = d.ActieveLaag;
        for (var i = 0; i < LaagstijlDialoog.Namen.Length; i++)
        {
            // Copied into a local variable, so each menu action keeps its own effect index instead
            // of sharing the loop variable.
            var effect = i;
            yield return new Regel { Tekst = LaagstijlDialoog.Namen[i] + "...", Vink = l.Effecten?.Aan(i) ?? false, Actie = () => Laagstijl(effect) };
        }
        // Disabled unless Effecten exists and reports Iets as true.
        yield return R("Effecten verwijderen", () => LaagOpdracht("stijlweg"), uit: l.Effecten is not { Iets: true });
        yield return Regel.Lijn;
        if (l.Tekst != null)
        {
            yield return R("Tekst bewerken...", () => LaagOpdracht("tekst"));
            yield return R("Tekst omzetten in pixels", () => LaagOpdracht("pixels"));
            yield return Regel.Lijn;
        }
        yield return R("Naam wijzigen", _lagen.Hernoem);
        yield return R(d.HeeftSelectie ? "Laag via kopiëren" : "Laag dupliceren", () => LaagOpdracht("dupliceer"), "Ctrl+J");
        // The bottom layer (index 0) has nothing below it, so merging down is disabled there.
        yield return R("Samenvoegen met laag eronder", () => LaagOpdracht("samenvoegen"), "Ctrl+E", uit: d.Actief == 0);
        yield return Regel.Lijn;
        yield return new Regel { Tekst = "Laag verwijderen", Actie = () => LaagOpdracht("verwijder"), Uit = d.Lagen.Count == 1, Gevaar = true };
    }

    /// <summary>
    /// Runs a layer command named by a string, used by the menus, the shortcut table and the layer
    /// panel. Unknown names do nothing. Commands that change the stack open an undo step first and
    /// end with MeldLagen.
    /// </summary>
    private void LaagOpdracht(string o)
    {
        if (Doc is not { } d) return;
        switch (o)
        {
            case "nieuw":
                d.Stap("Nieuwe laag");
                NieuweLaag(Document.NieuwBeeld(d.Breedte, d.Hoogte), VolgendeNaam());
                return;
            case "dupliceer":
                d.Stap("Laag dupliceren");
                // With a selection, the copy keeps only the selected pixels, at their place and at
                // full document size, and is named after the active layer plus "(uitsnede)".
                if (d.Selectie != null)
                {
                    // Met een selectie wordt alleen de uitsnede een nieuwe laag.
                    var uitsnede = d.ActieveLaag.Beeld.Copy();
                    using (var c = new SKCanvas(uitsnede))
                    using (var p = new SKPaint { BlendMode = SKBlendMode.DstIn })
                    {
                        c.DrawBitmap(d.Selectie, 0, 0, p);
                    }
                    NieuweLaag(uitsnede, d.ActieveLaag.Naam + " (uitsnede)");
                    return;
                }
                // Without a selection, the layer is copied with Kopie and inserted directly above,
                // like NieuweLaag does.
                d.Lagen.Insert(d.Actief + 1, d.ActieveLaag.Kopie(d.ActieveLaag.Naam + " kopie"));
                d.Actief++;
                d.MeldLagen();
                return;
            case "verwijder":
                // At least one layer must remain, so the last layer is refused before any undo
                // step is made.
                if (d.Lagen.Count == 1)
                {
                    Meld("De laatste laag kan niet weg");
                    return;
                }
                d.Stap("Laag verwijderen");
                d.Lagen.RemoveAt(d.Actief);
                // The layer that moves into the removed index becomes active, clamped to the new
                // top. Example: removing index 2 of three layers makes index 1 active.
                d.Actief = Math.Min(d.Actief, d.Lagen.Count - 1);
                d.MeldLagen();
                return;
            case "omhoog":
                // Already at the top: no undo step is made. "omlaag" guards index 0 the same way.
                if (d.Actief >= d.Lagen.Count - 1) return;
                d.Stap("Laag omhoog");
                (d.Lagen[d.Actief], d.Lagen[d.Actief + 1]) = (d.Lagen[d.Actief + 1], d.Lagen[d.Actief]);
                d.Actief++;
                d.MeldLagen();
                return;
            case "omlaag":
                if (d.Actief == 0) return;
                d.Stap("Laag omlaag");
                (d.Lagen[d.Actief], d.Lagen[d.Actief - 1]) = (d.Lagen[d.Actief - 1], d.Lagen[d.Actief]);
                d.Actief--;
                d.MeldLagen();
                return;
            case "samenvoegen":
            {
                if (d.Actief == 0)
                {
                    Meld("Er is geen laag eronder");
                    return;
                }
                d.Stap("Samenvoegen");
                var boven = d.ActieveLaag;
                var onder = d.Lagen[d.Actief - 1];
                // A hidden upper layer is removed without being drawn, so its pixels are lost from
                // the result.
                if (boven.Zichtbaar)
                {
                    var beeld = onder.Beeld.Copy();
                    using (var c = new SKCanvas(beeld))
                    using (var filter = boven.Effecten?.Filter())
                    using (var p = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(boven.Dekking * 255)), BlendMode = boven.Modus, ImageFilter = filter })
                    {
                        c.DrawBitmap(boven.Beeld, 0, 0, p);
                        // The merge is drawn into a copy, and Vervang puts that copy into the
                        // lower layer.
                        onder.Vervang(beeld);
                    }
                }
                d.Lagen.RemoveAt(d.Actief);
                d.Actief--;
                d.MeldLagen();
                return;
            }
            case "zichtbaar":
            {
                // Needs at least two visible layers. Hidden layers stay where they are, and the
                // merged layer is inserted at the place of the lowest visible one.
                var zichtbaar = d.Lagen.Where(l => l.Zichtbaar).ToList();
                if (zichtbaar.Count < 2) return;
                d.Stap("Zichtbare samenvoegen");
                var plat = d.Plat();
                var plek = d.Lagen.IndexOf(zichtbaar[0]);
                foreach (var l in zichtbaar) d.Lagen.Remove(l);
                // Clamped because removing the visible layers can leave fewer layers than the
                // original index.
                d.Lagen.Insert(Math.Min(plek, d.Lagen.Count), new Laag(plat, "Samengevoegd"));
                // The new layer is found by its name and its exact bitmap reference, so another
                // layer named "Samengevoegd" cannot be chosen by mistake.
                d.Actief = d.Lagen.FindIndex(l => l.Naam == "Samengevoegd" && l.Beeld == plat);
                d.MeldLagen();
                return;
            }
            case "tekst":
                if (d.ActieveLaag.Tekst == null)
                {
                    Meld("Dit is geen tekstlaag");
                    return;
                }
                BewerkTekst(d.ActieveLaag);
                return;
            case "pixels":
                if (d.ActieveLaag.Tekst == null) return;
                d.Stap("Tekst omzetten in pixels");
                // Dropping the text data leaves the layer's pixels as a normal pixel layer, which
                // can no longer be edited as text.
                d.ActieveLaag.Tekst = null;
                d.MeldLagen();
                return;
            case "stijl":
                Laagstijl();
                return;
            case "stijlweg":
                if (d.ActieveLaag.Effecten == null) return;
                d.Stap("Effecten verwijderen");
                d.ActieveLaag.Effecten = null;
                // Effects change how the layer is drawn, so the whole canvas is marked for redraw,
                // not only the layer list.
                d.AllesVuil();
                d.MeldLagen();
                return;
            case "afvlakken":
            {
                // A single layer is left unchanged and no undo step is made. Otherwise every layer
                // is replaced by one "Achtergrond" layer made from Plat.
                if (d.Lagen.Count < 2) return;
                d.Stap("Afvlakken");
                var plat = d.Plat();
                d.Lagen.Clear();
                d.Lagen.Add(new Laag(plat, "Achtergrond"));
                d.Actief = 0;
                d.MeldLagen();
                break;
            }
        }
    }

    /// <summary>
    /// Fills with one colour. A full-size bitmap of that colour goes through BinnenSelectie on the
    /// active layer, the same route that Pas and Wis use.
    /// </summary>
    private void Vul(SKColor kleur)
    {
        if (Doc is not { } d) return;
        d.Stap("Vullen");
        var vlak = Document.NieuwBeeld(d.Breedte, d.Hoogte, kleur);
        d.BinnenSelectie(d.ActieveLaag, vlak);
        d.AllesVuil();
    }

    private void Wis()
    {
        if (Doc is not { } d) return;
        // Wissen needs a selection. Without one, a hint is shown and no undo step is made. Knip
        // uses its own route to clear a whole layer.
        if (!d.HeeftSelectie)
        {
            Meld("Maak eerst een selectie; Wissen haalt de pixels daarbinnen weg");
            return;
        }
        d.Stap("Wissen");
        // A new bitmap with no colour given stands for the erased result.
        d.BinnenSelectie(d.ActieveLaag, Document.NieuwBeeld(d.Breedte, d.Hoogte));
        d.AllesVuil();
    }

    /// <summary>Een filter op de actieve laag, binnen de selectie.</summary>
    private void Pas(string naam, Func<SKBitmap, SKBitmap> f)
    {
        // The filter gets the active layer's current bitmap. Its result goes through
        // BinnenSelectie, so the selection decides where it applies.
        if (Doc is not { } d) return;
        try
        {
            Cursor = Cursors.WaitCursor;
            // Stap runs before the filter, so undo returns to the pixels before it. If the filter
            // throws, the exception passes on after the cursor is reset in finally.
            d.Stap(naam);
            var laag = d.ActieveLaag;
            d.BinnenSelectie(laag, f(laag.Beeld));
            d.AllesVuil();
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>Een filter met regelaars en een live voorbeeld op het doek.</summary>
    private void PasMetDialoog(string naam, (string, double, double, double, int, string)[] regelaars, (string, bool)[] vinkjes, Func<SKBitmap, double[], bool[], SKBitmap> f)
    {
        if (Doc is not { } d) return;
        var laag = d.ActieveLaag;
        SKBitmap? voorbeeld = null;
        using var dlg = new AanpassingDialoog(naam, regelaars, vinkjes, (w, v) =>
        {
            // MetSelectie combines the original and the filtered result for the preview, so the
            // preview matches what Pas will commit.
            var nieuw = d.MetSelectie(laag.Beeld, f(laag.Beeld, w, v));
            var vorig = voorbeeld;
            voorbeeld = nieuw;
            d.ZetVoorbeeld(laag, c => c.DrawBitmap(nieuw, 0, 0, null), null);
            // The previous preview bitmap is disposed only after the canvas has been given the new
            // one.
            vorig?.Dispose();
        }, () => d.GeenVoorbeeld());
        var ok = dlg.ShowDialog(this) == DialogResult.OK;
        // The preview is removed whether the dialog ended with OK or not, and the last preview
        // bitmap is freed.
        d.GeenVoorbeeld();
        voorbeeld?.Dispose();
        if (!ok) return;
        Pas(naam, b => f(b, dlg.Waarden, dlg.Vinkjes));
    }

    /// <summary>Alle lagen en de selectie met dezelfde matrix naar een beeld van b bij h.</summary>
    private void HeleBeeld(string naam, int b, int h, Func<int, int, SKMatrix> matrix)
    {
        // Replaces the whole document with a b by h image. Every layer and the selection pass
        // through the same matrix, which is built from the old width and height, so layers and
        // selection stay lined up.
        if (Doc is not { } d) return;
        d.Stap(naam);
        var m = matrix(d.Breedte, d.Hoogte);
        d.VervangAlles(b, h, m,
            x => Filters.Transformeer(x, b, h, m, false, true),
            s => Filters.Transformeer(s, b, h, m, true, true),
            true);
        // The document size can change, so the view is fitted again and the size in the status bar
        // is refreshed.
        _doek.Passend();
        WerkStatus();
    }

    /// <summary>
    /// Transforms only the active layer inside the current document size. The result goes through
    /// BinnenSelectie, like a filter.
    /// </summary>
    private void LaagVorm(string naam, Func<int, int, SKMatrix> matrix)
    {
        if (Doc is not { } d) return;
        d.Stap(naam);
        var m = matrix(d.Breedte, d.Hoogte);
        d.BinnenSelectie(d.ActieveLaag, Filters.Transformeer(d.ActieveLaag.Beeld, d.Breedte, d.Hoogte, m, false, true));
        d.AllesVuil();
    }

    private void Afbeeldingsgrootte()
    {
        if (Doc is not { } d) return;
        using var dlg = new GrootteDialoog(d.Breedte, d.Hoogte);
        // Cancel, or the same width and height, returns before any undo step is made.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Breedte == d.Breedte && dlg.Hoogte == d.Hoogte) return;
        Cursor = Cursors.WaitCursor;
        d.Stap("Afbeeldingsgrootte");
        var b = dlg.Breedte;
        var h = dlg.Hoogte;
        // The matrix scales each axis by new over old size. Example: 800 to 400 wide gives 0.5.
        // Layers use Schalen and the selection uses SchaalMasker.
        d.VervangAlles(b, h, SKMatrix.CreateScale((float)b / d.Breedte, (float)h / d.Hoogte),
            x => Filters.Schalen(x, b, h),
            s => Filters.SchaalMasker(s, b, h),
            false);
        Cursor = Cursors.Default;
        _doek.Passend();
        WerkStatus();
    }

    private void Canvasgrootte()
    {
        if (Doc is not { } d) return;
        using var dlg = new CanvasDialoog(d.Breedte, d.Hoogte);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var b = dlg.Breedte;
        var h = dlg.Hoogte;
        // Het anker is een 3x3-raster: kolom en rij bepalen waar het oude beeld komt.
        var dx = (b - d.Breedte) * (dlg.Anker % 3) / 2f;
        var dy = (h - d.Hoogte) * (dlg.Anker / 3) / 2f;
        // Flooring keeps the old image on whole pixels, so an odd difference of 101 px puts it 50
        // px in, not 50.5.
        HeleBeeld("Canvasgrootte", b, h, (_, _) => SKMatrix.CreateTranslation((float)Math.Floor(dx), (float)Math.Floor(dy)));
    }

    /// <summary>
    /// Crops the document to the box around all pixels that are not fully transparent in the
    /// flattened image. A fully transparent image, or one with no transparent border, only gets a
    /// status message.
    /// </summary>
    private void BijsnijdenTotInhoud()
    {
        if (Doc is not { } d) return;
        using var plat = d.Plat();
        var vak = Inhoud(plat);
        if (vak.IsEmpty)
        {
            Meld("Het beeld is helemaal doorzichtig");
            return;
        }
        if (vak == d.Vlak)
        {
            Meld("Er is niets doorzichtigs om weg te snijden");
            return;
        }
        Doek.Bijsnijden(d, vak);
        _doek.Passend();
        WerkStatus();
    }

    /// <summary>Het kleinste vak rond alle pixels die niet helemaal doorzichtig zijn; leeg als er geen zijn.</summary>
    internal static SKRectI Inhoud(SKBitmap b)
    {
        // Reads raw pixel memory. The fourth byte of each 4-byte pixel is the alpha that is
        // tested. Rows are stepped by RowBytes, since a row can be longer than Width times 4.
        unsafe
        {
            var p = (byte*)b.GetPixels();
            int links = b.Width, boven = b.Height, rechts = -1, onder = -1;
            for (var y = 0; y < b.Height; y++)
            {
                var rij = (byte*)(p + (long)y * b.RowBytes);
                for (var x = 0; x < b.Width; x++)
                {
                    if (rij[x * 4 + 3] == 0) continue;
                    if (x < links) links = x;
                    if (x > rechts) rechts = x;
                    if (y < boven) boven = y;
                    // y only grows in this loop, so the last row with a visible pixel ends up in
                    // onder.
                    onder = y;
                }
            }
            // rechts stays -1 only when no pixel was found. The right and bottom edges are
            // exclusive, hence + 1. Example: visible pixels only at 2,3 and 5,7 give the box 2, 3,
            // 6, 8.
            return rechts < 0 ? SKRectI.Empty : new SKRectI(links, boven, rechts + 1, onder + 1);
        }
    }

    /// <summary>
    /// Replaces the selection as one undo step. A null mask deselects.
    /// </summary>
    private void Selecteer(string naam, SKBitmap? masker)
    {
        if (Doc is not { } d) return;
        d.Stap(naam);
        d.ZetSelectie(masker, false);
    }

    /// <summary>Een beeldfilter op de selectie als masker: de maskerpixels krijgen de grijswaarde(n) van de selectie wat verder liggen.</summary>
    private void SelectieFilter(string naam, Func<SKImageFilter?> filter)
    {
        // Without a document or a selection there is nothing to grow, shrink or feather, so only a
        // status message is shown.
        if (Doc is not { } d || d.Selectie == null) { Meld("Er is geen selectie"); return; }
        using var grijs = Document.NieuwBeeld(d.Breedte, d.Hoogte);
        using (var c = new SKCanvas(grijs))
        using (var p = new SKPaint { Color = SKColors.White })
        {
            // The selection mask is drawn with a white paint into a full colour bitmap, so the
            // image filter below works on an ordinary image.
            c.DrawBitmap(d.Selectie, 0, 0, p);
        }
        using var f = filter();
        var masker = Document.NieuwMasker(d.Breedte, d.Hoogte);
        using (var c = new SKCanvas(masker))
        using (var p = new SKPaint { ImageFilter = f })
        {
            // The filtered image is drawn into a fresh mask of document size, which then becomes
            // the new selection.
            c.DrawBitmap(grijs, 0, 0, p);
        }
        Selecteer(naam, masker);
    }

    /// <summary>
    /// Returns true when the add-on is installed. Otherwise the install dialog is offered, and the
    /// installation is checked again after OK.
    /// </summary>
    private bool AanvullingKlaar(Aanvulling a)
    {
        if (Aanvullingen.Geinstalleerd(a)) return true;
        using var dlg = new AanvullingDialoog(a, vraag: true);
        return dlg.ShowDialog(this) == DialogResult.OK && Aanvullingen.Geinstalleerd(a);
    }

    /// <summary>Het masker van het onderwerp, op de achtergrond berekend; null als dat niet lukt.</summary>
    private async Task<SKBitmap?> ZoekOnderwerp(SKBitmap beeld, string titel)
    {
        Meld("Onderwerp zoeken...");
        UseWaitCursor = true;
        _aiBezig = true;
        // The model runs on the thread pool, so the window keeps responding. The wait cursor and
        // _aiBezig are reset in finally, also when the model throws.
        try { return await Task.Run(() => Onderwerp.Masker(beeld)); }
        catch (Exception e) { Melding.Toon(this, "Onderwerp zoeken is niet gelukt.\n\n" + e.Message, titel); return null; }
        finally { UseWaitCursor = false; _aiBezig = false; }
    }

    private async void OnderwerpSelecteren()
    {
        // Returns early without a document, while a model run is busy, or when the add-on is
        // missing and not installed.
        if (Doc is not { } d || _aiBezig || !AanvullingKlaar(Aanvullingen.Onderwerp)) return;
        // The pending transform is applied first, so the flattened image used for the model
        // includes it.
        _doek.TransformatieToepassen();
        using var plat = d.Plat();
        // A null mask means the search failed, and the error was already shown, so no undo step is
        // made.
        if (await ZoekOnderwerp(plat, "Onderwerp selecteren") is not { } masker) return;
        d.Stap("Onderwerp selecteren");
        d.ZetSelectie(masker, false);
        Meld("Onderwerp geselecteerd. Selectie > Omkeren pakt de achtergrond.");
    }

    private async void AchtergrondVerwijderen()
    {
        // Same preconditions as OnderwerpSelecteren, but the model sees only the active layer's
        // pixels.
        if (Doc is not { } d || _aiBezig || !AanvullingKlaar(Aanvullingen.Onderwerp)) return;
        _doek.TransformatieToepassen();
        var laag = d.ActieveLaag;
        SKBitmap? masker;
        // The model gets a copy, so edits to the layer during the await do not change its input.
        // The copy is disposed once the mask is back.
        using (var bewerkt = laag.Beeld.Copy()) masker = await ZoekOnderwerp(bewerkt, "Achtergrond verwijderen");
        if (masker is null) return;
        using (masker)
        {
            // De laag kan intussen weg zijn.
            if (!d.Lagen.Contains(laag)) return;
            d.Stap("Achtergrond verwijderen");
            var nieuw = laag.Beeld.Copy();
            using (var c = new SKCanvas(nieuw))
            using (var p = new SKPaint { BlendMode = SKBlendMode.DstIn })
            {
                // DstIn keeps the layer's pixels only where the subject mask has coverage. The
                // result goes through BinnenSelectie like other edits.
                c.DrawBitmap(masker, 0, 0, p);
            }
            d.BinnenSelectie(laag, nieuw);
            d.AllesVuil();
        }
        Meld("Achtergrond verwijderd. Zet een nieuwe laag eronder voor een andere achtergrond.");
    }

    private void LaagAlsSelectie()
    {
        if (Doc is not { } d) return;
        var masker = Document.NieuwMasker(d.Breedte, d.Hoogte);
        // The layer's pixels are drawn into a new document-sized mask, so the layer's opacity
        // decides which parts become selected.
        using (var c = new SKCanvas(masker)) c.DrawBitmap(d.ActieveLaag.Beeld, 0, 0, null);
        Selecteer("Laag als selectie", masker);
    }

    /// <summary>
    /// Called when the text tool clicks the canvas at plek in document coordinates. Clicking an
    /// existing text layer edits it. Otherwise a new empty layer is added above the active one and
    /// the text dialog renders into it live.
    /// </summary>
    private void PlaatsTekst(SKPoint plek)
    {
        if (Doc is not { } d) return;
        _doek.TransformatieToepassen();

        // Op een tekstlaag klikken bewerkt die in plaats van een nieuwe te maken.
        if (TekstlaagOp(d, plek) is { } bestaand)
        {
            BewerkTekst(bestaand);
            return;
        }
        d.Stap("Tekst");
        var vorig = d.Actief;
        var laag = new Laag(Document.NieuwBeeld(d.Breedte, d.Hoogte), "Tekst");
        d.Lagen.Insert(d.Actief + 1, laag);
        d.Actief++;
        d.MeldLagen();

        using var dlg = new TekstDialoog(_wb.Voorgrond);
        // Renders the dialog's current text at the current position into the layer and redraws. It
        // runs on every dialog change and every drag on the canvas.
        void Zet() { Tekstlaag.Zet(laag, dlg.Info(plek.X, plek.Y), d.Breedte, d.Hoogte); d.AllesVuil(); }
        dlg.Veranderd += Zet;
        // The drag callback moves the text by the drag offset and renders it again.
        if (!ToonTekstvenster(dlg, v => { plek += v; Zet(); }) || dlg.Inhoud.Trim() == "")
        {
            d.Lagen.Remove(laag);
            d.Actief = vorig;
            d.VergeetStap();
            d.MeldLagen();
            d.AllesVuil();
            return;
        }
        Zet();
        // The layer is named after its text. Tekst is set by the Zet call just above, so it is not
        // null here.
        laag.Naam = Tekstlaag.Naam(laag.Tekst!);
        d.MeldLagen();
        Meld("Tekstlaag geplaatst. Klik er later met het tekstgereedschap op (of dubbelklik de laag) om de tekst aan te passen.");
    }

    /// <summary>Het bewerkbare tekstvenster tonen. Het doekvenster kan zolang niet aanklikken, en het weer kunnen toont het hoofdvenster.</summary>
    private bool ToonTekstvenster(TekstDialoog dlg, Action<SKPoint> schuif)
    {
        // Both fields are cleared in finally, so input handling returns to normal even if
        // ShowDialog throws.
        _tekstvenster = dlg;
        _doek.TekstSleep = schuif;
        // Een modaal venster schakelt het hoofdvenster uit; zodra het getoond is, zetten we het weer aan
        // zodat de tekst op het doek te verslepen blijft.
        dlg.Shown += (_, _) => EnableWindow(Handle, true);
        try { return dlg.ShowDialog(this) == DialogResult.OK; }
        finally { _tekstvenster = null; _doek.TekstSleep = null; }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnableWindow(IntPtr h, bool aan);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsChild(IntPtr ouder, IntPtr kind);

    /// <summary>Invoer voor het hoofdvenster tegenhouden terwijl het tekstvenster open is.</summary>
    private bool HoudTegen(ref Message m)
    {
        if (_tekstvenster == null || (m.HWnd != Handle && !IsChild(Handle, m.HWnd))) return false;
        var muis = m.Msg is >= 0x0200 and <= 0x020E;
        var knop = m.Msg is >= 0xA0 and <= 0xAD;
        var toets = m.Msg is >= 0x100 and <= 0x109;
        if (!muis && !knop && !toets) return false;

        // De muis op het doek gaat door, zodat de tekst te verslepen is; een klik daar brengt
        // het tekstvenster weer naar voren. Alle andere invoer blijft afgehouden.
        if (muis && m.HWnd == _doek.Handle)
        {
            // A left button press on the canvas brings the text dialog back to the front if it
            // lost activation. The press itself still reaches the canvas, so the drag can start.
            if (m.Msg == 0x201 && ActiveForm != _tekstvenster) _tekstvenster.Activate();
            return false;
        }
        return true;
    }

    protected override void WndProc(ref Message m)
    {
        // Een klik activeert het hoofdvenster niet zolang het tekstvenster open is.
        if (_tekstvenster != null && m.Msg == 0x0021) { m.Result = (IntPtr)3; return; }
        base.WndProc(ref m);
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Even later: het tekstvenster weer vooraan zetten.
        if (_tekstvenster != null) BeginInvoke(() => _tekstvenster?.Activate());
    }

    /// <summary>De tekstlaag onder de muis, of null als die niet op een tekst valt.</summary>
    private static Laag? TekstlaagOp(Document d, SKPoint p)
    {
        // Searches from the top layer down, so the topmost visible text layer under the point
        // wins.
        for (var i = d.Lagen.Count - 1; i >= 0; i--)
        {
            var l = d.Lagen[i];
            if (l.Zichtbaar && l.Tekst != null && Tekstlaag.Vak(l.Tekst).Contains(p)) return l;
        }
        return null;
    }

    /// <summary>De tekst van een bestaande tekstlaag bewerken; bij annuleren komt de oude laag terug.</summary>
    public void BewerkTekst(Laag laag)
    {
        if (Doc is not { } d || laag.Tekst is not { } t) return;
        _doek.TransformatieToepassen();
        d.Actief = d.Lagen.IndexOf(laag); // de pipet leest de kleur uit de actieve laag
        d.Stap("Tekst bewerken");

        var was = (laag.Beeld, laag.Buiten, laag.BuitenX, laag.BuitenY, laag.Tekst, laag.Naam);
        laag.Gedeeld = true;
        d.MeldLagen();

        // The dialog starts from the layer's own colour and text, and from its stored position.
        using var dlg = new TekstDialoog(new SKColor(t.Kleur));
        dlg.Vul(t);
        var plek = new SKPoint(t.X, t.Y);
        void Zet() { Tekstlaag.Zet(laag, dlg.Info(plek.X, plek.Y), d.Breedte, d.Hoogte); d.AllesVuil(); }
        dlg.Veranderd += Zet;
        if (!ToonTekstvenster(dlg, v => { plek += v; Zet(); }) || dlg.Inhoud.Trim() == "")
        {
            (laag.Beeld, laag.Buiten, laag.BuitenX, laag.BuitenY, laag.Tekst, laag.Naam) = was;
            laag.Gedeeld = true;
            d.VergeetStap();
            d.MeldLagen();
            return;
        }
        // Renders once more with the final settings before the name is taken from the text.
        Zet();
        laag.Naam = Tekstlaag.Naam(laag.Tekst!);
        d.MeldLagen();
    }

    private void KiesKleur(bool voorgrond)
    {
        // The chosen colour is written back only on OK. The Werkbank property then carries it to
        // the parts built on _wb.
        using var dlg = new KleurDialoog(voorgrond ? _wb.Voorgrond : _wb.Achtergrond, voorgrond ? "Voorgrondkleur" : "Achtergrondkleur");
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (voorgrond) _wb.Voorgrond = dlg.Kleur;
        else _wb.Achtergrond = dlg.Kleur;
    }

    // Het menu
    private static Regel R(string tekst, Action actie, string toets = "", string pictogram = "", bool uit = false)
        => new() { Tekst = tekst, Actie = actie, Toets = toets, Pictogram = pictogram, Uit = uit };

    private static Regel Onder(string tekst, Func<IEnumerable<Regel>> onder, string pictogram = "")
        => new() { Tekst = tekst, Onder = onder, Pictogram = pictogram };

    private void Menus()
    {
        // Each menu is given as a function, so the item list, undo names and disabled states are
        // computed when the function is called, not once here.
        _menu.Voeg("Bestand", () =>
        [
            R("Nieuw...", Nieuw, "Ctrl+N", "\uE710"),
            R("Openen...", Openen, "Ctrl+O", "\uE8E5"),
            Onder("Recent geopend", () => _inst.Recent.Count == 0
                ? [R("(nog niets)", () => { }, uit: true)]
                : _inst.Recent.Select(p => R(Path.GetFileName(p), () => Open(p)))),
            Regel.Lijn,
            R("Opslaan", () => { if (Doc != null) Opslaan(Doc); }, "Ctrl+S", "\uE74E", GeenDocument()),
            R("Opslaan als...", () => { if (Doc != null) OpslaanAls(Doc, false); }, "Ctrl+Shift+S", "", GeenDocument()),
            R("Exporteren als...", () => { if (Doc != null) OpslaanAls(Doc, true); }, "Ctrl+Alt+S", "", GeenDocument()),
            R("Opslaan voor web...", OpslaanVoorWeb, "Ctrl+Alt+Shift+S", "\uE774", GeenDocument()),
            Regel.Lijn,
            R("Bestanden omzetten...", () => Omzetten(), "", "\uE8AB"),
            Regel.Lijn,
            R("Plaatsen als laag...", PlaatsBestand, "Ctrl+Shift+P", "\uE8B9", GeenDocument()),
            Regel.Lijn,
            R("Sluiten", () => { if (Doc != null) Sluit(Doc); }, "Ctrl+W", "", GeenDocument()),
            R("Afsluiten", Close, "Alt+F4"),
        ]);

        _menu.Voeg("Bewerken", () => [
            R(Doc?.TerugNaam is { } t ? "Ongedaan maken: " + t : "Ongedaan maken", () => Doc?.Terug(), "Ctrl+Z", "\uE7A7", Doc?.KanTerug != true),
            R(Doc?.VooruitNaam is { } v ? "Opnieuw: " + v : "Opnieuw", () => Doc?.Vooruit(), "Ctrl+Y", "\uE7A6", Doc?.KanVooruit != true),
            Regel.Lijn,
            R("Knippen", Knip, "Ctrl+X", "\uE8C6", GeenDocument()),
            R("Kopiëren", () => Kopieer(false), "Ctrl+C", "\uE8C8", GeenDocument()),
            R("Samengevoegd kopiëren", () => Kopieer(true), "Ctrl+Shift+C", uit: GeenDocument()),
            R("Plakken", () => Plak(false), "Ctrl+V", "\uE77F"),
            R("Plakken als nieuw beeld", () => Plak(true), "Ctrl+Alt+V"),
            Regel.Lijn,
            R("Vullen met voorgrondkleur", () => Vul(_wb.Voorgrond), "Alt+Backspace", uit: GeenDocument()),
            R("Vullen met achtergrondkleur", () => Vul(_wb.Achtergrond), "Ctrl+Backspace", uit: GeenDocument()),
            R("Wissen", Wis, "Delete", "\uE74D", GeenDocument()),
            Regel.Lijn,
            R("Vrij transformeren", () => _doek.BeginTransformatie(), "Ctrl+T", "\uE7AD", GeenDocument()),
        ]);

        _menu.Voeg("Afbeelding", () =>
        [
            Onder("Aanpassingen", () =>
            [
                R("Helderheid/contrast...", HelderheidContrast),
                R("Niveaus...", Niveaus, "Ctrl+L"),
                R("Tint/verzadiging...", TintVerzadiging, "Ctrl+U"),
                Regel.Lijn,
                R("Automatisch contrast", () => Pas("Automatisch contrast", Filters.AutoContrast), "Ctrl+Shift+L"),
                R("Zwart-wit", () => Pas("Zwart-wit", Filters.ZwartWit), "Ctrl+Shift+U"),
                R("Sepia", () => Pas("Sepia", Filters.Sepia)),
                R("Omkeren", () => Pas("Omkeren", Filters.Omkeren), "Ctrl+I"),
            ], "\uE790"),
            Regel.Lijn,
            R("Afbeeldingsgrootte...", Afbeeldingsgrootte, "Ctrl+Alt+I", uit: GeenDocument()),
            R("Canvasgrootte...", Canvasgrootte, "Ctrl+Alt+C", uit: GeenDocument()),
            Regel.Lijn,
            R("90° rechtsom draaien", DraaiRechts, "", "\uE7AD", GeenDocument()),
            R("90° linksom draaien", DraaiLinks, "", uit: GeenDocument()),
            R("180° draaien", () => HeleBeeld("180° draaien", Doc!.Breedte, Doc.Hoogte, (b, h) => new SKMatrix(-1, 0, b, 0, -1, h, 0, 0, 1)), uit: GeenDocument()),
            R("Horizontaal spiegelen", () => HeleBeeld("Horizontaal spiegelen", Doc!.Breedte, Doc.Hoogte, (b, _) => new SKMatrix(-1, 0, b, 0, 1, 0, 0, 0, 1)), uit: GeenDocument()),
            R("Verticaal spiegelen", () => HeleBeeld("Verticaal spiegelen", Doc!.Breedte, Doc.Hoogte, (_, h) => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1)), uit: GeenDocument()),
            Regel.Lijn,
            R("Bijsnijden tot selectie", () =>
            {
                // Crops to the selection's bounding box. Without a selection, only a hint is
                // shown.
                if (Doc is { HeeftSelectie: true } d)
                {
                    Doek.Bijsnijden(d, d.SelectieVak);
                    _doek.Passend();
                    WerkStatus();
                }
                else Meld("Maak eerst een selectie");
            }, "", "\uE7A8", GeenDocument()),
            R("Doorzichtige rand wegsnijden", BijsnijdenTotInhoud, "", uit: GeenDocument()),
        ]);

        _menu.Voeg("Laag", () =>
        [
            R("Nieuwe laag", () => LaagOpdracht("nieuw"), "Ctrl+Shift+N", "\uE710", GeenDocument()),
            R("Afbeelding plaatsen als laag...", PlaatsBestand, "Ctrl+Shift+P", uit: GeenDocument()),
            R(Doc?.HeeftSelectie == true ? "Laag via kopiëren" : "Laag dupliceren", () => LaagOpdracht("dupliceer"), "Ctrl+J", "\uE8C8", GeenDocument()),
            R("Laag verwijderen", () => LaagOpdracht("verwijder"), "", "\uE74D", GeenDocument()),
            R("Achtergrond verwijderen (AI)", AchtergrondVerwijderen, uit: GeenDocument()),
            Regel.Lijn,
            R("Omhoog", () => LaagOpdracht("omhoog"), "Ctrl+]", "\uE74A", GeenDocument()),
            R("Omlaag", () => LaagOpdracht("omlaag"), "Ctrl+[", "\uE74B", GeenDocument()),
            Regel.Lijn,
            R("Samenvoegen met laag eronder", () => LaagOpdracht("samenvoegen"), "Ctrl+E", uit: GeenDocument()),
            R("Zichtbare lagen samenvoegen", () => LaagOpdracht("zichtbaar"), "Ctrl+Shift+E", uit: GeenDocument()),
            R("Afvlakken", () => LaagOpdracht("afvlakken"), uit: GeenDocument()),
            Regel.Lijn,
            R("Laagstijl (schaduw, lijn, gloed)...", () => LaagOpdracht("stijl"), uit: GeenDocument()),
            R("Tekst bewerken...", () => LaagOpdracht("tekst"), uit: Doc?.ActieveLaag.Tekst == null),
            R("Tekst omzetten in pixels", () => LaagOpdracht("pixels"), uit: Doc?.ActieveLaag.Tekst == null),
            Regel.Lijn,
            R("Laag horizontaal spiegelen", () => LaagVorm("Laag spiegelen", (b, _) => new SKMatrix(-1, 0, b, 0, 1, 0, 0, 0, 1)), uit: GeenDocument()),
            R("Laag verticaal spiegelen", () => LaagVorm("Laag spiegelen", (_, h) => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1)), uit: GeenDocument()),
            R("Laag 180° draaien", () => LaagVorm("Laag draaien", (b, h) => new SKMatrix(-1, 0, b, 0, -1, h, 0, 0, 1)), uit: GeenDocument()),
        ]);

        _menu.Voeg("Selectie", () =>
        [
            R("Alles", () =>
            {
                if (Doc is { } d)
                {
                    // A fully white mask stands for everything selected. The same code is in the
                    // Ctrl+A shortcut.
                    var masker = Document.NieuwMasker(d.Breedte, d.Hoogte);
                    masker.Erase(SKColors.White);
                    Selecteer("Alles selecteren", masker);
                }
            }, "Ctrl+A", "\uE8B3", GeenDocument()),
            R("Deselecteren", () => Selecteer("Deselecteren", null), "Ctrl+D", uit: Doc?.HeeftSelectie != true),
            R("Omkeren", () => { if (Doc is { } d) Selecteer("Selectie omkeren", d.OmgekeerdeSelectie()); }, "Ctrl+Shift+I", uit: GeenDocument()),
            Regel.Lijn,
            R("Laag als selectie", LaagAlsSelectie, uit: GeenDocument()),
            R("Onderwerp selecteren (AI)", OnderwerpSelecteren, uit: GeenDocument()),
            Regel.Lijn,
            R("Vergroten...", () => SelectieMaat(true), uit: Doc?.HeeftSelectie != true),
            R("Verkleinen...", () => SelectieMaat(false), uit: Doc?.HeeftSelectie != true),
            R("Doezelen...", Doezelen, "Shift+F6", uit: Doc?.HeeftSelectie != true),
        ]);

        _menu.Voeg("Filter", () =>
        [
            Onder("Vervagen", () =>
            [
                R("Gaussiaans vervagen...", () => PasMetDialoog("Gaussiaans vervagen", [("Straal", 0, 250, 5, 1, "px")], [], (b, w, _) => Filters.Vervagen(b, w[0]))),
                R("Bewegingsonscherpte...", () => PasMetDialoog("Bewegingsonscherpte", [("Hoek", -180, 180, 0, 0, "°"), ("Afstand", 1, 200, 20, 0, "px")], [], (b, w, _) => Filters.BewegingVervagen(b, w[0], w[1]))),
            ]),
            Onder("Verscherpen", () =>
            [
                R("Verscherpen", () => Pas("Verscherpen", b => Filters.Verscherpen(b, 60, 1, 0))),
                R("Onscherp masker...", () => PasMetDialoog("Onscherp masker", [("Hoeveelheid", 1, 500, 100, 0, "%"), ("Straal", 0.1, 100, 1.5, 1, "px"), ("Drempel", 0, 255, 0, 0, "")], [], (b, w, _) => Filters.Verscherpen(b, w[0], w[1], (int)w[2]))),
            ]),
            Regel.Lijn,
            R("Ruis toevoegen...", () => PasMetDialoog("Ruis toevoegen", [("Hoeveelheid", 0, 100, 10, 0, "%")], [("Kleurruis", false)], (b, w, v) => Filters.Ruis(b, w[0], v[0])), uit: GeenDocument()),
            R("Pixelvorming...", () => PasMetDialoog("Pixelvorming", [("Blokgrootte", 2, 200, 12, 0, "px")], [], (b, w, _) => Filters.Pixelvorming(b, (int)w[0])), uit: GeenDocument()),
            R("Reliëf", () => Pas("Reliëf", Filters.Relief), uit: GeenDocument()),
            R("Randen zoeken", () => Pas("Randen zoeken", Filters.Randen), uit: GeenDocument()),
        ]);

        _menu.Voeg("Beeld", () =>
        [
            R("Inzoomen", () => _doek.ZoomStap(1), "Ctrl++", "\uE8A3", GeenDocument()),
            R("Uitzoomen", () => _doek.ZoomStap(-1), "Ctrl+-", "\uE71F", GeenDocument()),
            R("Passend in venster", _doek.Passend, "Ctrl+0", uit: GeenDocument()),
            R("Werkelijke pixels", _doek.Werkelijk, "Ctrl+1", uit: GeenDocument()),
        ]);

        _menu.Voeg("Help", () =>
        [
            R("Sneltoetsen", Sneltoetsenlijst, "", "\uE765"),
            R(_update is null ? "Zoeken naar updates..." : $"Bijwerken naar {_update.Versie}...", () => _ = ZoekUpdate(gevraagd: true)),
            R("Aanvullingen...", () => { using var dlg = new AanvullingDialoog(Aanvullingen.Onderwerp, vraag: false); dlg.ShowDialog(this); }),
            R("Over Design", () => Melding.Toon(this, $"Design {Application.ProductVersion.Split('+')[0]}\n\nEen eenvoudige, snelle beeldbewerker met lagen. Leest en schrijft onder andere PNG, JPEG, WebP, AVIF, TIFF, GIF en Photoshop-bestanden (PSD) met lagen.\n\nGebouwd met SkiaSharp en Magick.NET.", "Over Design")),
        ]);
    }

    /// <summary>
    /// Exports a flat copy through WebDialoog, which prepares the encoded bytes itself, then writes
    /// them to a file the user picks. The document's path and modified flag stay unchanged.
    /// </summary>
    private void OpslaanVoorWeb()
    {
        if (Doc is not { } d) return;
        _doek.TransformatieToepassen();
        using var plat = d.Plat();
        // The size of the original file is passed for comparison only when it exists and its
        // format has no layers. Otherwise 0 is passed.
        var bron = d.Pad != null && File.Exists(d.Pad) && Bestanden.FormaatVan(d.Pad) is { Lagen: false } ? new FileInfo(d.Pad).Length : 0;
        using var dlg = new WebDialoog(plat, bron, _inst);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Resultaat == null) return;

        var naam = Path.GetFileNameWithoutExtension(d.Pad ?? d.Naam);
        // The file dialog filter is built from the entry of WebDialoog.Formaten whose extension
        // matches the one chosen in the dialog.
        var (naamExt, ext) = WebDialoog.Formaten.First(x => x.Item2 == dlg.Ext);
        using var save = new SaveFileDialog
        {
            Filter = $"{naamExt} (*{ext})|*{ext}",
            FileName = naam + ext,
            InitialDirectory = (d.Pad != null ? Path.GetDirectoryName(d.Pad) : _inst.LaatsteMap) ?? "",
            OverwritePrompt = true,
            Title = "Opslaan voor web",
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The bytes come ready from the dialog, so no encoding happens here.
            File.WriteAllBytes(save.FileName, dlg.Resultaat);
            _inst.LaatsteMap = Path.GetDirectoryName(save.FileName);
            _inst.Bewaar();
            Meld($"Opgeslagen voor web: {Path.GetFileName(save.FileName)} ({ExportDialoog.Bytes(dlg.Resultaat.Length)})");
        }
        catch (Exception e)
        {
            Melding.Toon(this, "Opslaan is niet gelukt.\n\n" + e.Message, "Opslaan voor web");
        }
    }

    /// <summary>
    /// Opens the conversion dialog. The optional file list is passed on as its starting input.
    /// </summary>
    public void Omzetten(IEnumerable<string>? bestanden = null)
    {
        using var dlg = new OmzetDialoog(_inst, bestanden);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Copies the active layer's selection to the clipboard, then clears it with Wis. Without a
    /// selection, the whole active layer is copied and then replaced by an empty bitmap.
    /// </summary>
    private void Knip()
    {
        if (Doc is not { } d) return;
        Kopieer(false);
        if (d.HeeftSelectie)
        {
            Wis();
            return;
        }
        d.Stap("Knippen");
        d.ActieveLaag.Vervang(Document.NieuwBeeld(d.Breedte, d.Hoogte));
        d.AllesVuil();
    }

    /// <summary>
    /// The output is h by w. The matrix maps x,y to h − y, x. Example: on 400x300, the old top-left
    /// 0,0 lands at 300,0, the top right of the new 300x400 image, which is a clockwise turn.
    /// </summary>
    private void DraaiRechts() => HeleBeeld("90° rechtsom", Doc!.Hoogte, Doc.Breedte, (b, h) => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1));
    /// <summary>
    /// The matrix maps x,y to y, b − x. On 400x300, the old top-left goes to 0,400, the bottom
    /// left, which is the counter-clockwise turn.
    /// </summary>
    private void DraaiLinks() => HeleBeeld("90° linksom", Doc!.Hoogte, Doc.Breedte, (b, h) => new SKMatrix(0, 1, 0, -1, 0, b, 0, 0, 1));

    private void HelderheidContrast() => PasMetDialoog("Helderheid/contrast",
        [("Helderheid", -100, 100, 0, 0, ""), ("Contrast", -100, 100, 0, 0, "")], [], (b, w, _) => Filters.HelderheidContrast(b, w[0], w[1]));

    private void TintVerzadiging() => PasMetDialoog("Tint/verzadiging",
        [("Kleurtoon", -180, 180, 0, 0, "°"), ("Verzadiging", -100, 100, 0, 0, ""), ("Lichtheid", -100, 100, 0, 0, "")],
        [], (b, w, _) => Filters.TintVerzadiging(b, w[0], w[1], w[2]));

    private void Niveaus() => PasMetDialoog("Niveaus",
    [
        ("Invoer zwart", 0, 254, 0, 0, ""), ("Middentonen", 0.10, 5, 1, 2, ""), ("Invoer wit", 1, 255, 255, 0, ""),
        ("Uitvoer zwart", 0, 255, 0, 0, ""), ("Uitvoer wit", 0, 255, 255, 0, ""),
    ], [], (b, w, _) => Filters.Niveaus(b, (int)w[0], (int)Math.Max(w[0] + 1, w[2]), w[1], (int)w[3], (int)w[4]));

    private void SelectieMaat(bool groter)
    {
        using var dlg = new GetalDialoog(groter ? "Selectie vergroten" : "Selectie verkleinen", "Met", 1, 500, 5, "px");
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The dialog's value in pixels is used as the radius on both axes. CreateDilate grows the
        // mask, CreateErode shrinks it.
        var straal = (float)dlg.Waarde;
        SelectieFilter(groter ? "Selectie vergroten" : "Selectie verkleinen",
            () => groter ? SKImageFilter.CreateDilate(straal, straal) : SKImageFilter.CreateErode(straal, straal));
    }

    private void Doezelen()
    {
        using var dlg = new GetalDialoog("Doezelen", "Straal", 1, 250, 10, "px");
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Half the chosen radius is used as the blur sigma. Example: 10 px gives sigma 5 on both
        // axes.
        var sigma = (float)dlg.Waarde / 2;
        SelectieFilter("Doezelen", () => SKImageFilter.CreateBlur(sigma, sigma));
    }

    private void PlaatsBestand()
    {
        if (Doc == null) return;
        using var dlg = new OpenFileDialog
        {
            Filter = Bestanden.OpenFilter,
            Multiselect = true,
            InitialDirectory = _inst.LaatsteMap ?? "",
            Title = "Afbeelding plaatsen als laag",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // FileName is the first selected file, so its folder becomes the starting folder next
        // time.
        _inst.LaatsteMap = Path.GetDirectoryName(dlg.FileName);
        _inst.Bewaar();
        Plaats(dlg.FileNames);
    }

    /// <summary>De afbeeldingen passend op het doek als nieuwe lagen, met verplaats- en schaalbox om bij te schaven.</summary>
    public void Plaats(IEnumerable<string> paden)
    {
        if (Doc is not { } d) return;
        _doek.TransformatieToepassen(); // een eerder geplaatste afbeelding wordt vastgezet
        var geplaatst = false;
        foreach (var pad in paden)
        {
            try
            {
                using var bron = Bestanden.Open(pad);
                using var platBron = bron.Plat();
                // Groter dan het doek wordt verkleind zodat het er helemaal op past; kleinere afbeeldingen blijven op ware grootte.
                var schaal = Math.Min(1.0, Math.Min((double)d.Breedte / platBron.Width, (double)d.Hoogte / platBron.Height));
                // At least 1 pixel, so a very thin image does not round to zero width or height.
                var w = Math.Max(1, (int)Math.Round(platBron.Width * schaal));
                var h = Math.Max(1, (int)Math.Round(platBron.Height * schaal));
                using var plat = schaal < 1 ? Filters.Schalen(platBron, w, h) : platBron.Copy();
                var nieuw = Document.NieuwBeeld(d.Breedte, d.Hoogte);
                using (var c = new SKCanvas(nieuw)) c.DrawBitmap(plat, (d.Breedte - w) / 2, (d.Hoogte - h) / 2, null);

                d.Stap("Plaatsen");
                NieuweLaag(nieuw, Path.GetFileNameWithoutExtension(pad));
                geplaatst = true;
            }
            catch (Exception e)
            {
                Melding.Toon(this, Path.GetFileName(pad) + " plaatsen is niet gelukt.\n\n" + e.Message, "Plaatsen");
            }
        }
        if (geplaatst)
        {
            // After at least one success, the selection is cleared and the transform box starts on
            // the active layer, which is the last one placed.
            d.ZetSelectie(null, false);
            _doek.BeginTransformatie();
            Meld("Geplaatst als nieuwe laag. Sleep om te verplaatsen, aan een hoek om te schalen; Enter past toe.");
        }
    }

    /// <summary>
    /// Handles a file drop. On the canvas, with a document open, openable images are placed as
    /// layers. Anywhere else, or when a .design file is among them, each dropped path is opened in
    /// its own tab. Drops are ignored while the text dialog is open.
    /// </summary>
    private void Neergezet(DragEventArgs e, bool opDoek)
    {
        if (_tekstvenster != null || e.Data?.GetData(DataFormats.FileDrop) is not string[] bestanden) return;
        var beelden = bestanden.Where(p => File.Exists(p) && Bestanden.KanOpenen(p)).ToArray();
        if (opDoek && Doc != null && beelden.Length > 0 && !beelden.Any(p => p.EndsWith(Bestanden.EigenExt, StringComparison.OrdinalIgnoreCase)))
        {
            Activate();
            // Plaats runs after the drop handler has returned. Activate brings this window
            // forward, so the transform box gets focus.
            BeginInvoke(() => Plaats(beelden));
            return;
        }
        // Every dropped path goes to Open, also ones Bestanden cannot open. Open reports those in
        // a message box.
        foreach (var pad in bestanden) Open(pad);
    }

    private void Sneltoetsenlijst()
    {
        Melding.Toon(this,
            "Gereedschappen\n" +
            "V verplaatsen, M selectie (rechthoek/ovaal), L lasso, W toverstaf, C bijsnijden, I pipet, B penseel, E gum, G emmer/verloop, T tekst, H hand, Z zoomen\n\n" +
            "Tijdens het werken\n" +
            "Spatie ingedrukt: schuiven. Alt bij penseel: pipet. [ en ]: penseel kleiner en groter. D: zwart en wit. X: kleuren wisselen. Shift-klik met het penseel: rechte lijn.\n\n" +
            "Lagen\n" +
            "Ctrl+Shift+N nieuwe laag, Ctrl+Shift+P afbeelding plaatsen als laag (of sleep een bestand op het beeld), Ctrl+V plakken als laag, Ctrl+J laag dupliceren, Ctrl+T vrij transformeren.\n\n" +
            "Selecties\n" +
            "Shift: erbij, Alt: eraf. Ctrl+A alles, Ctrl+D deselecteren, Ctrl+Shift+I omkeren.\n\n" +
            "Beeld\n" +
            "Ctrl+muiswiel zoomen, Ctrl+0 passend, Ctrl+1 werkelijke pixels.",
            "Sneltoetsen");
    }

    /// <summary>Sneltoetsen buiten het menu om, zoals in een echte tool.</summary>
    private void Sneltoetsen()
    {
        // A later registration of the same key combination replaces the earlier one.
        void T(Keys k, Action a) => _toetsen[k] = a;

        T(Keys.Control | Keys.N, Nieuw);
        T(Keys.Control | Keys.O, Openen);
        T(Keys.Control | Keys.S, () => { if (Doc != null) Opslaan(Doc); });
        T(Keys.Control | Keys.Shift | Keys.S, () => { if (Doc != null) OpslaanAls(Doc, false); });
        T(Keys.Control | Keys.Shift | Keys.Alt | Keys.S, OpslaanVoorWeb);
        T(Keys.Control | Keys.Alt | Keys.S, () => { if (Doc != null) OpslaanAls(Doc, true); });
        T(Keys.Control | Keys.T, () => _doek.BeginTransformatie());
        T(Keys.Control | Keys.W, () => { if (Doc != null) Sluit(Doc); });
        T(Keys.Control | Keys.Z, () => Doc?.Terug());
        T(Keys.Control | Keys.Y, () => Doc?.Vooruit());
        T(Keys.Control | Keys.Shift | Keys.Z, () => Doc?.Vooruit());
        T(Keys.Control | Keys.X, Knip);
        T(Keys.Control | Keys.C, () => Kopieer(false));
        T(Keys.Control | Keys.Shift | Keys.C, () => Kopieer(true));
        T(Keys.Control | Keys.V, () => Plak(false));
        T(Keys.Control | Keys.Alt | Keys.V, () => Plak(true));
        T(Keys.Alt | Keys.Back, () => Vul(_wb.Voorgrond));
        T(Keys.Control | Keys.Back, () => Vul(_wb.Achtergrond));
        T(Keys.Delete, Wis);
        T(Keys.Control | Keys.L, Niveaus);
        T(Keys.Control | Keys.U, TintVerzadiging);
        T(Keys.Control | Keys.Shift | Keys.L, () => Pas("Automatisch contrast", Filters.AutoContrast));
        T(Keys.Control | Keys.Shift | Keys.U, () => Pas("Zwart-wit", Filters.ZwartWit));
        T(Keys.Control | Keys.I, () => Pas("Omkeren", Filters.Omkeren));
        T(Keys.Control | Keys.Alt | Keys.I, Afbeeldingsgrootte);
        T(Keys.Control | Keys.Alt | Keys.C, Canvasgrootte);
        T(Keys.Control | Keys.Shift | Keys.N, () => LaagOpdracht("nieuw"));
        T(Keys.Control | Keys.Shift | Keys.P, PlaatsBestand);
        T(Keys.Control | Keys.J, () => LaagOpdracht("dupliceer"));
        T(Keys.Control | Keys.E, () => LaagOpdracht("samenvoegen"));
        T(Keys.Control | Keys.Shift | Keys.E, () => LaagOpdracht("zichtbaar"));
        T(Keys.Control | Keys.OemCloseBrackets, () => LaagOpdracht("omhoog"));
        T(Keys.Control | Keys.OemOpenBrackets, () => LaagOpdracht("omlaag"));
        T(Keys.Control | Keys.A, () => { if (Doc is { } d) { var m = Document.NieuwMasker(d.Breedte, d.Hoogte); m.Erase(SKColors.White); Selecteer("Alles selecteren", m); } });
        T(Keys.Control | Keys.D, () => { if (Doc?.HeeftSelectie == true) Selecteer("Deselecteren", null); });
        T(Keys.Control | Keys.Shift | Keys.I, () => { if (Doc is { } d) Selecteer("Selectie omkeren", d.OmgekeerdeSelectie()); });
        T(Keys.Shift | Keys.F6, () => { if (Doc?.HeeftSelectie == true) Doezelen(); });
        // Both the main keyboard and the numeric keypad zoom in, with or without Shift, so Ctrl
        // and + works on layouts where + needs Shift.
        foreach (var k in new[] { Keys.Oemplus, Keys.Add }) { T(Keys.Control | k, () => _doek.ZoomStap(1)); T(Keys.Control | Keys.Shift | k, () => _doek.ZoomStap(1)); }
        foreach (var k in new[] { Keys.OemMinus, Keys.Subtract }) T(Keys.Control | k, () => _doek.ZoomStap(-1));
        T(Keys.Control | Keys.D0, _doek.Passend);
        T(Keys.Control | Keys.NumPad0, _doek.Passend);
        T(Keys.Control | Keys.D1, _doek.Werkelijk);
        T(Keys.Control | Keys.NumPad1, _doek.Werkelijk);

        T(Keys.V, () => _wb.Gereedschap = Gereedschap.Verplaatsen);
        // Pressing M again switches between rectangle and oval. G does the same for bucket and
        // gradient.
        T(Keys.M, () => _wb.Gereedschap = _wb.Gereedschap == Gereedschap.Rechthoek ? Gereedschap.Ovaal : Gereedschap.Rechthoek);
        T(Keys.L, () => _wb.Gereedschap = Gereedschap.Lasso);
        T(Keys.W, () => _wb.Gereedschap = Gereedschap.Toverstaf);
        T(Keys.C, () => _wb.Gereedschap = Gereedschap.Bijsnijden);
        T(Keys.I, () => _wb.Gereedschap = Gereedschap.Pipet);
        T(Keys.B, () => _wb.Gereedschap = Gereedschap.Penseel);
        T(Keys.E, () => _wb.Gereedschap = Gereedschap.Gum);
        T(Keys.G, () => _wb.Gereedschap = _wb.Gereedschap == Gereedschap.Emmer ? Gereedschap.Verloop : Gereedschap.Emmer);
        T(Keys.T, () => _wb.Gereedschap = Gereedschap.Tekst);
        T(Keys.H, () => _wb.Gereedschap = Gereedschap.Hand);
        T(Keys.Z, () => _wb.Gereedschap = Gereedschap.Zoomen);
        T(Keys.D, () => { _wb.Voorgrond = SKColors.Black; _wb.Achtergrond = SKColors.White; });
        T(Keys.X, () => (_wb.Voorgrond, _wb.Achtergrond) = (_wb.Achtergrond, _wb.Voorgrond));
        // Above 10 the size shrinks by 15%, from 10 down it drops by 1, never below 1. Example: 20
        // becomes 17, 10 becomes 9, 1 stays 1.
        T(Keys.OemOpenBrackets, () => _wb.Maat = Math.Max(1, Math.Round(_wb.Maat * (_wb.Maat > 10 ? 0.85 : 1) - (_wb.Maat > 10 ? 0 : 1))));
        // From 10 up the size grows by 18% with rounding, below 10 it rises by 1, capped at 1000.
        // Example: 10 becomes 12, 5 becomes 6.
        T(Keys.OemCloseBrackets, () => _wb.Maat = Math.Min(1000, Math.Round(_wb.Maat * (_wb.Maat >= 10 ? 1.18 : 1) + (_wb.Maat >= 10 ? 0 : 1))));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Tijdens typen in een tekstveld, of in een ander venster, gelden alleen de sneltoetsen voor nieuw, openen, opslaan en sluiten.
        if (ActiveControl is TextBox || FindFocus() is TextBox || ActiveForm != this)
        {
            // Only shortcuts with Ctrl or Alt whose key is N, O, S or W run here. (keyData &
            // Keys.KeyCode) removes the modifier bits, so Ctrl+Shift+S is also allowed.
            if ((keyData & (Keys.Control | Keys.Alt)) != 0 && (keyData & Keys.KeyCode) is Keys.N or Keys.O or Keys.S or Keys.W
                && _toetsen.TryGetValue(keyData, out var doe))
            {
                doe();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        // Space turns on panning on the canvas. PreFilterMessage turns it off again when the key
        // is released.
        if (keyData == Keys.Space) { _doek.Spatie = true; return true; }
        // The canvas gets the key before the shortcut table, so keys it handles itself, such as
        // Escape or Enter during a transform, are not taken by a shortcut.
        if (_doek.Visible && _doek.Toets(keyData)) return true;
        if (_toetsen.TryGetValue(keyData, out var a))
        {
            // Exceptions from a shortcut action, such as a failing filter, are shown in a message
            // box instead of ending the program.
            try { a(); }
            catch (Exception e) { Melding.Toon(this, e.Message, "Design"); }
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Follows ActiveControl through nested container controls to the innermost focused control, so
    /// a text box inside a panel is also found.
    /// </summary>
    private Control FindFocus()
    {
        Control? c = this;
        while (c is ContainerControl cc && cc.ActiveControl != null) c = cc.ActiveControl;
        return c!;
    }

    public bool PreFilterMessage(ref Message m)
    {
        // The release of the space bar ends canvas panning, wherever the focus is.
        if (m.Msg == 0x101 && m.WParam == (IntPtr)0x20) _doek.Spatie = false;
        // Any press or release of Alt, including the system-key variants, is passed to the canvas
        // through AltVeranderd.
        if (m.Msg is 0x100 or 0x101 or 0x104 or 0x105 && m.WParam == (IntPtr)0x12) _doek.AltVeranderd();
        // Returning true stops the message from being dispatched. HoudTegen decides that while the
        // text dialog is open.
        return HoudTegen(ref m);
    }

    /// <summary>Voor de schermafbeeldingen in de repo: een bestand openen of een ingebouwd voorbeeldbeeld.</summary>
    public void Proefdocument(string? pad)
    {
        // With a path, the demo just opens that file. Otherwise it builds a 1600x1000 document
        // with a gradient circle layer, a text layer in Multiply mode at 90% opacity, and a
        // rectangular selection around the text.
        if (pad != null)
        {
            Open(pad);
            return;
        }
        var d = Document.Nieuw(1600, 1000, new SKColor(244, 241, 234));
        d.Naam = "Voorbeeld.design";
        var cirkel = Document.NieuwBeeld(1600, 1000);
        using (var c = new SKCanvas(cirkel))
        using (var lucht = SKShader.CreateLinearGradient(new SKPoint(200, 150), new SKPoint(900, 850),
            [new(46, 107, 216), new(139, 92, 246)], SKShaderTileMode.Clamp))
        using (var p = new SKPaint { Shader = lucht, IsAntialias = true })
        {
            c.DrawCircle(560, 500, 340, p);
        }
        d.Lagen.Add(new Laag(cirkel, "Cirkel"));

        var tekst = Document.NieuwBeeld(1600, 1000);
        using (var c = new SKCanvas(tekst))
        using (var typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold))
        using (var font = new SKFont(typeface, 120))
        using (var p = new SKPaint { Color = new SKColor(31, 41, 55), IsAntialias = true })
        {
            c.DrawText("Design", 980, 540, font, p);
        }
        d.Lagen.Add(new Laag(tekst, "Design") { Modus = SKBlendMode.Multiply, Dekking = 0.9f });

        // The text layer (index 1) is made active before the selection is set.
        d.Actief = 1;
        using (var kader = new SKPath())
        {
            kader.AddRect(new SKRect(940, 380, 1480, 600));
            d.ZetSelectie(d.MaskerVanPad(kader, true), false);
            // Marked unchanged, so closing the demo document does not ask to save it.
            d.Gewijzigd = false;
            Voeg(d);
        }
    }

    /// <summary>Voorbeelddocumenten: lagen, tekstlagen, vorm en selectie worden zonder gebruikersinvoer opgebouwd.</summary>
    public void ProefGereedschap(Gereedschap g) => _wb.Gereedschap = g;

    /// <summary>
    /// Accessors that let test code drive the window and read its state without the mouse or
    /// keyboard.
    /// </summary>
    public Menupaneel ProefLagenmenu(int rij) => _lagen.ProefRechts(rij);
    public Cursor ProefWijzer => _doek.Cursor;
    public Document? ProefDoc => Doc;
    public Doek ProefDoek => _doek;
    public TekstDialoog? ProefTekstvenster => _tekstvenster;
    public void ProefPlaatsTekst(SKPoint p) => PlaatsTekst(p);
    public void ProefTransformatie() => _doek.BeginTransformatie();

    /// <summary>Zelfde vensters als bij Laagstijl en Tekst, maar zonder te wachten op muis en klavier.</summary>
    public System.Windows.Forms.Form ProefLaagstijl()
    {
        // Makes the top layer active, clears the selection and gives the layer a shadow and a
        // 4-pixel stroke, then returns the style dialog unshown. The caller shows and disposes it.
        var d = Doc!;
        d.Actief = d.Lagen.Count - 1;
        d.ZetSelectie(null, true);
        d.ActieveLaag.Effecten = new Effecten { SchaduwAan = true, LijnAan = true, LijnGrootte = 4 };
        d.AllesVuil();
        d.MeldLagen();
        return new LaagstijlDialoog(d, -1);
    }

    public System.Windows.Forms.Form ProefTekst()
    {
        // Adds an empty "Tekst" layer on top. Each change in the returned dialog renders the text
        // into that layer at 120, 120. The dialog is returned unshown and is the caller's to
        // dispose.
        var d = Doc!;
        d.ZetSelectie(null, true);
        var laag = new Laag(Document.NieuwBeeld(d.Breedte, d.Hoogte), "Tekst");
        d.Lagen.Add(laag);
        d.Actief = d.Lagen.Count - 1;
        d.MeldLagen();
        var dlg = new TekstDialoog(new SKColor(192, 48, 48));
        dlg.Veranderd += () => { Tekstlaag.Zet(laag, dlg.Info(120, 120), d.Breedte, d.Hoogte); d.AllesVuil(); };
        dlg.ZetTekst("Zomerfeest");
        return dlg;
    }

    /// <summary>
    /// True when no document is open. Menu rows pass it as their disabled flag.
    /// </summary>
    private bool GeenDocument() => Doc == null;
}
