/*
 * Maps a row of tfloat to typed properties: kFloat at index 0 is the key, and fValue at index 1 is
 * read as a float through GetSingle.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tfloat: the value of a number attribute.
	/// </summary>
	public sealed class TFloat : WawiTable
	{
		public enum Columns
		{
			ID,
			Value
		}

		public TFloat()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tfloat"; } }

		public float Value { get { return GetSingle((int)Columns.Value); } set { this[(int)Columns.Value] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kFloat");
			RegisterColumn((int)Columns.Value, "fValue");
		}
	}
}
