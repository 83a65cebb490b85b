using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tBestellungAttributeKey: a name order attributes may have.
	/// </summary>
	public sealed class TBestellungAttributeKey : WawiTable
	{
		public enum Columns
		{
			ID,
			Name
		}

		public TBestellungAttributeKey()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tBestellungAttributeKey"; } }

		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kBestellungAttributeKey");
			RegisterColumn((int)Columns.Name, "cName");
		}

		/// <summary>
		/// Adds the attribute name unless it is there.
		/// </summary>
		public static void CreateBestellattributKey(DatabaseConnector wawi, string name)
		{
			if (!wawi.ExistsFunction<TBestellungAttributeKey>().Where(Columns.Name, name).Execute())
			{
				wawi.Insert(new TBestellungAttributeKey { Name = name });
			}
		}
	}
}
