/*
 * A text field in the program's look: a rounded block in the Vulling colour around a borderless
 * TextBox, Invoer, which callers read, write and hook directly. Eenheid, when set, is drawn at the
 * right end. The block lays the box out on each layout pass, before the Layout event, so a caller
 * that handles Layout can place the box differently.
 */
namespace Design;

/// <summary>Een invoerveld: een afgerond vlak met een tekstvak erin en eventueel een eenheid erachter.</summary>
public sealed class Veld : Getekend
{
    public TextBox Invoer { get; } = new() { BorderStyle = BorderStyle.None, ForeColor = Stijl.Tekst };
    private string _eenheid = "";
    private Color _vulling = Stijl.Veld;


    public Veld(float grootte)
    {
        Invoer.BackColor = _vulling;
        Invoer.Font = Stijl.Letter(grootte);
        Invoer.GotFocus += (_, _) => Invalidate();
        Invoer.LostFocus += (_, _) => Invalidate();
        Controls.Add(Invoer);
        Cursor = Cursors.IBeam;
    }

    /// <summary>De eenheid achter de waarde, zoals "px".</summary>
    public string Eenheid { get => _eenheid; set { _eenheid = value; PerformLayout(); Invalidate(); } }

    /// <summary>De kleur van het vlak en van het tekstvak.</summary>
    public Color Vulling { get => _vulling; set { _vulling = value; Invoer.BackColor = value; Invalidate(); } }

    public override string Text { get => Invoer.Text; set => Invoer.Text = value; }

    protected override void OnClick(EventArgs e) { Invoer.Focus(); base.OnClick(e); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        int rechts = _eenheid == "" ? 0 : TextRenderer.MeasureText(_eenheid, Font, Size.Empty, TextFormatFlags.NoPadding).Width + D(4);
        Invoer.Bounds = new Rectangle(D(8), (Height - Invoer.PreferredHeight) / 2, Math.Max(1, Width - D(16) - rechts), Invoer.PreferredHeight);
        base.OnLayout(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        Stijl.Vlak(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 6 * S, _vulling,
            Invoer.Focused ? Stijl.Accent : MuisBoven ? Stijl.RandHover : Stijl.Rand);
        if (_eenheid != "")
            TextRenderer.DrawText(g, _eenheid, Font, new Rectangle(0, 0, Width - D(8), Height), Stijl.Sub,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
