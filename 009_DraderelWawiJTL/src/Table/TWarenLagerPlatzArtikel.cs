/*
 * Maps tWarenLagerPlatzArtikel rows holding an article key, a decimal quantity and two comment
 * texts, with no query helpers of its own.
 */
namespace Draderel.Wawi.JTL.Table
{
	public sealed class TWarenLagerPlatzArtikel : WawiTable
	{
		public enum Columns
		{
			ID,
			Artikel,
			Anzahl,
			Kommentar_1,
			Kommentar_2
		}

		public TWarenLagerPlatzArtikel()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tWarenLagerPlatzArtikel"; } }

		public int Artikel { get { return GetInt32((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
		public decimal Anzahl { get { return GetDecimal((int)Columns.Anzahl); } set { this[(int)Columns.Anzahl] = value; } }
		public string Kommentar_1 { get { return (string)this[(int)Columns.Kommentar_1]; } set { this[(int)Columns.Kommentar_1] = value; } }
		public string Kommentar_2 { get { return (string)this[(int)Columns.Kommentar_2]; } set { this[(int)Columns.Kommentar_2] = value; } }

		protected override void RegisterColumns()
		{
			// The ID slot is bound to kWarenLagerPlatz, so the inherited Id of a row reads the
			// storage place column rather than a key named after this table.
			RegisterColumn((int)Columns.ID, "kWarenLagerPlatz");
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Anzahl, "fAnzahl");
			RegisterColumn((int)Columns.Kommentar_1, "cKommentar_1");
			RegisterColumn((int)Columns.Kommentar_2, "cKommentar_2");
		}
	}
}
