/*
 * Lets the user choose a quality from 1 to 100 and shows the file size that the caller's meet
 * function reports for it. Slider changes restart a 200 ms timer. When the timer fires, meet runs
 * on a thread-pool task, and a counter discards results that a newer measurement has overtaken.
 */
namespace Design;

/// <summary>
/// Kwaliteit kiezen bij het opslaan, met de bestandsgrootte die erbij hoort. Er wordt pas
/// gemeten na een korte stilstand van de schuif, niet bij elke stap.
/// </summary>
public sealed class ExportDialoog : Dialoog
{
    private readonly Schuif _kwaliteit;
    private readonly Label _grootte;
    private readonly Func<int, long> _meet;
    private int _teller;
    public int Kwaliteit => _kwaliteit.Geheel;
    private readonly System.Windows.Forms.Timer _wacht = new() { Interval = 200 };
    /// <summary>All measurements started; the caller's image must outlive them.</summary>
    private Task _meting = Task.CompletedTask;


    public ExportDialoog(string formaat, int kwaliteit, Func<int, long> meet) :
        base("Opslaan als " + formaat)
    {
        _meet = meet;
        _kwaliteit = Regelaar("Kwaliteit", 1, 100, kwaliteit);
        if (formaat == "WebP") Tekst("Op 100 wordt WebP verliesloos opgeslagen.", sub: true);
        _grootte = Kop("Bestandsgrootte: wordt berekend...", 16);
        _grootte.ForeColor = Stijl.Tekst;
        Rooster.Controls.Add(_grootte);

        _kwaliteit.Veranderd += () =>
        {
            _wacht.Stop();
            _wacht.Start();
        };
        _wacht.Tick += async (_, _) =>
        {
            _wacht.Stop();
            // Each measurement takes a new number. When a later one starts, the earlier result no
            // longer matches _teller and is dropped.
            var mijn = ++_teller;
            var k = Kwaliteit;
            _grootte.Text = "Bestandsgrootte: wordt berekend...";
            // meet runs off the UI thread. The quality is copied into k first, so the task does
            // not read the slider.
            var meting = Task.Run(() => _meet(k));
            _meting = Task.WhenAll(_meting, meting);
            var bytes = await meting;
            // Alleen als er intussen geen nieuwere meting is begonnen, anders is dit cijfer gedateerd.
            if (mijn == _teller && !IsDisposed) _grootte.Text = "Bestandsgrootte: " + Bytes(bytes);
        };
        Shown += (_, _) => _wacht.Start();
        // Once closed, no new measurement starts, and those running end before the caller frees
        // the image it reads.
        FormClosed += (_, _) => { _wacht.Stop(); _meting.Wait(); };
        Ok.Text = "Opslaan";
    }

    /// <summary>
    /// Below 1024 it shows plain bytes, and below 1,048,576 whole kB: 5000 gives "5 kB". Otherwise
    /// it shows one decimal of MB: 3,145,728 gives "3.0 MB", with the current culture's decimal
    /// separator.
    /// </summary>
    public static string Bytes(long n) => n >= 1024
        ? n >= 1_048_576 ? $"{n / 1024.0 / 1024:0.0} MB" : $"{n / 1024.0:0} kB"
        : $"{n} bytes";

}
