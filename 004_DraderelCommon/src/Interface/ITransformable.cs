namespace Draderel.Interface
{
	/// <summary>
	/// A row that converts to an exchange type.
	/// </summary>
	public interface ITransformable<T>
	{
		T Convert();
	}
}
