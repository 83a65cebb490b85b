/*
 * Maps one row of tBestellungAttribute to typed properties. The Columns enum gives each column an
 * integer index, RegisterColumns pairs that index with the database column name, and the
 * properties read and write the row through the same index.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tBestellungAttribute, a named value attached to an order.
	/// </summary>
	public sealed class TBestellungAttribute : WawiTable
	{
		/// <summary>
		/// Each member's integer value is the index that the properties and RegisterColumns share,
		/// so ID is 0 and Value is 3.
		/// </summary>
		public enum Columns
		{
			ID,
			Bestellung,
			Name,
			Value
		}

		public TBestellungAttribute()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tBestellungAttribute"; } }

		public long Bestellung { get { return GetInt64((int)Columns.Bestellung); } set { this[(int)Columns.Bestellung] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string Value { get { return (string)this[(int)Columns.Value]; } set { this[(int)Columns.Value] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kBestellungAttribute");
			RegisterColumn((int)Columns.Bestellung, "kBestellung");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Value, "cValue");
		}
	}
}
