namespace Draderel.Interface
{
	/// <summary>
	/// A shop as the Wawi knows it.
	/// </summary>
	public class WawiShop : WawiObject
	{
		public WawiShop()
		{
		}

		public WawiShop(long wawiId)
		{
			WawiId = wawiId;
		}

		public string Name { get; set; }
	}
}
