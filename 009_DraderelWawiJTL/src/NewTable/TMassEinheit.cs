/*
 * Maps a tMassEinheit row onto typed properties: the unit's code, the key of the unit it refers to
 * and the factor between them.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tMassEinheit: a unit of measure, with the base unit and factor its base price is given in.
	/// </summary>
	public sealed class TMassEinheit : WawiTable
	{
		public enum Columns
		{
			/// <summary>
			/// Named Id here, unlike the ID member in the other tables. It is still bound to
			/// kMassEinheit in RegisterColumns.
			/// </summary>
			Id,
			DisplayCode,
			BezugsMassEinheit,
			BezugsMassEinheitFaktor
		}

		public TMassEinheit()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tMassEinheit"; } }

		/// <summary>
		/// DisplayCode reads the cCode column, so the property name and the column name differ.
		/// </summary>
		public string DisplayCode { get { return (string)this[(int)Columns.DisplayCode]; } set { this[(int)Columns.DisplayCode] = value; } }
		public long BezugsMassEinheit { get { return GetInt64((int)Columns.BezugsMassEinheit); } set { this[(int)Columns.BezugsMassEinheit] = value; } }
		/// <summary>
		/// The factor is decimal, read through GetDecimal from fBezugsMassEinheitFaktor.
		/// </summary>
		public decimal BezugsMassEinheitFaktor { get { return GetDecimal((int)Columns.BezugsMassEinheitFaktor); } set { this[(int)Columns.BezugsMassEinheitFaktor] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Id, "kMassEinheit");
			RegisterColumn((int)Columns.DisplayCode, "cCode");
			RegisterColumn((int)Columns.BezugsMassEinheit, "kBezugsMassEinheit");
			RegisterColumn((int)Columns.BezugsMassEinheitFaktor, "fBezugsMassEinheitFaktor");
		}
	}
}
