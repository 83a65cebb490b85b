using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Interface.Exceptions;

namespace Draderel.Interface
{
	/// <summary>
	/// An article as it is passed between the Wawi, the sync state and the marketplaces.
	/// </summary>
	public class Artikel : ArtikelBase
	{
		/// <summary>
		/// Article fields a marketplace can require in addition to the base fields.
		/// </summary>
		public enum ArtikelFields
		{
			Mpn,
			EAN
		}

		/// <summary>Marks a ShopId the marketplace has not confirmed yet (Rakuten looks for "Raw").</summary>
		public const string RawPrefix = "Raw_";

		/// <summary>Marks an article that stands for a variant emulated as a single article.</summary>
		public const string EmulatedPrefix = "EMU_";

		public const string ArticlePrefix = "ART_";

		/// <summary>ShopId of a parent whose variants are listed as single articles.</summary>
		public const string EmulatedVakoChilds = "EMULATED_VAKO_CHILDS";

		/// <summary>Stock up to this count makes a quick update a priority one.</summary>
		public const int QuickPrioLimit = 5;

		private decimal? finalPreis;

		public Artikel Parent { get; set; }

		public List<VakoArtikel> VakoArtikel { get; set; } = new List<VakoArtikel>();

		public string ArtikelNummer { get; set; }

		public string Ean { get; set; }

		public string Mpn { get; set; }

		public string Isbn { get; set; }

		public string Asin { get; set; }

		public string Taric { get; set; }

		public string Herkunftsland { get; set; }

		public string Beschreibung { get; set; }

		public string BeschreibungOriginal { get; set; }

		public string KurzBeschreibung { get; set; }

		public Dictionary<Sprache, string> Bezeichnungen { get; set; } = new Dictionary<Sprache, string>();

		public Dictionary<Sprache, string> Beschreibungen { get; set; } = new Dictionary<Sprache, string>();

		public Dictionary<Sprache, string> KurzBeschreibungen { get; set; } = new Dictionary<Sprache, string>();

		public string Hinweis { get; set; }

		public string Anmerkung { get; set; }

		public string Suchbegriffe { get; set; }

		public string ErrorMessages { get; set; }

		public string InactiveReason { get; set; }

		public Hersteller Hersteller { get; set; }

		public Dictionary<string, string> FunktionsAttribute { get; set; } = new Dictionary<string, string>();

		public List<ArtikelAttribut> ArtikelAttribute { get; set; } = new List<ArtikelAttribut>();

		public List<ArtikelAttribut> ArtikelMerkmale { get; set; } = new List<ArtikelAttribut>();

		public List<ArtikelAttribut> EigeneFelder { get; set; } = new List<ArtikelAttribut>();

		public List<EigenschaftBase> EigenschaftenNamen { get; set; } = new List<EigenschaftBase>();

		public List<FreitextEigenschaft> FreitextEigenschaften { get; set; } = new List<FreitextEigenschaft>();

		public List<Kategorie> Kategorien { get; set; } = new List<Kategorie>();

		public List<Kundengruppe> KundenGruppen { get; set; } = new List<Kundengruppe>();

		public List<CrossSelling> ArtikelQuerverkaufe { get; set; } = new List<CrossSelling>();

		public List<WawiShop> Shops { get; set; } = new List<WawiShop>();

		public List<Sprache> SupportedLanguages { get; set; } = new List<Sprache>();

		public List<Waehrung> SupportedWaehrungen { get; set; } = new List<Waehrung>();

		public Steuer MwSt { get; set; }

		public decimal Preis { get; set; }

		public decimal PreisReduziert { get; set; }

		public decimal PreisUvp { get; set; }

		public decimal? OriginalPreis { get; set; }

		public decimal? OriginalPreisReduziert { get; set; }

		public Waehrung OriginalWaehrung { get; set; }

		public Dictionary<Waehrung, decimal> Preise { get; set; }

		public Dictionary<int, decimal> StaffelPreise { get; set; }

		public Dictionary<int, decimal> OriginalStaffelPreise { get; set; }

		public bool PreisBerechnet { get; set; }

		public decimal EkNetto { get; set; }

		/// <summary>Order line: price of all units of the line.</summary>
		public decimal GesammtPreis { get; set; }

