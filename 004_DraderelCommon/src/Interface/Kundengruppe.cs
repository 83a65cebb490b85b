/*
 * A customer group that adds nothing to WawiObject beyond its own type.
 */
namespace Draderel.Interface
{
	public class Kundengruppe : WawiObject
	{
	}
}
