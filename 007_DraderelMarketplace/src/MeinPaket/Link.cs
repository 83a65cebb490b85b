namespace Draderel.Marketplace.MeinPaket
{
	/// <summary>
	/// An item whose linked data is asked for, and how the data hangs on it.
	/// </summary>
	public class Link<T>
	{
		public T Target { get; set; }

		public LinkedTargetType Type { get; set; }
	}

	/// <summary>
	/// ArtikelBezug: the data hangs on the article itself.
	/// </summary>
	public enum LinkedTargetType
	{
		ArtikelBezug
	}
}
