/*
 * Maps one row of tBestellungColor to typed properties, with the Columns enum indexes linking each
 * property to the column name that RegisterColumns gives it.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tBestellungColor, a colour orders can be marked with.
	/// </summary>
	public sealed class TBestellungColor : WawiTable
	{
		public enum Columns
		{
			ID,
			Name,
			Color
		}

		public TBestellungColor()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tBestellungColor"; } }

		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		/// <summary>
		/// Color reads nColor as a 64-bit integer through GetInt64, while Name casts the raw cell
		/// straight to string.
		/// </summary>
		public long Color { get { return GetInt64((int)Columns.Color); } set { this[(int)Columns.Color] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kColor");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Color, "nColor");
		}
	}
}
