/*
 * A slider with a number box at its right end. Waarde is always within Min and Max and rounded to
 * Decimalen; each change, by dragging, by typing or from code, raises Veranderd, and the end of a
 * drag or of typing raises Klaar. With Kwadratisch the track runs on a squared scale, so the low
 * values get more room.
 */
using System.Globalization;

namespace Design;

/// <summary>Een schuifregelaar met een getalvak ernaast.</summary>
public sealed class Schuif : Getekend
{
    private double _waarde;
    private int _decimalen;
    private string _eenheid = "";
    private bool _sleept;
    private readonly Veld _getal = new(9.75f);

    public double Min { get; set; }
    public double Max { get; set; } = 100;
    public bool Kwadratisch { get; set; }
    /// <summary>De breedte van het getalvak, in logische pixels.</summary>
    public int GetalBreedte { get; set; } = 64;

    public event Action? Veranderd;
    /// <summary>Het slepen of typen is klaar.</summary>
    public event Action? Klaar;

    public Schuif()
    {
        Cursor = Cursors.Hand;
        _getal.Invoer.Text = Tekst();
        // Enter is read in ProcessKeyPreview, before a dialog takes the key.
        _getal.Invoer.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.SuppressKeyPress = true; };
        _getal.Invoer.LostFocus += (_, _) => Lees();
        Controls.Add(_getal);
    }

    /// <summary>
    /// A dialog takes Enter before the box sees it (KeyPreview), so the typed number is read here.
    /// </summary>
    protected override bool ProcessKeyPreview(ref Message m)
    {
        if (m.Msg == 0x100 && (Keys)(int)m.WParam == Keys.Enter) Lees();
        return base.ProcessKeyPreview(ref m);
    }

    public int Decimalen { get => _decimalen; set { _decimalen = value; _getal.Invoer.Text = Tekst(); } }
    public string Eenheid { get => _eenheid; set { _eenheid = value; _getal.Eenheid = value; } }

    public double Waarde
    {
        get => _waarde;
        set
        {
            var w = Math.Round(Math.Clamp(value, Min, Max), _decimalen);
            if (w == _waarde) { _getal.Invoer.Text = Tekst(); return; }
            _waarde = w;
            _getal.Invoer.Text = Tekst();
            Invalidate();
            Veranderd?.Invoke();
        }
    }

    /// <summary>De waarde afgerond op een heel getal.</summary>
    public int Geheel => (int)Math.Round(_waarde);

    private string Tekst() => _waarde.ToString("F" + _decimalen, CultureInfo.CurrentCulture);

    /// <summary>Neemt het getypte getal over; wat geen getal is, zet het vak terug.</summary>
    private void Lees()
    {
        var t = _getal.Invoer.Text.Trim();
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out var w)
            || double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out w))
        {
            Waarde = w;
            Klaar?.Invoke();
        }
        _getal.Invoer.Text = Tekst();
    }

    private RectangleF Baan => new(D(8), Height / 2f - D(2), Math.Max(1, Width - D(GetalBreedte) - D(28)), D(4));

    /// <summary>Waar op de baan de waarde staat, van 0 tot 1.</summary>
    private double Deel
    {
        get
        {
            double f = Max > Min ? (_waarde - Min) / (Max - Min) : 0;
            return Kwadratisch ? Math.Sqrt(f) : f;
        }
    }

    private void Zet(int x)
    {
        var baan = Baan;
        double f = Math.Clamp((x - baan.X) / baan.Width, 0, 1);
        if (Kwadratisch) f *= f;
        Waarde = Min + f * (Max - Min);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        _getal.Bounds = new Rectangle(Width - D(GetalBreedte), (Height - D(30)) / 2, D(GetalBreedte), D(30));
        base.OnLayout(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || e.X > Width - D(GetalBreedte)) return;
        _sleept = true;
        Capture = true;
        Zet(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_sleept) Zet(e.X);
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_sleept) return;
        _sleept = false;
        Capture = false;
        Klaar?.Invoke();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        var baan = Baan;
        Stijl.Vlak(g, baan, 2 * S, Stijl.Rand, Stijl.Rand);
        float x = baan.X + (float)Deel * baan.Width;
        if (x > baan.X) Stijl.Vlak(g, new RectangleF(baan.X, baan.Y, x - baan.X, baan.Height), 2 * S, Stijl.Accent, Stijl.Accent);
        float r = (MuisBoven || _sleept ? 8 : 7) * S;
        using (var vul = new SolidBrush(Color.White)) g.FillEllipse(vul, x - r, Height / 2f - r, 2 * r, 2 * r);
        using (var rand = new Pen(Stijl.Accent, 2 * S)) g.DrawEllipse(rand, x - r, Height / 2f - r, 2 * r, 2 * r);
    }
}
