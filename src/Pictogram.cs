/*
 * Draws the application icon with SkiaSharp on a 64-unit grid scaled to any square size, and packs
 * nine sizes into a Windows .ico file through Magick.NET. At run time the icon is instead taken
 * from the running executable, falling back to the generic application icon.
 */
using Microsoft.Win32;
using SkiaSharp;
using Drawing = System.Drawing;
namespace Design;
public static class Pictogram
{
    public static SKBitmap Teken(int n)
    {
        SKBitmap bm = new(n, n, SKColorType.Bgra8888, SKAlphaType.Premul);
        bm.Erase(SKColors.Transparent);
        using var c = new SKCanvas(bm);
        // Example: n=16 gives s=0.25, so the rounded square spans 0.5 to 15.5 with a 3.5 corner
        // radius.
        float s = n / 64f;
        using (var paar = new SKPaint { Color = new SKColor(59, 130, 246), IsAntialias = true })
            c.DrawRoundRect(2 * s, 2 * s, 60 * s, 60 * s, 14 * s, 14 * s, paar);
        using (var paar = new SKPaint { Color = SKColors.White, IsAntialias = true })
        {
            c.DrawCircle(26 * s, 27 * s, 13 * s, paar);
            // The 1.5 floor keeps the outline visible at small sizes: n=16 would give 1.125.
            using var rand = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1.5f, 4.5f * s), StrokeJoin = SKStrokeJoin.Round };
            c.DrawRoundRect(new SKRect(28 * s, 29 * s, 50 * s, 51 * s), 3 * s, 3 * s, rand);
        }
        return bm;
    }
    public static void Schrijf(string pad)
    {
        using var stapel = new ImageMagick.MagickImageCollection();
        foreach (int n in new[] { 16, 20, 24, 32, 40, 48, 64, 128, 256 })
        {
            using SKBitmap b = Teken(n);
            using SKData p = b.Encode(SKEncodedImageFormat.Png, 100);
            var stuk = new ImageMagick.MagickImage(p.ToArray());
            if (n < 256)
                // het png erin kan een Vista-icontje zijn, en dat verklaart standaard geen 16x16
                stuk.Settings.SetDefine(ImageMagick.MagickFormat.Ico, "format", "bmp");
            stapel.Add(stuk);
        }
        stapel.Write(pad, ImageMagick.MagickFormat.Ico);
    }
    public static Drawing.Icon Maak()
    {
        // A null result or any exception falls back to the system application icon.
        try { return Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath) ?? Drawing.SystemIcons.Application; }
        catch { return Drawing.SystemIcons.Application; }
    }
}
