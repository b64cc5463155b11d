/*
 * Holds the user's settings, read from an indented JSON file in the roaming application-data
 * folder and written back there. Laad returns defaults if the file is missing or cannot be parsed.
 * Bewaar does nothing while Program.Proef is set and ignores write errors. VoegRecent keeps a
 * most-recent-first file list and saves right away.
 */
using System.Text.Json;

namespace Design;

/// <summary>Onthouden tussen sessies: laatst gekozen map, formaat en opties – opslaan is dan één klik.</summary>
public sealed class Instellingen
{
    public List<string> Recent { get; set; } = new();
    public string? LaatsteMap { get; set; }
    public string? LaatsteWebFormaat { get; set; }
    public int? LaatsteWebBreedte { get; set; }
    public string? LaatsteOmzetMap { get; set; }
    /// <summary>Kwaliteit per uitvoerformaat. Voor beeld én echte uitvoer – wat je ziet, krijg je.</summary>
    public Dictionary<string, int> Kwaliteit { get; set; } = new() { [".jpg"] = 90, [".webp"] = 85, [".avif"] = 70 };

    /// <summary>Kwaliteit voor een uitvoerformaat (0–100); onbekende formaten krijgen 90.</summary>
    public int KwaliteitVoor(string ext)
    {
        // ".jpeg" is folded into ".jpg" so both spellings share one entry; any other key not in
        // the map, such as ".png", gets 90.
        ext = ext == ".jpeg" ? ".jpg" : ext;
        return Kwaliteit.TryGetValue(ext, out var k) ? k : 90;
    }

    /// <summary>Venster onthouden (x, y, breedte, hoogte); null als nog nooit weggezet.</summary>
    public int[]? Venster { get; set; }

    private static string Pad => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Design", "instellingen.json");

    public static Instellingen Laad()
    {
        // A read or parse error, or a file holding only the JSON literal null, yields a fresh
        // default instance.
        try { return JsonSerializer.Deserialize<Instellingen>(File.ReadAllText(Pad)) ?? new Instellingen(); }
        catch { return new Instellingen(); }
    }

    public void Bewaar()
    {
        if (Program.Proef) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Pad)!);
            File.WriteAllText(Pad, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public void VoegRecent(string pad)
    {
        // Dropping a case-insensitive match first moves a reopened file to the front instead of
        // listing it twice.
        Recent.RemoveAll(p => string.Equals(p, pad, StringComparison.OrdinalIgnoreCase));
        Recent.Insert(0, pad);
        // The list is capped at 12, so opening a 13th distinct file drops the oldest one.
        if (Recent.Count > 12) Recent.RemoveRange(12, Recent.Count - 12);
        Bewaar();
    }
}
