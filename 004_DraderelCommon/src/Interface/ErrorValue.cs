namespace Draderel.Interface
{
	/// <summary>
	/// Kind of an error: how the sync state reacts to it.
	/// </summary>
	public enum ErrorValue
	{
		None,
		No,
		NoError,
		Error,
		Assert,
		Activate,
		Inform,
		Delete,
		Inactive,
		EData,
		NotValid,
		NotSupported,
		ItemError,
		ItemNotFound,
		ArticleError,
		ApiError,
		ErrorOnUpload,
		TechnicalError,
		OplusRequired,
		OplusProductServiceDown
	}
}
