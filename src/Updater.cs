/*
 * Checks a release feed and installs updates: Nieuwste fetches latest.yml from Feed and Lees
 * parses it into an Uitgave, IsNieuwer compares that version with Versie, and HaalEnStart
 * downloads the named installer, checks its SHA-512 against the feed and then launches it. Feed is
 * fixed once in the static constructor, and both requests go through Client, which sets the
 * timeout and a user agent carrying the current version.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using SkiaSharp;

namespace Design;

/// <summary>De zelf-updater: hij kijkt in `latest.yml` of er een nieuwe uitgave is, laadt de installer
/// in een tijdelijke map, controleert de sha512 die in `latest.yml` staat, en start de installer in de
/// bijwerkstand.</summary>
internal static class Updater
{
    /// <summary>De map met de uitgaven; met de omgevingsvariabele DESIGN_UPDATES te overschrijven.</summary>
    public static readonly string Feed;

    static Updater()
    {
        var u = Environment.GetEnvironmentVariable("DESIGN_UPDATES");
        // A value with or without a trailing slash gives the same base, so file names can be
        // appended to Feed directly.
        Feed = u is { Length: > 0 } ? u.TrimEnd('/') + "/" : "https://updates.example/design/";
    }

    /// <summary>De huidige versie: de informatieve versie van de assembly, zonder het deel na '+'.</summary>
    public static string Versie => Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    static HttpClient Client()
    {
        // The long timeout suits the installer download; Nieuwste lowers it for its small request.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Design/{Versie}");
        return http;
    }

    /// <summary>De nieuwste uitgave uit het bestand `latest.yml`.</summary>
    public static async Task<Uitgave> Nieuwste()
    {
        using var http = Client();
        // HttpClient accepts a new Timeout only before its first request, so it is changed right
        // after creation.
        http.Timeout = TimeSpan.FromSeconds(20);
        string yml;
        try { yml = await http.GetStringAsync(Feed + "latest.yml"); }
        catch (Exception e) { throw new IOException("De updateserver is niet bereikbaar: " + e.Message); }
        return Lees(yml);
    }

    /// <summary>Leest latest.yml. Het bestand is klein en volgt één bekende layout, dus het wordt met de
    /// hand uit elkaar gehaald in plaats van met een YAML-pakket.</summary>
    public static Uitgave Lees(string yml)
    {
        // Returns the text after the first line that starts with "key:", with surrounding quotes
        // removed. Indented lines, the blocks under files:, are skipped unless ingesprongen is
        // set, and a leading "-" is stripped, so in that mode "  - size: 123" matches "size".
        string? waarde(string sleutel, bool ingesprongen = false)
        {
            foreach (var ruw in yml.Split('\n'))
            {
                var r = ruw.TrimEnd('\r');
                if (!ingesprongen && r.StartsWith(' ')) continue;       // de blokken onder files:
                var regel = r.Trim().TrimStart('-').Trim();
                if (regel.StartsWith(sleutel + ":", StringComparison.Ordinal))
                    return regel[(sleutel.Length + 1)..].Trim().Trim('\'', '"');
            }
            return null;
        }
        var versie = waarde("version") ?? throw new InvalidDataException("latest.yml heeft geen versie");
        var bestand = waarde("path") ?? throw new InvalidDataException("latest.yml heeft geen bestand");
        var sha = waarde("sha512") ?? throw new InvalidDataException("latest.yml heeft geen sha512");
        // size is also searched in indented lines, so it can come from the first entry under
        // files:. A missing or unreadable size leaves grootte at 0, which HaalEnStart treats as an
        // unknown total.
        _ = long.TryParse(waarde("size", true), out long grootte);
        // Het bestand wordt op een vaste plaats geschreven; een vreemde naam (een pad) hoort daar niet te komen.
        if (bestand.Contains('/') || bestand.Contains('\\') || bestand.Contains("..") ||
            !bestand.StartsWith("Design-Setup", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("latest.yml noemt een vreemde bestandsnaam");
        return new Uitgave(versie, bestand, sha, grootte);
    }

    /// <summary>Of de gevonden versie nieuwer is dan de huidige.</summary>
    public static bool IsNieuwer(string kandidaat, string huidig)
        => Version.TryParse(kandidaat, out var k) && Version.TryParse(huidig, out var h) && k > h;

    /// <summary>Haalt de installer binnen, controleert die en start hem.
    /// Klopt de sha512 niet, dan wordt het bestand weer verwijderd.</summary>
    public static async Task HaalEnStart(Uitgave u, IProgress<double>? voortgang = null,
        CancellationToken stop = default)
    {
        string map = Path.Combine(Path.GetTempPath(), "Design-update");
        Directory.CreateDirectory(map);
        string doel = Path.Combine(map, u.Bestand);

        using (var http = Client())
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in 64 KB chunks instead of being held in memory.
            using var antwoord = await http.GetAsync(Feed + Uri.EscapeDataString(u.Bestand),
                HttpCompletionOption.ResponseHeadersRead, stop);
            antwoord.EnsureSuccessStatusCode();
            // The Content-Length header wins over the size from latest.yml; when both are missing
            // or zero, no progress is reported. Progress is a fraction, so 32 MB of 64 MB reports
            // 0.5.
            long totaal = antwoord.Content.Headers.ContentLength ?? u.Grootte;
            using var bron = await antwoord.Content.ReadAsStreamAsync(stop);
            using var bestand = File.Create(doel);
            var buf = new byte[64 * 1024];
            long gelezen = 0; int n;
            while ((n = await bron.ReadAsync(buf, stop)) > 0)
            {
                await bestand.WriteAsync(buf.AsMemory(0, n), stop);
                gelezen += n;
                if (totaal > 0) voortgang?.Report((double)gelezen / totaal);
            }
        }

        // The written file is closed when the block above ends, before it is reopened here for
        // hashing.
        using (var bestand = File.OpenRead(doel))
        {
            // The hash is turned into Base64 text and compared with an exact, case-sensitive match
            // against the sha512 value from latest.yml.
            var sha = Convert.ToBase64String(await SHA512.HashDataAsync(bestand, stop));
            if (sha != u.Sha512)
            {
                bestand.Dispose(); // Windows deletes no file that is still open
                File.Delete(doel);
                throw new InvalidDataException("De gedownloade installer klopt niet (sha512). Probeer het later opnieuw.");
            }
        }

        // De installer in de bijwerkstand.
        Process.Start(new ProcessStartInfo(doel, "/bijwerken") { UseShellExecute = true, WorkingDirectory = map });
    }

    /// <summary>Een uitgave zoals `latest.yml` die beschrijft.</summary>
    public sealed record Uitgave(string Versie, string Bestand, string Sha512, long Grootte);
}
