namespace Draderel.Interface
{
	/// <summary>
	/// An object that has an id in the Wawi. Two objects of the same type with the same WawiId are
	/// equal, so lookups by a freshly built key find the stored object; one without a WawiId (0)
	/// equals only itself.
	/// </summary>
	public class WawiObject
	{
		public long WawiId { get; set; }

		public override bool Equals(object obj)
		{
			return ReferenceEquals(this, obj) || obj != null && obj.GetType() == GetType() && WawiId != 0 && ((WawiObject)obj).WawiId == WawiId;
		}

		public override int GetHashCode()
		{
			return WawiId.GetHashCode();
		}
	}
}
