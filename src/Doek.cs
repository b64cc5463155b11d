/*
 * The canvas: shows the active Document zoomed and panned, and runs the Werkbank's tool on it.
 * Screen points map to image points as (p - (_x, _y)) / _zoom. Every paint renders through
 * SkiaSharp into one GDI bitmap of the control's size: the backdrop, a checkerboard under the
 * image, the composite with its preview, the selection outline, and the frame of a crop, a
 * selection being drawn or a free transform. Pixel tools work through the Document's own API:
 * Stap before a change so undo finds it, a preview while dragging, and the real edit on release.
 */
using System.Drawing.Imaging;
using SkiaSharp;

namespace Design;

/// <summary>Het doek: het beeld in het venster, en het gereedschap dat erop werkt.</summary>
public sealed class Doek : Control
{
    /// <summary>
    /// Zoom levels used by ZoomStap; ZetZoom clamps any zoom to the first and last entry, so the
    /// view stays between 1/32 and 32. From zoom 1, one step in gives 1.5 and one step out gives
    /// 2/3.
    /// </summary>
    private static readonly float[] Stappen = [1 / 32f, 1 / 24f, 1 / 16f, 1 / 12f, 1 / 8f, 1 / 6f, 1 / 4f, 1 / 3f, 1 / 2f, 2 / 3f, 1, 1.5f, 2, 3, 4, 6, 8, 12, 16, 24, 32];

    private readonly Werkbank _wb;
    /// <summary>
    /// The shown document; the setter keeps its Veranderd event wired to Invalidate so edits
    /// repaint the canvas.
    /// </summary>
    private Document? _doc;
    /// <summary>
    /// A screen point is image point * _zoom + (_x, _y), so _x and _y are where the image's
    /// top-left corner sits on the control.
    /// </summary>
    private float _zoom = 1, _x, _y;
    /// <summary>
    /// Reused between paints and rebuilt only when the control's size changes.
    /// </summary>
    private Bitmap? _scherm;

    // De lopende sleep: het gereedschap, waar hij begon en waar de muis nu is (beeldcoördinaten).
    private Gereedschap? _sleep;
    /// <summary>
    /// _van is where the drag began and _nu the latest pointer point, both in image coordinates;
    /// _vorigPunt is the end of the last brush stroke, valid only once _heeftVorig is set.
    /// </summary>
    private SKPoint _van, _nu, _vorigPunt;
    /// <summary>
    /// Screen position of the last hand-tool move, updated on every move so panning adds only the
    /// newest step.
    /// </summary>
    private Point _schermVan;
    private bool _heeftVorig;
    /// <summary>
    /// The selection or brush path being drawn, the stroke bitmap it is rendered into, and the
    /// layer the drag works on.
    /// </summary>
    private SKPath? _pad;
    private SKBitmap? _streek;
    private Laag? _laag;
    /// <summary>
    /// The selection combination, taken once at mouse down so changing Shift or Alt mid-drag does
    /// not change it.
    /// </summary>
    private Document.Combinatie _hoe;
    /// <summary>
    /// The crop frame in image coordinates; it may have negative width or height until it is
    /// standardized.
    /// </summary>
    private SKRect? _kader;
    /// <summary>
    /// The pointer in image coordinates, or null once it leaves the control; used for the brush
    /// outline.
    /// </summary>
    private SKPoint? _muis;

    // Vrij transformeren: de laag, zijn hele inhoud en de matrix van de inhoud naar het doek.
    private Laag? _transLaag;
    /// <summary>
    /// A bitmap owned by the transform and disposed in StopTransformatie, drawn at _transOorsprong
    /// in canvas coordinates.
    /// </summary>
    private SKBitmap? _transBeeld;
    private SKPointI _transOorsprong;
    /// <summary>
    /// _trans is the current matrix; _transBegin holds it at the start of a drag, so each move
    /// rebuilds the matrix from there instead of stacking small changes.
    /// </summary>
    private SKMatrix _trans = SKMatrix.Identity, _transBegin;
    /// <summary>
    /// -1 means no handle is held.
    /// </summary>
    private int _transGreep = -1; // 0..3 een hoek, 4 verplaatsen, 5 draaien

    /// <summary>
    /// Raised by ZetZoom, Midden and the Beeld setter; panning by hand or wheel does not raise it.
    /// </summary>
    public event Action? ZoomVeranderd;
    /// <summary>
    /// Carries the pointer in image coordinates, or null when there is no document or the pointer
    /// has left.
    /// </summary>
    public event Action<SKPoint?>? Positie;
    public event Action<string>? Melding;
    /// <summary>
    /// Raised with the clicked image point when the text tool is used.
    /// </summary>
    public event Action<SKPoint>? TekstGevraagd;
    /// <summary>Zolang een tekst bewerkt wordt: slepen verschuift die tekst met zoveel beeldpixels.</summary>
    public Action<SKPoint>? TekstSleep { get; set; }

    public Doek(Werkbank wb)
    {
        _wb = wb;
        // With Opaque and AllPaintingInWmPaint no background is erased first; OnPaint must cover
        // every pixel, which Teken does by clearing to the backdrop.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        // If the Werkbank's Transformeren flag is off while a transform is still running, the
        // transform ends without being applied; the cursor is refreshed because the tool may have
        // changed.
        _wb.Veranderd += () => { if (!_wb.Transformeren && _transLaag != null) StopTransformatie(); ZetWijzer(); Invalidate(); };
        ZetWijzer();
    }

    public Document? Document
    {
        get => _doc;
        set
        {
            // Setting the same document again does nothing, so a running transform survives it.
            if (_doc == value) return;
            // A running transform and a crop frame belong to the old document, so both are
            // discarded.
            TransformatieAnnuleren();
            _kader = null;
            // Unsubscribe so the old document no longer repaints this canvas.
            if (_doc != null) _doc.Veranderd -= Invalidate;
            _doc = value;
            if (_doc != null) _doc.Veranderd += Invalidate;
            Invalidate();
        }
    }

    public float Zoom => _zoom;

    /// <summary>De weergave: zoom en verschuiving, om per document te bewaren.</summary>
    public (float, float, float) Beeld
    {
        get => (_zoom, _x, _y);
        // Restores a saved view as given, without clamping the zoom.
        set { (_zoom, _x, _y) = value; Invalidate(); ZoomVeranderd?.Invoke(); }
    }

    private bool _spatie;
    /// <summary>Spatie ingedrukt: het doek schuift zoals met de hand.</summary>
    public bool Spatie { get => _spatie; set { if (_spatie == value) return; _spatie = value; ZetWijzer(); } }

