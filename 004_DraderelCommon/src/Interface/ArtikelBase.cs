using System.Collections.Generic;

namespace Draderel.Interface
{
	/// <summary>
	/// What articles and their variants have in common.
	/// </summary>
	public class ArtikelBase : MappingObject
	{
		/// <summary>
		/// Base fields a marketplace can require before an article is sent (see Artikel.Assert).
		/// </summary>
		public enum Fields
		{
			Bezeichnung,
			Beschreibung,
			Preis,
			Lagerbestand,
			ArtikelBilder,
			Ean
		}

		public string Name { get; set; }

		public List<ArtikelBild> ArtikelBilder { get; set; } = new List<ArtikelBild>();

		public List<ArtikelLink> ArtikelLinks { get; set; } = new List<ArtikelLink>();

		public int MaxArtikelBilderCount { get; set; }
	}
}
