namespace Draderel.Interface
{
	/// <summary>
	/// Marks the connector to a Wawi.
	/// </summary>
	public interface IWawiConnector
	{
	}
}
