/*
 * Wraps the tint table, which has two columns: an ID and a 64-bit value read with GetInt64 from
 * nValue. The table name is given in lowercase as "tint".
 */
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Interface;
using Draderel.Wawi.JTL.NewTable;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TInt : WawiTable
	{
		//  tInt,                      kInt,	Default
		//  tInt,						 nValue,	Default

		public TInt() : base(typeof(Columns))
		{
		}

		public enum Columns
		{
			ID,
			Value,
		}

		public override string TableName => "tint";

		public long Value
		{
			get => GetInt64((int)Columns.Value);
			set => this[(int)Columns.Value] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kInt");
			RegisterColumn((int)Columns.Value, "nValue");
		}
	}
}
