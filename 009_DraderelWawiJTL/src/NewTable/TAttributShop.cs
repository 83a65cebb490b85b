/*
 * Maps rows of the link table tAttributShop, which pairs an attribute key with a shop key. HasId
 * is false, so a row is identified only by that pair of keys.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tAttributShop: an attribute given to one shop.
	/// </summary>
	public sealed class TAttributShop : WawiTable
	{
		/// <summary>
		/// Member values index the base row's slots, and RegisterColumns ties each slot to its SQL
		/// column.
		/// </summary>
		public enum Columns
		{
			Attribut,
			Shop
		}

		public TAttributShop()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tAttributShop"; } }

		public int Attribut { get { return GetInt32((int)Columns.Attribut); } set { this[(int)Columns.Attribut] = value; } }
		public int Shop { get { return GetInt32((int)Columns.Shop); } set { this[(int)Columns.Shop] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Attribut, "kAttribut");
			RegisterColumn((int)Columns.Shop, "kShop");
		}

		public override bool HasId { get { return false; } }
	}
}
