using System.Collections.Generic;

namespace Draderel.Interface
{
	/// <summary>
	/// An attribute or feature (Merkmal) of an article: title and value.
	/// </summary>
	public class ArtikelAttribut : MappingObject
	{
		public string Titel { get; set; }

		public string Wert { get; set; }

		/// <summary>The value in each language.</summary>
		public Dictionary<Sprache, string> Werte { get; set; }

		/// <summary>Tab of the description the attribute is shown on; 0 or less for none.</summary>
		public int Tab { get; set; }

		public override string ToString()
		{
			return $"{Titel}: {Wert}";
		}
	}
}
