/*
 * Maps a row of tkundenattribut to typed properties. The row is a name and value pair bound to a
 * customer through kKunde, in the same layout as TBestellungAttribute but with a customer key in
 * place of the order key.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tkundenattribut, a named value attached to a customer.
	/// </summary>
	public sealed class TKundenAttribut : WawiTable
	{
		public enum Columns
		{
			ID,
			Kunde,
			Name,
			Value
		}

		public TKundenAttribut()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tkundenattribut"; } }

		/// <summary>
		/// Kunde reads kKunde as a 64-bit integer through GetInt64; Name and Value are cast
		/// straight to string.
		/// </summary>
		public long Kunde { get { return GetInt64((int)Columns.Kunde); } set { this[(int)Columns.Kunde] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string Value { get { return (string)this[(int)Columns.Value]; } set { this[(int)Columns.Value] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kKundenAttribut");
			RegisterColumn((int)Columns.Kunde, "kKunde");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Value, "cValue");
		}
	}
}
