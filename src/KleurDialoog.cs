/*
 * A colour chooser that keeps the current colour both as RGB in Kleur and as hue, saturation and
 * value in _h, _s and _v. Input comes from three places. The square and the hue bar set the HSV
 * fields and call UitHsv. The hex and RGB boxes and the recent swatches pass a whole colour to
 * Zet. Both paths end in Werk, which rewrites the text boxes and repaints. The _bijwerken flag
 * stops Werk's own text writes from being parsed again. A static list, shared by every dialog in
 * the process, keeps up to 14 colours confirmed with OK.
 */
using SkiaSharp;
using SWF = System.Windows.Forms;
using Drawing = System.Drawing;

namespace Design;

/// <summary>
/// Eigen kleurkiezer in de stijl van het programma, geen Windows-dialoog. Links een vlak
/// (verzadiging rechts, helderheid boven) en een tintenbalk, rechts het voorbeeld (nieuw boven,
/// oud onder) met daaronder een hex-veld plus rood/groen/blauw. Verder de laatst gebruikte kleuren.
/// </summary>
public sealed class KleurDialoog : Dialoog
{
    public SKColor Kleur { get; private set; }
    private readonly SKColor _oud;
    /// <summary>
    /// _h is in degrees from 0 up to 360, _s and _v run from 0 to 1. Dragging in the square or bar
    /// changes these directly and never derives them back from Kleur. That way a grey picked in the
    /// square keeps the hue the bar shows.
    /// </summary>
    private double _h, _s, _v;
    private readonly Vlak _vlak;
    private readonly Strook _strook;
    private readonly SWF.Panel _staal;
    private readonly SWF.TextBox _hex, _r, _g, _b;
    private static readonly List<SKColor> Recent = new();
    /// <summary>
    /// True while Werk assigns text box contents, so the TextChanged handlers return early.
    /// </summary>
    private bool _bijwerken;

