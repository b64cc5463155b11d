/*
 * Draws each tool's icon as lines and shapes on a 20 by 20 grid, scaled to the box it is given,
 * in one colour. The tool bar and the mouse pointers use the same drawings.
 */
using System.Drawing.Drawing2D;

namespace Design;

/// <summary>De iconen van de gereedschappen, met de hand getekend.</summary>
public static class Iconen
{
    public static void Teken(Graphics g, Gereedschap gereedschap, RectangleF vak, Color kleur)
    {
        var staat = g.Save();
        g.TranslateTransform(vak.X, vak.Y);
        g.ScaleTransform(vak.Width / 20f, vak.Height / 20f);
        using var pen = new Pen(kleur, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var vul = new SolidBrush(kleur);
        switch (gereedschap)
        {
            case Gereedschap.Verplaatsen:
                g.DrawLine(pen, 10, 2, 10, 18); g.DrawLine(pen, 2, 10, 18, 10);
                foreach (var (x, y, dx, dy) in new[] { (10f, 2f, 0f, 1f), (10f, 18f, 0f, -1f), (2f, 10f, 1f, 0f), (18f, 10f, -1f, 0f) })
                    g.DrawLines(pen, new[] { new PointF(x + 3 * dx - 3 * dy, y + 3 * dy - 3 * dx), new PointF(x, y), new PointF(x + 3 * dx + 3 * dy, y + 3 * dy + 3 * dx) });
                break;
            case Gereedschap.Rechthoek:
                pen.DashStyle = DashStyle.Dash;
                g.DrawRectangle(pen, 3, 4, 14, 12);
                break;
            case Gereedschap.Ovaal:
                pen.DashStyle = DashStyle.Dash;
                g.DrawEllipse(pen, 2.5f, 4, 15, 12);
                break;
            case Gereedschap.Lasso:
                g.DrawEllipse(pen, 3, 3, 14, 9);
                g.DrawBezier(pen, 7, 11.5f, 5, 14, 8, 15, 6, 18);
                break;
            case Gereedschap.Toverstaf:
                g.DrawLine(pen, 3, 17, 12, 8);
                g.DrawLine(pen, 15, 2, 15, 6); g.DrawLine(pen, 13, 4, 17, 4);
                g.DrawLine(pen, 17.5f, 8.5f, 18.5f, 9.5f); g.DrawLine(pen, 10, 2.5f, 11, 3.5f);
                break;
            case Gereedschap.Bijsnijden:
                g.DrawLines(pen, new PointF[] { new(5, 1.5f), new(5, 15), new(18.5f, 15) });
                g.DrawLines(pen, new PointF[] { new(1.5f, 5), new(15, 5), new(15, 18.5f) });
                break;
            case Gereedschap.Hand:
                g.DrawPath(pen, Stijl.Rond(new RectangleF(4, 9, 12, 9), 4));
                foreach (var x in new[] { 5.5f, 8.5f, 11.5f, 14.5f }) g.DrawLine(pen, x, x is 8.5f or 11.5f ? 3 : 5, x, 10);
                break;
            case Gereedschap.Zoomen:
                g.DrawEllipse(pen, 3, 3, 10, 10);
                pen.Width = 2.2f;
                g.DrawLine(pen, 12, 12, 17, 17);
                break;
            case Gereedschap.Pipet:
                pen.Width = 2.2f;
                g.DrawLine(pen, 4, 16, 12, 8);
                g.FillEllipse(vul, 11, 3, 6, 6);
                break;
            case Gereedschap.Penseel:
                g.DrawLine(pen, 17, 3, 10, 10);
                g.FillEllipse(vul, 4, 10, 7, 7);
                break;
            case Gereedschap.Gum:
                g.DrawPolygon(pen, new PointF[] { new(3, 13), new(11, 5), new(17, 11), new(11, 17), new(7, 17) });
                g.DrawLine(pen, 7, 9, 13, 15);
                break;
            case Gereedschap.Emmer:
                g.DrawPolygon(pen, new PointF[] { new(3, 9), new(9, 3), new(15, 9), new(9, 15) });
                g.FillEllipse(vul, 14.5f, 12, 3.5f, 5);
                break;
            case Gereedschap.Verloop:
                using (var verloop = new LinearGradientBrush(new PointF(3, 0), new PointF(17, 0), kleur, Color.FromArgb(0, kleur)))
                    g.FillRectangle(verloop, 3, 4, 14, 12);
                g.DrawRectangle(pen, 3, 4, 14, 12);
                break;
            case Gereedschap.Tekst:
                g.DrawLine(pen, 4, 4, 16, 4); g.DrawLine(pen, 10, 4, 10, 17);
                break;
        }
        g.Restore(staat);
    }
}
