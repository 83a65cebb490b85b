namespace Draderel.Interface
{
	/// <summary>
	/// A link of an article to a page or file.
	/// </summary>
	public class ArtikelLink : MappingObject
	{
		public string Name { get; set; }

		public string Url { get; set; }
	}
}
