namespace Draderel.Interface
{
	/// <summary>
	/// A versioned binary stored for a shop under a key.
	/// </summary>
	public class Binary
	{
		public string ShopId { get; set; }

		public Shop Shop { get; set; }

		public string Key { get; set; }

		public string Version { get; set; }

		public byte[] BinaryBytes { get; set; }
	}
}