    /// <summary>
    /// Example at zoom 2 with _x = 100: screen x 140 maps to image x (140 - 100) / 2 = 20;
    /// NaarScherm maps 20 back to 140.
    /// </summary>
    private SKPoint NaarBeeld(Point p) => new((p.X - _x) / _zoom, (p.Y - _y) / _zoom);
    private PointF NaarScherm(SKPoint p) => new(p.X * _zoom + _x, p.Y * _zoom + _y);

    private void ZetZoom(float zoom, PointF rond)
    {
        // Keeps the zoom inside the range of Stappen.
        zoom = Math.Clamp(zoom, Stappen[0], Stappen[^1]);
        // The image point under rond is found with the old zoom, then the offset is chosen so that
        // point stays under rond. Example: zoom 1, _x = 0, rond.X = 200 gives image x 200; at zoom
        // 2, _x = 200 - 400 = -200, and 200 * 2 - 200 = 200 again.
        var b = NaarBeeld(Point.Round(rond));
        _zoom = zoom;
        _x = rond.X - b.X * zoom;
        _y = rond.Y - b.Y * zoom;
        Invalidate();
        ZoomVeranderd?.Invoke();
    }

    /// <summary>Een stap in- of uitzoomen, rond het midden of rond een punt op het scherm.</summary>
    public void ZoomStap(int richting, Point? rond = null)
    {
        // The factor 1.001 keeps float drift from picking the current level again; when no level
        // is larger or smaller, FirstOrDefault or LastOrDefault gives 0.
        float z = richting > 0 ? Stappen.FirstOrDefault(s => s > _zoom * 1.001f) : Stappen.LastOrDefault(s => s < _zoom / 1.001f);
        // Zero means the end of the list was reached, so the zoom stays.
        if (z == 0) return;
        ZetZoom(z, rond ?? new PointF(Width / 2f, Height / 2f));
    }

    /// <summary>Het hele beeld in het venster, met wat ruimte eromheen.</summary>
    public void Passend()
    {
        // A tiny control would give a meaningless fit, so nothing happens.
        if (_doc == null || Width < 10 || Height < 10) return;
        int marge = Stijl.D(24);
        // The smaller ratio makes both sides fit. Example: control 1000 x 500, margin 24, image
        // 2000 x 1000: 952/2000 = 0.476 and 452/1000 = 0.452, so zoom 0.452. The result is not
        // snapped to Stappen.
        _zoom = Math.Min((Width - 2f * marge) / _doc.Breedte, (Height - 2f * marge) / _doc.Hoogte);
        // When the margins exceed the control, the ratio is zero or negative; zoom 1 is used
        // instead.
        if (_zoom <= 0) _zoom = 1;
        Midden();
    }

    /// <summary>Eén beeldpixel op één schermpixel.</summary>
    public void Werkelijk()
    {
        _zoom = 1;
        Midden();
    }

    private void Midden()
    {
        if (_doc == null) return;
        // The image is centred and its corner rounded to a whole screen pixel.
        _x = (float)Math.Round((Width - _doc.Breedte * _zoom) / 2);
        _y = (float)Math.Round((Height - _doc.Hoogte * _zoom) / 2);
        Invalidate();
        ZoomVeranderd?.Invoke();
    }

    /// <summary>Het kleinste vak rond de pixels die niet helemaal doorzichtig zijn.</summary>
    public static SKRectI Inhoud(SKBitmap b) => Hoofdvenster.Inhoud(b);

    /// <summary>Snijdt het hele document bij tot het vak, als één stap.</summary>
    public static void Bijsnijden(Document d, SKRectI vak)
    {
        // The box is clipped to the document; if nothing remains, the document is untouched and no
        // undo step is made.
        vak.Intersect(d.Vlak);
        if (vak.IsEmpty) return;
        // The undo step is recorded before the change so it captures the old state.
        d.Stap("Bijsnijden");
        // This translation moves the box's top-left to the origin; the same matrix is handed to
        // VervangAlles and used for the layers and the selection.
        var m = SKMatrix.CreateTranslation(-vak.Left, -vak.Top);
        d.VervangAlles(vak.Width, vak.Height, m,
            x => Filters.Transformeer(x, vak.Width, vak.Height, m),
            s => Filters.Transformeer(s, vak.Width, vak.Height, m, true));
    }

    /// <summary>Voert het bijsnijkader uit.</summary>
    public void SnijToe()
    {
        // Only a crop frame made with the crop tool is applied.
        if (_doc == null || _kader is not { } k || _wb.Gereedschap != Gereedschap.Bijsnijden) return;
        _kader = null;
        // Standardized because the frame may have been dragged up or to the left.
        Bijsnijden(_doc, SKRectI.Round(k.Standardized));
        Passend();
    }

