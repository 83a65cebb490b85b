namespace Draderel.Interface
{
	/// <summary>
	/// Carrier of a shipment. Andere covers every carrier without a member of its own.
	/// </summary>
	public enum VersandDienstleister
	{
		Andere,
		DHL,
		DPD,
		UPS,
		GLS,
		Hermes,
		FedEx,
		GoFor,
		DeutschePost,
		TNT
	}
}
