namespace Draderel.Interface
{
	/// <summary>
	/// Which part of the article sync a run does.
	/// </summary>
	public enum SyncType
	{
		Normal,
		All,
		Mod,
		LazyAdd,
		LazyRest,
		QuickRest,
		QuickRestPrio,
		QuickDelete
	}
}
