/*
 * Lets the user pick a web format, quality and size for a picture and shows the encoded result
 * with its file size before saving. Each edit to width, height, format or quality restarts a 250
 * ms timer; when it fires, Bereken scales, encodes and decodes the source on a background task and
 * hands the decoded image to Voorbeeldvak, which shows the source instead while the mouse is held
 * down. A counter numbers each run so only the newest updates the dialog, and Controleer finishes
 * only once a run has produced bytes for the current choices, storing them for next time.
 */
using SkiaSharp;

namespace Design;

/// <summary>Opslaan voor het web: het formaat (ook AVIF), de kwaliteit, de maat, en een voorbeeld van
/// het resultaat met de bestandsgrootte. Het resultaat wordt op de achtergrond berekend, kort na de
/// laatste wijziging; een resultaat dat inmiddels verouderd is, wordt weggegooid.</summary>
public sealed class WebDialoog : Dialoog
{
    private readonly SKBitmap _bron;
    /// <summary>
    /// The size in bytes of the picture as it was, used for the "% smaller" note; a value of 0 or
    /// less turns that note off.
    /// </summary>
    private readonly long _was;
    private readonly Instellingen _inst;
    private readonly Keuzelijst _formaat;
    private readonly Schuif _kwaliteit;
    private readonly System.Windows.Forms.TextBox _b, _h;
    private readonly Vinkje _ware;
    private readonly System.Windows.Forms.Label _info;
    private readonly Voorbeeldvak _vak;
    private int _teller;                       // nummert de berekeningen; alleen de laatste telt mee
    private bool _bezig;

    /// <summary>De gecodeerde bytes voor de huidige keuzes; null tot die berekend zijn.</summary>
    public byte[]? Resultaat { get; private set; }
    /// <summary>De gekozen extensie, met de punt.</summary>
    public string Ext => Formaten[_formaat.Index].Uit;

    /// <summary>De aangeboden formaten, met hun extensie.</summary>
    public static readonly (string Naam, string Uit)[] Formaten =
        [("JPEG", ".jpg"), ("WebP", ".webp"), ("AVIF", ".avif"), ("PNG", ".png")];

