/*
 * Shows a borderless drop-down under a control, with a search box above a self-painted list in
 * which each row shows the font name and a cached bitmap of sample text rendered through
 * SkiaSharp. Filter rebuilds _lijst from the full list whenever the search text changes. _boven
 * marks the hovered or keyboard row, and _scroll is a pixel offset into the list. Resting on a row
 * for 90 ms raises Bekeken. Clicking or Enter sets Keuze and closes the form, and closing disposes
 * the bitmaps and the timer.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Design;

/// Pop-up om een lettertype te kiezen: een zoekvak en een zelf getekende lijst met per lettertype een voorbeeld.
public sealed class LettertypePaneel : Form {
	/// <summary>
	/// Logical pixels, scaled through D: row height, visible rows, margin and scrollbar strip
	/// width.
	/// </summary>
	const int RegelH = 36, Regels = 11, Rand = 6, BalkB = 14;
	readonly Veld _zoek = new(10);
	readonly List<string> _alle;
	List<string> _lijst;
	readonly string _huidig, _voorbeeld;
	readonly System.Windows.Forms.Timer _wacht = new() { Interval = 90 };
	readonly Dictionary<string, Bitmap> _beelden = [];
	/// <summary>
	/// -1 means no row for _boven and no drag for _sleep. While dragging, _sleep holds the grab
	/// offset inside the scrollbar thumb.
	/// </summary>
	int _boven = -1, _scroll, _sleep = -1;
	Point _muis = new(-1, -1);
	bool _sluit;

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern nint SendMessage(nint h, int bericht, nint w, string l);

	[DllImport("dwmapi.dll")]
	static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

	public string Keuze { get; private set; }
	public event Action<string> Bekeken;
	public IReadOnlyList<string> Lijst => _lijst;

	public LettertypePaneel(List<string> namen, string huidig, string voorbeeld) {
		_alle = _lijst = namen;
		_huidig = huidig;
		// Keeps only the first trimmed line, at most 24 chars, so "Hallo\r\nwereld" becomes
		// "Hallo". Empty text becomes "Voorbeeld".
		voorbeeld = voorbeeld.Replace("\r", "").Split('\n')[0].Trim();
		_voorbeeld = voorbeeld == "" ? "Voorbeeld" : voorbeeld.Length > 24 ? voorbeeld[..24] : voorbeeld;
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		KeyPreview = true;
		BackColor = Stijl.Uitklap;
		AutoScaleMode = AutoScaleMode.None;
		Font = Stijl.Letter(9.75f);
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
		// Sent once the edit handle exists. It sets the hint shown while the box is empty, and
		// wParam 1 keeps the hint visible while the box has focus.
		_zoek.Invoer.HandleCreated += (_, _) => SendMessage(_zoek.Invoer.Handle, 0x1501, 1, "Zoek een lettertype");
		_zoek.Invoer.TextChanged += (_, _) => Filter();
		_zoek.Invoer.MouseWheel += (_, e) => Rol(e);
		Controls.Add(_zoek);
		// _sluit stops a Deactivate that arrives while the form is already closing from calling
		// Close again.
		Deactivate += (_, _) => { if (!Menupaneel.Proef && !_sluit) Close(); };
		FormClosing += (_, _) => _sluit = true;
		// Fires once, because it stops itself. The index is rechecked because _lijst may have
		// changed since the timer started.
		_wacht.Tick += (_, _) => {
			_wacht.Stop();
			if (_boven >= 0 && _boven < _lijst.Count) Bekeken?.Invoke(_lijst[_boven]);
		};
		KeyDown += (_, e) => {
			switch (e.KeyCode) {
				case Keys.Escape: Close(); break;
				case Keys.Enter: if (_boven >= 0) Kies(_boven); break;
				case Keys.Down: Stap(1); break;
				case Keys.Up: Stap(-1); break;
				case Keys.PageDown: Stap(10); break;
				case Keys.PageUp: Stap(-10); break;
				default: return;
			}
			// With KeyPreview on, this keeps the handled keys from also reaching the search box.
			e.Handled = e.SuppressKeyPress = true;
		};
	}

	protected override CreateParams CreateParams {
		get {
			var k = base.CreateParams;
			k.ClassStyle |= 0x00020000; // CS_DROPSHADOW
			k.ExStyle |= 0x00000080;   // Niet in de taakbalk en Alt+Tab.
			return k;
		}
	}

	protected override void OnHandleCreated(EventArgs e) {
		base.OnHandleCreated(e);
		int klein = 2;
		DwmSetWindowAttribute(Handle, 33, ref klein, 4); // Afgeronde hoeken.
		// Packs the colour as COLORREF with red in the low byte, so R=0x10 G=0x20 B=0x30 gives
		// 0x302010.
		int rand = Stijl.UitklapRand.R | Stijl.UitklapRand.G << 8 | Stijl.UitklapRand.B << 16;
		DwmSetWindowAttribute(Handle, 34, ref rand, 4);
	}

	protected override void OnFormClosed(FormClosedEventArgs e) {
		_wacht.Dispose();
		foreach (var b in _beelden.Values) b.Dispose();
		_beelden.Clear();
		base.OnFormClosed(e);
	}

	int D(int v) => Stijl.D(v);
	/// <summary>
	/// At 96 dpi this is 6*2+36 = 48, with a list height of 396. With 20 fonts, MaxScroll is
	/// 720-396 = 324.
	/// </summary>
	int LijstY => D(Rand) * 2 + D(RegelH);
	int LijstH => D(RegelH) * Regels;
	int MaxScroll => Math.Max(0, _lijst.Count * D(RegelH) - LijstH);

	public void Toon(Control onder) {
		var eigenaar = onder.FindForm();
		Owner = eigenaar;
		CreateHandle();
		// At least as wide as the anchor and at least 400 logical px. The form opens 2 px below
		// the anchor and moves up or sideways to stay within the working area.
		var breed = Math.Max(onder.Width, D(400));
		var groot = new Size(breed, LijstY + LijstH + D(Rand));
		var plaats = onder.PointToScreen(new Point(0, onder.Height + D(2)));
		if (!Menupaneel.Proef) {
			var werk = Screen.FromControl(onder).WorkingArea;
			if (plaats.Y + groot.Height > werk.Bottom) plaats.Y = Math.Max(werk.Top, werk.Bottom - groot.Height);
			plaats.X = Math.Clamp(plaats.X, werk.Left, Math.Max(werk.Left, werk.Right - groot.Width));
		}
		Bounds = new Rectangle(plaats, groot);
		_zoek.Bounds = new Rectangle(D(Rand), D(Rand), groot.Width - 2 * D(Rand), D(RegelH));
		// Records the current pointer position so a pointer already resting where the panel
		// appears selects nothing until it moves (see OnMouseMove).
		_muis = PointToClient(MousePosition);
		_boven = _lijst.FindIndex(n => n.Equals(_huidig, StringComparison.OrdinalIgnoreCase));
		// Centres the current font. With _boven 20 this gives 720-198+18 = 540, clamped to
		// MaxScroll. An unknown font gives -1 and scroll 0.
		_scroll = Math.Clamp(_boven * D(RegelH) - LijstH / 2 + D(RegelH) / 2, 0, MaxScroll);
		Show(eigenaar);
		if (Menupaneel.Proef) return;
		Activate();
		_zoek.Invoer.Focus();
	}

	void Filter() {
		// Every space-separated word must occur in the name. The stable OrderBy puts names
		// starting with the first word ahead of the rest (false sorts before true) and keeps
		// alphabetical order within each group.
		var woorden = _zoek.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		_lijst = [.. _alle.Where(n => woorden.All(w => n.Contains(w, StringComparison.CurrentCultureIgnoreCase)))
			.OrderBy(n => woorden.Length > 0 && !n.StartsWith(woorden[0], StringComparison.CurrentCultureIgnoreCase))];
		_wacht.Stop();
		_scroll = 0;
		_boven = _lijst.Count > 0 ? 0 : -1;
		Invalidate();
	}

	/// <summary>
	/// Drive the panel in code. Setting the text fires TextChanged and so Filter, and ProefToets
	/// raises KeyDown through OnKeyDown.
	/// </summary>
	public void ProefZoek(string t) => _zoek.Text = t;
	public void ProefToets(Keys k) => OnKeyDown(new KeyEventArgs(k));
	public void ProefBekijk() => Bekeken?.Invoke(_lijst[_boven]);

	/// <summary>
	/// Each change restarts the timer, so Bekeken only fires after the row stays current for 90 ms.
	/// </summary>
	void Wijs(int i) {
		if (i == _boven) return;
		_boven = i;
		_wacht.Stop();
		if (i >= 0) _wacht.Start();
		Invalidate();
	}

	void Stap(int n) {
		if (_lijst.Count == 0) return;
		var b = Math.Clamp(_boven + n, 0, _lijst.Count - 1);
		var p = D(RegelH);
		// Scrolls just enough to show row b whole. For b=15, p=36 and LijstH=396, _scroll is
		// clamped to 180..540.
		_scroll = Math.Clamp(_scroll, Math.Max(0, (b + 1) * p - LijstH), b * p);
		Wijs(b);
		Invalidate();
	}

	void Kies(int i) {
		Keuze = _lijst[i];
		Close();
	}

	void Rol(MouseEventArgs e) {
		// Each wheel event moves three rows whatever the size of its delta. Handled stops the
		// default wheel handling.
		_scroll = Math.Clamp(_scroll - Math.Sign(e.Delta) * 3 * D(RegelH), 0, MaxScroll);
		if (e is HandledMouseEventArgs h) h.Handled = true;
		Invalidate();
	}

	protected override void OnMouseWheel(MouseEventArgs e) { Rol(e); base.OnMouseWheel(e); }

	int Raak(Point p) {
		// Returns -1 above or below the list and over the scrollbar strip. With y=100, LijstY=48
		// and scroll 36, the row is 88/36 = 2.
		if (p.Y < LijstY || p.Y >= LijstY + LijstH || p.X < 0 || p.X >= Width - D(BalkB)) return -1;
		var i = (p.Y - LijstY + _scroll) / D(RegelH);
		return i < _lijst.Count ? i : -1;
	}

	RectangleF Greep() {
		// Thumb height is the visible share of the track, at least 28 px: 396*396/720 ≈ 218. Its
		// top moves linearly with _scroll.
		var h = Math.Max(D(28), (float)LijstH * LijstH / Math.Max(1, _lijst.Count * D(RegelH)));
		return new(Width - D(BalkB) + D(3), LijstY + (LijstH - h) * _scroll / Math.Max(1, MaxScroll), D(6), h);
	}

	void NaarBalk(int y) {
		var g = Greep();
		// Inverts Greep: the thumb top (y minus the grab offset) is mapped across the free track
		// length to 0..MaxScroll.
		_scroll = Math.Clamp((int)((y - _sleep - LijstY) / Math.Max(1f, LijstH - g.Height) * MaxScroll), 0, MaxScroll);
		Invalidate();
	}

	protected override void OnMouseDown(MouseEventArgs e) {
		if (e.X >= Width - D(BalkB) && e.Y >= LijstY && MaxScroll > 0) {
			var g = Greep();
			// A press on the thumb keeps the grab point. A press elsewhere on the track centres
			// the thumb on the pointer.
			_sleep = e.Y >= g.Top && e.Y < g.Bottom ? (int)(e.Y - g.Top) : (int)(g.Height / 2);
			NaarBalk(e.Y);
		}
		base.OnMouseDown(e);
	}

	protected override void OnMouseMove(MouseEventArgs e) {
		base.OnMouseMove(e);
		if (_sleep >= 0) { NaarBalk(e.Y); return; }
		// A move to the same spot does not change the current row.
		if (e.Location == _muis) return;
		_muis = e.Location;
		int i = Raak(e.Location);
		if (i >= 0) Wijs(i);
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		base.OnMouseUp(e);
		// Releasing after a scrollbar drag only ends the drag and chooses nothing.
		if (_sleep >= 0) { _sleep = -1; return; }
		if (e.Button == MouseButtons.Left) {
			int i = Raak(e.Location);
			if (i >= 0) Kies(i);
		}
	}

	/// De voorbeeldtekst in dit lettertype als bitmap, per naam gecached.
	Bitmap Beeld(string naam, int b, int h) {
		// Cached by name only, so the first call's size stays in use. Sizes are derived from Width
		// and DPI.
		if (_beelden.TryGetValue(naam, out var bij)) return bij;
		var bres = new Bitmap(b, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
		var d = bres.LockBits(new Rectangle(0, 0, b, h), System.Drawing.Imaging.ImageLockMode.ReadWrite, bres.PixelFormat);
		// Skia draws straight into the locked GDI+ pixels. Premultiplied BGRA matches
		// Format32bppPArgb.
		using (var vlak = SKSurface.Create(new SKImageInfo(b, h, SKColorType.Bgra8888, SKAlphaType.Premul), d.Scan0, d.Stride)) {
			vlak.Canvas.Clear(SKColors.Transparent);
			var t = Lettertypen.Zoek(naam);
			var tekst = Lettertypen.Tekens(t, _voorbeeld);
			using var f = new SKFont(t, h * .5f) { Subpixel = true, Edging = SKFontEdging.Antialias };
			using var p = new SKPaint { Color = new SKColor(Stijl.Tekst.R, Stijl.Tekst.G, Stijl.Tekst.B), IsAntialias = true };
			f.MeasureText(tekst, out var omvang);
			// Text taller than 80% of the row is scaled down. With h=36, a measured height of 40
			// exceeds 28.8, so size 18 becomes 12.96.
			if (omvang.Height > h * .8f) { f.Size *= h * .8f / omvang.Height; f.MeasureText(tekst, out omvang); }
			vlak.Canvas.DrawText(tekst, -Math.Min(0, omvang.Left), h / 2f - omvang.MidY, f, p); // Steekt de eerste letter links uit, dan begint hij bij x = 0.
		}
		bres.UnlockBits(d);
		return _beelden[naam] = bres;
	}

	protected override void OnPaint(PaintEventArgs e) {
		var gr = e.Graphics;
		gr.Clear(Stijl.Uitklap);
		Stijl.Hoogkwaliteit(gr);
		var sch = Stijl.S;
		int rh = D(RegelH);
		// At width 400 and 96 dpi, the name column is 386/2-16 = 177 px and the sample column
		// 400-14-177-44 = 165 px.
		int naamB = (Width - D(BalkB)) / 2 - D(16), vb = Width - D(BalkB) - naamB - D(44);
		var opm = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
			| TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping;
		if (_lijst.Count == 0) {
			TextRenderer.DrawText(gr, "Geen lettertype gevonden", Font,
				new Rectangle(D(Rand * 3), LijstY, Width - rh, rh), Stijl.Sub, opm);
			return;
		}
		gr.SetClip(new Rectangle(0, LijstY, Width, LijstH));
		// Starts at the first partly visible row and stops once a row begins below the list area.
		for (int i = _scroll / rh; i < _lijst.Count && i * rh - _scroll < LijstH; i++) {
			var rij = new Rectangle(D(Rand), LijstY + i * rh - _scroll, Width - D(Rand) - D(BalkB), rh);
			bool gekozen = _lijst[i].Equals(_huidig, StringComparison.OrdinalIgnoreCase);
			// The current font gets Selectie and the hovered row UitklapHover. When both fall on
			// one row, it also gets an accent outline.
			if (i == _boven || gekozen) {
				using var vlak = Stijl.Rond(rij, 5 * sch);
				using var vol = new SolidBrush(gekozen ? Stijl.Selectie : Stijl.UitklapHover);
				gr.FillPath(vol, vlak);
				if (gekozen && i == _boven) using (var rand = new Pen(Stijl.Accent)) gr.DrawPath(rand, vlak);
			}
			TextRenderer.DrawText(gr, _lijst[i], Font,
				new Rectangle(rij.X + D(12), rij.Y, naamB, rh), Stijl.Tekst, opm);
			gr.DrawImageUnscaled(Beeld(_lijst[i], vb, rh), rij.X + D(12) + naamB + D(16), rij.Y);
		}
		gr.ResetClip();
		if (MaxScroll > 0) {
			using var vlak = Stijl.Rond(Greep(), 3 * sch);
			// The thumb is darker while it is being dragged.
			using var kwast = new SolidBrush(_sleep >= 0 ? Stijl.Sub : Stijl.Zwak);
			gr.FillPath(kwast, vlak);
		}
	}
}
