/*
 * Installing for the current user, without administrator rights. The installer is this same
 * program, started under a setup name or by an update with /bijwerken. It copies its own folder
 * to the user's program folder, moving an older running copy aside as Design.exe.oud (which the
 * installed program deletes on its next start), and registers an entry in the user's list of
 * installed programs whose uninstall command runs Design.exe --verwijderen.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace Design;

/// <summary>Waar Design geïnstalleerd staat, en of deze kopie daarvandaan draait.</summary>
public static class Installatie
{
    public static string Map => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Design");

    /// <summary>Het geïnstalleerde programma.</summary>
    public static string Exe => Path.Combine(Map, "Design.exe");

    /// <summary>Dit programma zelf.</summary>
    public static string Zelf => Path.GetFullPath(Assembly.GetEntryAssembly()!.Location);

    public static bool DraaitGeinstalleerd => string.Equals(Zelf, Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase);

    /// <summary>Gestart als installer: onder de naam van de installer, of door een update.</summary>
    public static bool IsInstaller(string[] args) => !DraaitGeinstalleerd
        && (Path.GetFileName(Zelf).StartsWith("Design-Setup", StringComparison.OrdinalIgnoreCase) || args.Contains("/bijwerken"));

    internal const string Sleutel = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Design";
}

/// <summary>Het installeren en verwijderen zelf.</summary>
public static class Installeren
{
    /// <summary>Installeert deze kopie en start de geïnstalleerde; bij /bijwerken zonder te vragen.</summary>
    public static int Draai(string[] args)
    {
        bool bijwerken = args.Contains("/bijwerken");
        if (!bijwerken)
        {
            using var d = new InstallatieDialoog();
            if (d.ShowDialog() != DialogResult.OK) return 1;
        }
        try { Kopieer(bijwerken); }
        catch (Exception e)
        {
            Melding.Toon(null!, "Installeren is niet gelukt.\n\n" + e.Message, "Design installeren");
            return 1;
        }
        Process.Start(new ProcessStartInfo(Installatie.Exe) { UseShellExecute = true, WorkingDirectory = Installatie.Map });
        return 0;
    }

    private static void Kopieer(bool bijwerken)
    {
        var bron = Path.GetDirectoryName(Installatie.Zelf)!;
        Directory.CreateDirectory(Installatie.Map);
        // Een update wacht tot het oude programma gesloten is; een draaiend programma mag wel
        // opzij, niet overschreven worden.
        for (int poging = 0; File.Exists(Installatie.Exe); poging++)
        {
            try { File.Move(Installatie.Exe, Installatie.Exe + ".oud", true); break; }
            catch (IOException) when (bijwerken && poging < 60) { Thread.Sleep(500); }
        }
        foreach (var pad in Directory.EnumerateFiles(bron, "*", SearchOption.AllDirectories))
        {
            var deel = pad.Substring(bron.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // De installer zelf wordt Design.exe, met zijn instellingenbestand.
            if (pad == Installatie.Zelf) deel = "Design.exe";
            else if (pad == Installatie.Zelf + ".config") deel = "Design.exe.config";
            var doel = Path.Combine(Installatie.Map, deel);
            Directory.CreateDirectory(Path.GetDirectoryName(doel)!);
            File.Copy(pad, doel, true);
        }
        using var k = Registry.CurrentUser.CreateSubKey(Installatie.Sleutel);
        k.SetValue("DisplayName", "Design");
        k.SetValue("DisplayVersion", Updater.Versie);
        k.SetValue("DisplayIcon", Installatie.Exe);
        k.SetValue("InstallLocation", Installatie.Map);
        k.SetValue("UninstallString", $"\"{Installatie.Exe}\" --verwijderen");
        k.SetValue("NoModify", 1);
        k.SetValue("NoRepair", 1);
    }

    /// <summary>Verwijdert wat de installatie maakte, na een vraag.</summary>
    public static int Verwijder(string[] args)
    {
        using (var d = new VerwijderDialoog())
            if (d.ShowDialog() != DialogResult.OK) return 1;
        Registry.CurrentUser.DeleteSubKeyTree(Installatie.Sleutel, false);
        if (Directory.Exists(Installatie.Map))
        {
            // Een draaiend programma kan zichzelf niet weggooien, maar wel opzij zetten.
            if (Installatie.DraaitGeinstalleerd)
                File.Move(Installatie.Exe, Path.Combine(Path.GetTempPath(), $"Design-verwijderd-{Guid.NewGuid():N}.exe"));
            Directory.Delete(Installatie.Map, true);
        }
        return 0;
    }
}

/// <summary>Vraagt of Design geïnstalleerd mag worden.</summary>
public sealed class InstallatieDialoog : Dialoog
{
    public InstallatieDialoog() : base("Design installeren")
    {
        Tekst($"Design {Updater.Versie} wordt voor jou geïnstalleerd, zonder beheerdersrechten.");
        Rooster.Controls.Add(Kop("Map"));
        Tekst(Installatie.Map, true);
        Ok.Text = "Installeren";
    }
}

/// <summary>Vraagt of Design verwijderd mag worden.</summary>
public sealed class VerwijderDialoog : Dialoog
{
    public VerwijderDialoog() : base("Design verwijderen")
    {
        Tekst("Design wordt van deze computer verwijderd. Je afbeeldingen en instellingen blijven staan.");
        Rooster.Controls.Add(Kop("Map"));
        Tekst(Installatie.Map, true);
        Ok.Text = "Verwijderen";
    }
}
