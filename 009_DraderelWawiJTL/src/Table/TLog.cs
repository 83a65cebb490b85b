/*
 * Writes entries to the Wawi's event log: each public helper picks a LogTyp and a key (the
 * customer number, the order's shop id or the article number) and passes them to Add. Add inserts
 * one row stamped with the local time and the id of the user that
 * TBenutzer.GetOrCreateUnicornBenutzer returns. Properties read and write row cells by the numeric
 * values of Columns, which RegisterColumns maps to tLog's column names.
 */
using System;
using Draderel.Common.Database;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tLog, the Wawi's event log: what the program did to customers, orders and items is
	/// logged there under its own user so that Wawi users see it.
	/// </summary>
	public sealed class TLog : WawiTable
	{
		/// <summary>
		/// Each value is the cell index the properties and RegisterColumns use; ID has no property
		/// here and maps to kLog.
		/// </summary>
		public enum Columns
		{
			ID,
			Datum,
			Benutzer,
			Typ,
			Schluessel,
			Text
		}

		/// <summary>
		/// What a log entry is about.
		/// </summary>
		public enum LogTyp
		{
			/// <summary>
			/// Saved in nTyp as these numbers, so changing one changes how rows already in tLog
			/// read back.
			/// </summary>
			CustomerAdded = 1,
			CustomerChanged = 2,
			OrderAdded = 3,
			OrderChanged = 4,
			OrderSetPaid = 5,
			OrderRollup = 6,
			ArticleChanged = 7
		}

		public TLog()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tLog"; } }

		/// <summary>
		/// A null cell reads back as null rather than a default date.
		/// </summary>
		public DateTime? Datum { get { return (DateTime?)this[(int)Columns.Datum]; } set { this[(int)Columns.Datum] = value; } }
		public int Benutzer { get { return GetInt32((int)Columns.Benutzer); } set { this[(int)Columns.Benutzer] = value; } }
		/// <summary>
		/// A stored number not named in LogTyp still casts, giving an unnamed LogTyp value.
		/// </summary>
		public LogTyp Typ { get { return (LogTyp)GetInt32((int)Columns.Typ); } set { this[(int)Columns.Typ] = (int)value; } }
		public string Schluessel { get { return (string)this[(int)Columns.Schluessel]; } set { this[(int)Columns.Schluessel] = value; } }
		public string Text { get { return (string)this[(int)Columns.Text]; } set { this[(int)Columns.Text] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kLog");
			RegisterColumn((int)Columns.Datum, "dDatum");
			RegisterColumn((int)Columns.Benutzer, "kBenutzer");
			RegisterColumn((int)Columns.Typ, "nTyp");
			RegisterColumn((int)Columns.Schluessel, "cSchluessel");
			RegisterColumn((int)Columns.Text, "cText");
		}

		/// <summary>
		/// Only the "added" helpers let text default to null.
		/// </summary>
		public static void CustomerAdded(DatabaseConnector wawi, Kunde kunde, string text = null)
		{
			Add(wawi, LogTyp.CustomerAdded, kunde.Kundennummer, text);
		}

		public static void CustomerChanged(DatabaseConnector wawi, Kunde kunde, string text)
		{
			Add(wawi, LogTyp.CustomerChanged, kunde.Kundennummer, text);
		}

		public static void OrderAdded(DatabaseConnector wawi, Bestellung bestellung, string text = null)
		{
			// Orders are keyed by ShopId, not by their Wawi key.
			Add(wawi, LogTyp.OrderAdded, bestellung.ShopId, text);
		}

		public static void OrderChanged(DatabaseConnector wawi, Bestellung bestellung, string text)
		{
			Add(wawi, LogTyp.OrderChanged, bestellung.ShopId, text);
		}

		public static void OrderSetPaid(DatabaseConnector wawi, Bestellung bestellung, string text)
		{
			Add(wawi, LogTyp.OrderSetPaid, bestellung.ShopId, text);
		}

		public static void OrderRollup(DatabaseConnector wawi, Bestellung bestellung, string text)
		{
			Add(wawi, LogTyp.OrderRollup, bestellung.ShopId, text);
		}

		public static void ArticleChanged(DatabaseConnector wawi, Artikel artikel, string text)
		{
			Add(wawi, LogTyp.ArticleChanged, artikel.ArtikelNummer, text);
		}

		/// <summary>
		/// Writes the entry under the program's user; a failing log write is only logged here, it
		/// never stops the sync.
		/// </summary>
		private static void Add(DatabaseConnector wawi, LogTyp typ, string schluessel, string text)
		{
			// The program's user is fetched, or created, anew for every entry, and its Id is
			// narrowed to int.
			Common.Utils.ExceptionUtils.DoCatched(() => wawi.Insert(new TLog
			{
				Datum = DateTime.Now,
				Benutzer = (int)TBenutzer.GetOrCreateUnicornBenutzer(wawi).Id,
				Typ = typ,
				Schluessel = schluessel,
				Text = text
			}));
		}
	}
}
