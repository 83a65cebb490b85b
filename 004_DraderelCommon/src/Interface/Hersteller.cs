/*
 * A manufacturer as a WawiObject, with name, description and homepage.
 */
namespace Draderel.Interface
{
	public class Hersteller : WawiObject
	{
		public string Name { get; set; }

		public string Beschreibung { get; set; }

		public string Homepage { get; set; }
	}
}
