/*
 * Holds the on/off switches and settings for a layer's shadow, outline, glow and colour overlay,
 * and turns the enabled ones into one merged SkiaSharp image filter. Uitloop estimates how many
 * pixels that filter can spread past the layer's content. Ingebakken draws a layer's bitmap
 * through the filter onto a new bitmap of the same size, at a given opacity.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Design;

/// Schaduw, lijn, gloed en bedekking onder een laag, elk met een eigen schakelaar.
public sealed record Effecten
{
    public bool SchaduwAan { get; init; }
    /// Kleur als argb; de dekking komt los ernaast.
    public uint SchaduwKleur { get; init; } = 0xFF000000;
    public float SchaduwDekking { get; init; } = 0.6f;
    public float SchaduwHoek { get; init; } = 120f;
    public float SchaduwAfstand { get; init; } = 8f;
    public float SchaduwGrootte { get; init; } = 12f;
    public bool LijnAan { get; init; }
    public uint LijnKleur { get; init; } = 0xFFFFFFFF;
    public float LijnGrootte { get; init; } = 3f;
    public bool GloedAan { get; init; }
    public uint GloedKleur { get; init; } = 0xFFFFF3B0;
    public float GloedDekking { get; init; } = 0.75f;
    public float GloedGrootte { get; init; } = 16f;
    public bool BedekkingAan { get; init; }
    public uint BedekkingKleur { get; init; } = 0xFFE53935;
    public float BedekkingDekking { get; init; } = 1f;

    public bool Iets => SchaduwAan || LijnAan || GloedAan || BedekkingAan;

    /// Hoeveel pixels het resultaat buiten de laaginhoud uitkomt.
    public int Uitloop
    {
        get
        {
            float uitloop = 0;
            // Each enabled effect proposes a reach, and the largest one wins. With the defaults,
            // the shadow gives 8 + 12 × 1.5 = 26, the glow 16 × 1.75 = 28 and the outline 3 + 1 =
            // 4. With all three on, the result is ceil(28) + 2 = 30.
            if (SchaduwAan) uitloop = Math.Max(uitloop, SchaduwAfstand + SchaduwGrootte * 1.5f);
            if (GloedAan) uitloop = Math.Max(uitloop, GloedGrootte * 1.75f);
            if (LijnAan) uitloop = Math.Max(uitloop, LijnGrootte + 1);
            return (int)Math.Ceiling(uitloop) + 2;
        }
    }

    /// <summary>
    /// The colour's own alpha is scaled by the clamped opacity. For example, 0xFF000000 at 0.6
    /// gives alpha round(0.6 × 255) = 153.
    /// </summary>
    static SKColor Kleur(uint argb, float dekking)
        => new SKColor(argb).WithAlpha((byte)Math.Round(Math.Clamp(dekking, 0, 1) * (argb >> 24)));

    /// Of het effect met dit nummer aanstaat.
    public bool Aan(int i) => i switch { 0 => SchaduwAan, 1 => LijnAan, 2 => GloedAan, _ => BedekkingAan };

    /// Het filter voor alle effecten die aanstaan, of null als er geen aanstaat.
    public SKImageFilter? Filter()
    {
        if (!Iets) return null;
        var stukken = new List<SKImageFilter>();

        if (SchaduwAan)
        {
            double hoek = SchaduwHoek * Math.PI / 180;
            // The angle is in degrees. At 120°, cos is -0.5, so dx = 4, and sin is about 0.866, so
            // dy ≈ 6.93, which moves the shadow right and down.
            float dx = (float)(-Math.Cos(hoek) * SchaduwAfstand), dy = (float)(Math.Sin(hoek) * SchaduwAfstand);
            // The 0.01 floor keeps a zero size from giving a zero sigma.
            float sigma = Math.Max(0.01f, SchaduwGrootte / 2);
            stukken.Add(SKImageFilter.CreateDropShadowOnly(dx, dy, sigma, sigma, Kleur(SchaduwKleur, SchaduwDekking)));
        }

        if (GloedAan)
        {
            float sigma = Math.Max(0.01f, GloedGrootte / 2);
            // The glow shape is widened by a sixth of its size before blurring; the default 16
            // widens it by about 2.67.
            using var breed = SKImageFilter.CreateDilate(GloedGrootte / 6, GloedGrootte / 6);
            stukken.Add(SKImageFilter.CreateDropShadowOnly(0, 0, sigma, sigma, Kleur(GloedKleur, GloedDekking), breed));
        }

        if (LijnAan && LijnGrootte > 0)
        {
            using var breed = SKImageFilter.CreateDilate(LijnGrootte, LijnGrootte);
            using var zacht = SKImageFilter.CreateBlur(0.6f, 0.6f, breed);
            // SrcIn keeps the widened, softened alpha and replaces the colour with LijnKleur,
            // which has no separate opacity.
            using var kleur = SKColorFilter.CreateBlendMode(new SKColor(LijnKleur), SKBlendMode.SrcIn);
            stukken.Add(SKImageFilter.CreateColorFilter(kleur, zacht));
        }

        // De laag zelf, eventueel onder een kleurbedekking die er niets buiten maakt.
        if (BedekkingAan)
        {
            // The overlay's strength comes from Kleur, so BedekkingDekking 0.5 tints halfway.
            using var bedekking = SKColorFilter.CreateBlendMode(Kleur(BedekkingKleur, BedekkingDekking), SKBlendMode.SrcATop);
            stukken.Add(SKImageFilter.CreateColorFilter(bedekking));
        }
        else
            stukken.Add(SKImageFilter.CreateOffset(0, 0));

        // Merge stacks its inputs in list order, so the layer itself lands on top of the shadow,
        // glow and outline.
        var samen = SKImageFilter.CreateMerge(stukken.ToArray());
        foreach (var stuk in stukken) stuk?.Dispose();
        return samen;
    }

    /// De laag met de effecten erin gebakken, zo groot als de laag.
    public static SKBitmap Ingebakken(Laag l, float dekking = 1f)
    {
        // The canvas is only as large as the layer, so effects reaching past its edges are cut off
        // here.
        var tekening = Document.NieuwBeeld(l.Beeld.Width, l.Beeld.Height);
        using var canvas = new SKCanvas(tekening);
        // This is null when the layer has no Effecten or none are on; the bitmap is then drawn
        // plainly.
        using var filter = l.Effecten?.Filter();
        // The paint's alpha sets the opacity of the whole filtered drawing; 0.5 gives round(127.5)
        // = 128.
        using var paint = new SKPaint
        {
            ImageFilter = filter,
            Color = SKColors.White.WithAlpha((byte)Math.Round(dekking * 255))
        };
        canvas.DrawBitmap(l.Beeld, 0, 0, paint);
        return tekening;
    }
}