    /// <summary>Een toets voor het doek: Escape, Enter en de pijltjes. Geeft terug of hij gebruikt is.</summary>
    public bool Toets(Keys k)
    {
        if (_doc == null) return false;
        // While transforming, Escape and Enter belong to the transform, before the crop frame is
        // considered.
        if (_transLaag != null)
        {
            if (k == Keys.Escape) { TransformatieAnnuleren(); return true; }
            if (k == Keys.Enter) { TransformatieToepassen(); return true; }
        }
        if (_wb.Gereedschap == Gereedschap.Bijsnijden && _kader != null)
        {
            if (k == Keys.Escape) { _kader = null; Invalidate(); return true; }
            if (k == Keys.Enter) { SnijToe(); return true; }
        }
        // Arrows move the layer only with the move tool, no running transform, and neither Ctrl
        // nor Alt held.
        if (_wb.Gereedschap == Gereedschap.Verplaatsen && _transLaag == null && (k & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down && (k & (Keys.Control | Keys.Alt)) == 0)
        {
            // Shift moves 10 pixels: Shift+Left gives (-10, 0), a plain Down gives (0, 1).
            int n = (k & Keys.Shift) != 0 ? 10 : 1;
            var stap = (k & Keys.KeyCode) switch { Keys.Left => new SKPoint(-n, 0), Keys.Right => new SKPoint(n, 0), Keys.Up => new SKPoint(0, -n), _ => new SKPoint(0, n) };
            // Each arrow press is its own undo step.
            _doc.Stap("Verplaatsen");
            Verplaats(stap);
            return true;
        }
        return false;
    }

    /// <summary>Alt is ingedrukt of losgelaten: de muiswijzer volgt.</summary>
    public void AltVeranderd() => ZetWijzer();

    /// <summary>
    /// Space always gives the hand; Alt turns brush, bucket and gradient into the eyedropper for as
    /// long as it is held; otherwise the chosen tool.
    /// </summary>
    private Gereedschap Werkend => _spatie ? Gereedschap.Hand
        : (ModifierKeys & Keys.Alt) != 0 && _wb.Gereedschap is Gereedschap.Penseel or Gereedschap.Emmer or Gereedschap.Verloop ? Gereedschap.Pipet
        : _wb.Gereedschap;

    private void ZetWijzer()
    {
        var g = Werkend;
        Cursor = g == Gereedschap.Tekst ? Cursors.IBeam : Muiswijzers.Voor(g, (int)(96 * Stijl.S), IsKeyLocked(Keys.CapsLock));
    }

    // ---- Vrij transformeren ----

    /// <summary>Begint het kader om de actieve laag te verplaatsen, schalen en draaien.</summary>
    public void BeginTransformatie()
    {
        // A transform that is already running is not started again.
        if (_doc == null || _transLaag != null) return;
        var laag = _doc.ActieveLaag;
        // Gets the layer's whole content and its origin on the canvas.
        var geheel = laag.Geheel(out _transOorsprong);
        var vak = Inhoud(geheel);
        // On an empty layer the fetched bitmap is disposed only if it is not the layer's own
        // Beeld.
        if (vak.IsEmpty) { if (geheel != laag.Beeld) geheel.Dispose(); Melding?.Invoke("De laag is leeg"); return; }
        _transLaag = laag;
        // When Geheel returned the layer's own bitmap, a copy is made so the transform owns what
        // it later disposes; otherwise that separate bitmap is taken over.
        _transBeeld = geheel == laag.Beeld ? geheel.Copy() : geheel;
        _trans = SKMatrix.Identity;
        // The content box is shifted by the origin into canvas coordinates; the frame and handles
        // are built from it.
        _kaderVan = new SKRect(vak.Left + _transOorsprong.X, vak.Top + _transOorsprong.Y, vak.Right + _transOorsprong.X, vak.Bottom + _transOorsprong.Y);
        ToonTransformatie();
        _wb.Transformeren = true;
        _wb.Meld();
    }

    /// <summary>De inhoud van de laag bij het begin van het transformeren, in doekcoördinaten.</summary>
    private SKRect _kaderVan;

    /// <summary>
    /// Corners in order top-left, top-right, bottom-right, bottom-left, each mapped through the
    /// current matrix; corners i and i + 2 are opposite, which scaling relies on.
    /// </summary>
    private SKPoint[] Hoeken => _trans.MapPoints([new(_kaderVan.Left, _kaderVan.Top), new(_kaderVan.Right, _kaderVan.Top), new(_kaderVan.Right, _kaderVan.Bottom), new(_kaderVan.Left, _kaderVan.Bottom)]);

    private void ToonTransformatie()
    {
        if (_doc == null || _transLaag == null || _transBeeld == null) return;
        var beeld = _transBeeld; var m = _trans; var o = _transOorsprong;
        // The locals are captured so the preview draws the bitmap, matrix and origin as they are
        // now.
        _doc.ZetVoorbeeld(_transLaag, c =>
        {
            c.Save();
            c.Concat(ref m);
            using var i = SKImage.FromBitmap(beeld);
            c.DrawImage(i, o.X, o.Y, new SKSamplingOptions(SKCubicResampler.Mitchell));
            c.Restore();
        });
    }

    public void TransformatieToepassen()
    {
        if (_doc == null || _transLaag is not { } l || _transBeeld is not { } beeld) return;
        var m = _trans;
        // True when the matrix only translates; rotation or scaling sets the scale or skew terms
        // and makes this false.
        bool verschoven = m.ScaleX == 1 && m.ScaleY == 1 && m.SkewX == 0 && m.SkewY == 0;
        // An identity matrix leaves the layer untouched and records no undo step; the transform
        // just ends.
        if (!m.IsIdentity)
        {
            _doc.Stap("Vrij transformeren");
            // The bounding box of the transformed content, in canvas coordinates.
            var doel = m.MapRect(new SKRect(_transOorsprong.X, _transOorsprong.Y, _transOorsprong.X + beeld.Width, _transOorsprong.Y + beeld.Height));
            // The 0.001 margin stops float noise from adding a row or column. Example: Left 9.9996
            // gives Floor(10.0006) = 10 and Right 110.0004 gives Ceiling(109.9994) = 110.
            var r = new SKRectI((int)Math.Floor(doel.Left + 0.001f), (int)Math.Floor(doel.Top + 0.001f), (int)Math.Ceiling(doel.Right - 0.001f), (int)Math.Ceiling(doel.Bottom - 0.001f));
            // At least 1 x 1, so a content squeezed to nothing still yields a bitmap.
            using var nieuw = Document.NieuwBeeld(Math.Max(1, r.Width), Math.Max(1, r.Height));
            using (var c = new SKCanvas(nieuw))
            {
                // Applies m first, then shifts by -r.Left and -r.Top so the result lands at the
                // new bitmap's origin.
                var naar = SKMatrix.CreateTranslation(-r.Left, -r.Top).PreConcat(m);
                c.SetMatrix(ref naar);
                using var i = SKImage.FromBitmap(beeld);
                // A pure translation is drawn with nearest sampling; other transforms resample
                // with a cubic filter.
                c.DrawImage(i, _transOorsprong.X, _transOorsprong.Y, verschoven ? new SKSamplingOptions(SKFilterMode.Nearest) : new SKSamplingOptions(SKCubicResampler.Mitchell));
            }
            // The layer's text data is kept, moved by the translation, only for a pure
            // translation; otherwise null is passed.
            var tekst = verschoven && l.Tekst is { } t ? t with { X = t.X + m.TransX, Y = t.Y + m.TransY } : null;
            l.ZetGeheel(nieuw, r.Left, r.Top, _doc.Breedte, _doc.Hoogte, tekst);
        }
        // Ends the transform and removes the preview before announcing the new layer state.
        StopTransformatie();
        _doc.MeldLagen();
    }

    public void TransformatieAnnuleren()
    {
        if (_transLaag == null) return;
        StopTransformatie();
    }

    private void StopTransformatie()
    {
        _transLaag = null;
        // _transLaag is cleared first, so if announcing the flag leads back to the Veranderd
        // handler, it finds no transform to stop.
        _transBeeld?.Dispose();
        _transBeeld = null;
        _transGreep = -1;
        _doc?.GeenVoorbeeld();
        // The flag is cleared and announced only when it was set.
        if (_wb.Transformeren) { _wb.Transformeren = false; _wb.Meld(); }
        Invalidate();
    }

    /// <summary>
    /// Hit test in screen pixels: within 8 scaled pixels of a corner gives that corner 0 to 3,
    /// inside the frame 4 to move, anywhere else 5 to rotate.
    /// </summary>
    private int TransGreep(Point p)
    {
        var h = Hoeken;
        for (int i = 0; i < 4; i++)
        {
            var s = NaarScherm(h[i]);
            if (Math.Abs(s.X - p.X) <= Stijl.D(8) && Math.Abs(s.Y - p.Y) <= Stijl.D(8)) return i;
        }
        using var pad = new SKPath();
        pad.AddPoly(h.Select(q => new SKPoint(NaarScherm(q).X, NaarScherm(q).Y)).ToArray());
        return pad.Contains(p.X, p.Y) ? 4 : 5;
    }

    private void SleepTransformatie(bool shift)
    {
        // Corners at the start of the drag; each move combines _transBegin with the total drag _nu
        // - _van, so repeated moves do not compound.
        var h = _transBegin.MapPoints([new(_kaderVan.Left, _kaderVan.Top), new(_kaderVan.Right, _kaderVan.Top), new(_kaderVan.Right, _kaderVan.Bottom), new(_kaderVan.Left, _kaderVan.Bottom)]);
        // The midpoint of the top-left to bottom-right diagonal, the centre of the frame.
        var midden = new SKPoint((h[0].X + h[2].X) / 2, (h[0].Y + h[2].Y) / 2);
        if (_transGreep == 4)
        {
            // Moves by the whole drag distance in image coordinates.
            _trans = _transBegin.PostConcat(SKMatrix.CreateTranslation(_nu.X - _van.X, _nu.Y - _van.Y));
        }
        else if (_transGreep == 5)
        {
            // The angle between the start and current pointer around the centre. Example: start
            // straight right of the centre, now straight below it, gives 90 degrees, clockwise on
            // screen since y points down.
            double hoek = Math.Atan2(_nu.Y - midden.Y, _nu.X - midden.X) - Math.Atan2(_van.Y - midden.Y, _van.X - midden.X);
            float graden = (float)(hoek * 180 / Math.PI);
            // Shift snaps to 15 degrees: 37 gives Round(2.47) * 15 = 30.
            if (shift) graden = (float)Math.Round(graden / 15) * 15;
            _trans = _transBegin.PostConcat(SKMatrix.CreateRotationDegrees(graden, midden.X, midden.Y));
        }
        else
        {
            // Schalen vanuit de tegenoverliggende hoek, in de richtingen van het kader zelf.
            var vast = h[(_transGreep + 2) % 4];
            // From the fixed opposite corner to the held corner at drag start, and to the pointer
            // now.
            var oud = h[_transGreep] - vast;
            var nieuw = _nu - vast;
            // Unit vectors along the frame's top and left edges, so scaling follows the frame even
            // when it is rotated.
            var ux = h[1] - h[0]; var uy = h[3] - h[0];
            float lx = ux.Length, ly = uy.Length;
            // A frame with a zero-length edge has no direction to scale in; the move is ignored.
            if (lx == 0 || ly == 0) return;
            ux = new SKPoint(ux.X / lx, ux.Y / lx); uy = new SKPoint(uy.X / ly, uy.Y / ly);
            // Projecting both vectors on the edges gives the scale per axis. Example: unrotated
            // 100 x 50 frame, holding the bottom-right corner and pointer moved to (150, 60)
            // relative to the fixed top-left: sx = 1.5, sy = 1.2.
            float ox = oud.X * ux.X + oud.Y * ux.Y, oy = oud.X * uy.X + oud.Y * uy.Y;
            // A zero extent along an axis keeps scale 1 there.
            float sx = ox == 0 ? 1 : (nieuw.X * ux.X + nieuw.Y * ux.Y) / ox;
            float sy = oy == 0 ? 1 : (nieuw.X * uy.X + nieuw.Y * uy.Y) / oy;
            // Without Shift both axes take the factor of larger size, keeping proportions; in the
            // example both become 1.5.
            if (!shift) sx = sy = Math.Abs(sx) > Math.Abs(sy) ? sx : sy;
            // Schalen langs de assen van het kader: draai naar de assen, schaal, draai terug.
            float hoek = (float)(Math.Atan2(ux.Y, ux.X) * 180 / Math.PI);
            // Rotate the frame onto the axes around the fixed corner, scale there, and rotate
            // back; a negative factor mirrors when the pointer crosses the fixed corner.
            var s = SKMatrix.CreateRotationDegrees(-hoek, vast.X, vast.Y)
                .PostConcat(SKMatrix.CreateScale(sx, sy, vast.X, vast.Y))
                .PostConcat(SKMatrix.CreateRotationDegrees(hoek, vast.X, vast.Y));
            _trans = _transBegin.PostConcat(s);
        }
        ToonTransformatie();
    }

    // ---- Muis ----

    private static Document.Combinatie Combinatie(Keys toetsen) =>
        (toetsen & (Keys.Shift | Keys.Alt)) switch
        {
            Keys.Shift => Document.Combinatie.Erbij,
            Keys.Alt => Document.Combinatie.Eraf,
            Keys.Shift | Keys.Alt => Document.Combinatie.Doorsnede,
            _ => Document.Combinatie.Nieuw,
        };

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Takes focus so Toets and key handling reach the canvas.
        Focus();
        if (_doc is not { } d) return;
        _van = _nu = NaarBeeld(e.Location);
        _schermVan = e.Location;
        // Capture keeps move and up events coming when the pointer leaves the control mid-drag.
        Capture = true;
        // While a text is being edited, any drag moves that text, whatever the tool.
        if (TekstSleep != null) { _sleep = Gereedschap.Tekst; return; }
        var g = Werkend;
        // The middle button always pans; the right button is ignored except by the eyedropper
        // (background colour) and zoom (zoom out).
        if (e.Button == MouseButtons.Middle) g = Gereedschap.Hand;
        else if (e.Button == MouseButtons.Right && g is not (Gereedschap.Pipet or Gereedschap.Zoomen)) return;
        // During a transform every drag except panning works on its handles; the drag is recorded
        // as Verplaatsen and told apart by _transLaag.
        if (_transLaag != null && g != Gereedschap.Hand)
        {
            _transGreep = TransGreep(e.Location);
            _transBegin = _trans;
            _sleep = Gereedschap.Verplaatsen;
            return;
        }
        _sleep = g;
        switch (g)
        {
            case Gereedschap.Zoomen:
                // The right button or Alt zooms out, otherwise in, around the clicked point.
                ZoomStap(e.Button == MouseButtons.Right || (ModifierKeys & Keys.Alt) != 0 ? -1 : 1, e.Location);
                // One-click tools clear _sleep so the following move and up events do nothing.
                _sleep = null;
                break;
            case Gereedschap.Pipet:
                // The eyedropper keeps _sleep, so dragging keeps picking colours.
                Pipet(_van, e.Button == MouseButtons.Right);
                break;
            case Gereedschap.Tekst:
                _sleep = null;
                TekstGevraagd?.Invoke(_van);
                break;
            case Gereedschap.Emmer:
                _sleep = null;
                Emmer(_van);
                break;
            case Gereedschap.Toverstaf:
                _sleep = null;
                Toverstaf(_van, Combinatie(ModifierKeys));
                break;
            case Gereedschap.Rechthoek or Gereedschap.Ovaal or Gereedschap.Lasso:
                // The combination is fixed now, at the press.
                _hoe = Combinatie(ModifierKeys);
                _pad = new SKPath();
                _pad.MoveTo(_van);
                break;
            case Gereedschap.Bijsnijden:
                // A frame of zero size that OnMouseMove stretches.
                _kader = new SKRect(_van.X, _van.Y, _van.X, _van.Y);
                break;
            case Gereedschap.Penseel or Gereedschap.Gum:
                // Shift continues with a straight line from the end of the last stroke.
                BeginStreek((ModifierKeys & Keys.Shift) != 0);
                break;
            case Gereedschap.Verplaatsen:
                // The undo step is taken at the press; a release without movement forgets it
                // again.
                d.Stap("Verplaatsen");
                _laag = d.ActieveLaag;
                break;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = NaarBeeld(e.Location);
        _muis = p;
        // Null when there is no document, so no position is shown.
        Positie?.Invoke(_doc == null ? null : p);
        if (_sleep is not { } g || _doc is not { } d)
        {
            // Without a drag only brush and eraser repaint, so their outline follows the pointer.
            if (_wb.Gereedschap is Gereedschap.Penseel or Gereedschap.Gum) Invalidate();
            return;
        }
        // The previous point gives the text drag its per-move delta.
        var vorig = _nu;
        _nu = p;
        bool shift = (ModifierKeys & Keys.Shift) != 0;
        switch (g)
        {
            case Gereedschap.Tekst:
                TekstSleep?.Invoke(_nu - vorig);
                break;
            case Gereedschap.Hand:
                // Pans by the screen distance since the last move.
                _x += e.X - _schermVan.X; _y += e.Y - _schermVan.Y;
                _schermVan = e.Location;
                Invalidate();
                break;
            case Gereedschap.Verplaatsen when _transLaag != null:
                SleepTransformatie(shift);
                break;
            case Gereedschap.Verplaatsen:
                // The preview shows the total offset from the start of the drag.
                ToonVerplaatsing(_nu - _van);
                break;
            case Gereedschap.Pipet:
                Pipet(_nu, e.Button == MouseButtons.Right);
                break;
            case Gereedschap.Rechthoek or Gereedschap.Ovaal:
                var eind = _nu;
                if (shift)
                {
                    // Shift makes a square or circle with the larger side, keeping the drag
                    // direction. Example: from (10, 10) to (40, 20): z = 30, end (40, 40).
                    float z = Math.Max(Math.Abs(eind.X - _van.X), Math.Abs(eind.Y - _van.Y));
                    eind = new SKPoint(_van.X + Math.Sign(eind.X - _van.X) * z, _van.Y + Math.Sign(eind.Y - _van.Y) * z);
                }
                _pad!.Reset();
                var r = new SKRect(_van.X, _van.Y, eind.X, eind.Y).Standardized;
                // Rectangles snap to whole pixels; ovals keep fractional bounds.
                if (g == Gereedschap.Rechthoek) _pad.AddRect(SKRect.Create((float)Math.Round(r.Left), (float)Math.Round(r.Top), (float)Math.Round(r.Width), (float)Math.Round(r.Height)));
                else _pad.AddOval(r);
                Invalidate();
                break;
            case Gereedschap.Lasso:
                _pad!.LineTo(_nu);
                Invalidate();
                break;
            case Gereedschap.Bijsnijden:
                // Kept unnormalised; painting and cropping standardize it.
                _kader = new SKRect(_van.X, _van.Y, _nu.X, _nu.Y);
                Invalidate();
                break;
            case Gereedschap.Penseel or Gereedschap.Gum:
                _pad!.LineTo(_nu);
                ToonStreek();
                break;
            // The gradient line is drawn by Teken from _van and _nu.
            case Gereedschap.Verloop:
                Invalidate();
                break;
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _muis = null;
        // Clears the position display and the brush outline.
        Positie?.Invoke(null);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Capture = false;
        // _sleep is cleared in every case, so the drag ends even without a document.
        if (_sleep is not { } g || _doc is not { } d) { _sleep = null; return; }
        _sleep = null;
        switch (g)
        {
            case Gereedschap.Verplaatsen when _transLaag != null:
                // The matrix stays as dragged; only the held handle is released.
                _transGreep = -1;
                break;
            case Gereedschap.Verplaatsen:
                // The preview goes before the real edit replaces it.
                d.GeenVoorbeeld();
                // Rounded as in the preview; a drag shorter than half a pixel gives no step, and
                // its undo step is forgotten.
                var stap = new SKPoint((float)Math.Round(_nu.X - _van.X), (float)Math.Round(_nu.Y - _van.Y));
                if (stap == SKPoint.Empty) d.VergeetStap(); else Verplaats(stap);
                _laag = null;
                break;
            case Gereedschap.Rechthoek or Gereedschap.Ovaal or Gereedschap.Lasso:
                var pad = _pad!;
                _pad = null;
                if (g == Gereedschap.Lasso) pad.Close();
                // The undo step is recorded first; an adding, removing or intersecting click
                // changes nothing, so its step is forgotten.
                d.Stap(Werkbank.Naam(g));
                // Een klik zonder slepen maakt een nieuwe selectie leeg.
                if (pad.Bounds.Width < 1 || pad.Bounds.Height < 1) { if (_hoe == Document.Combinatie.Nieuw) d.ZetSelectie(null); else d.VergeetStap(); }
                else d.ZetSelectie(d.Combineer(d.MaskerVanPad(pad, g != Gereedschap.Rechthoek), _hoe));
                pad.Dispose();
                Invalidate();
                break;
            case Gereedschap.Bijsnijden:
                // A frame thinner than one pixel is dropped.
                if (_kader is { } k && (Math.Abs(k.Width) < 1 || Math.Abs(k.Height) < 1)) _kader = null;
                Invalidate();
                break;
            case Gereedschap.Penseel or Gereedschap.Gum:
                EindeStreek(g == Gereedschap.Gum);
                break;
            case Gereedschap.Verloop:
                Verloop((ModifierKeys & Keys.Shift) != 0);
                break;
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Ctrl zooms around the pointer; Shift scrolls sideways, else vertically, half the wheel
        // delta: one notch of 120 moves 60 pixels.
        if ((ModifierKeys & Keys.Control) != 0) { ZoomStap(e.Delta > 0 ? 1 : -1, e.Location); return; }
        if ((ModifierKeys & Keys.Shift) != 0) _x += e.Delta / 2f; else _y += e.Delta / 2f;
        Invalidate();
    }

    // ---- Het werk van de gereedschappen ----

    private void Pipet(SKPoint p, bool achtergrond)
    {
        // Picks from the active layer only, not from the composite.
        var b = _doc!.ActieveLaag.Beeld;
        // Floor so points just left of or above the image fall outside it.
        int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
        if (x < 0 || y < 0 || x >= b.Width || y >= b.Height) return;
        var k = b.GetPixel(x, y);
        // Fully transparent pixels are ignored; a picked colour is stored opaque.
        if (k.Alpha == 0) return;
        if (achtergrond) _wb.Achtergrond = k.WithAlpha(255); else _wb.Voorgrond = k.WithAlpha(255);
    }

    private SKPaint Verf(bool gum)
    {
        float maat = (float)(gum ? _wb.GumMaat : _wb.PenseelMaat);
        // The eraser paints black because only the stroke's alpha counts once it is cut out with
        // DstOut.
        var verf = new SKPaint
        {
            Color = gum ? SKColors.Black : _wb.Voorgrond.WithAlpha(255),
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = maat,
            StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
        };
        // Een zachte rand: hoe lager de hardheid, hoe breder de vervaging aan de rand.
        float zacht = (float)((100 - _wb.Hardheid) / 100 * maat / 4);
        // Blur only above 0.1. Example: hardness 50 and size 20 give (100 - 50) / 100 * 20 / 4 =
        // 2.5; hardness 100 gives 0, a hard edge.
        if (zacht > 0.1f) verf.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, zacht);
        return verf;
    }

    private void BeginStreek(bool rechteLijn)
    {
        var d = _doc!;
        // The undo step precedes the first paint of the stroke.
        d.Stap(_sleep == Gereedschap.Gum ? "Gum" : "Penseel");
        _laag = d.ActieveLaag;
        _pad = new SKPath();
        // Shift-klik: een rechte lijn vanaf het vorige punt.
        _pad.MoveTo(rechteLijn && _heeftVorig ? _vorigPunt : _van);
        // A click without dragging still has a segment to stroke.
        _pad.LineTo(_van);
        // The stroke gets its own bitmap the size of the document, merged into the layer only on
        // release.
        _streek = Document.NieuwBeeld(d.Breedte, d.Hoogte);
        ToonStreek();
    }

    /// <summary>Tekent de streek tot nu toe, binnen de selectie, en toont hem als voorbeeld op de laag.</summary>
    private void ToonStreek()
    {
        var d = _doc!;
        var streek = _streek!; var laag = _laag!;
        bool gum = _sleep == Gereedschap.Gum;
        using (var c = new SKCanvas(streek))
        using (var verf = Verf(gum))
        {
            // The whole path is redrawn each time, so overlapping parts of one stroke do not build
            // up opacity.
            c.Clear(SKColors.Transparent);
            c.DrawPath(_pad, verf);
            // DstIn with the selection mask keeps the stroke only inside the selection.
            if (d.Selectie != null)
                using (var binnen = new SKPaint { BlendMode = SKBlendMode.DstIn })
                    c.DrawBitmap(d.Selectie, 0, 0, binnen);
        }
        // Opacity applies once to the whole stroke: 50 percent gives Round(127.5) = 128.
        var dekking = (byte)Math.Round(_wb.Dekking / 100 * 255);
        d.ZetVoorbeeld(laag, c =>
        {
            // The preview is the layer with the stroke on top, or for the eraser with the stroke
            // cut out.
            c.DrawBitmap(laag.Beeld, 0, 0);
            using var p = new SKPaint { Color = SKColors.White.WithAlpha(dekking), BlendMode = gum ? SKBlendMode.DstOut : SKBlendMode.SrcOver };
            c.DrawBitmap(streek, 0, 0, p);
        });
    }

    private void EindeStreek(bool gum)
    {
        var d = _doc!;
        // Uses the same opacity and blend mode as the preview, so the result matches what was
        // shown.
        using (var c = new SKCanvas(_laag!.Bewerkbaar()))
        using (var p = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(_wb.Dekking / 100 * 255)), BlendMode = gum ? SKBlendMode.DstOut : SKBlendMode.SrcOver })
            c.DrawBitmap(_streek, 0, 0, p);
        // Remembered for a later Shift-click straight line.
        _vorigPunt = _nu; _heeftVorig = true;
        _streek!.Dispose(); _streek = null;
        _pad!.Dispose(); _pad = null;
        _laag = null;
        d.GeenVoorbeeld();
        d.AllesVuil();
    }

