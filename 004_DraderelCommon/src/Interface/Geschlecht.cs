/*
 * Gender of a person, with Unknown first so default(Geschlecht) is Unknown.
 */
namespace Draderel.Interface
{
	public enum Geschlecht
	{
		Unknown,
		Männlich,
		Weiblich,
		Neutral
	}
}
