/*
 * Asks for a new pixel size while keeping width, height and percentage consistent with the
 * original size passed in. Each field's TextChanged calls Volg, which rewrites the other fields.
 * The _bezig flag stops those rewrites from re-entering Volg. Controleer sets Breedte and Hoogte
 * only when both fields hold valid integers.
 */
namespace Design;

public sealed class GrootteDialoog : Dialoog
{
    public int Breedte { get; private set; }
    public int Hoogte { get; private set; }
    private readonly TextBox _b, _h, _p;
    private readonly Vinkje _vast;
    /// <summary>
    /// Original size: the base for both the percentage and the locked aspect ratio.
    /// </summary>
    private readonly int _ob, _oh;
    private bool _bezig;

    public GrootteDialoog(int b, int h) : base("Afbeeldingsgrootte")
    {
        _ob = b;
        _oh = h;
        Tekst($"Nu {b} x {h} pixels.", sub: true);
        (_b, _h) = Paar("Breedte", b.ToString(), "Hoogte", h.ToString(), "px");
        _p = Invoer("Percentage", "100", "%");
        _vast = Vink("Verhouding vasthouden", true);

        // De drie vullen elkaar zelf bij, zodat niemand ze in zijn hoofd hoeft te rekenen.
        _b.TextChanged += (_, _) => Volg(_b);
        _h.TextChanged += (_, _) => Volg(_h);
        _p.TextChanged += (_, _) => Volg(_p);
    }

    private void Volg(TextBox bron)
    {
        if (_bezig) return;
        _bezig = true;
        // Accepts a comma or a point and only positive values. For example, 50 on 1920 x 1080
        // gives 960 x 540; any result below 1 becomes 1.
        if (bron == _p && double.TryParse(_p.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var p) && p > 0)
        {
            _b.Text = Math.Max(1, (int)Math.Round(_ob * p / 100)).ToString();
            _h.Text = Math.Max(1, (int)Math.Round(_oh * p / 100)).ToString();
        }
        else if (_vast.Aan && bron == _b && Getal(_b, out var b))
        {
            _h.Text = Math.Max(1, (int)Math.Round((double)b * _oh / _ob)).ToString();
            _p.Text = Math.Round(b * 100d / _ob, 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (_vast.Aan && bron == _h && Getal(_h, out var h))
        {
            _b.Text = Math.Max(1, (int)Math.Round((double)h * _ob / _oh)).ToString();
            _p.Text = Math.Round(h * 100d / _oh, 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        _bezig = false;
    }

    protected override bool Controleer()
    {
        if (!Getal(_b, out var b)) { Fout(_b, "Vul een breedte in tussen 1 en 30000 pixels."); return false; }
        if (!Getal(_h, out var h)) { Fout(_h, "Vul een hoogte in tussen 1 en 30000 pixels."); return false; }
        Breedte = b;
        Hoogte = h;
        return true;
    }
}