    public KleurDialoog(SKColor kleur, string titel) : base(titel)
    {
        BreedLogisch = 470; // ruimte aan de rechterkant voor staal én de velden tot aan de rand
        _oud = Kleur = kleur;
        (_h, _s, _v) = NaarHsv(kleur);

        // Square at x 0, hue bar at 268, swatch and fields from 310 onward, all in one row 256
        // units tall.
        var rij = new SWF.Panel { Size = new(Breed, D(256)), BackColor = Stijl.Achter, Margin = new(0, 0, 0, D(16)) };
        _vlak = new Vlak(this) { Bounds = new(0, 0, D(256), D(256)) };
        _strook = new Strook(this) { Bounds = new(D(268), 0, D(24), D(256)) };
        _staal = new SWF.Panel { Bounds = new(D(310), 0, Breed - D(310), D(56)), BackColor = Stijl.Achter };
        // Boven de nieuwe kleur, onder het origineel – je ziet meteen het verschil.
        _staal.Paint += (_, e) =>
        {
            var g = e.Graphics;
            // With an odd height the extra pixel row goes to the old colour at the bottom.
            int half = _staal.Height / 2;
            using (var b = new Drawing.SolidBrush(Kleur.NaarGdi())) g.FillRectangle(b, 0, 0, _staal.Width, half);
            using (var b = new Drawing.SolidBrush(_oud.NaarGdi())) g.FillRectangle(b, 0, half, _staal.Width, _staal.Height - half);
            using var p = new Drawing.Pen(Stijl.Rand);
            g.DrawRectangle(p, 0, 0, _staal.Width - 1, _staal.Height - 1);
        };
        rij.Controls.Add(_vlak);
        rij.Controls.Add(_strook);
        rij.Controls.Add(_staal);

        // The fields start at 72, below the 56-tall swatch, and are spaced 40 apart. bv is the
        // width of the right-hand column.
        int y = D(72), bv = Breed - D(310);
        _hex = Rij("Hex", y);
        _r = Rij("Rood", y + D(40));
        _g = Rij("Groen", y + D(80));
        _b = Rij("Blauw", y + D(120));
        Rooster.Controls.Add(rij);

        if (Recent.Count > 0)
        {
            Rooster.Controls.Add(Kop("Laatst gebruikt", 6));
            var rij2 = new SWF.FlowLayoutPanel { Size = new(Breed, D(28)), BackColor = Stijl.Achter, Margin = new(0, 0, 0, D(12)) };
            foreach (var k in Recent)
            {
                var paneel = new SWF.Panel { Size = new(D(24), D(24)), BackColor = k.NaarGdi(), Margin = new(0, 0, D(6), 0), Cursor = SWF.Cursors.Hand };
                // Each swatch captures its own colour k. Zet with no source rewrites all four
                // fields.
                paneel.Click += (_, _) => Zet(k);
                rij2.Controls.Add(paneel);
            }
            Rooster.Controls.Add(rij2);
        }

        // Hex aflezen.
        _hex.TextChanged += (_, _) =>
        {
            if (_bijwerken) return;
            var t = _hex.Text.Trim().TrimStart('#');
            if (t.Length == 3) t = string.Concat(t.Select(c => $"{c}{c}")); // #1ac meetellen als #11aacc
            // Only complete 3- or 6-digit input is applied, so a partly typed value leaves the
            // colour unchanged. For "11aacc", u is 0x11AACC. The byte casts keep the low eight
            // bits of each shift, giving red 0x11, green 0xAA and blue 0xCC.
            if (t.Length == 6 && uint.TryParse(t, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var u))
                Zet(new SKColor((byte)(u >> 16), (byte)(u >> 8), (byte)u), _hex);
        };
        foreach (var veld in new[] { _r, _g, _b })
            veld.TextChanged += (_, _) =>
            {
                if (_bijwerken) return;
                // All three boxes must hold 0–255. An empty box or "300" fails byte.TryParse and
                // the colour stays as it was. The edited box is passed as source so its own text
                // is not overwritten while typing.
                if (byte.TryParse(_r.Text, out var r) && byte.TryParse(_g.Text, out var gr) && byte.TryParse(_b.Text, out var b))
                    Zet(new SKColor(r, gr, b), veld);
            };
        // Fills every field from the starting colour.
        Werk(null);
        // Gekozen kleur onthouden voor "Laatst gebruikt".
        FormClosed += (_, _) =>
        {
            if (DialogResult != SWF.DialogResult.OK) return;
            // Remove then Insert moves a reused colour to the front instead of duplicating it. The
            // list is cut back to 14 by dropping the last entry.
            Recent.Remove(Kleur); Recent.Insert(0, Kleur);
            if (Recent.Count > 14) Recent.RemoveAt(Recent.Count - 1);
        };

        // Adds a label and an input row in the right column at height yy, and returns the row's
        // inner text box.
        SWF.TextBox Rij(string label, int yy)
        {
            rij.Controls.Add(new SWF.Label { Text = label, AutoSize = true, ForeColor = Stijl.Sub, Font = Stijl.Letter(9), Location = new(D(310), yy + D(8)) });
            var veld = new Veld(10) { Bounds = new(D(310) + D(56), yy, bv - D(56), D(32)) };
            rij.Controls.Add(veld);
            return veld.Invoer;
        }
    }

    /// <summary>
    /// Recomputes HSV from the colour, so a grey yields hue 0 and the bar jumps to the top.
    /// </summary>
    private void Zet(SKColor k, SWF.Control? bron = null)
    {
        Kleur = k;
        (_h, _s, _v) = NaarHsv(k);
        Werk(bron);
    }
    private void UitHsv()
    {
        // Converts the HSV fields to RGB without recomputing HSV from the result.
        Kleur = UitHsv(_h, _s, _v);
        Werk(null);
    }

