using System;
using System.Collections.Generic;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Procedures
{
	/// <summary>
	/// The JTL-Wawi stored procedures the connectors call. Orders and positions are written as the
	/// given rows (their keys come from spgetandupdatepk in PreInsert); deleting, the order totals,
	/// the running numbers, new attributes and finished shop items are the Wawi's procedures.
	/// </summary>
	public static class Wawi
	{
		/// <summary>
		/// The next primary key of the table, counted up by spgetandupdatepk.
		/// </summary>
		public static long GetAndUpdatePk(DatabaseConnector wawi, string tableName)
		{
			return Convert.ToInt64(wawi.Procedure("spgetandupdatepk", "cName", tableName));
		}

		public static void BestellungAnlegen(DatabaseConnector wawi, TableObject tBestellung)
		{
			wawi.Insert(tBestellung);
		}

		public static void BestellungAendern(DatabaseConnector wawi, TableObject tBestellung)
		{
			wawi.Update(tBestellung).Execute();
		}

		/// <summary>
		/// Deletes the order with its positions and totals.
		/// </summary>
		public static void BestellungLoeschen(DatabaseConnector wawi, long kBestellung)
		{
			wawi.Procedure("spBestellungLoeschen", "kBestellung", kBestellung);
		}

		/// <summary>
		/// Recomputes the totals row (tBestellungEckDaten) of the order from its positions and
		/// payments.
		/// </summary>
		public static void BestellungEckdatenAktualisieren(DatabaseConnector wawi, long kBestellung)
		{
			wawi.Procedure("spBestellungEckdatenAktualisieren", "kBestellung", kBestellung);
		}

		public static void BestellposAnlegen(DatabaseConnector wawi, TableObject tBestellpos)
		{
			wawi.Insert(tBestellpos);
		}

		public static void BestellposAendern(DatabaseConnector wawi, TableObject tBestellpos)
		{
			wawi.Update(tBestellpos).Execute();
		}

		public static void BestellposLoeschen(DatabaseConnector wawi, long kBestellPos)
		{
			wawi.Procedure("spBestellposLoeschen", "kBestellPos", kBestellPos);
		}

		/// <summary>
		/// The next number of the running number name ("Kunde", "Auftrag", ...) of the company,
		/// with its prefix and suffix; empty when the Wawi has none. With vorschau the number is
		/// only shown, not counted up.
		/// </summary>
		public static string GetNextNummer(DatabaseConnector wawi, string name, int firma, bool vorschau)
		{
			return Convert.ToString(wawi.Procedure("spGetNextNummer", "cName", name, "kFirma", firma, "nVorschau", vorschau ? 1 : 0));
		}

		/// <summary>
		/// Creates a selection attribute of the group with its name, description and values.
		/// </summary>
		public static void AddAttribut(DatabaseConnector wawi, string gruppe, string name, string beschreibung, List<string> werte)
		{
			wawi.Procedure("spAddAttribut", "cGruppe", gruppe, "cName", name, "cBeschreibung", beschreibung,
				"cWerte", werte == null ? string.Empty : string.Join("\n", werte));
		}

		/// <summary>
		/// Marks the items (ids as "1, 2, 3") of the shop as transferred.
		/// </summary>
		public static void FinishArtikel(DatabaseConnector wawi, string artikelIds, long kShop)
		{
			wawi.Procedure("spFinishArtikel", "cArtikel", artikelIds, "kShop", kShop);
		}
	}
}
