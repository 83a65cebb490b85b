namespace Draderel.Interface
{
	/// <summary>
	/// State of an order.
	/// </summary>
	public enum Status
	{
		Unknown,
		Neu,
		Offen,
		Unbezahlt,
		NichtFreigegeben,
		Bestätigt,
		InBearbeitung,
		Bezahlt,
		Versendet,
		Ausgeliefert,
		Storniert
	}
}
