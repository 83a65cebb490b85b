namespace Draderel.Interface
{
	/// <summary>
	/// An article offered with another one (Querverkauf); it is mapped like an article of its own.
	/// </summary>
	public class CrossSelling : Artikel
	{
	}
}
