/*
 * Maps a tLieferStatus row, a status text in one language, onto typed properties whose slots
 * RegisterColumns binds to column names.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tLieferStatus: a delivery status text in one language.
	/// </summary>
	public sealed class TLieferStatus : WawiTable
	{
		public enum Columns
		{
			ID,
			Sprache,
			Name
		}

		public TLieferStatus()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tLieferStatus"; } }

		public long Sprache { get { return GetInt64((int)Columns.Sprache); } set { this[(int)Columns.Sprache] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kLieferStatus");
			RegisterColumn((int)Columns.Sprache, "kSprache");
			RegisterColumn((int)Columns.Name, "cName");
		}

		/// <summary>
		/// Overrides the base default so the row reports no single id key. The ID slot stays bound
		/// to kLieferStatus above.
		/// </summary>
		public override bool HasId { get { return false; } }
	}
}
