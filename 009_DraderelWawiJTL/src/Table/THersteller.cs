/*
 * Maps rows of the tHersteller table to typed properties and converts them into the exchange type
 * Hersteller. Each property reads and writes a slot of the base-table indexer whose index is a
 * Columns value, and RegisterColumns binds those same indexes to database column names.
 * GetHersteller looks a manufacturer up by exact name and, when no row matches, builds a row in
 * memory with Id -1 so that a Hersteller can still be returned.
 */
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class THersteller : WawiTable, ITransformable<Hersteller>
	{
		public THersteller() : base(typeof(Columns))
		{
		}

		// methods ############################################################

		public static Hersteller GetHersteller(DatabaseConnector wawi, string name)
		{
			var tHersteller = wawi.Select<THersteller>().Where(Columns.Name, name).ExecuteFirst();
			if (tHersteller == null)
			{
				tHersteller = new THersteller();
				tHersteller.Id = -1; // necessary
				tHersteller.Name = name;
			}
			return tHersteller.Convert();
		}

		/// <summary>
		/// Copies only Id, Name, Beschreibung and Homepage; Sort and the SEO fields stay on the
		/// table row.
		/// </summary>
		public Hersteller Convert()
		{
			var hersteller = new Hersteller();
			hersteller.WawiId = Id;
			hersteller.Name = Name;
			hersteller.Beschreibung = Beschreibung;
			hersteller.Homepage = Homepage;
			return hersteller;
		}

		//Table Name, Fields, Custom,  description

		//tHersteller,kHersteller,          default               , ID
		//tHersteller, cName,               default               , Name
		//tHersteller, cHomepage,           default               , Homepage
		//tHersteller, nSort,               default               , Sort
		//tHersteller, cSeo,                SEO Metadata          , Seo
		//tHersteller, cMetaTitle,          SEO Metadata          , MetaTitle
		//tHersteller, cMetaKeywords,       SEO Metadata          , MetaKeywords
		//tHersteller, cMetaDescription,    SEO Metadata          , MetaDescription
		//tHersteller, cBeschreibung,       Anlegen/Bearbeiten -> Reiter Hersteller

		public override string TableName => "tHersteller";

		public string Name
		{
			get => (string)this[(int)Columns.Name];
			set => this[(int)Columns.Name] = value;
		}

		public string Homepage
		{
			get => (string)this[(int)Columns.Homepage];
			set => this[(int)Columns.Homepage] = value;
		}

		/// <summary>
		/// Read through GetByte, so nSort is taken as a single byte.
		/// </summary>
		public byte Sort
		{
			get => GetByte((int)Columns.Sort);
			set => this[(int)Columns.Sort] = value;
		}

		public string Seo
		{
			get => (string)this[(int)Columns.Seo];
			set => this[(int)Columns.Seo] = value;
		}

		public string MetaTitle
		{
			get => (string)this[(int)Columns.MetaTitle];
			set => this[(int)Columns.MetaTitle] = value;
		}

		public string MetaKeywords
		{
			get => (string)this[(int)Columns.MetaKeywords];
			set => this[(int)Columns.MetaKeywords] = value;
		}

		public string MetaDescription
		{
			get => (string)this[(int)Columns.MetaDescription];
			set => this[(int)Columns.MetaDescription] = value;
		}

		public string Beschreibung
		{
			get => (string)this[(int)Columns.Beschreibung];
			set => this[(int)Columns.Beschreibung] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kHersteller");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Homepage, "cHomepage");
			RegisterColumn((int)Columns.Sort, "nSort");
			RegisterColumn((int)Columns.Seo, "cSeo");
			RegisterColumn((int)Columns.MetaTitle, "cMetaTitle");
			RegisterColumn((int)Columns.MetaKeywords, "cMetaKeywords");
			RegisterColumn((int)Columns.MetaDescription, "cMetaDescription");
			RegisterColumn((int)Columns.Beschreibung, "cBeschreibung");
		}

		/// <summary>
		/// Member values are the slot indexes shared by the properties and RegisterColumns; ID is
		/// registered there but has no property in this class, as the row Id comes from the base
		/// table.
		/// </summary>
		public enum Columns
		{
			ID,
			Name,
			Homepage,
			Sort,
			Seo,
			MetaTitle,
			MetaKeywords,
			MetaDescription,
			Beschreibung,
		}
	}
}
