namespace Design;

/// <summary>Geschiedenisstap: geheel afbeelding met lagen, actieve laag en optioneel selectiemasker.</summary>
sealed record Stand(string Naam, int Breedte, int Hoogte, List<Laag> Lagen, int Actief, SkiaSharp.SKBitmap? Selectie);
