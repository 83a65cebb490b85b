/*
 * Reads the wawi category table and builds Kategorie exchange objects for a shop, with marketplace
 * attributes from TKategorieAttribute and shop settings loaded through the unicorn connection.
 * CreateKategorieFlat fills one object from a single row, and CreateKategorie adds the parent
 * chain and the count of active child categories. Tree, child and root lookups follow
 * kOberKategorie, where 0 marks a root, and article links go through TKategorieartikel. Each
 * helper takes the wawi connector for category data and the unicorn connector plus UShop for
 * settings.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;
using Draderel.Common.Logging;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TKategorie2 : WawiTable
	{
		//Table Name, Fields, Type,   description del
		//
		//tKategorie, kKategorie,          default, ID
		//tKategorie, cName,               default, Name
		//tKategorie, cBeschreibung,       default, Beschreibung
		//tKategorie, kOberKategorie,      default, OberKategorie
		//tKategorie, cInet,               default, Inet/artikel sichtbar im Kaufland
		//tKategorie, cAktiv,              default, Aktiv
		//tKategorie, cDelInet,            default, DelInet
		//tKategorie, nSort,               default, Sort
		//tKategorie, cSeo,                seo,     Seo               => Kaufland meta_title


		public TKategorie2() : base(typeof(Columns))
		{
		}

		// methods ############################################################

		public static Node<Kategorie> GetChildrenTree(DatabaseConnector wawi, DatabaseConnector unicorn,
			UShop shop, Kategorie kategorie)
		{
			// Wraps the given category in a root node and fills it depth-first; the root Kategorie
			// is kept as passed, while its descendants are built flat.
			return AddChildren(wawi, unicorn, shop, new Node<Kategorie>(kategorie));
		}

		public static Node<Kategorie> AddChildren(DatabaseConnector wawi, DatabaseConnector unicorn,
			UShop shop, Node<Kategorie> node)
		{
			// Runs one query per node. Children are the rows whose kOberKategorie equals the
			// node's WawiId, and each child is filled recursively before the next sibling, so a
			// node with no children ends that branch.
			var tKategories = wawi.Select<TKategorie2>()
				.Where(Columns.OberKategorie, node.Value.WawiId)
				.Execute();

			foreach (var tKategorie in tKategories)
			{
				var childNode = new Node<Kategorie>(tKategorie.CreateKategorieFlat(wawi, unicorn, shop));
				node.Children.Add(childNode);

				AddChildren(wawi, unicorn, shop, childNode);
			}
			return node;
		}

		public static List<Kategorie> GetChildren(DatabaseConnector wawi, DatabaseConnector unicorn,
			UShop shop, Kategorie kategorie)
		{
			// Children are built flat, so this method does not set their OberKategorie or
			// SubCategoryCount.
			return wawi.Select<TKategorie2>()
				.Where(Columns.OberKategorie, kategorie.WawiId)
				.Execute()
				.Map(tKategorie => tKategorie.CreateKategorieFlat(wawi, unicorn, shop));
		}

		public static List<Kategorie> GetRootKategorien(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop)
		{
			// Root categories are the rows with kOberKategorie 0, returned flat like in
			// GetChildren.
			return wawi.Select<TKategorie2>()
				.Where(Columns.OberKategorie, 0)
				.Execute()
				.Map(tKategorie => tKategorie.CreateKategorieFlat(wawi, unicorn, shop));
		}

		public static List<Artikel> GetArtikel(DatabaseConnector wawi,
			DatabaseConnector unicorn, UShop shop, Kategorie kategorie)
		{
			var artikels = new List<Artikel>();
			// Each assignment row is checked against the article table, and only existing articles
			// are added, as Artikel objects that carry just WawiId.
			foreach(var tKa in wawi.Select<TKategorieartikel>().Where(TKategorieartikel.Columns.Kategorie,
						kategorie.WawiId).Execute())
			{
				var tArt = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, tKa.Artikel).ExecuteFirst();
				if (tArt != null)
				{
					artikels.Add(new Artikel {WawiId = tArt.Id});
				}
			}
			return artikels;
		}

		/// <summary>
		/// Takes the category assignments of parent and adds them to artikel, skipping any category
		/// whose WawiId artikel already lists; assignments whose category row is missing are
		/// dropped.
		/// </summary>
		public static void AddKategorien(DatabaseConnector wawi, DatabaseConnector unicorn,
			Artikel artikel, UShop shop, Artikel parent)
		{
			var artikelKategoriezuweisungen = wawi.Select<TKategorieartikel>().Where(TKategorieartikel.Columns.Artikel,
				parent.WawiId).Execute();

			foreach (var tKategoriezuweisung in artikelKategoriezuweisungen)
			{
				var kategorieToBeAdded = wawi.Select<TKategorie2>()
					.Where(Columns.ID, tKategoriezuweisung.Kategorie)
					.ExecuteFirst();

				if (kategorieToBeAdded != null)
				{
					// This check also covers categories added earlier in the same loop, because it
					// reads artikel.Kategorien after each Add.
					if (artikel.Kategorien.All(k => k.WawiId != kategorieToBeAdded.Id))
					{
						var newUnicornKategorie = kategorieToBeAdded.CreateKategorie(wawi, unicorn, shop);
						artikel.Kategorien.Add(newUnicornKategorie);
					}
				}
			}
		}

		/// <summary>
		/// Works like the overload above, but reads the assignments of artikel itself.
		/// </summary>
		public static void AddKategorien(DatabaseConnector wawi, DatabaseConnector unicorn,
			Artikel artikel, UShop shop)
		{
			var artikelKategoriezuweisungen = wawi.Select<TKategorieartikel>().Where(TKategorieartikel.Columns.Artikel,
				artikel.WawiId).Execute();

			foreach (var tKategoriezuweisung in artikelKategoriezuweisungen)
			{
				var kategorieToBeAdded = wawi.Select<TKategorie2>()
					.Where(Columns.ID, tKategoriezuweisung.Kategorie)
					.ExecuteFirst();

				if (kategorieToBeAdded != null)
				{
					if (artikel.Kategorien.All(k => k.WawiId != kategorieToBeAdded.Id))
					{
						var newUnicornKategorie = kategorieToBeAdded.CreateKategorie(wawi, unicorn, shop);
						artikel.Kategorien.Add(newUnicornKategorie);
					}
				}
			}
		}

		/// <summary>
		/// Returns the parent of the category with the given WawiId, fully built through
		/// CreateKategorie. It returns null when the category is missing, when it is a root
		/// (OberKategorie 0 or less), or when its parent row is missing; only the last case is
		/// logged.
		/// </summary>
		public static Kategorie LoadOberkat(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, long wawiId)
		{
			var unicornKategorie = wawi.Select<TKategorie2>().Where(Columns.ID, wawiId).ExecuteFirst();

			if (unicornKategorie != null && unicornKategorie.OberKategorie > 0)
			{
				var oberKategorie = wawi.Select<TKategorie2>().Where(Columns.ID, unicornKategorie.OberKategorie).ExecuteFirst();

				if (oberKategorie != null)
				{
					return oberKategorie.CreateKategorie(wawi, unicorn, shop);
				}
				else
				{
					Log.Warning($"Oberkategorie {unicornKategorie.Id} for Kategorie {unicornKategorie.OberKategorie} does not exist");
				}
			}
			return null;
		}

		/// <summary>
		/// Instance form of the lookup above for this row's parent. Because it calls
		/// CreateKategorie, it recurses until it reaches a root or a missing parent, so the whole
		/// ancestor chain gets built.
		/// </summary>
		private Kategorie LoadOberkat(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop)
		{
			if (OberKategorie > 0)
			{
				var oberKategorie = wawi.Select<TKategorie2>().Where(Columns.ID, OberKategorie).ExecuteFirst();

				if (oberKategorie != null)
				{
					return oberKategorie.CreateKategorie(wawi, unicorn, shop);
				}
				else
				{
					Log.Warning($"Oberkategorie {Id} for Kategorie {OberKategorie} does not exist");
				}
			}
			return null;
		}

		public Kategorie CreateKategorie(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop)
		{
			// Example: a row with OberKategorie 7, where row 7 has OberKategorie 0, gets category
			// 7 as its OberKategorie. Category 7 itself gets a null OberKategorie, and each level
			// gets its own count of active children.
			var unicornKategorie = CreateKategorieFlat(wawi, unicorn, shop);
			unicornKategorie.OberKategorie = LoadOberkat(wawi, unicorn, shop);
			unicornKategorie.SubCategoryCount = CountOnlySubcategories(wawi, unicornKategorie);

			return unicornKategorie;
		}

		public static void LoadSubcategories(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop,
			Kategorie kategorie)
		{
			// A null OberKategorie is treated as the root level, so the subcategories become the
			// list of root categories rather than the children of kategorie.
			kategorie.SubCategories = (kategorie.OberKategorie == null)
				? GetRootKategorien(wawi, unicorn, shop)
				: GetChildren(wawi, unicorn, shop, kategorie);
		}

		private Kategorie CreateKategorieFlat(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop)
		{
			var marketplace = shop.Marketplace;
			// Attributes for the shop's marketplace are passed to the Kategorie constructor before
			// any other field is set.
			var kategorie = new Kategorie(TKategorieAttribute.GetAttributes(wawi, marketplace, this));
			kategorie.WawiId = Id;
			// Falls back to the ID when nSort is 0 or negative: Sort 5 gives position 5, while
			// Sort 0 with Id 42 gives 42.
			kategorie.KategoriePosition = (Sort > 0) ? Sort : (int) Id;

			kategorie.MultiName.ValueWawi = Name;
			kategorie.MultiBeschreibung.ValueWawi = Beschreibung;
			kategorie.MultiMetaTitle.ValueWawi = Seo;
			// Active only for the exact string "Y"; null, "N" or a lowercase "y" give false.
			kategorie.MultiAktiv.ValueWawi = (Aktiv != null) && (Aktiv == "Y");
			// Shop settings are applied after the wawi values are in place.
			var uShopSettings = SettingsConnector.LoadSettings(unicorn, shop, kategorie);
			uShopSettings.Apply(kategorie);

			return kategorie;
		}

		public static long CountSubcategories(DatabaseConnector wawi, Kategorie kategorie)
		{
			// Counts active children, meaning rows with cAktiv "Y". A category whose OberKategorie
			// is null counts as the root level, so for it the result is the number of active
			// roots.
			return (kategorie.OberKategorie == null)
				? wawi.AggregateFunction<TKategorie2>(0L)
					.Count(Columns.ID)
					.Where(Columns.OberKategorie, 0)
					.Where(Columns.Aktiv, "Y")
					.ExecuteInt64()
				: wawi.AggregateFunction<TKategorie2>(0L)
					.Count(Columns.ID)
					.Where(Columns.OberKategorie, kategorie.WawiId)
					.Where(Columns.Aktiv, "Y")
					.ExecuteInt64();
		}

		public static long CountOnlySubcategories(DatabaseConnector wawi, Kategorie kategorie)
		{
			// Unlike CountSubcategories, this always counts the children of kategorie.WawiId,
			// whatever its OberKategorie is; CreateKategorie uses this form.
			return wawi.AggregateFunction<TKategorie2>(0L)
				.Count(Columns.ID)
				.Where(Columns.OberKategorie, kategorie.WawiId)
				.Where(Columns.Aktiv, "Y")
				.ExecuteInt64();
		}

		public enum Columns
		{
			ID,
			Name,
			Beschreibung,
			OberKategorie,
			Inet,
			Aktiv,
			DelInet,
			Sort,
			Seo
		}

		public override string TableName => "tkategorie";

		public string Name
		{
			get => (string)this[(int)Columns.Name];
			set => this[(int)Columns.Name] = value;
		}

		public string Beschreibung
		{
			get => (string)this[(int)Columns.Beschreibung];
			set => this[(int)Columns.Beschreibung] = value;
		}

		public long OberKategorie
		{
			get => GetInt64((int)Columns.OberKategorie);
			set => this[(int)Columns.OberKategorie] = value;
		}

		public string Inet
		{
			get => (string)this[(int)Columns.Inet];
			set => this[(int)Columns.Inet] = value;
		}

		public string Aktiv
		{
			get => (string)this[(int)Columns.Aktiv];
			set => this[(int)Columns.Aktiv] = value;
		}

		public string DelInet
		{
			get => (string)this[(int)Columns.DelInet];
			set => this[(int)Columns.DelInet] = value;
		}

		public int Sort
		{
			get => GetInt32((int)Columns.Sort);
			set => this[(int)Columns.Sort] = value;
		}

		public string Seo
		{
			get => (string)this[(int)Columns.Seo];
			set => this[(int)Columns.Seo] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kKategorie");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Beschreibung, "cBeschreibung");
			RegisterColumn((int)Columns.OberKategorie, "kOberKategorie");
			RegisterColumn((int)Columns.Inet, "cInet");
			RegisterColumn((int)Columns.Aktiv, "cAktiv");
			RegisterColumn((int)Columns.DelInet, "cDelInet");
			RegisterColumn((int)Columns.Sort, "nSort");
			RegisterColumn((int)Columns.Seo, "cSeo");
		}
	}
}
