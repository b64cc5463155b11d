/*
 * A plain label in the program's look, in the normal or the muted text colour.
 */
namespace Design;

/// <summary>Een stukje tekst, zoals de optiebalk het naast zijn regelaars zet.</summary>
public sealed class Tekstje : Label
{
    public Tekstje(string tekst, bool sub, float grootte)
    {
        Text = tekst;
        AutoSize = true;
        ForeColor = sub ? Stijl.Sub : Stijl.Tekst;
        BackColor = Stijl.Achter;
        Font = Stijl.Letter(grootte);
    }
}
