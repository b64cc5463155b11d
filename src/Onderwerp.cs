/*
 * Builds an opacity mask for an image's main subject with a local ONNX model. A single inference
 * session is loaded on first use, kept in a static field under a lock, run under that lock, and
 * reused until Sluit disposes it; the next call after that loads it again. Masker puts the image
 * on white, scales it to the model's fixed square size and normalises it into a planar tensor. It
 * then turns the model's square output into 0–255 opacity and scales that back to the image size.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace Design;

/// <summary>
/// Haalt het onderwerp uit een afbeelding: de persoon, het dier of het ding dat het beeld draagt, met
/// een masker dat het onderwerp van de achtergrond scheidt.
/// </summary>
public static class Onderwerp
{
    /// <summary>Het vaste formaat van dit model.</summary>
    private const int Maat = 1024;

    private static readonly object Slot = new();
    private static InferenceSession? _sessie;

    private static InferenceSession Sessie()
    {
        lock (Slot)
        {
            if (_sessie is not null) return _sessie;
            var pad = Aanvullingen.Pad(Aanvullingen.Onderwerp);
            // When the add-on is missing this throws and _sessie stays null, so a later call tries
            // again.
            if (!Aanvullingen.Geinstalleerd(Aanvullingen.Onderwerp))
                throw new FileNotFoundException(
                    "De aanvulling Onderwerp selecteren is niet geïnstalleerd.");
            var opties = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount - 1)
            };
            return _sessie = new InferenceSession(pad, opties);
        }
    }

    public static void Sluit()
    {
        lock (Slot) { _sessie?.Dispose(); _sessie = null; }
    }

    /// <summary>
    /// Een masker voor het onderwerp, even groot als de invoer.
    /// </summary>
    public static unsafe SKBitmap Masker(SKBitmap beeld)
    {
        // Op een doorzichtige achtergrond ziet het model niet veel, dus eerst op wit, zonder de afbeelding
        // te verkleinen.
        using var wit = new SKBitmap(beeld.Width, beeld.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var c = new SKCanvas(wit)) { c.Clear(SKColors.White); c.DrawBitmap(beeld, 0, 0); }

        using var klein = Filters.Schalen(wit, Maat, Maat)!;
        float[] gemiddelde = [0.485f, 0.456f, 0.406f], standaard = [0.229f, 0.224f, 0.225f];
        // Planar layout: all red values first, then green from offset n, then blue from 2n.
        var tensor = new DenseTensor<float>([1, 3, Maat, Maat]);
        var buf = tensor.Buffer.Span;
        var p = (byte*)klein.GetPixels();
        const int n = Maat * Maat;
        for (var i = 0; i < n; i++)
        {
            var px = p + i * 4;
            // Bytes are read in the order blue, green, red, alpha, so px[2] is red. Each channel
            // is scaled to 0–1 and then normalised: red 255 gives (1 − 0.485) / 0.229 ≈ 2.25.
            buf[i] = (px[2] / 255f - gemiddelde[0]) / standaard[0];
            buf[n + i] = (px[1] / 255f - gemiddelde[1]) / standaard[1];
            buf[2 * n + i] = (px[0] / 255f - gemiddelde[2]) / standaard[2];
        }

        // De laatste uitvoer op volle maat is ruw; de sigmoïde maakt er een dekking tussen 0 en 1 van.
        // The session is fetched and run under the lock, so Sluit waits until the run is done.
        IDisposableReadOnlyCollection<DisposableNamedOnnxValue> resultaten;
        lock (Slot)
        {
            var sessie = Sessie();
            var invoer = sessie.InputMetadata.Keys.First();
            resultaten = sessie.Run([NamedOnnxValue.CreateFromTensor(invoer, tensor)]);
        }
        using var uitvoer = resultaten;
        // Takes the last output whose shape is [_, _, Maat, Maat].
        var stof = uitvoer.Select(u => u.AsTensor<float>())
            .Last(x => x.Dimensions.Length == 4 && x.Dimensions[2] == Maat && x.Dimensions[3] == Maat);
        using var zacht = new SKBitmap(new SKImageInfo(Maat, Maat, SKColorType.Alpha8, SKAlphaType.Premul));
        var zp = (byte*)zacht.GetPixels();
        var rij = zacht.RowBytes;
        var dicht = stof as DenseTensor<float>;
        for (var y = 0; y < Maat; y++)
            for (var x = 0; x < Maat; x++)
            {
                // A dense tensor is read straight from its buffer; any other tensor goes through
                // the indexer on its first plane.
                var v = dicht is not null ? dicht.Buffer.Span[y * Maat + x] : stof[0, 0, y, x];
                // For example, v = 0 gives 0.5, stored as 128, and v = 2 gives about 0.88, stored
                // as 225.
                var waarde = 1f / (1f + (float)Math.Exp(-v));
                // Rows are addressed with RowBytes because a row can be longer than Maat bytes.
                zp[y * rij + x] = (byte)Math.Clamp((int)Math.Round(waarde * 255), 0, 255);
            }
        // Terug naar de maat van het origineel.
        return Filters.SchaalMasker(zacht, beeld.Width, beeld.Height);
    }
}
