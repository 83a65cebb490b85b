/*
 * Maps a tWarenLagerPlatz row, a named storage place in a warehouse, onto typed properties bound
 * to columns by RegisterColumns.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tWarenLagerPlatz: a storage place in a warehouse.
	/// </summary>
	public sealed class TWarenLagerPlatz : WawiTable
	{
		public enum Columns
		{
			ID,
			WarenLager,
			Name
		}

		public TWarenLagerPlatz()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tWarenLagerPlatz"; } }

		/// <summary>
		/// The warehouse key kWarenLager is read as an int through GetInt32.
		/// </summary>
		public int WarenLager { get { return GetInt32((int)Columns.WarenLager); } set { this[(int)Columns.WarenLager] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kWarenLagerPlatz");
			RegisterColumn((int)Columns.WarenLager, "kWarenLager");
			RegisterColumn((int)Columns.Name, "cName");
		}
	}
}
