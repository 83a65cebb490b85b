/*
 * Clear removes every row, and Insert adds one row for each id in the given sequence, so a caller
 * that replaces the tracked set clears first.
 */
using System.Collections.Generic;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of draderel_tExistingArtikel: the Wawi ids a shop tracks, which the draderel_v*Existing*
	/// views join against.
	/// </summary>
	public sealed class TExistingArtikel : WawiTable
	{
		public enum Columns
		{
			ID
		}

		public TExistingArtikel()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "draderel_tExistingArtikel"; } }

		/// <summary>
		/// The key is the Wawi item id that Insert sets below, not one counted up by
		/// spgetandupdatepk.
		/// </summary>
		public override bool UsePkProcedure { get { return false; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kWawiId");
		}

		public static void Clear(DatabaseConnector wawi)
		{
			wawi.Delete<TExistingArtikel>().Execute();
		}

		public static void Insert(DatabaseConnector wawi, IEnumerable<long> artikelIds)
		{
			// Each id costs one Insert call; an empty sequence adds nothing.
			foreach (long id in artikelIds)
				wawi.Insert(new TExistingArtikel { Id = id });
		}
	}
}
