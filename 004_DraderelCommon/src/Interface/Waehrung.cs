/*
 * Currencies a value can carry; Undefined, being 0, is the default.
 */
namespace Draderel.Interface
{
	public enum Waehrung
	{
		Undefined,
		Euro,
		Franken
	}
}
