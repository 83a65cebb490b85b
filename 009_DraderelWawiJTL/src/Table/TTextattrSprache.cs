/*
 * Maps a ttextattrsprache row onto properties indexed by the Columns enum, with RegisterColumns
 * naming the database column behind each index. Such a row holds the value of one text attribute
 * in one language.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of ttextattrsprache: the value of a text attribute in one language.
	/// </summary>
	public sealed class TTextattrSprache : WawiTable
	{
		public enum Columns
		{
			TextAttr,
			Sprache,
			Value
		}

		public TTextattrSprache()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "ttextattrsprache"; } }

		public long TextAttr { get { return GetInt64((int)Columns.TextAttr); } set { this[(int)Columns.TextAttr] = value; } }
		public long Sprache { get { return GetInt64((int)Columns.Sprache); } set { this[(int)Columns.Sprache] = value; } }
		public string Value { get { return (string)this[(int)Columns.Value]; } set { this[(int)Columns.Value] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.TextAttr, "kTextAttr");
			RegisterColumn((int)Columns.Sprache, "kSprache");
			RegisterColumn((int)Columns.Value, "cValue");
		}

		/// <summary>
		/// Columns has no ID member, so the row tells the base class that it has no ID. The
		/// TextAttr and Sprache keys are the only references it holds.
		/// </summary>
		public override bool HasId { get { return false; } }
	}
}