		/// <summary>Order line: discount.</summary>
		public decimal Rabatt { get; set; }

		public Grundpreis Grundpreis { get; set; }

		/// <summary>
		/// The price the marketplace gets: unless set, the reduced price when there is one below
		/// the normal price, else the normal price.
		/// </summary>
		public decimal FinalPreis
		{
			get => finalPreis ?? (PreisReduziert > 0 && PreisReduziert < Preis ? PreisReduziert : Preis);
			set => finalPreis = value;
		}

		public bool HasPrice => FinalPreis > 0;

		public DateTime? SonderpreisDatum { get; set; }

		public decimal LagerbestandWawi { get; set; }

		public int? ArtikelPuffer { get; set; }

		public int GlobalPuffer { get; set; }

		/// <summary>
		/// Stock offered on the marketplace: the Wawi stock less the global and the article's own
		/// buffer, never below 0.
		/// </summary>
		public decimal Lagerbestand => Math.Max(0, LagerbestandWawi - GlobalPuffer - (ArtikelPuffer ?? 0));

		public bool StockPolicyWawi { get; set; }

		public bool StockPolicy => StockPolicyWawi;

		public bool LagerAktiv { get; set; }

		public List<int> Lager { get; set; } = new List<int>();

		public long Menge { get; set; }

		public double MindestBestellMenge { get; set; }

		public double Staffelung { get; set; }

		public bool HatDropshippingLieferant { get; set; }

		public int Lieferzeit { get; set; }

		public string Lieferstatus { get; set; }

		public int Bearbeitungszeit { get; set; }

		public long VersandKlasse { get; set; }

		public float ArtikelGewicht { get; set; }

		public float VersandGewicht { get; set; }

		public DateTime? ErscheinungsDatum { get; set; }

		public DateTime? LastCheck { get; set; }

		public DateTime? LastChange { get; set; }

		public Condition Condition { get; set; }

		public string ConditionText { get; set; }

		public Condition ZustandEbay { get; set; }

		public Condition ZustandGoogle { get; set; }

		public Condition ZustandAmazon { get; set; }

		public string ZustandSuffix { get; set; }

		public string ZustandStringDe { get; set; }

		public string ZustandStringEn { get; set; }

		public int Fsk { get; set; } = -1;

		public int Usk { get; set; } = -1;

		public bool Homepage { get; set; }

		/// <summary>
		/// Set by the function attribute "unverkaeuflich" (or "unverkäuflich") with "ja", "true"
		/// or "1".
		/// </summary>
		public bool Unverkaeuflich => new[] { "unverkaeuflich", "unverkäuflich" }.Any(key =>
			FunktionsAttribute.TryGetValue(key, out var wert) && new[] { "ja", "true", "1" }.Contains((wert ?? string.Empty).Trim().ToLower()));

		public bool IsKonfiguratorartikel { get; set; }

		public int ArtikelType { get; set; }

		public string EAMapping { get; set; }

		public string OrderItemId { get; set; }

		public string VariantDefinitionHash { get; set; }

		public bool PicturesLoaded { get; set; }

		/// <summary>The ids of the article's images, comma separated ("3,7").</summary>
		public string Bilder => string.Join(",", ArtikelBilder.Select(bild => bild.WawiId));

		/// <summary>Whether the sync state has the article on the marketplace.</summary>
		public bool IsUploaded { get; set; }

		public bool VakoDetailsLoaded { get; set; }

		/// <summary>The article stands for a variant listed as a single article.</summary>
		public bool Emulated { get; set; }

		/// <summary>A variation parent whose variants (VakoArtikel) go with it, or a child of another article (a variant).</summary>
		public bool IsVako => Parent != null || VakoArtikel?.Count > 0;

		public MultiValue<bool> MultiAktiv { get; } = new MultiValue<bool>();

		public bool Aktiv => MultiAktiv.Value;

		public MultiValue<string> MultiPortalId { get; } = new MultiValue<string>();

		public MultiValue<string> MultiPortalName { get; } = new MultiValue<string>();

		public string PortalFallbackId { get; set; }

		public string PortalId => MultiPortalId.Value ?? PortalFallbackId;

		public string PortalName => MultiPortalName.Value;