    public WebDialoog(SKBitmap bron, long origineleGrootte, Instellingen inst) : base("Opslaan voor web")
    {
        _bron = bron;
        _was = origineleGrootte;
        _inst = inst;
        BreedLogisch = 720;   // een beetje meer werkveld voor het voorbeeld
        Ok.Text = "Opslaan...";

        _vak = new Voorbeeldvak
        {
            Size = new System.Drawing.Size(Breed, D(400)),
            Margin = new System.Windows.Forms.Padding(0, 0, 0, D(16)),
        };
        Rooster.Controls.Add(_vak);
        _vak.Origineel = bron;

        // Formaat en kwaliteit naast elkaar; de kwaliteit verdwijnt bij PNG.
        int fb = D(200), hr = D(24);
        var kop = new System.Windows.Forms.Panel { Size = new System.Drawing.Size(Breed, D(22)), BackColor = Stijl.Achter, Margin = System.Windows.Forms.Padding.Empty };
        kop.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Formaat", AutoSize = true, ForeColor = Stijl.Sub, Font = Stijl.Letter(9),
            Location = System.Drawing.Point.Empty,
        });
        var kwKop = new System.Windows.Forms.Label
        {
            Text = "Kwaliteit", AutoSize = true, ForeColor = Stijl.Sub, Font = Stijl.Letter(9),
            Location = new System.Drawing.Point(fb + hr, 0),
        };
        kop.Controls.Add(kwKop);
        var rij = new System.Windows.Forms.Panel { Size = new System.Drawing.Size(Breed, D(36)), BackColor = Stijl.Achter, Margin = new System.Windows.Forms.Padding(0, 0, 0, D(16)) };
        _formaat = new Keuzelijst { Bounds = new System.Drawing.Rectangle(0, 0, fb, D(36)) };
        foreach (var f in Formaten) _formaat.Opties.Add(f.Naam);
        // An unknown or missing last format makes FindIndex return -1, which Math.Max turns into
        // 0, JPEG. The index must be set before the next line, because Ext reads it to pick the
        // stored quality.
        _formaat.Index = Math.Max(0, Array.FindIndex(Formaten, f => f.Uit == (inst.LaatsteWebFormaat ?? ".webp")));
        _kwaliteit = new Schuif { Min = 1, Max = 100, GetalBreedte = 64, Bounds = new System.Drawing.Rectangle(fb + hr, 0, Breed - fb - hr, D(36)), Waarde = inst.KwaliteitVoor(Ext) };
        rij.Controls.Add(_formaat);
        rij.Controls.Add(_kwaliteit);
        Rooster.Controls.Add(kop);
        Rooster.Controls.Add(rij);

        int bb = bron.Width, bh = bron.Height;
        // A remembered width is used only when it is smaller than the source, and the height
        // follows the source's aspect ratio: a 4000 x 3000 source with a last width of 1200 gives
        // 1200 x 900.
        if (inst.LaatsteWebBreedte is { } bw && bw > 0 && bw < bron.Width)
        {
            bb = bw;
            bh = Math.Max(1, (int)Math.Round(bron.Height * (double)bw / bron.Width));
        }
        (_b, _h) = Paar("Breedte", bb.ToString(), "Hoogte", bh.ToString(), "px");
        _ware = Vink("Voorbeeld op ware grootte (100%)", false);
        _info = Kop("", 8);
        _info.ForeColor = Stijl.Tekst;
        _info.Font = Stijl.Letter(10);
        Rooster.Controls.Add(_info);
        Tekst("Houd de muis op het voorbeeld ingedrukt om het origineel te zien. EXIF- en GPS-gegevens gaan niet mee.", true);

        // Na elke wijziging wordt opnieuw berekend, na een korte pauze, zodat niet elke
        // getypte letter een eigen berekening start.
        var wacht = new System.Windows.Forms.Timer { Interval = 250 };
        // koppel stops the width and height handlers from feeding each other: writing _h.Text in
        // the width handler fires the height handler, which sees koppel set and returns at once.
        bool koppel = false;
        _b.TextChanged += (_, _) =>
        {
            if (koppel) return;
            koppel = true;
            // The height is recomputed only when Dialoog.Getal accepts the width text with the
            // bounds 1 and the source width; otherwise the height stays as it is, and Maat falls
            // back to the source size for a field it cannot read.
            if (Dialoog.Getal(_b, out int bnw, 1, bron.Width))
                _h.Text = Math.Max(1, (int)Math.Round(bron.Height * (double)bnw / bron.Width)).ToString();
            koppel = false;
            Later();
        };
        _h.TextChanged += (_, _) =>
        {
            if (koppel) return;
            koppel = true;
            if (Dialoog.Getal(_h, out int hnw, 1, bron.Height))
                _b.Text = Math.Max(1, (int)Math.Round(bron.Width * (double)hnw / bron.Height)).ToString();
            koppel = false;
            Later();
        };
        // Switching format loads that format's stored quality and hides the quality slider and its
        // heading for PNG.
        _formaat.Veranderd += () => { _kwaliteit.Waarde = inst.KwaliteitVoor(Ext); _kwaliteit.Visible = kwKop.Visible = Ext != ".png"; Later(); };
        _kwaliteit.Visible = kwKop.Visible = Ext != ".png";
        _kwaliteit.Veranderd += Later;
        _ware.Veranderd += () => { _vak.Ware = _ware.Aan; _vak.Invalidate(); };
        // The timer stops itself before computing, so it fires once for each pause of 250 ms after
        // the last edit, and a burst of keystrokes leads to one calculation.
        wacht.Tick += (_, _) => { wacht.Stop(); Bereken(); };
        // The first run starts as soon as the dialog is shown, without waiting for the timer.
        Shown += (_, _) => Bereken();
        FormClosed += (_, _) => _vak.Opruimen();
        // Bytes made for the earlier choices no longer count once a choice changes.
        void Later() { wacht.Stop(); wacht.Start(); Resultaat = null; }
    }

    /// <summary>De gekozen maat, begrensd op het bronformaat.</summary>
    private (int w, int h) Maat()
        => (Getal(_b, out int w, 1, _bron.Width) ? w : _bron.Width, Getal(_h, out int h, 1, _bron.Height) ? h : _bron.Height);

    /// <summary>Berekent het resultaat en zet het in het voorbeeld. Is er inmiddels alweer iets veranderd
    /// (het nummer klopt niet meer), dan wordt dit resultaat weggegooid.</summary>
    private async void Bereken()
    {
        // The size, extension and quality are read here on the UI thread and captured, because the
        // background task must not touch the controls.
        int mijn = ++_teller;
        var (w, h) = Maat();
        string ext = Ext;
        int kw = _kwaliteit.Geheel;
        _info.Text = "Wordt berekend...";
        _bezig = true;
        Ok.Enabled = false;
        try
        {
            byte[] bytes;
            SkiaSharp.SKBitmap voorbeeld;
            (bytes, voorbeeld) = await Task.Run(() =>
            {
                // When no resizing is needed the source is copied, so the using disposes the copy
                // and never _bron itself.
                using var passend = w == _bron.Width && h == _bron.Height
                    ? _bron.Copy() : Filters.Schalen(_bron, w, h);
                var uitvoer = Bestanden.Codeer(passend, ext, kw);
                // The encoded bytes are decoded again so the preview shows what the chosen format
                // and quality really produce, artefacts included.
                return (uitvoer, Bestanden.Decode(uitvoer));
            });
            // A stale run disposes its decoded image and leaves _info, Resultaat and the OK button
            // to the newer run.
            if (mijn != _teller || IsDisposed) { voorbeeld?.Dispose(); return; }   // alweer veranderd
            Resultaat = bytes;
            _vak.Zet(voorbeeld);
            // Example: with 200,000 bytes before and 50,000 now, the note reads 100 - 25 = 75%
            // smaller; when the new file is as large or larger, the next line replaces the note.
            string twee = _was > 0 ? $"  (was {ExportDialoog.Bytes(_was)}, {Math.Round(100.0 - bytes.Length * 100.0 / _was)}% kleiner)" : "";
            if (_was > 0 && bytes.Length >= _was) twee = "  (was " + ExportDialoog.Bytes(_was) + ", dit is groter)";
            _info.Text = $"{w} x {h} px, {ExportDialoog.Bytes(bytes.Length)}{twee}";
        }
        catch (Exception e)
        {
            if (mijn == _teller) _info.Text = "Lukt niet: " + e.Message;
        }
        finally
        {
            // Only the newest run clears the busy state, so an older run that finishes late cannot
            // enable OK while a newer one is still computing.
            if (mijn == _teller) { _bezig = false; Ok.Enabled = true; }
        }
    }

    protected override bool Controleer()
    {
        // Finishing is refused while a run is computing or before a run has produced bytes for the
        // current choices.
        if (_bezig || Resultaat is null) return false;
        _inst.Kwaliteit[Ext] = _kwaliteit.Geheel;
        _inst.LaatsteWebFormaat = Ext;
        // A width is remembered only when it shrinks the picture, and a full-size save stores
        // null; the constructor likewise uses a stored width only below the source width.
        _inst.LaatsteWebBreedte = Maat().w < _bron.Width ? Maat().w : null;
        return true;
    }

    /// <summary>Een voorbeeldvak: het resultaat getekend, het origineel zolang de muis ingedrukt is.
    /// Beide worden als GDI+-bitmap bewaard.</summary>
    private sealed class Voorbeeldvak : Getekend
    {
        private System.Drawing.Bitmap? _resultaat, _origineel;
        private bool _neer;
        /// <summary>
        /// Disposes the GDI+ bitmap held in doel, then replaces it with a conversion of b, or with
        /// null when b is null.
        /// </summary>
        private void Naar(SKBitmap? b, ref System.Drawing.Bitmap? doel)
        {
            doel?.Dispose();
            doel = b is null ? null : NaarGdi(b);
        }
        /// <summary>Het origineel, voor de vergelijking met het resultaat.</summary>
        public SKBitmap? Origineel { set => Naar(value, ref _origineel); }
        /// <summary>Zet het resultaat in het vak; `b` wordt daarna opgeruimd.</summary>
        public void Zet(SKBitmap? b) { Naar(b, ref _resultaat); b?.Dispose(); Invalidate(); }
        /// <summary>Opruiming bij het sluiten.</summary>
        public void Opruimen()
        {
            _resultaat?.Dispose();
            _origineel?.Dispose();
        }
        public bool Ware;

        /// <summary>Zet een SKBitmap om naar een GDI+-bitmap met voorvermenigvuldigde BGRA-pixels
        /// (PixelFormat.Format32bppPArgb).</summary>
        private static System.Drawing.Bitmap NaarGdi(SKBitmap b)
        {
            // The GDI+ format and the SkiaSharp read-back format are both premultiplied BGRA, so
            // ReadPixels copies the pixels straight into the locked buffer, row by row at the GDI+
            // stride.
            var uit = new System.Drawing.Bitmap(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var data = uit.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using var pix = b.PeekPixels();
            pix.ReadPixels(new SKImageInfo(b.Width, b.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
                data.Scan0, data.Stride);
            uit.UnlockBits(data);
            return uit;
        }
        public Voorbeeldvak()
        {
            Cursor = System.Windows.Forms.Cursors.Hand;
            BackColor = Stijl.Plakbord;
        }
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) { _neer = true; Invalidate(); }
        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e) { _neer = false; Invalidate(); }
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Stijl.Plakbord);
            var toon = _neer ? _origineel : _resultaat;
            if (toon is null || _origineel is null) return;

            // Op ware grootte gecentreerd; anders passend verkleind, nooit vergroot.
            int iw = _resultaat?.Width ?? _origineel.Width, ih = _resultaat?.Height ?? _origineel.Height;
            // The image size comes from the result and falls back to the original, so the original
            // is drawn in the result's rectangle and both are compared at the same size on screen.
            System.Drawing.RectangleF rij;
            if (Ware) rij = new((Width - iw) / 2f, (Height - ih) / 2f, iw, ih);
            else
            {
                // The scale fits the image inside the box minus a margin and is capped at 1, so
                // small results are not enlarged; at 100% the image may be larger than the box and
                // is cut off at the control's edges.
                float s = Math.Min(Math.Min((Width - D(16)) / (float)iw, (Height - D(16)) / (float)ih), 1);
                rij = new((Width - iw * s) / 2f, (Height - ih * s) / 2f, iw * s, ih * s);
            }
            // The checkerboard covers only the part of the image rectangle inside the control, so
            // a large image at 100% fills no squares off-screen.
            var zichtbaar = System.Drawing.RectangleF.Intersect(rij, new(0, 0, Width, Height));
            int hk = D(8);
            using (var wit = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                g.FillRectangle(wit, zichtbaar);
            // Squares whose column index plus row index is even are grey and the rest stay white;
            // the last row and column are cut to the remaining space.
            using (var grijs = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(212, 212, 212)))
                for (float y = zichtbaar.Top; y < zichtbaar.Bottom; y += hk)
                    for (float x = zichtbaar.Left; x < zichtbaar.Right; x += hk)
                        if ((((int)((x - zichtbaar.Left) / hk) + (int)((y - zichtbaar.Top) / hk)) & 1) == 0)
                            g.FillRectangle(grijs, x, y, Math.Min(hk, zichtbaar.Right - x), Math.Min(hk, zichtbaar.Bottom - y));
            // Nearest neighbour at 100% keeps each pixel sharp so compression artefacts stay
            // visible, while bicubic smooths the scaled-down view.
            g.InterpolationMode = Ware
                ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(toon, rij);

            string label = _neer ? "Origineel" : "Resultaat";
            var maat = System.Windows.Forms.TextRenderer.MeasureText(label, Font);
            // The label sits near the bottom left of the visible image but stays at least a margin
            // inside the control.
            float lx = Math.Max(D(10), zichtbaar.Left + D(10));
            float ly = Math.Min(Height - D(10), zichtbaar.Bottom - D(10)) - maat.Height - D(8);
            var plaat = new System.Drawing.RectangleF(lx, ly, maat.Width + D(16), maat.Height + D(8));
            Stijl.Vlak(g, plaat, 4 * S, System.Drawing.Color.FromArgb(220, Stijl.Achter), Stijl.Rand);
            System.Windows.Forms.TextRenderer.DrawText(g, label, Font, System.Drawing.Rectangle.Round(plaat), Stijl.Tekst,
                System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
        }
    }
}
