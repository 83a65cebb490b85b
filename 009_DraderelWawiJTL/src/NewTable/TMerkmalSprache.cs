/*
 * Maps a tMerkmalSprache row, a feature name in one language, onto typed properties. The Columns
 * enum has no ID member, only the feature key, the language key and the name.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tMerkmalSprache: the name of a feature in one language.
	/// </summary>
	public sealed class TMerkmalSprache : WawiTable
	{
		public enum Columns
		{
			Merkmal,
			Sprache,
			Name
		}

		public TMerkmalSprache()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tMerkmalSprache"; } }

		public long Merkmal { get { return GetInt64((int)Columns.Merkmal); } set { this[(int)Columns.Merkmal] = value; } }
		public long Sprache { get { return GetInt64((int)Columns.Sprache); } set { this[(int)Columns.Sprache] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Merkmal, "kMerkmal");
			RegisterColumn((int)Columns.Sprache, "kSprache");
			RegisterColumn((int)Columns.Name, "cName");
		}

		/// <summary>
		/// Reports no single id key to the base class, which fits the enum having no ID slot.
		/// </summary>
		public override bool HasId { get { return false; } }
	}
}
