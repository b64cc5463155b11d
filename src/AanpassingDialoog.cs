/*
 * Builds an adjustment dialog from the slider and checkbox specs the caller supplies, and passes
 * all current values to the caller's preview callback. Every change restarts a 90 ms timer, so the
 * preview runs only once input pauses. Unticking Voorbeeld calls uit instead, and closing the
 * dialog also calls uit. Waarden and Vinkjes list their values in the order the specs were given.
 */
namespace Design;

/// <summary>Aanpassingslaag: regelaars met een voorbeeld dat achter alles aan loopt.</summary>
public sealed class AanpassingDialoog : Dialoog
{
    private readonly List<Schuif> _schuiven = [];
    private readonly List<Vinkje> _vinkjes = [];
    private readonly System.Windows.Forms.Timer _wacht = new() { Interval = 90 };
    private readonly Action<double[], bool[]> _voorbeeld;
    private readonly Vinkje _toon;

    public double[] Waarden => [.. _schuiven.Select(s => s.Waarde)];
    public bool[] Vinkjes => [.. _vinkjes.Select(v => v.Aan)];

    public AanpassingDialoog(string titel,
        (string Label, double Min, double Max, double Waarde, int Decimalen, string Eenheid)[] regelaars,
        (string Tekst, bool Aan)[] vinkjes,
        Action<double[], bool[]> voorbeeld, Action uit) : base(titel)
    {
        _voorbeeld = voorbeeld;
        foreach (var r in regelaars)
        {
            var s = Regelaar(r.Label, r.Min, r.Max, r.Waarde, r.Decimalen, r.Eenheid);
            s.Veranderd += Later;
            _schuiven.Add(s);
        }
        foreach (var v in vinkjes)
        {
            var k = Vink(v.Tekst, v.Aan);
            k.Veranderd += Later;
            _vinkjes.Add(k);
        }
        _toon = Vink("Voorbeeld", true);
        _toon.Veranderd += () => { if (_toon.Aan) Later(); else uit(); };
        _wacht.Tick += (_, _) =>
        {
            _wacht.Stop();
            // Checks Voorbeeld again, because it may have been unticked after the timer was
            // started.
            if (_toon.Aan) _voorbeeld(Waarden, Vinkjes);
        };
        // The first preview uses the starting values once the window is visible.
        Shown += (_, _) => Later();
        FormClosed += (_, _) => { _wacht.Stop(); uit(); };
    }

    /// <summary>
    /// Stop followed by Start restarts the full interval, so quick successive changes lead to a
    /// single preview.
    /// </summary>
    private void Later() { _wacht.Stop(); _wacht.Start(); }
}