    private void ToonVerplaatsing(SKPoint v)
    {
        var d = _doc!; var laag = _laag!;
        var sel = d.Selectie;
        // Whole pixels, the same rounding as on release.
        float dx = (float)Math.Round(v.X), dy = (float)Math.Round(v.Y);
        d.ZetVoorbeeld(laag, c =>
        {
            if (sel == null) { c.DrawBitmap(laag.Beeld, dx, dy); return; }
            // Met een selectie gaan alleen de geselecteerde pixels mee; waar ze stonden wordt het doorzichtig.
            using var rest = new SKPaint { BlendMode = SKBlendMode.DstOut };
            c.DrawBitmap(laag.Beeld, 0, 0);
            c.DrawBitmap(sel, 0, 0, rest);
            // The selected pixels are cut out of the old place and drawn shifted.
            c.DrawBitmap(Uitgesneden(laag.Beeld, sel), dx, dy);
        });
    }

    private SKBitmap? _uitgesneden;
    private SKBitmap Uitgesneden(SKBitmap beeld, SKBitmap sel)
    {
        // The piece is built once per drag and reused by every preview; Verplaats takes it and
        // clears the field.
        if (_uitgesneden != null) return _uitgesneden;
        _uitgesneden = beeld.Copy();
        using var c = new SKCanvas(_uitgesneden);
        using var p = new SKPaint { BlendMode = SKBlendMode.DstIn };
        c.DrawBitmap(sel, 0, 0, p);
        return _uitgesneden;
    }

