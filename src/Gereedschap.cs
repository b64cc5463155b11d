/*
 * Defines the painting tools and one shared toolbox state that listeners watch through the
 * Veranderd event. Setting the tool, the active size or either colour raises the event; the public
 * fields change silently, so whoever writes them must call Meld afterwards. Naam and Toets are
 * static lookups from a tool to its display name and shortcut letter.
 */
using SkiaSharp;

namespace Design
{
	/// <summary>De gereedschappen van de schildersezel — net als in Photoshop.</summary>
	public enum Gereedschap
	{
		Verplaatsen, Rechthoek, Ovaal, Lasso, Toverstaf,
		Bijsnijden, Hand, Zoomen,
		Pipet, Penseel, Gum, Emmer, Verloop,
		Tekst
	}

	/// <summary>
	/// De gedeelde houding van de ezel: welk gereedschap, welke kleur, welke maat.
	/// </summary>
	public sealed class Werkbank
	{
		/// <summary>
		/// The brush is the starting tool, so Maat reads PenseelMaat until another tool is chosen.
		/// </summary>
		private Gereedschap _gereedschap = Gereedschap.Penseel;
		private SKColor _voor = SKColors.Black;
		private SKColor _achter = SKColors.White;

		// penseel en gum houden elk hun eigen maat bij
		public double PenseelMaat = 30, Hardheid = 80, Dekking = 100;
		public double GumMaat = 40;

		public int Tolerantie = 32;
		public bool Aaneengesloten = true;

		/// <summary>De optiebalk: een enkele laag of alle lagen samen?</summary>
		public bool AlleLagen;

		public int VerloopSoort;

		public bool Transformeren;

		/// <summary>
		/// Choosing the tool that is already active raises nothing, whereas the colour setters
		/// notify on every assignment, even an unchanged colour.
		/// </summary>
		public Gereedschap Gereedschap { get => _gereedschap; set { if (_gereedschap == value) return; _gereedschap = value; Veranderd?.Invoke(); } }

		/// <summary>De maat van het gekozen gereedschap: de gum of het penseel.</summary>
		public double Maat
		{
			// Only the eraser has its own size; every other tool reads and writes PenseelMaat.
			// Example: with Gum active, setting Maat to 10 leaves PenseelMaat at 30.
			get => Gereedschap == Gereedschap.Gum ? GumMaat : PenseelMaat;
			set { if (Gereedschap == Gereedschap.Gum) GumMaat = value; else PenseelMaat = value; Veranderd?.Invoke(); }
		}

		/// <summary>De voorgrondkleur.</summary>
		public SKColor Voorgrond { get => _voor; set { _voor = value; Veranderd?.Invoke(); } }

		/// <summary>De achtergrondkleur.</summary>
		public SKColor Achtergrond { get => _achter; set { _achter = value; Veranderd?.Invoke(); } }

		public event System.Action? Veranderd;

		public void Meld() => Veranderd?.Invoke();

		/// <summary>
		/// The default arm covers Zoomen and any value outside the enum.
		/// </summary>
		public static string Naam(Gereedschap g) => g switch
		{
			Gereedschap.Verplaatsen => "Verplaatsen",
			Gereedschap.Rechthoek => "Rechthoekselectie",
			Gereedschap.Ovaal => "Ovaalselectie",
			Gereedschap.Lasso => "Lasso",
			Gereedschap.Toverstaf => "Toverstaf",
			Gereedschap.Bijsnijden => "Bijsnijden",
			Gereedschap.Pipet => "Pipet",
			Gereedschap.Penseel => "Penseel",
			Gereedschap.Gum => "Gum",
			Gereedschap.Emmer => "Emmer",
			Gereedschap.Verloop => "Verloop",
			Gereedschap.Tekst => "Tekst",
			Gereedschap.Hand => "Hand",
			_ => "Zoomen"
		};

		/// <summary>De toets waaronder het gereedschap in Photoshop hoort.</summary>
		public static string Toets(Gereedschap g) => g switch
		{
			Gereedschap.Verplaatsen => "V",
			Gereedschap.Rechthoek or Gereedschap.Ovaal => "M",
			Gereedschap.Lasso => "L",
			Gereedschap.Toverstaf => "W",
			Gereedschap.Bijsnijden => "C",
			Gereedschap.Pipet => "I",
			Gereedschap.Penseel => "B",
			Gereedschap.Gum => "E",
			Gereedschap.Emmer or Gereedschap.Verloop => "G",
			Gereedschap.Tekst => "T",
			Gereedschap.Hand => "H",
			_ => "Z"
		};
	}
}
