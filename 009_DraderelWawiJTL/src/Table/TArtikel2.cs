using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tArtikel in the old Wawi schema (versions below JtlConnector.MinVersion), where the
	/// item holds its name, texts and tax rate itself. Builds the shop items of the old connector
	/// (JtlConnector2) from it, with the old schema's images, categories, attributes and media
	/// files; a variation child is a row whose kVaterArtikel names its parent.
	/// </summary>
	public sealed class TArtikel2 : WawiTable
	{
		public enum Columns
		{
			ID,
			ArtNr,
			Name,
			Beschreibung,
			KurzBeschreibung,
			VKNetto,
			MwSt,
			EKNetto,
			Lagerbestand,
			Aktiv,
			Barcode,
			Gewicht,
			ArtGewicht,
			VaterArtikel,
			Mod,
			Stueckliste,
			Erscheinungsdatum
		}

		public TArtikel2()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tArtikel"; } }

		public string ArtNr { get { return (string)this[(int)Columns.ArtNr]; } set { this[(int)Columns.ArtNr] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string Beschreibung { get { return (string)this[(int)Columns.Beschreibung]; } set { this[(int)Columns.Beschreibung] = value; } }
		public string KurzBeschreibung { get { return (string)this[(int)Columns.KurzBeschreibung]; } set { this[(int)Columns.KurzBeschreibung] = value; } }
		public decimal VKNetto { get { return GetDecimal((int)Columns.VKNetto); } set { this[(int)Columns.VKNetto] = value; } }
		/// <summary>
		/// The tax rate in percent, held by the item itself in the old schema.
		/// </summary>
		public float MwSt { get { return GetSingle((int)Columns.MwSt); } set { this[(int)Columns.MwSt] = value; } }
		public decimal EKNetto { get { return GetDecimal((int)Columns.EKNetto); } set { this[(int)Columns.EKNetto] = value; } }
		public decimal Lagerbestand { get { return GetDecimal((int)Columns.Lagerbestand); } set { this[(int)Columns.Lagerbestand] = value; } }
		public bool Aktiv { get { return DecodeStringBool((int)Columns.Aktiv); } set { EncodeStringBool((int)Columns.Aktiv, value); } }
		public string Barcode { get { return (string)this[(int)Columns.Barcode]; } set { this[(int)Columns.Barcode] = value; } }
		public decimal Gewicht { get { return GetDecimal((int)Columns.Gewicht); } set { this[(int)Columns.Gewicht] = value; } }
		public decimal ArtGewicht { get { return GetDecimal((int)Columns.ArtGewicht); } set { this[(int)Columns.ArtGewicht] = value; } }
		public int VaterArtikel { get { return GetInt32((int)Columns.VaterArtikel); } set { this[(int)Columns.VaterArtikel] = value; } }
		public DateTime? Mod { get { return (DateTime?)this[(int)Columns.Mod]; } set { this[(int)Columns.Mod] = value; } }
		public int Stueckliste { get { return GetInt32((int)Columns.Stueckliste); } set { this[(int)Columns.Stueckliste] = value; } }
		public DateTime? Erscheinungsdatum { get { return (DateTime?)this[(int)Columns.Erscheinungsdatum]; } set { this[(int)Columns.Erscheinungsdatum] = value; } }

		/// <summary>
		/// The gross price: the net price with the item's tax rate.
		/// </summary>
		public decimal VKBrutto { get { return JtlConnector.CalcBrutto(VKNetto, Steuer.GetSteuer((decimal)MwSt)); } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kArtikel");
			RegisterColumn((int)Columns.ArtNr, "cArtNr");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Beschreibung, "cBeschreibung");
			RegisterColumn((int)Columns.KurzBeschreibung, "cKurzBeschreibung");
			RegisterColumn((int)Columns.VKNetto, "fVKNetto");
			RegisterColumn((int)Columns.MwSt, "fMwSt");
			RegisterColumn((int)Columns.EKNetto, "fEKNetto");
			RegisterColumn((int)Columns.Lagerbestand, "fLagerbestand");
			RegisterColumn((int)Columns.Aktiv, "cAktiv");
			RegisterColumn((int)Columns.Barcode, "cBarcode");
			RegisterColumn((int)Columns.Gewicht, "fGewicht");
			RegisterColumn((int)Columns.ArtGewicht, "fArtGewicht");
			RegisterColumn((int)Columns.VaterArtikel, "kVaterArtikel");
			RegisterColumn((int)Columns.Mod, "dMod");
			RegisterColumn((int)Columns.Stueckliste, "kStueckliste");
			RegisterColumn((int)Columns.Erscheinungsdatum, "dErscheinungsdatum");
		}

		#region items

		/// <summary>
		/// The shop item of this row with its images, categories, attributes, media files and
		/// active variation children.
		/// </summary>
		public Artikel CreateArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, List<Features> supportedFeatures)
		{
			var artikel = new Artikel();
			UpdateArtikel(wawi, unicorn, shop, supportedLanguages, artikel, supportedFeatures);
			return artikel;
		}

		/// <summary>
		/// The shop item of this row with its plain fields only (no images, categories, attributes
		/// or children).
		/// </summary>
		public Artikel CreateMinimumArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, List<Features> supportedFeatures, int maxPictures)
		{
			var artikel = new Artikel();
			AddBasicProperties(wawi, artikel);
			return artikel;
		}

		public static Artikel CreateMinimumArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, TArtikel2 tArtikel, List<Sprache> supportedLanguages, List<Features> supportedFeatures, int maxPictures)
		{
			return tArtikel.CreateMinimumArtikel(wawi, unicorn, shop, supportedLanguages, supportedFeatures, maxPictures);
		}

		/// <summary>
		/// Fills the item from this row as CreateArtikel does; the children are loaded again.
		/// </summary>
		public void UpdateArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, Artikel artikel, List<Features> supportedFeatures)
		{
			AddBasicProperties(wawi, artikel);
			AddDetails(wawi, unicorn, shop, supportedLanguages, artikel);
			AddVakos(wawi, unicorn, shop, supportedLanguages, new Dictionary<long, Artikel>(), artikel, supportedFeatures, unicorn.LoadSettings(shop, false));
			InheritCategories(artikel);
		}

		/// <summary>
		/// Fills the variation child vako of parent from this (child) row.
		/// </summary>
		public void UpdateChild(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, Dictionary<long, Artikel> knownArtikel,
			Artikel parent, VakoArtikel vako, List<Features> supportedFeatures, ShopSettings shopSettings)
		{
			vako.Parent = parent;
			AddBasicProperties(wawi, vako);
			AddDetails(wawi, unicorn, shop, supportedLanguages, vako);
			if (parent.Kategorien != null)
			{
				foreach (var kategorie in parent.Kategorien.Where(k => vako.Kategorien.All(v => v.WawiId != k.WawiId)))
				{
					vako.Kategorien.Add(kategorie);
				}
			}
		}

		private void AddBasicProperties(DatabaseConnector wawi, Artikel artikel)
		{
			artikel.WawiId = Id;
			artikel.ArtikelNummer = ArtNr;
			artikel.Name = Name;
			artikel.Beschreibung = Beschreibung;
			artikel.KurzBeschreibung = KurzBeschreibung;
			artikel.MwSt = Steuer.GetSteuer((decimal)MwSt);
			artikel.Preis = VKBrutto;
			artikel.LagerbestandWawi = Lagerbestand > 0 ? Lagerbestand : 0;
			artikel.MultiAktiv.ValueWawi = Aktiv;
			artikel.ArtikelGewicht = (float)ArtGewicht;
			artikel.VersandGewicht = (float)Gewicht;
			artikel.ErscheinungsDatum = Erscheinungsdatum;
			artikel.LastChange = Mod;
			artikel.LastCheck = TimeStamp;
			if (NewTable.TArtikel.CheckEan(Barcode))
			{
				artikel.Ean = Barcode;
			}
		}

		/// <summary>
		/// Images, categories, attributes and media files of the old schema; a failing part is
		/// logged and the others still run.
		/// </summary>
		private static void AddDetails(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, Artikel artikel)
		{
			Common.Utils.ExceptionUtils.DoCatched(() => TArtikelBild.AddImages(unicorn, wawi, artikel), false, Log.LogLevel.Warning);
			Common.Utils.ExceptionUtils.DoCatched(() => TKategorie2.AddKategorien(wawi, unicorn, artikel, shop), false, Log.LogLevel.Warning);
			Common.Utils.ExceptionUtils.DoCatched(() => TAttribut.AddAttribute(wawi, unicorn, artikel, supportedLanguages ?? new List<Sprache>()), false, Log.LogLevel.Warning);
			Common.Utils.ExceptionUtils.DoCatched(() => TMedienDatei.AddMedienDateien(wawi, unicorn, shop, artikel), false, Log.LogLevel.Warning);
		}

		#endregion

		#region variation children

		/// <summary>
		/// Calls onVako for each active child of the item, in the order of their keys.
		/// </summary>
		public static void LoadVakos(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel, Action<VakoArtikel> onVako,
			List<Features> supportedFeatures, ShopSettings shopSettings)
		{
			foreach (var kind in GetKinder(wawi, artikel))
			{
				var vako = new VakoArtikel(artikel, shopSettings != null && shopSettings.InheritAttributeToParent);
				kind.UpdateChild(wawi, unicorn, shop, new List<Sprache>(), new Dictionary<long, Artikel>(), artikel, vako, supportedFeatures, shopSettings);
				onVako(vako);
			}
		}

		/// <summary>
		/// Adds the item's active children to its variants; a child already there (same WawiId) is
		/// replaced in place.
		/// </summary>
		public static void AddVakos(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, Dictionary<long, Artikel> knownArtikel,
			Artikel artikel, List<Features> supportedFeatures, ShopSettings shopSettings)
		{
			LoadVakos(wawi, unicorn, shop, artikel, vako =>
			{
				var index = artikel.VakoArtikel.FindIndex(v => v.WawiId == vako.WawiId);
				if (index == -1)
				{
					artikel.VakoArtikel.Add(vako);
				}
				else
				{
					artikel.VakoArtikel[index] = vako;
				}
			}, supportedFeatures, shopSettings);
		}

		/// <summary>
		/// Adds this item's active children to the item's variants (AddVakos); the old schema has
		/// no other kind of children.
		/// </summary>
		public void AddChildren(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, Dictionary<long, Artikel> knownArtikel,
			Artikel artikel, List<Features> supportedFeatures, ShopSettings shopSettings)
		{
			AddVakos(wawi, unicorn, shop, supportedLanguages, knownArtikel, artikel, supportedFeatures, shopSettings);
		}

		private static List<TArtikel2> GetKinder(DatabaseConnector wawi, Artikel artikel)
		{
			return wawi.Select<TArtikel2>().Where(Columns.VaterArtikel, artikel.WawiId).Where(Columns.Aktiv, "Y").OrderBy(Columns.ID).Execute();
		}

		/// <summary>
		/// Gives every variant the item's categories it does not have yet.
		/// </summary>
		public static void InheritCategories(Artikel artikel)
		{
			if (artikel.VakoArtikel == null || artikel.Kategorien == null)
			{
				return;
			}
			foreach (var vako in artikel.VakoArtikel)
			{
				if (vako.Kategorien == null)
				{
					vako.Kategorien = new List<Kategorie>();
				}
				foreach (var kategorie in artikel.Kategorien.Where(k => vako.Kategorien.All(v => v.WawiId != k.WawiId)).ToList())
				{
					vako.Kategorien.Add(kategorie);
				}
			}
		}

		#endregion

		#region mapping, tax, barcode

		/// <summary>
		/// Links a marketplace item to its Wawi item when it has none yet: a variant takes its
		/// parent's, else the item with the same barcode, else the one with the same item number.
		/// </summary>
		public static void LoadMapping(DatabaseConnector wawi, Artikel artikel)
		{
			if (artikel.WawiId > 0)
			{
				return;
			}
			if (artikel.WawiId < 0 && artikel.Parent != null && artikel.Parent.WawiId > 0)
			{
				artikel.WawiId = artikel.Parent.WawiId;
				return;
			}
			TArtikel2 tArtikel = null;
			if (artikel.Ean.HasContent())
			{
				tArtikel = wawi.Select<TArtikel2>().Where(Columns.Barcode, artikel.Ean).ExecuteFirst();
			}
			if (tArtikel == null && artikel.ArtikelNummer.HasContent())
			{
				tArtikel = wawi.Select<TArtikel2>().Where(Columns.ArtNr, artikel.ArtikelNummer).ExecuteFirst();
			}
			if (tArtikel != null)
			{
				artikel.WawiId = tArtikel.Id;
			}
		}

		/// <summary>
		/// The item's own tax rate (the old schema knows no tax zones); 19 percent for an unknown
		/// item.
		/// </summary>
		public static Steuer GetSteuer(DatabaseConnector wawi, UShop shop, Land lieferland, Artikel artikel)
		{
			var tArtikel = wawi.Select<TArtikel2>().Where(Columns.ID, artikel.WawiId).ExecuteFirst();
			return tArtikel == null ? Steuer.MwSt19 : Steuer.GetSteuer((decimal)tArtikel.MwSt);
		}

		/// <summary>
		/// Sets the variants' property names and values to the old schema's names
		/// (tEigenschaft/tEigenschaftWert hold them themselves).
		/// </summary>
		public static void Update(DatabaseConnector wawi, UShop shop, Artikel artikel)
		{
			foreach (var vako in artikel.VakoArtikel)
			{
				foreach (var eigenschaft in vako.Eigenschaften)
				{
					var tEigenschaft = wawi.Select<TEigenschaft>().Where(TEigenschaft.Columns.ID, eigenschaft.WawiId).ExecuteFirst();
					if (tEigenschaft != null)
					{
						eigenschaft.Name = tEigenschaft.Name;
					}
					var tWert = eigenschaft.Wert == null ? null : wawi.Select<TEigenschaftwert>().Where(TEigenschaftwert.Columns.ID, eigenschaft.Wert.WawiId).ExecuteFirst();
					if (tWert != null)
					{
						eigenschaft.Wert.Wert = tWert.Name;
					}
				}
			}
		}

		/// <summary>
		/// The item's barcode if it is a valid one (the old schema has no UPC column); empty for an
		/// unknown item.
		/// </summary>
		public static Option<string> GetEan(DatabaseConnector wawi, Artikel artikel, ShopSettings settings)
		{
			return Option<TArtikel2>.Create(wawi.Select<TArtikel2>().Where(Columns.ID, artikel.WawiId).ExecuteFirst())
				.Map(tArtikel => NewTable.TArtikel.CheckEan(tArtikel.Barcode) ? tArtikel.Barcode : null);
		}

		#endregion
	}
}
