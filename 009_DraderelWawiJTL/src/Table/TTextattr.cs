/*
 * Maps the ttextattr table, whose rows hold an ID on kTextAttr and a text on cValue, with
 * properties addressing row slots by Columns ordinal.
 */
namespace Draderel.Wawi.JTL.Table
{
	public sealed class TTextattr : WawiTable
	{
		public TTextattr() : base(typeof(Columns))
		{
		}

		public override string TableName => "ttextattr";

		public string Value
		{
			get => (string)this[(int)Columns.Value];
			set => this[(int)Columns.Value] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kTextAttr");
			RegisterColumn((int)Columns.Value, "cValue");
		}

		public enum Columns
		{
			ID,
			Value
		}
	}
}
