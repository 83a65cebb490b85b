using System;
using Draderel.Common.Database;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tPicklistePos, one order position put on a pick list.
	/// </summary>
	public sealed class TPicklistePos : WawiTable
	{
		public enum Columns
		{
			ID,
			Pickliste,
			BestellPos
		}

		public TPicklistePos()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tPicklistePos"; } }

		public long Pickliste { get { return GetInt64((int)Columns.Pickliste); } set { this[(int)Columns.Pickliste] = value; } }
		public long BestellPos { get { return GetInt64((int)Columns.BestellPos); } set { this[(int)Columns.BestellPos] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kPicklistePos");
			RegisterColumn((int)Columns.Pickliste, "kPickliste");
			RegisterColumn((int)Columns.BestellPos, "kBestellPos");
		}

		/// <summary>
		/// True when a position of the order is on a pick list.
		/// </summary>
		public static bool BestellungAufPickliste(DatabaseConnector wawi, Bestellung bestellung)
		{
			var positionen = wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Bestellung_kBestellung, bestellung.WawiId).Execute();
			return positionen.Count > 0 && wawi.ExistsFunction<TPicklistePos>().WhereOr(Columns.BestellPos, positionen.ConvertAll(p => p.Id).ToArray()).Execute();
		}
	}
}
