/*
 * Maps the tstring table, whose rows hold an ID on kString and a text on cValue, with properties
 * addressing row slots by Columns ordinal.
 */
namespace Draderel.Wawi.JTL.Table
{
	public sealed class TString : WawiTable
	{
		public TString() : base(typeof(Columns))
		{
		}

		public override string TableName => "tstring";

		public string Value
		{
			get => (string)this[(int)Columns.Value];
			set => this[(int)Columns.Value] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kString");
			RegisterColumn((int)Columns.Value, "cValue");
		}

		public enum Columns
		{
			ID,
			Value
		}
	}
}
