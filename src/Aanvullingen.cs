/*
 * Add-ons are files the program fetches on request instead of shipping them, such as the model for
 * subject selection. Each lives under the user's local application data, and Installeer downloads
 * it from Bron with progress into a ".bezig" file that is moved into place only when complete.
 * Bron is set with the environment variable DESIGN_AANVULLINGEN, as DESIGN_UPDATES sets the
 * update feed.
 */
using System.Net.Http;

namespace Design;

/// <summary>Een aanvulling: een los op te halen bestand met een naam en een uitleg.</summary>
public sealed record Aanvulling(string Naam, string Bestand, string Uitleg);

/// <summary>De aanvullingen die het programma kent, waar ze staan en hoe ze binnenkomen.</summary>
public static class Aanvullingen
{
    public static readonly Aanvulling Onderwerp = new("Onderwerp selecteren", "onderwerp.onnx",
        "Een AI-model dat het onderwerp van een foto vindt, voor Selectie > Onderwerp selecteren en Laag > Achtergrond verwijderen. Het werkt op deze computer; er gaan geen beelden het internet op.");

    /// <summary>Waar de aanvullingen te halen zijn.</summary>
    public static readonly string Bron;

    static Aanvullingen()
    {
        var u = Environment.GetEnvironmentVariable("DESIGN_AANVULLINGEN");
        Bron = u is { Length: > 0 } ? u.TrimEnd('/') + "/" : "https://updates.example/design/aanvullingen/";
    }

    public static string Map => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Design", "Aanvullingen");

    public static string Pad(Aanvulling a) => Path.Combine(Map, a.Bestand);

    public static bool Geinstalleerd(Aanvulling a) => File.Exists(Pad(a));

    /// <summary>Haalt de aanvulling op en zet hem op zijn plaats; een onderbroken download laat niets achter.</summary>
    public static async Task Installeer(Aanvulling a, IProgress<double>? voortgang = null)
    {
        Directory.CreateDirectory(Map);
        var bezig = Pad(a) + ".bezig";
        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
            using (var antwoord = await http.GetAsync(Bron + Uri.EscapeDataString(a.Bestand), HttpCompletionOption.ResponseHeadersRead))
            {
                antwoord.EnsureSuccessStatusCode();
                long totaal = antwoord.Content.Headers.ContentLength ?? 0;
                using var bron = await antwoord.Content.ReadAsStreamAsync();
                using var bestand = File.Create(bezig);
                var buf = new byte[64 * 1024];
                long gelezen = 0; int n;
                while ((n = await bron.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    await bestand.WriteAsync(buf, 0, n);
                    gelezen += n;
                    if (totaal > 0) voortgang?.Report((double)gelezen / totaal);
                }
            }
            File.Move(bezig, Pad(a), true);
        }
        finally
        {
            if (File.Exists(bezig)) File.Delete(bezig);
        }
    }
}

/// <summary>Vraagt om een aanvulling te installeren, of toont of hij er al is, en installeert hem.</summary>
public sealed class AanvullingDialoog : Dialoog
{
    private readonly Aanvulling _a;
    private readonly Label _stand;
    private bool _bezig;

    public AanvullingDialoog(Aanvulling a, bool vraag) : base("Aanvullingen")
    {
        _a = a;
        var er = Aanvullingen.Geinstalleerd(a);
        Rooster.Controls.Add(Kop(a.Naam, 4));
        Tekst(vraag && !er ? $"Hiervoor is de aanvulling {a.Naam} nodig. Die wordt eenmalig opgehaald en op deze computer bewaard." : a.Uitleg);
        _stand = Kop(er ? "Geïnstalleerd" : "Niet geïnstalleerd", 16);
        Rooster.Controls.Add(_stand);
        Ok.Text = er ? "OK" : "Installeren";
        if (er) Annuleer.Visible = false;
    }

    protected override bool Controleer()
    {
        if (Aanvullingen.Geinstalleerd(_a)) return true;
        if (!_bezig) _ = Installeer();
        return false;
    }

    private async Task Installeer()
    {
        _bezig = true;
        Ok.Enabled = false;
        try
        {
            await Aanvullingen.Installeer(_a, new Progress<double>(f => _stand.Text = $"Ophalen... {Math.Round(f * 100)}%"));
            _stand.Text = "Geïnstalleerd";
            DialogResult = DialogResult.OK;
        }
        catch (Exception e)
        {
            _stand.Text = "Niet geïnstalleerd";
            Melding.Toon(this, "Installeren is niet gelukt.\n\n" + e.Message, Text);
        }
        finally
        {
            _bezig = false;
            Ok.Enabled = true;
        }
    }
}
