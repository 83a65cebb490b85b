using System;
using Draderel.Common.Database;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tLieferschein, a delivery note of an order.
	/// </summary>
	public sealed class TLieferschein : WawiTable
	{
		public enum Columns
		{
			ID,
			Bestellung
		}

		public TLieferschein()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tLieferschein"; } }

		public long Bestellung { get { return GetInt64((int)Columns.Bestellung); } set { this[(int)Columns.Bestellung] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kLieferschein");
			RegisterColumn((int)Columns.Bestellung, "kBestellung");
		}

		/// <summary>
		/// The shipping info of this delivery note, under its key; items and shipments are added by the caller.
		/// </summary>
		public LieferscheinVersandInfo ToLieferscheinVersandInfo()
		{
			return new LieferscheinVersandInfo { WawiId = Id };
		}
	}
}
