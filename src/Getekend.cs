/*
 * Base of the controls that paint themselves: double-buffered, repainted on resize, and keeping
 * whether the pointer is over the control or pressed on it. S and D scale logical pixels to the
 * screen, for this control and any control nested inside it.
 */
namespace Design;

/// <summary>Een zelf getekend besturingselement in de stijl van het programma.</summary>
public class Getekend : Control
{
    /// <summary>De muis staat erboven, of is erop ingedrukt.</summary>
    protected bool MuisBoven, MuisNeer;

    public Getekend()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Stijl.Achter;
        ForeColor = Stijl.Tekst;
        Font = Stijl.Letter(9.75f);
    }

    protected float S => Stijl.S;
    protected int D(int v) => Stijl.D(v);

    protected override void OnMouseEnter(EventArgs e) { MuisBoven = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { MuisBoven = MuisNeer = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { MuisNeer = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { MuisNeer = false; Invalidate(); base.OnMouseUp(e); }
}
