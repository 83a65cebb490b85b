namespace Draderel.Interface
{
	/// <summary>
	/// The shop an order or binary belongs to (UShop.Convert).
	/// </summary>
	public class Shop
	{
		public long Id { get; set; }

		public Marketplaces Marketplace { get; set; }
	}
}
