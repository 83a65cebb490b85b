namespace Draderel.Interface
{
	/// <summary>
	/// Whether a payment type is offered.
	/// </summary>
	public class ZahlungsartEinstellung
	{
		public Zahlungsart Zahlungsart { get; set; }

		public bool Aktiv { get; set; }
	}
}
