namespace Draderel.Interface
{
	/// <summary>
	/// The marketplaces a shop can be on. The connector of a marketplace is the class named after
	/// the member plus "Connector".
	/// </summary>
	public enum Marketplaces
	{
		Dummy,
		Draderel,
		MeinPaket,
		AllYouNeed,
		Rakuten,
		Real,
		Mediamarkt,
		t3n,
		Hitmeister,
		Hood,
		Ricardo,
		Ricardoshops,
		SumoScout,
		Shopgate,
		Crowdfox,
		Products,
		Images
	}

	public static class MarketplacesExtension
	{
		/// <summary>
		/// Marketplaces that take uploads as batches and report their outcome later (MeinPaket,
		/// renamed to Allyouneed).
		/// </summary>
		public static bool IsAsync(this Marketplaces marketplace)
		{
			return marketplace == Marketplaces.MeinPaket || marketplace == Marketplaces.AllYouNeed;
		}
	}
}