    /// <summary>Verschuift de actieve laag, of met een selectie de geselecteerde pixels en de selectie zelf.</summary>
    private void Verplaats(SKPoint v)
    {
        var d = _doc!;
        var laag = d.ActieveLaag;
        // The offset is already whole: arrow steps or a rounded drag.
        int dx = (int)v.X, dy = (int)v.Y;
        if (d.Selectie is { } sel)
        {
            var stuk = Uitgesneden(laag.Beeld, sel);
            // Cleared so the next drag builds a fresh piece; this one is disposed below.
            _uitgesneden = null;
            using (stuk)
            using (var c = new SKCanvas(laag.Bewerkbaar()))
            using (var uit = new SKPaint { BlendMode = SKBlendMode.DstOut })
            {
                // First clears the selected pixels where they were, then draws them at the offset.
                c.DrawBitmap(sel, 0, 0, uit);
                c.DrawBitmap(stuk, dx, dy);
            }
            // The selection mask moves along by the same offset.
            d.ZetSelectie(Filters.Transformeer(sel, d.Breedte, d.Hoogte, SKMatrix.CreateTranslation(dx, dy), true), true);
            d.AllesVuil();
            return;
        }
        // Without a selection the layer's whole content gets a new origin, and a text layer's
        // position moves with it.
        var geheel = laag.Geheel(out var o);
        var tekst = laag.Tekst is { } t ? t with { X = t.X + dx, Y = t.Y + dy } : null;
        laag.ZetGeheel(geheel, o.X + dx, o.Y + dy, d.Breedte, d.Hoogte, tekst);
        // Disposed only when it is a separate bitmap, neither the layer's Beeld nor its Buiten.
        if (geheel != laag.Beeld && laag.Buiten != geheel) geheel.Dispose();
        d.MeldLagen();
    }

