/*
 * Maps tXSell rows that link an article to a cross-selling article and a cross-selling group, all
 * three read as int through GetInt32.
 */
namespace Draderel.Wawi.JTL.Table
{
	public sealed class TXSell : WawiTable
	{
		public enum Columns
		{
			ID,
			Artikel,
			XSellArtikel,
			XSellGruppe
		}

		public TXSell()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tXSell"; } }

		public int Artikel { get { return GetInt32((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
		public int XSellArtikel { get { return GetInt32((int)Columns.XSellArtikel); } set { this[(int)Columns.XSellArtikel] = value; } }
		public int XSellGruppe { get { return GetInt32((int)Columns.XSellGruppe); } set { this[(int)Columns.XSellGruppe] = value; } }

		protected override void RegisterColumns()
		{
			// ID is bound to kXSell; the other three slots hold the k-prefixed id columns.
			RegisterColumn((int)Columns.ID, "kXSell");
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.XSellArtikel, "kXSellArtikel");
			RegisterColumn((int)Columns.XSellGruppe, "kXSellGruppe");
		}
	}
}
