namespace Draderel.Interface
{
	/// <summary>
	/// Where an article image came from.
	/// </summary>
	public enum ArtikelBildSource
	{
		NotSet,
		Wawi,
		WawiProduktbild,
		Vako,
		Filename,
		AttributeParser
	}
}
