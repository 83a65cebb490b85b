namespace Draderel.Interface
{
	/// <summary>
	/// What is to be done with an object, as detected on the Wawi side or stored with the sync
	/// state. Delete is the default value: a lookup that finds nothing reads as Delete. The names
	/// the pieces give a new and a changed object are one value each (Add, Modified), stored under
	/// the first.
	/// </summary>
	public enum ActionValue
	{
		Delete,
		None,
		NoAction,
		Add,
		Insert = Add,
		New = Add,
		Create = Add,
		Modified,
		Update = Modified,
		Mod = Modified,
		Change = Modified,
		Full = Modified,
		Remove,
		HardDelete,
		Inactive,
		Active,
		Pause,
		Enable,
		Disable,
		Assign,
		Manually,
		Always,
		Start,
		Sync,
		Quick,
		QuickPrio,
		LowPrio,
		PriceUpdate,
		StockUpdate,
		PriorityUpdate,
		LazyAdd,
		LazyUpdate,
		RelatedUpdate,
		SetArtikel,
		ArticleStock,
		InventoryArticle,
		UpdateVako,
		UpdatePriceVako,
		UpdatePriceQuickVako,
		REMOVE_ACTIVE_MARKER,
		Checked,
		Exported,
		Error
	}
}
