/*
 * Holds an upload error's Id, Code and Message as settable strings.
 */
namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Upload
{
	public class UploadError
	{
		public string Id { get; set; }
		public string Code { get; set; }
		public string Message { get; set; }
	}
}
