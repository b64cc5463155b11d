/*
 * Asks for one number through a single labelled slider bounded by min and max and exposes it as
 * Waarde.
 */
namespace Design;

/// <summary>Vraagt een getal met een schuif.</summary>
public sealed class GetalDialoog : Dialoog
{
    private readonly Schuif _s;

    public double Waarde => _s.Waarde;

    public GetalDialoog(string titel, string label, double min, double max, double waarde, string eenheid)
        : base(titel) => _s = Regelaar(label, min, max, waarde, 0, eenheid);
}
