using System;
using System.Globalization;

namespace Draderel.Interface
{
	/// <summary>
	/// A language. Two instances with the same Iso (ISO 639-2 code, as the Wawi stores it) are
	/// equal, so the static instances find texts keyed by a language read from the Wawi.
	/// </summary>
	public class Sprache
	{
		public static readonly Sprache Deutsch = new Sprache { Name = "Deutsch", Iso = "ger", Iso2 = "de", Cultur = new CultureInfo("de-DE") };
		public static readonly Sprache Englisch = new Sprache { Name = "Englisch", Iso = "eng", Iso2 = "en", Cultur = new CultureInfo("en-GB") };
		public static readonly Sprache Franzoesisch = new Sprache { Name = "Französisch", Iso = "fre", Iso2 = "fr", Cultur = new CultureInfo("fr-FR") };
		public static readonly Sprache Spanisch = new Sprache { Name = "Spanisch", Iso = "spa", Iso2 = "es", Cultur = new CultureInfo("es-ES") };

		public long WawiId { get; set; }

		public string Name { get; set; }

		public bool Standard { get; set; }

		public string Iso { get; set; }

		public string Iso2 { get; set; }

		public CultureInfo Cultur { get; set; }

		public override bool Equals(object obj)
		{
			return obj is Sprache other && string.Equals(other.Iso, Iso, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return (Iso ?? string.Empty).ToLowerInvariant().GetHashCode();
		}

		public override string ToString()
		{
			return Name ?? Iso;
		}
	}
}
