/*
 * The self-test behind --proef: opens the given file, then drives the main window off screen
 * through its Proef members as a user would (a text placed through the text dialog and its font
 * panel, the layer menu, a free transform, undo) and prints one line per check. The exit code is
 * 0 when every check holds and 1 otherwise, also when the file itself cannot be opened.
 */
using SkiaSharp;

namespace Design;

/// <summary>Een proef van het programma op een bestand, zonder muis en toetsenbord.</summary>
public static class Zelftest
{
    public static int Draai(string pad)
    {
        int fouten = 0;
        void Controleer(bool goed, string wat)
        {
            Console.WriteLine((goed ? "ok    " : "FOUT  ") + wat);
            if (!goed) fouten++;
        }
        try
        {
            using var d = Bestanden.Open(pad);
            Controleer(d.Breedte > 0 && d.Hoogte > 0 && d.Lagen.Count > 0, $"{Path.GetFileName(pad)} geopend: {d.Breedte} x {d.Hoogte}, {d.Lagen.Count} lagen");
        }
        catch (Exception e)
        {
            Controleer(false, $"{Path.GetFileName(pad)} openen: {e.Message}");
            return 1;
        }
        Menupaneel.Proef = true;
        var v = new Hoofdvenster { StartPosition = FormStartPosition.Manual, Location = new Point(-3000, 0), Size = new Size(1200, 800), ShowInTaskbar = false };
        v.Shown += (_, _) => v.BeginInvoke(() =>
        {
            try { Stappen(v, pad, Controleer); }
            catch (Exception e) { Controleer(false, "onverwachte fout: " + e.Message); }
            if (v.ProefDoc is { } doc) doc.Gewijzigd = false;
            v.Close();
        });
        Application.Run(v);
        Console.WriteLine($"{(fouten == 0 ? "alles in orde" : fouten + " fout(en)")}");
        return fouten == 0 ? 0 : 1;
    }

    private static void Stappen(Hoofdvenster v, string pad, Action<bool, string> controleer)
    {
        v.Proefdocument(pad);
        var d = v.ProefDoc;
        controleer(d != null && d.Pad == pad, "het document staat in het venster");
        if (d == null) return;
        int lagen = d.Lagen.Count;

        foreach (var g in Enum.GetValues<Gereedschap>())
        {
            v.ProefGereedschap(g);
            if (v.ProefWijzer == Cursors.Default) controleer(false, $"muiswijzer voor {g}");
        }

        // Een tekst plaatsen zoals de gebruiker: klikken, typen, een lettertype zoeken en OK.
        var klok = new System.Windows.Forms.Timer { Interval = 200 };
        klok.Tick += (_, _) =>
        {
            if (v.ProefTekstvenster is not { } td) return;
            klok.Stop();
            td.ZetTekst("Proef");
            var paneel = td.ProefLettertypen();
            paneel.ProefZoek("geen-lettertype-heet-zo");
            controleer(paneel.Lijst.Count == 0, "lettertypen: een onbekende naam vindt niets");
            var naam = Lettertypen.Namen().FirstOrDefault() ?? "";
            paneel.ProefZoek(naam);
            controleer(paneel.Lijst.Contains(naam), $"lettertypen: {naam} gevonden");
            paneel.Close();
            td.ProefOk();
        };
        klok.Start();
        v.ProefPlaatsTekst(new SKPoint(d.Breedte / 4f, d.Hoogte / 4f));
        klok.Dispose();
        controleer(d.Lagen.Count == lagen + 1 && d.ActieveLaag.Tekst?.Inhoud == "Proef", "tekstlaag geplaatst");
        controleer(Doek.Inhoud(d.ActieveLaag.Beeld) is { IsEmpty: false }, "de tekst staat in de laag");

        var menu = v.ProefLagenmenu(0);
        controleer(menu is { Visible: true }, "lagenmenu geopend");
        menu?.ProefTeken();
        menu?.Close();

        v.ProefTransformatie();
        controleer(v.ProefDoek.Document == d, "vrij transformeren begonnen");
        v.ProefDoek.TransformatieToepassen();

        d.Terug();
        controleer(d.Lagen.Count == lagen, "ongedaan maken haalt de tekstlaag weg");
    }
}
