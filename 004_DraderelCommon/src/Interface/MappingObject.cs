namespace Draderel.Interface
{
	/// <summary>
	/// A Wawi object mapped to an object on a marketplace (ShopId), with the sync state of that
	/// mapping.
	/// </summary>
	public class MappingObject : WawiObject
	{
		public string ShopId { get; set; }

		public ActionValue Action { get; set; }

		public StatusValue Status { get; set; }

		public string Message { get; set; }

		public long Position { get; set; }

		public Shop Shop { get; set; }
	}
}