    private void Werk(SWF.Control? bron)
    {
        _bijwerken = true;
        // Hex is written as six uppercase digits without '#'. The control that caused the change
        // is skipped so its text is not rewritten.
        if (bron != _hex) _hex.Text = $"{Kleur.Red:X2}{Kleur.Green:X2}{Kleur.Blue:X2}";
        if (bron != _r) _r.Text = Kleur.Red.ToString();
        if (bron != _g) _g.Text = Kleur.Green.ToString();
        if (bron != _b) _b.Text = Kleur.Blue.ToString();
        _bijwerken = false;
        _vlak.Invalidate();
        _strook.Invalidate();
        _staal.Invalidate();
    }

    private sealed class Vlak : Getekend
    {
        private readonly KleurDialoog _d;
        private Drawing.Bitmap? _beeld;
        /// <summary>
        /// -1 can never equal a real hue, so the first paint always builds the bitmap.
        /// </summary>
        private double _h = -1;
        public Vlak(KleurDialoog d) { _d = d; Cursor = SWF.Cursors.Cross; }
        protected override void Dispose(bool disposing) { if (disposing) _beeld?.Dispose(); base.Dispose(disposing); }

        protected override void OnPaint(SWF.PaintEventArgs e)
        {
            // The gradient bitmap is rebuilt only when the hue or the width changes. Dragging
            // inside the square only moves the marker.
            if (_beeld is null || _h != _d._h || _beeld.Width != Width)
            {
                _beeld?.Dispose();
                _beeld = new Drawing.Bitmap(Width, Height);
                using (var g = Drawing.Graphics.FromImage(_beeld))
                {
                    // Van wit naar de volle tint, dan naar beneden uitlopen naar zwart.
                    var kleur = UitHsv(_d._h, 1, 1).NaarGdi();
                    using (var van = new Drawing.Drawing2D.LinearGradientBrush(new(0, 0), new(Width, 0), Drawing.Color.White, kleur)) g.FillRectangle(van, 0, 0, Width, Height);
                    using (var eruit = new Drawing.Drawing2D.LinearGradientBrush(new(0, 0), new(0, Height), Drawing.Color.FromArgb(0, 0, 0, 0), Drawing.Color.Black)) g.FillRectangle(eruit, 0, 0, Width, Height + 1);
                }
                _h = _d._h;
            }
            var gr = e.Graphics;
            gr.DrawImageUnscaled(_beeld, 0, 0);
            Stijl.Hoogkwaliteit(gr);
            // Saturation maps left to right and value bottom to top. For example s 0.5 and v 1 on
            // a width of 256 puts the marker at x 127.5, y 0.
            float x = (float)(_d._s * (Width - 1)), y = (float)((1 - _d._v) * (Height - 1));
            float r = 6 * S;
            // Zwarte rand om de witte ring, zodat hij ook op wit nog afsteekt.
            using (var p = new Drawing.Pen(Drawing.Color.Black, 1)) gr.DrawEllipse(p, x - r - 1, y - r - 1, 2 * r + 2, 2 * r + 2);
            using (var p = new Drawing.Pen(Drawing.Color.White, 2f * S)) gr.DrawEllipse(p, x - r, y - r, 2 * r, 2 * r);
        }

        private void Kies(Drawing.Point p)
        {
            // Clamping keeps a drag that leaves the square pinned to its edge. For example x 300
            // on a width of 256 gives s 1.
            _d._s = Math.Clamp((double)p.X / (Width - 1), 0, 1);
            _d._v = Math.Clamp(1 - (double)p.Y / (Height - 1), 0, 1);
            _d.UitHsv();
        }
        /// <summary>
        /// Capturing the mouse keeps move events coming while the button is held outside the
        /// control.
        /// </summary>
        protected override void OnMouseDown(SWF.MouseEventArgs e) { Capture = true; Kies(e.Location); }
        protected override void OnMouseMove(SWF.MouseEventArgs e) { if (e.Button == SWF.MouseButtons.Left) Kies(e.Location); }
    }