    /// <summary>
    /// The pixels that the bucket or the magic wand take from a start point: those within the
    /// tolerance of its colour, only the connected ones when Aaneengesloten is set.
    /// </summary>
    private unsafe SKBitmap? Gebied(SKPoint p, bool alleLagen)
    {
        var d = _doc!;
        int x0 = (int)Math.Floor(p.X), y0 = (int)Math.Floor(p.Y);
        // A start point outside the document gives no region.
        if (x0 < 0 || y0 < 0 || x0 >= d.Breedte || y0 >= d.Hoogte) return null;
        // With AlleLagen the flattened image is searched and disposed afterwards; otherwise the
        // active layer.
        using var plat = alleLagen ? d.Plat() : null;
        var bron = plat ?? d.ActieveLaag.Beeld;
        int b = d.Breedte, h = d.Hoogte, rij = bron.RowBytes, tol = _wb.Tolerantie;
        byte* f = (byte*)bron.GetPixels();
        byte* s = f + y0 * rij + x0 * 4;
        // The start pixel's four bytes; every pixel is compared with these, not with its
        // neighbours.
        byte sb = s[0], sg = s[1], sr = s[2], sa = s[3];
        bool Past(int x, int y)
        {
            byte* q = f + y * rij + x * 4;
            // Every channel must lie within the tolerance. Example: tolerance 32, start (200, 100,
            // 50, 255), pixel (220, 90, 80, 255): differences 20, 10, 30, 0, so it matches.
            return Math.Abs(q[0] - sb) <= tol && Math.Abs(q[1] - sg) <= tol && Math.Abs(q[2] - sr) <= tol && Math.Abs(q[3] - sa) <= tol;
        }
        // One byte per pixel; 255 marks a pixel in the region.
        var masker = Document.NieuwMasker(b, h);
        byte* m = (byte*)masker.GetPixels();
        int mr = masker.RowBytes;
        // Without Aaneengesloten every matching pixel anywhere is taken.
        if (!_wb.Aaneengesloten)
        {
            for (int y = 0; y < h; y++) for (int x = 0; x < b; x++) if (Past(x, y)) m[y * mr + x] = 255;
            return masker;
        }
        // Vullen met een stapel van beginpunten, rij voor rij.
        var stapel = new Stack<(int, int)>();
        stapel.Push((x0, y0));
        while (stapel.Count > 0)
        {
            var (x, y) = stapel.Pop();
            // The stack may hold a pixel more than once; filled or non-matching pixels are skipped
            // here.
            if (m[y * mr + x] != 0 || !Past(x, y)) continue;
            // Widens the run left and right as far as unfilled, matching pixels go.
            int l = x, r = x;
            while (l > 0 && m[y * mr + l - 1] == 0 && Past(l - 1, y)) l--;
            while (r < b - 1 && m[y * mr + r + 1] == 0 && Past(r + 1, y)) r++;
            for (int i = l; i <= r; i++)
            {
                m[y * mr + i] = 255;
                // Every pixel above and below the run is pushed; the check happens when it is
                // popped.
                if (y > 0 && m[(y - 1) * mr + i] == 0) stapel.Push((i, y - 1));
                if (y < h - 1 && m[(y + 1) * mr + i] == 0) stapel.Push((i, y + 1));
            }
        }
        return masker;
    }

