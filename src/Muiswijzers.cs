/*
 * The mouse pointer of each tool, drawn from the tool's icon in black with a white edge so it
 * shows on any image, 32 pixels at 96 dpi and larger in step with the screen. The selection,
 * gradient and precise ("fijn") pointers are a crosshair. Voor turns a drawing into a Cursor
 * through the .cur file format, which carries the hot spot, and keeps each one made.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Design;

/// <summary>De muiswijzers van de gereedschappen.</summary>
public static class Muiswijzers
{
    private static readonly Dictionary<(Gereedschap, int, bool), Cursor> Klaar = [];

    /// <summary>Het puntje van elk icoon op het raster van 20 bij 20; null is een kruisje.</summary>
    private static PointF? Punt(Gereedschap g) => g switch
    {
        Gereedschap.Verplaatsen => new(10, 10),
        Gereedschap.Lasso => new(6, 18),
        Gereedschap.Toverstaf => new(3, 17),
        Gereedschap.Bijsnijden => new(5, 15),
        Gereedschap.Hand => new(10, 12),
        Gereedschap.Zoomen => new(8, 8),
        Gereedschap.Pipet => new(4, 16),
        Gereedschap.Penseel => new(7.5f, 13.5f),
        Gereedschap.Gum => new(5, 15),
        Gereedschap.Emmer => new(16, 17),
        Gereedschap.Tekst => new(10, 10),
        _ => null,
    };

    /// <summary>De wijzer als beeld, met het punt waar hij wijst.</summary>
    public static Bitmap Teken(Gereedschap g, int dpi, bool fijn, out Point hot)
    {
        int n = 32 * dpi / 96;
        float k = n / 32f;
        var bmp = new Bitmap(n, n, PixelFormat.Format32bppArgb);
        using var gr = Graphics.FromImage(bmp);
        Stijl.Hoogkwaliteit(gr);
        gr.Clear(Color.Transparent);
        if (fijn || Punt(g) is not { } punt)
        {
            // Een kruisje met een open midden, zwart met een witte rand.
            float m = n / 2f;
            hot = new Point(n / 2, n / 2);
            foreach (var (kleur, dik) in new[] { (Color.White, 3.5f * k), (Color.Black, 1.5f * k) })
            {
                using var pen = new Pen(kleur, dik) { StartCap = LineCap.Square, EndCap = LineCap.Square };
                gr.DrawLine(pen, m, m - 10 * k, m, m - 3 * k); gr.DrawLine(pen, m, m + 3 * k, m, m + 10 * k);
                gr.DrawLine(pen, m - 10 * k, m, m - 3 * k, m); gr.DrawLine(pen, m + 3 * k, m, m + 10 * k, m);
            }
            return bmp;
        }
        // Het icoon beslaat 24 van de 32 pixels; de witte rand komt van het icoon, rondom één pixel verschoven.
        var vak = new RectangleF(4 * k, 4 * k, 24 * k, 24 * k);
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
                if (dx != 0 || dy != 0) Iconen.Teken(gr, g, new RectangleF(vak.X + dx * k, vak.Y + dy * k, vak.Width, vak.Height), Color.White);
        Iconen.Teken(gr, g, vak, Color.Black);
        hot = Point.Round(new PointF(vak.X + punt.X / 20 * vak.Width, vak.Y + punt.Y / 20 * vak.Height));
        return bmp;
    }

    /// <summary>De wijzer als Cursor, één keer gemaakt per gereedschap, dpi en soort.</summary>
    public static Cursor Voor(Gereedschap g, int dpi, bool fijn)
    {
        if (Klaar.TryGetValue((g, dpi, fijn), out var c)) return c;
        using var bmp = Teken(g, dpi, fijn, out var hot);
        return Klaar[(g, dpi, fijn)] = new Cursor(Cur(bmp, hot));
    }

    /// <summary>Een .cur-bestand: één beeld van 32 bits met een lege AND-laag en het punt als hotspot.</summary>
    private static MemoryStream Cur(Bitmap bmp, Point hot)
    {
        int n = bmp.Width, kleur = n * n * 4, and = (n + 31) / 32 * 4 * n;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((short)0); w.Write((short)2); w.Write((short)1);
        w.Write((byte)(n & 0xFF)); w.Write((byte)(n & 0xFF)); w.Write((byte)0); w.Write((byte)0);
        w.Write((short)hot.X); w.Write((short)hot.Y);
        w.Write(40 + kleur + and); w.Write(22);
        // BITMAPINFOHEADER: the height counts the colour and the AND rows together.
        w.Write(40); w.Write(n); w.Write(2 * n); w.Write((short)1); w.Write((short)32);
        w.Write(0); w.Write(kleur + and); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        for (int y = n - 1; y >= 0; y--)
            for (int x = 0; x < n; x++) { var p = bmp.GetPixel(x, y); w.Write(p.B); w.Write(p.G); w.Write(p.R); w.Write(p.A); }
        w.Write(new byte[and]);
        ms.Position = 0;
        return ms;
    }

    /// <summary>Tekent een wijzer zoals het scherm hem toont, voor het overzicht van alle wijzers.</summary>
    public static void ProefTeken(Graphics g, Cursor c, int x, int y) => c.Draw(g, new Rectangle(new Point(x, y), c.Size));
}
