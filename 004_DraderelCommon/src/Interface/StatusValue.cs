namespace Draderel.Interface
{
	/// <summary>
	/// Sync state of an object in the Unicorn database. A listed object is Uploaded, the state
	/// the ghost check reads as Active.
	/// </summary>
	public enum StatusValue
	{
		None,
		New,
		Scheduled,
		Pending,
		Progress,
		InProgress,
		Processed,
		Transmitted,
		Uploaded,
		Active = Uploaded,
		Done,
		Success,
		CurrentlyActive,
		Inactive,
		Deleted,
		Failed,
		Error,
		EventualError,
		Assert,
		IgnoredFromMMC,
		OplusSuccess,
		OplusError
	}
}
