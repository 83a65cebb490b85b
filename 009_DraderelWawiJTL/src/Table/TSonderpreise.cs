/*
 * Maps tSonderpreise rows, each giving a net price for a customer group and a shop under the key
 * kArtikelSonderpreis. Properties address row slots by Columns ordinal, which RegisterColumns
 * binds to the column names.
 */
namespace Draderel.Wawi.JTL.Table
{
	public sealed class TSonderpreise : WawiTable
	{
		public TSonderpreise() : base(typeof(Columns))
		{
		}

		public override string TableName => "tSonderpreise";

		public int KundenGruppe
		{
			get => GetInt32((int)Columns.KundenGruppe);
			set => this[(int)Columns.KundenGruppe] = value;
		}

		public int Shop
		{
			get => GetInt32((int)Columns.Shop);
			set => this[(int)Columns.Shop] = value;
		}

		/// <summary>
		/// Read from fNettoPreis through GetDecimal.
		/// </summary>
		public decimal NettoPreis
		{
			get => GetDecimal((int)Columns.NettoPreis);
			set => this[(int)Columns.NettoPreis] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kArtikelSonderpreis");
			RegisterColumn((int)Columns.KundenGruppe, "kKundenGruppe");
			RegisterColumn((int)Columns.Shop, "kShop");
			RegisterColumn((int)Columns.NettoPreis, "fNettoPreis");
		}

		public enum Columns
		{
			ID,
			KundenGruppe,
			Shop,
			NettoPreis
		}
	}
}
