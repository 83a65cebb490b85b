namespace Draderel.Interface
{
	/// <summary>
	/// Sync state of an object in the Unicorn database.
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
		Done,
		Success,
		Active,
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