    private void Emmer(SKPoint p)
    {
        var d = _doc!;
        using var gebied = Gebied(p, _wb.AlleLagen);
        // Outside the document: no fill and no undo step.
        if (gebied == null) return;
        d.Stap("Emmer");
        var laag = d.ActieveLaag;
        // The fill is drawn on a copy, which BinnenSelectie then puts on the layer.
        var nieuw = laag.Beeld.Copy();
        using (var c = new SKCanvas(nieuw))
        using (var kleur = Document.NieuwBeeld(d.Breedte, d.Hoogte, _wb.Voorgrond.WithAlpha(255)))
        {
            // DstIn keeps the solid colour only where the region mask is set; it is then drawn
            // with the set opacity.
            using (var kc = new SKCanvas(kleur))
            using (var binnen = new SKPaint { BlendMode = SKBlendMode.DstIn })
                kc.DrawBitmap(gebied, 0, 0, binnen);
            using var verf = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(_wb.Dekking / 100 * 255)) };
            c.DrawBitmap(kleur, 0, 0, verf);
        }
        d.BinnenSelectie(laag, nieuw);
        d.AllesVuil();
    }

    private void Toverstaf(SKPoint p, Document.Combinatie hoe)
    {
        var d = _doc!;
        var gebied = Gebied(p, _wb.AlleLagen);
        // Outside the document the selection is left as is and no undo step is made.
        if (gebied == null) return;
        d.Stap("Toverstaf");
        d.ZetSelectie(d.Combineer(gebied, hoe));
    }

    private (SKPoint, SKPoint) VerloopLijn(bool recht)
    {
        var eind = _nu;
        if (recht)
        {
            // Shift houdt de hoek op een veelvoud van 45°.
            var v = _nu - _van;
            // Rounds the angle to a multiple of 45 degrees while keeping the length. Example:
            // vector (100, 30) is 16.7 degrees, rounds to 0, so the end is the start plus (104.4,
            // 0).
            double hoek = Math.Round(Math.Atan2(v.Y, v.X) / (Math.PI / 4)) * (Math.PI / 4);
            eind = _van + new SKPoint((float)(Math.Cos(hoek) * v.Length), (float)(Math.Sin(hoek) * v.Length));
        }
        return (_van, eind);
    }

    private void Verloop(bool recht)
    {
        var d = _doc!;
        var (a, b) = VerloopLijn(recht);
        // Repaints so the preview line disappears whether or not a gradient is made.
        Invalidate();
        // A line shorter than one pixel makes no gradient and no undo step.
        if ((b - a).Length < 1) return;
        d.Stap("Verloop");
        var laag = d.ActieveLaag;
        var nieuw = laag.Beeld.Copy();
        // From foreground to background colour.
        SKColor[] kleuren = [_wb.Voorgrond, _wb.Achtergrond];
        // VerloopSoort 1 is radial, centred on the start with the line's length as radius;
        // otherwise linear; Clamp extends the end colours beyond the line.
        using (var c = new SKCanvas(nieuw))
        using (var shader = _wb.VerloopSoort == 1
            ? SKShader.CreateRadialGradient(a, (b - a).Length, kleuren, SKShaderTileMode.Clamp)
            : SKShader.CreateLinearGradient(a, b, kleuren, SKShaderTileMode.Clamp))
        using (var verf = new SKPaint { Shader = shader, Color = SKColors.White.WithAlpha((byte)Math.Round(_wb.Dekking / 100 * 255)) })
            c.DrawRect(0, 0, d.Breedte, d.Hoogte, verf);
        // The gradient covers the whole copy; BinnenSelectie applies it to the layer.
        d.BinnenSelectie(laag, nieuw);
        d.AllesVuil();
    }

    // ---- Tekenen ----

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 1 || Height < 1) return;
        // The GDI bitmap is recreated only on a size change.
        if (_scherm == null || _scherm.Width != Width || _scherm.Height != Height)
        {
            _scherm?.Dispose();
            _scherm = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        }
        var bits = _scherm.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        // Skia draws straight into the locked bitmap memory; premultiplied BGRA matches
        // Format32bppPArgb, so no conversion is needed.
        using (var vlak = SKSurface.Create(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul), bits.Scan0, bits.Stride))
            Teken(vlak.Canvas);
        _scherm.UnlockBits(bits);
        // Copies the finished frame to the screen in one call.
        e.Graphics.DrawImageUnscaled(_scherm, 0, 0);
    }

    /// <summary>Tekent het doek zoals het op het scherm komt.</summary>
    private void Teken(SKCanvas c)
    {
        // Clears the whole control first, which the Opaque style requires.
        c.Clear(new SKColor(Stijl.Plakbord.R, Stijl.Plakbord.G, Stijl.Plakbord.B));
        if (_doc is not { } d) return;
        // The image's rectangle on screen.
        var vak = SKRect.Create(_x, _y, d.Breedte * _zoom, d.Hoogte * _zoom);
        // Een schaakbord onder het beeld laat zien wat doorzichtig is.
        c.Save();
        c.ClipRect(vak);
        c.Clear(SKColors.White);
        using (var grijs = new SKPaint { Color = new SKColor(204, 204, 204) })
        {
            int r = Stijl.D(8);
            // Squares of fixed screen size whatever the zoom; every other row starts one square
            // later, making the checker pattern.
            for (float y = vak.Top; y < vak.Bottom; y += r)
                for (float x = vak.Left + ((int)((y - vak.Top) / r) % 2) * r; x < vak.Right; x += 2 * r)
                    c.DrawRect(x, y, r, r, grijs);
        }
        c.Restore();
        c.Save();
        c.Translate(_x, _y);
        c.Scale(_zoom);
        // At zoom 2 and above pixels show as sharp blocks; below that linear filtering with
        // mipmaps smooths the reduction.
        using (var beeld = SKImage.FromBitmap(d.Samengesteld()))
            c.DrawImage(beeld, 0, 0, _zoom >= 2 ? new SKSamplingOptions(SKFilterMode.Nearest) : new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        c.Restore();

        using var wit = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
        using var zwart = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true, PathEffect = SKPathEffect.CreateDash([4, 4], 0) };
        // Maps an image-space path to the screen and draws it white under black dashes, visible on
        // light and dark pixels.
        void Lijn(SKPath pad) { using var s = new SKPath(); pad.Transform(SKMatrix.CreateScale(_zoom, _zoom).PostConcat(SKMatrix.CreateTranslation(_x, _y)), s); c.DrawPath(s, wit); c.DrawPath(s, zwart); }
        if (d.SelectieRand != null) Lijn(d.SelectieRand);
        if (_pad != null && _sleep is Gereedschap.Rechthoek or Gereedschap.Ovaal or Gereedschap.Lasso) Lijn(_pad);
        if (_sleep == Gereedschap.Verloop)
        {
            var (a, b) = VerloopLijn((ModifierKeys & Keys.Shift) != 0);
            using var lijn = new SKPath();
            lijn.MoveTo(a); lijn.LineTo(b);
            Lijn(lijn);
        }
        if (_kader is { } k && _wb.Gereedschap == Gereedschap.Bijsnijden)
        {
            // Buiten het kader wordt het beeld donkerder.
            var s = SKRect.Create(k.Standardized.Left * _zoom + _x, k.Standardized.Top * _zoom + _y, k.Standardized.Width * _zoom, k.Standardized.Height * _zoom);
            c.Save();
            // Darkens only the part of the image outside the frame.
            c.ClipRect(s, SKClipOperation.Difference);
            using (var donker = new SKPaint { Color = SKColors.Black.WithAlpha(140) }) c.DrawRect(vak, donker);
            c.Restore();
            using var rand = new SKPath();
            rand.AddRect(k.Standardized);
            Lijn(rand);
        }
        if (_transLaag != null)
        {
            // The transform corners in screen coordinates.
            var h = Hoeken.Select(p => new SKPoint(p.X * _zoom + _x, p.Y * _zoom + _y)).ToArray();
            using var kader = new SKPaint { Color = new SKColor(Stijl.Accent.R, Stijl.Accent.G, Stijl.Accent.B), Style = SKPaintStyle.Stroke, StrokeWidth = Stijl.S, IsAntialias = true };
            // Repeating the first corner closes the outline.
            c.DrawPoints(SKPointMode.Polygon, [.. h, h[0]], kader);
            using var vul = new SKPaint { Color = SKColors.White };
            float g = Stijl.D(4);
            // Each corner gets a white square with an accent border.
            foreach (var p in h) { c.DrawRect(p.X - g, p.Y - g, 2 * g, 2 * g, vul); c.DrawRect(p.X - g, p.Y - g, 2 * g, 2 * g, kader); }
        }
        // De omtrek van het penseel of de gum onder de muis, op ware grootte.
        if (_muis is { } m && !_spatie && _transLaag == null && Werkend is Gereedschap.Penseel or Gereedschap.Gum)
        {
            // Outline radius in screen pixels, drawn only above 3. Example: size 20 at zoom 0.25
            // gives 2.5, so no outline.
            float r = (float)_wb.Maat * _zoom / 2;
            var s = new SKPoint(m.X * _zoom + _x, m.Y * _zoom + _y);
            if (r > 3) { c.DrawCircle(s, r, wit); c.DrawCircle(s, r, zwart); }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the bitmaps this control owns.
        if (disposing) { _scherm?.Dispose(); _streek?.Dispose(); _transBeeld?.Dispose(); }
        base.Dispose(disposing);
    }
}
