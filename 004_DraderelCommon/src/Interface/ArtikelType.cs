namespace Draderel.Interface
{
	/// <summary>
	/// Kind of an order line.
	/// </summary>
	public enum ArtikelType
	{
		Article,
		Shipment,
		Coupon
	}
}
