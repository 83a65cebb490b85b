/*
 * Holds one cancellation error's consignment, code and message as settable strings.
 */
namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Notification
{
    public class CancellationError
    {
	    public string Consignment { get; set; }
	    public string Code { get; set; }
	    public string Message { get; set; }
    }
}
