/*
 * Holds one menu line as data. Item builds an entry with text, icon, action and an optional
 * shortcut, and Lijn builds a separator.
 */

namespace Design;

/// Een regel in een menu: een item met tekst, pictogram, actie en sneltoets, of een scheidingslijn.
public sealed class Regel {
	/// <summary>
	/// Returns a new separator on every access.
	/// </summary>
	public static Regel Lijn => new() { Scheiding = true };
	public static Regel Item(string tekst, string pictogram, Action actie, string toets = "") =>
		new() { Tekst = tekst, Pictogram = pictogram, Actie = actie, Toets = toets };
	public string Tekst = "", Pictogram = "", Toets = "";
	public Action Actie;
	/// Een deelmenu dat pas op verzoek wordt opgebouwd.
	public Func<IEnumerable<Regel>> Onder;
	public bool Scheiding, Uit, Vink, Gevaar;
}
