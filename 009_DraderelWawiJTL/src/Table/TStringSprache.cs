/*
 * Maps a tstringsprache row onto properties indexed by the Columns enum, with RegisterColumns
 * naming the database column behind each index. Such a row holds the value of one string attribute
 * in one language.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tstringsprache: the value of a string attribute in one language.
	/// </summary>
	public sealed class TStringSprache : WawiTable
	{
		public enum Columns
		{
			String,
			Sprache,
			Value
		}

		public TStringSprache()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tstringsprache"; } }

		public long String { get { return GetInt64((int)Columns.String); } set { this[(int)Columns.String] = value; } }
		public long Sprache { get { return GetInt64((int)Columns.Sprache); } set { this[(int)Columns.Sprache] = value; } }
		public string Value { get { return (string)this[(int)Columns.Value]; } set { this[(int)Columns.Value] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.String, "kString");
			RegisterColumn((int)Columns.Sprache, "kSprache");
			RegisterColumn((int)Columns.Value, "cValue");
		}

		/// <summary>
		/// Columns has no ID member, so the row tells the base class that it carries no ID of its
		/// own. The String and Sprache keys are its only references.
		/// </summary>
		public override bool HasId { get { return false; } }
	}
}
