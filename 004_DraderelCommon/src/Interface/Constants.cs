namespace Draderel.Interface
{
	/// <summary>
	/// Texts put into listings in place of missing data.
	/// </summary>
	public static class Constants
	{
		public const string NameFolgt = "Bezeichnung folgt";
		public const string BeschreibungFolgt = "Beschreibung folgt";
		public const string BeschreibungFolgtMiddle = "Eine ausführliche Beschreibung folgt.";
		public const string BeschreibungFolgtLong = "Eine ausführliche Beschreibung dieses Artikels folgt in Kürze.";
		public const string KurzBeschreibungFolgt = "Kurzbeschreibung folgt";
		public const string ManufacturerUnknown = "Hersteller unbekannt";
		public const string ArtikelHatVarianten = "Dieser Artikel ist in mehreren Varianten erhältlich. ";
		public const string Price = "Preis";
		public const string AufAnfrage = "auf Anfrage";
		public const string Aufpreis = "Aufpreis";
		/// <summary>Format of the release date note; {0} is the date.</summary>
		public const string FreigegebenAbFormat = "Erhältlich ab {0}";
		/// <summary>Value of an attribute mapping that leaves the attribute out.</summary>
		public const string NoMapping = "[keine Zuordnung]";
	}
}
