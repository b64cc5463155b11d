/*
 * Draws a rounded, opaque swatch of a settable colour and repaints whenever that colour is set;
 * clicks are left to the code that places it.
 */
namespace Design;

/// <summary>
/// Een kleur als vlak, net als het voorgrondkleurvak in de werkbalk. Klikken enkel
/// afhandelen by de aanroeper — de kiezer verschilt per gebruik.
/// </summary>
public sealed class Kleurvak : Getekend
{
    private SkiaSharp.SKColor _k;
    public SkiaSharp.SKColor Kleur { get => _k; set { _k = value; Invalidate(); } }

    public Kleurvak() => Cursor = Cursors.Hand;

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing with the parent's background lets the rounded corners blend into the
        // surrounding panel.
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        // The half-pixel inset keeps the one-pixel border inside the control, and the colour is
        // drawn opaque whatever its stored alpha.
        Stijl.Vlak(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 6 * S,
                   KleurHulp.NaarGdi(_k.WithAlpha(255)), Stijl.RandHover);
    }
}
