/*
 * Maps rows of vArtikelAttributSprachePlattform, which hold four integer keys: Attribut, Artikel,
 * Shop and ArtikelAttribut. The accessors read and write the base indexer at their Columns index.
 * The mapping has no ID column of its own.
 */
using Draderel.Common.Exchange;

namespace Draderel.Wawi.JTL.NewTable
{
	public sealed class VArtikelAttributSprachePlattform : WawiTable
	{
		public VArtikelAttributSprachePlattform() : base(typeof(Columns)) { }

		public override string TableName { get { return "vArtikelAttributSprachePlattform"; } }

		/// <summary>
		/// HasId returns false, in line with the Columns enum, which has no ID member and starts at
		/// Attribut as index 0.
		/// </summary>
		public override bool HasId { get { return false; } }

		public int Attribut { get { return GetInt32((int)Columns.Attribut); } set { this[(int)Columns.Attribut] = value; } }
		public int Artikel { get { return GetInt32((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
		public int Shop { get { return GetInt32((int)Columns.Shop); } set { this[(int)Columns.Shop] = value; } }
		public int ArtikelAttribut { get { return GetInt32((int)Columns.ArtikelAttribut); } set { this[(int)Columns.ArtikelAttribut] = value; } }

		/// <summary>
		/// Only the four key columns are registered; no kAttribut-style primary key is bound to an
		/// ID index here.
		/// </summary>
		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Attribut, "kAttribut");
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Shop, "kShop");
			RegisterColumn((int)Columns.ArtikelAttribut, "kArtikelAttribut");
		}

		public enum Columns
		{
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Attribut,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Artikel,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Shop,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ArtikelAttribut,
		}
	}
}
