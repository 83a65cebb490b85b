/*
 * Maps a row of the view vStandardArtikel onto typed properties and offers a check of whether the
 * Wawi keeps stock for an item. Reading goes through slots bound in RegisterColumns.
 * UseLagerbestand does not use this view; it queries the item table TArtikel directly.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of the Wawi view vStandardArtikel: an item with its name in the standard language.
	/// </summary>
	public sealed class VStandardArtikel : WawiTable
	{
		public enum Columns
		{
			/// <summary>
			/// There is no ID member: the item key kArtikel is an ordinary column, which fits HasId
			/// reporting false below.
			/// </summary>
			Artikel,
			ArtNr,
			Name,
			Aktiv,
			VaterArtikel,
			Erscheinungsdatum
		}

		public VStandardArtikel()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "vStandardArtikel"; } }

		public long Artikel { get { return GetInt64((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
		public string ArtNr { get { return (string)this[(int)Columns.ArtNr]; } set { this[(int)Columns.ArtNr] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		/// <summary>
		/// Aktiv is text from cAktiv, not a bool or byte flag.
		/// </summary>
		public string Aktiv { get { return (string)this[(int)Columns.Aktiv]; } set { this[(int)Columns.Aktiv] = value; } }
		public long VaterArtikel { get { return GetInt64((int)Columns.VaterArtikel); } set { this[(int)Columns.VaterArtikel] = value; } }
		/// <summary>
		/// The release date is nullable, so a null slot reads as null.
		/// </summary>
		public DateTime? Erscheinungsdatum { get { return (DateTime?)this[(int)Columns.Erscheinungsdatum]; } set { this[(int)Columns.Erscheinungsdatum] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.ArtNr, "cArtNr");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Aktiv, "cAktiv");
			RegisterColumn((int)Columns.VaterArtikel, "kVaterArtikel");
			RegisterColumn((int)Columns.Erscheinungsdatum, "dErscheinungsdatum");
		}

		public override bool HasId { get { return false; } }

		/// <summary>
		/// Whether the Wawi keeps stock for the item (its cLagerAktiv).
		/// </summary>
		public static bool UseLagerbestand(DatabaseConnector wawi, Draderel.Interface.Artikel artikel)
		{
			// Queries TArtikel by the item's WawiId rather than this view.
			var row = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, artikel.WawiId).ExecuteFirst();
			// When no row matches, the result is false, so an unknown item counts as not keeping
			// stock.
			return row != null && row.LagerAktiv;
		}
	}
}
