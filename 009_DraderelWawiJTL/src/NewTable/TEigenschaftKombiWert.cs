/*
 * Maps one row of tEigenschaftKombiWert, which links a value-combination key to a property key and
 * a value key, all read as long through GetInt64. HasId is false, so the row has no key of its own
 * and is addressed by these three columns.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tEigenschaftKombiWert: the value one property has in a value combination (a variation child).
	/// </summary>
	public sealed class TEigenschaftKombiWert : WawiTable
	{
		public enum Columns
		{
			/// <summary>
			/// The three members are slots 0, 1 and 2, and RegisterColumns binds them in the same
			/// order.
			/// </summary>
			EigenschaftKombi,
			Eigenschaft,
			EigenschaftWert
		}

		public TEigenschaftKombiWert()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tEigenschaftKombiWert"; } }

		public long EigenschaftKombi { get { return GetInt64((int)Columns.EigenschaftKombi); } set { this[(int)Columns.EigenschaftKombi] = value; } }
		public long Eigenschaft { get { return GetInt64((int)Columns.Eigenschaft); } set { this[(int)Columns.Eigenschaft] = value; } }
		public long EigenschaftWert { get { return GetInt64((int)Columns.EigenschaftWert); } set { this[(int)Columns.EigenschaftWert] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.EigenschaftKombi, "kEigenschaftKombi");
			RegisterColumn((int)Columns.Eigenschaft, "kEigenschaft");
			RegisterColumn((int)Columns.EigenschaftWert, "kEigenschaftWert");
		}

		public override bool HasId { get { return false; } }
	}
}