		/// <summary>
		/// Value of the attribute or feature (Merkmal) with this title, the attributes first;
		/// null when there is none.
		/// </summary>
		public virtual string FindAttribute(string titel)
		{
			var found = ArtikelAttribute.Concat(ArtikelMerkmale)
				.FirstOrDefault(attribut => string.Equals(attribut.Titel, titel, StringComparison.OrdinalIgnoreCase));
			return found?.Wert;
		}

		/// <summary>
		/// One error for each required field without content.
		/// </summary>
		public List<ItemError> Assert(List<Fields> fields)
		{
			var errors = new List<ItemError>();
			foreach (var field in fields.Distinct())
			{
				switch (field)
				{
					case Fields.Bezeichnung:
						if (string.IsNullOrWhiteSpace(Name)) errors.Add(ItemError.Artikel.Allgemeines.ArticleHasNoName);
						break;
					case Fields.Beschreibung:
						if (string.IsNullOrWhiteSpace(Beschreibung)) errors.Add(ItemError.Artikel.Beschreibungen.DescriptionNotFound);
						break;
					case Fields.Preis:
						if (!HasPrice) errors.Add(ItemError.Artikel.Allgemeines.ArticleHasNoPrice);
						break;
					case Fields.Lagerbestand:
						if (StockPolicy && Lagerbestand <= 0) errors.Add(ItemError.Artikel.Allgemeines.AvailbilityMustBeGreater0);
						break;
					case Fields.ArtikelBilder:
						if (ArtikelBilder == null || ArtikelBilder.Count == 0) errors.Add(ItemError.Artikel.Bilder.GotNoPictureUrlOrBytes);
						break;
					case Fields.Ean:
						if (string.IsNullOrWhiteSpace(Ean)) errors.Add(ItemError.Artikel.Allgemeines.ArticleHasNoEan);
						break;
				}
			}
			return errors;
		}

		/// <summary>
		/// One error for each required field without content.
		/// </summary>
		public List<ItemError> Assert(List<ArtikelFields> fields)
		{
			var errors = new List<ItemError>();
			foreach (var field in fields.Distinct())
			{
				switch (field)
				{
					case ArtikelFields.Mpn:
						if (string.IsNullOrWhiteSpace(Mpn)) errors.Add(ItemError.Artikel.Allgemeines.ArticleProductDataInvalid);
						break;
					case ArtikelFields.EAN:
						if (string.IsNullOrWhiteSpace(Ean)) errors.Add(ItemError.Artikel.Allgemeines.ArticleHasNoEan);
						break;
				}
			}
			return errors;
		}

		/// <summary>
		/// Adds the image URLs given in the function attributes "bildname..." (several separated by
		/// ";") as images from the attribute parser, after the Wawi images. URLs the article has
		/// already and images beyond MaxArtikelBilderCount (when set) are left out.
		/// </summary>
		public void ApplyArtikelBildAttributes()
		{
			var urls = FunktionsAttribute.Where(pair => pair.Key.StartsWith("bildname", StringComparison.OrdinalIgnoreCase))
				.OrderBy(pair => pair.Key)
				.SelectMany(pair => (pair.Value ?? string.Empty).Split(';'))
				.Select(url => url.Trim())
				.Where(url => url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
			foreach (var url in urls)
			{
				if (MaxArtikelBilderCount > 0 && ArtikelBilder.Count >= MaxArtikelBilderCount)
				{
					break;
				}
				if (ArtikelBilder.Any(bild => string.Equals(bild.Url, url, StringComparison.OrdinalIgnoreCase)))
				{
					continue;
				}
				ArtikelBilder.Add(new ArtikelBild
				{
					Url = url,
					Source = ArtikelBildSource.AttributeParser,
					AutoVisible = true,
					Sort = ArtikelBilder.Count + 1,
					Position = ArtikelBilder.Count + 1
				});
			}
		}

		/// <summary>
		/// Puts the default image first; the others keep their order.
		/// </summary>
		public void SortImagesLikeAmazon()
		{
			ArtikelBilder = ArtikelBilder.OrderByDescending(bild => bild.DefaultImage).ToList();
		}

		public override string ToString()
		{
			return $"{Name} [{ArtikelNummer}] (WawiId {WawiId}, ShopId {ShopId})";
		}
	}
}
