/*
 * Lists installed font families from GDI+ and SkiaSharp together, and resolves a name with bold
 * and italic flags to an SKTypeface, caching each result under a lock. WindowsNaam accepts a name
 * GDI+ already knows; otherwise it reads the OpenType 'name' table of the typeface that Zoek
 * returns. Tekens remaps text for symbol fonts whose glyphs sit at U+F000 plus the character code.
 */
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;

namespace Design;

/// Alle op deze pc geïnstalleerde lettertypen, en het opzoeken van een SKTypeface per naam, vet en cursief.
public static partial class Lettertypen {
	static unsafe void* _interop;
	static bool _geprobeerd;
	readonly static Dictionary<(string, bool, bool), SKTypeface> _klaar = [];

	[DllImport("dwrite.dll")]
	private static extern unsafe int DWriteCreateFactory(int soort, Guid* iid, void** fabriek);

	/// <summary>
	/// Drops empty names and names starting with '@', keeps the first spelling of case-insensitive
	/// duplicates, and sorts in current-culture order, ignoring case.
	/// </summary>
	public static List<string> Namen() {
		using var c = new System.Drawing.Text.InstalledFontCollection();
		return c.Families.Select(f => f.Name)
			.Concat(SKFontManager.Default.FontFamilies)
			.Where(n => n != "" && n[0] != '@')
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	/// Het lettertype bij deze naam, gecached; zonder naam Segoe UI.
	public static SKTypeface Zoek(string naam, bool vet = false, bool cursief = false) {
		if (naam == "") naam = "Segoe UI";
		lock (_klaar) {
			if (_klaar.TryGetValue((naam, vet, cursief), out var r)) return r;
			var slant = cursief ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
			// The first non-null lookup wins. Weight 700 or 400 with width 5 gives bold or normal.
			r = ViaWindows(naam, vet, cursief)
				?? SKFontManager.Default.MatchFamily(naam, new SKFontStyle(vet ? 700 : 400, 5, slant))
				?? SKTypeface.FromFamilyName("Segoe UI", new SKFontStyle(vet ? 700 : 400, 5, slant))
				?? SKTypeface.Default;
			return _klaar[(naam, vet, cursief)] = r;
		}
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] // Bron: Microsoft LOGFONT (wingdi.h).
	unsafe struct LOGFONT {
		public int lfHeight, lfWidth, lfEscapement, lfOrientation, lfWeight;
		public byte lfItalic, lfUnderline, lfStrikeOut, lfCharSet, lfOutPrecision, lfClipPrecision, lfQuality, lfPitchAndFamily;
		public fixed char lfFaceName[32];
	}

	/// Familienaam zoals Windows die kent: de naam zelf als GDI+ hem kent, anders de Windows-familienaam uit de 'name'-tabel.
	public static string WindowsNaam(string naam) {
		using (var c = new System.Drawing.Text.InstalledFontCollection())
			if (c.Families.Any(f => f.Name.Equals(naam, StringComparison.OrdinalIgnoreCase)))
				return naam;
		if (!Zoek(naam).TryGetTableData(0x6E616D65/*'name'*/, out var d) || d.Length < 6)
			return naam;
		string nl = null;
		// Reads a big-endian 16-bit value at offset o, so bytes 0x04 0x09 give 0x0409.
		int T(int o) => d[o] << 8 | d[o + 1];
		// n is the record count at offset 2 and stap is the string storage offset at 4. Records
		// are 12 bytes each and start at offset 6.
		for (int i = 0, n = T(2), stap = T(4); i < n; i++) {
			int o = 6 + i * 12;
			if (o + 12 > d.Length) break;
			// Keeps only Windows-platform family-name records whose string lies inside the table.
			// o+8 is the string's length and o+10 is its offset from stap.
			if (T(o) != 3/*Windows*/ || T(o + 6) != 1/*familienaam*/ || stap + T(o + 10) + T(o + 8) > d.Length) continue;
			var w = Encoding.BigEndianUnicode.GetString(d, stap + T(o + 10), T(o + 8));
			if (T(o + 4) == 0x0409) { nl = w; break; } // Amerikaans Engels heeft de hoogste voorrang.
			nl ??= w;
		}
		// Accepts 1 to 31 characters, which fits lfFaceName's 32 chars with its terminator. Any
		// other length falls back to the given name.
		return nl is {Length: > 0 and < 32} ? nl : naam;
	}

	/// Ontbreken tekens in het lettertype, dan worden tekens tussen spatie en 256 die het lettertype wel op U+F000 + code heeft
	/// (symboollettertypen zoals Wingdings en Webdings) daarheen verschoven.
	public static string Tekens(SKTypeface t, string tekst) =>
		tekst == "" || t.ContainsGlyphs(tekst) ? tekst
			: new string(tekst.Select(c => c > 32 && c < 256 && t.GetGlyph(c) == 0 && t.GetGlyph(0xF000 + c) != 0 ? (char)(0xF000 + c) : c).ToArray());

	static unsafe void* Methode(void* o, int nr) => (*(void***)o)[nr];

	/// Het lettertypebestand dat DirectWrite bij deze naam kiest, zoals Windows het zelf zou vinden; null als het er geen heeft.
	static unsafe SKTypeface? ViaWindows(string naam, bool vet, bool cursief) {
		if (!_geprobeerd) {
			// The shared factory and its GDI interop are made once; without them every lookup
			// goes to SkiaSharp.
			_geprobeerd = true;
			Guid iid = new("b859ee5a-d838-4b5b-a2e8-1adc7d93db48"); // IDWriteFactory
			void* fabriek = null, interop = null;
			if (DWriteCreateFactory(0, &iid, &fabriek) >= 0 && fabriek != null
				&& ((delegate* unmanaged[Stdcall]<void*, void**, int>)Methode(fabriek, 17))(fabriek, &interop) >= 0) // GetGdiInterop
				_interop = interop;
		}
		if (_interop == null || naam.Length > 31) return null;
		LOGFONT lf = default;
		lf.lfWeight = vet ? 700 : 400;
		lf.lfItalic = (byte)(cursief ? 1 : 0);
		lf.lfCharSet = 1; // DEFAULT_CHARSET
		for (int i = 0; i < naam.Length; i++) lf.lfFaceName[i] = naam[i];
		void* font = null, vlak = null, bestand = null, lader = null, lokaal = null;
		try {
			// CreateFontFromLOGFONT, CreateFontFace, GetFiles, GetReferenceKey, GetLoader, and the
			// local loader's path of that key.
			if (((delegate* unmanaged[Stdcall]<void*, LOGFONT*, void**, int>)Methode(_interop, 3))(_interop, &lf, &font) < 0) return null;
			if (((delegate* unmanaged[Stdcall]<void*, void**, int>)Methode(font, 13))(font, &vlak) < 0) return null;
			uint aantal = 1;
			if (((delegate* unmanaged[Stdcall]<void*, uint*, void**, int>)Methode(vlak, 4))(vlak, &aantal, &bestand) < 0 || bestand == null) return null;
			uint index = ((delegate* unmanaged[Stdcall]<void*, uint>)Methode(vlak, 5))(vlak);
			void* sleutel; uint lengte;
			if (((delegate* unmanaged[Stdcall]<void*, void**, uint*, int>)Methode(bestand, 3))(bestand, &sleutel, &lengte) < 0) return null;
			if (((delegate* unmanaged[Stdcall]<void*, void**, int>)Methode(bestand, 4))(bestand, &lader) < 0) return null;
			Guid lokaalIid = new("b2d9f3ec-c9fe-4a11-a2ec-d86208f7c0a2"); // IDWriteLocalFontFileLoader
			if (((delegate* unmanaged[Stdcall]<void*, Guid*, void**, int>)Methode(lader, 0))(lader, &lokaalIid, &lokaal) < 0) return null;
			uint padLengte;
			if (((delegate* unmanaged[Stdcall]<void*, void*, uint, uint*, int>)Methode(lokaal, 4))(lokaal, sleutel, lengte, &padLengte) < 0) return null;
			var pad = new char[padLengte + 1];
			fixed (char* p = pad)
				if (((delegate* unmanaged[Stdcall]<void*, void*, uint, char*, uint, int>)Methode(lokaal, 5))(lokaal, sleutel, lengte, p, padLengte + 1) < 0) return null;
			return SKTypeface.FromFile(new string(pad, 0, (int)padLengte), (int)index);
		}
		finally {
			foreach (var o in new[] { (IntPtr)lokaal, (IntPtr)lader, (IntPtr)bestand, (IntPtr)vlak, (IntPtr)font })
				if (o != IntPtr.Zero) ((delegate* unmanaged[Stdcall]<void*, uint>)Methode((void*)o, 2))((void*)o);
		}
	}
}