    private sealed class Strook : Getekend
    {
        private readonly KleurDialoog _d;
        public Strook(KleurDialoog d) { _d = d; Cursor = SWF.Cursors.Hand; }

        protected override void OnPaint(SWF.PaintEventArgs e)
        {
            var g = e.Graphics;
            // Draws one line per pixel row, with row i at hue i×360/Height. For example, row 128
            // of 256 is hue 180, cyan.
            for (int i = 0; i < Height; i++)
                using (var p = new Drawing.Pen(UitHsv((double)i * 360 / Height, 1, 1).NaarGdi()))
                    g.DrawLine(p, 0, i, Width, i);
            float y = (float)(_d._h / 360 * Height);
            using var wit = new Drawing.Pen(Drawing.Color.White, 2f * S);
            using var zwart = new Drawing.Pen(Drawing.Color.Black, 1);
            g.DrawRectangle(zwart, 0, y - 4 * S, Width - 1, 8 * S);
            g.DrawRectangle(wit, 1, y - 3 * S, Width - 3, 6 * S);
        }

        private void Kies(Drawing.Point p)
        {
            // The top of the bar is hue 0. The upper bound 359.9 keeps _h below 360.
            _d._h = Math.Clamp((double)p.Y / Height * 360, 0, 359.9);
            _d.UitHsv();
        }
        protected override void OnMouseDown(SWF.MouseEventArgs e) { Capture = true; Kies(e.Location); }
        protected override void OnMouseMove(SWF.MouseEventArgs e) { if (e.Button == SWF.MouseButtons.Left) Kies(e.Location); }
    }

    /// <summary>
    /// For (255, 128, 0): r is 1, gr about 0.502, b is 0, so mx is 1 and d is 1. That gives h about
    /// 30.1, s 1 and v 1.
    /// </summary>
    public static (double h, double s, double v) NaarHsv(SKColor k)
    {
        double r = k.Red / 255.0, gr = k.Green / 255.0, b = k.Blue / 255.0;
        double mx = Math.Max(r, Math.Max(gr, b)), mn = Math.Min(r, Math.Min(gr, b)), d = mx - mn;
        double h = d == 0 ? 0 : mx == r ? 60 * (((gr - b) / d) % 6) : mx == gr ? 60 * ((b - r) / d + 2) : 60 * ((r - gr) / d + 4);
        // Red as maximum with blue above green gives a negative hue. For example (255, 0, 128)
        // gives about -30.1, which becomes 329.9.
        if (h < 0) h += 360;
        // Black has mx 0, so saturation is set to 0 rather than dividing by zero.
        return (h, mx == 0 ? 0 : d / mx, mx);
    }

    public static SKColor UitHsv(double h, double s, double v)
    {
        // c is the chroma, x the second-largest channel before the offset, and m the amount added
        // to every channel. For h 30, s 1, v 1 this gives c 1, x 0.5 and m 0.
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        double r, g, b;
        // Each 60° sector places c and x on different channels. A hue of 300 or more falls into
        // the last branch.
        if (h < 60) (r, g, b) = (c, x, 0);
        else if (h < 120) (r, g, b) = (x, c, 0);
        else if (h < 180) (r, g, b) = (0, c, x);
        else if (h < 240) (r, g, b) = (0, x, c);
        else if (h < 300) (r, g, b) = (x, 0, c);
        else (r, g, b) = (c, 0, x);
        // For the h 30 example, 0.5×255 is 127.5, which Math.Round takes to the even 128, giving
        // (255, 128, 0).
        return new((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }
}

/// <summary>Omzetting van een SkiaSharp-kleur naar een GDI-kleur, om in winforms mee te tekenen.</summary>
public static class KleurHulp
{
    /// <summary>
    /// The SKColor's alpha is dropped and the result is always fully opaque.
    /// </summary>
    public static Drawing.Color NaarGdi(this SKColor k) => Drawing.Color.FromArgb(255, k.Red, k.Green, k.Blue);
}
