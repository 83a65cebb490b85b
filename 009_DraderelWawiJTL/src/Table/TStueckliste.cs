/*
 * Maps tStueckliste rows, each tying an ID on kStueckliste to an article on kArtikel with a
 * decimal quantity in fAnzahl. Properties address row slots by the Columns ordinals bound in
 * RegisterColumns.
 */
namespace Draderel.Wawi.JTL.Table
{
	public sealed class TStueckliste : WawiTable
	{
		public TStueckliste() : base(typeof(Columns))
		{
		}

		public override string TableName => "tStueckliste";

		public int Artikel
		{
			get => GetInt32((int)Columns.Artikel);
			set => this[(int)Columns.Artikel] = value;
		}

		public decimal Anzahl
		{
			get => GetDecimal((int)Columns.Anzahl);
			set => this[(int)Columns.Anzahl] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kStueckliste");
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Anzahl, "fAnzahl");
		}

		public enum Columns
		{
			ID,
			Artikel,
			Anzahl,
		}
	}
}
