using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tBestellungAlt: an order the Wawi replaced (split or merged), with its shop order number and the order that took its place.
	/// </summary>
	public sealed class TBestellungAlt : WawiTable
	{
		public enum Columns
		{
			ID,
			Bestellung,
			InetBestellNr
		}

		public TBestellungAlt()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tBestellungAlt"; } }

		public long Bestellung { get { return GetInt64((int)Columns.Bestellung); } set { this[(int)Columns.Bestellung] = value; } }
		public string InetBestellNr { get { return (string)this[(int)Columns.InetBestellNr]; } set { this[(int)Columns.InetBestellNr] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kBestellungAlt");
			RegisterColumn((int)Columns.Bestellung, "kBestellung");
			RegisterColumn((int)Columns.InetBestellNr, "cInetBestellNr");
		}

		/// <summary>
		/// The order that replaced the given one, 0 when it was not replaced.
		/// </summary>
		public static long GetNewWawiOrderId(DatabaseConnector wawi, long wawiOrderId)
		{
			var alt = wawi.Select<TBestellungAlt>().Where(Columns.ID, wawiOrderId).ExecuteFirst();
			return alt == null ? 0 : alt.Bestellung;
		}

		/// <summary>
		/// The order that replaced the one with the given shop order number, 0 when none did.
		/// </summary>
		public static long GetNewWawiOrderId(DatabaseConnector wawi, string inetBestellNr)
		{
			var alt = wawi.Select<TBestellungAlt>().Where(Columns.InetBestellNr, inetBestellNr).ExecuteFirst();
			return alt == null ? 0 : alt.Bestellung;
		}
	}
}
