namespace Draderel.Interface
{
	/// <summary>
	/// What is to be done with an object, as detected on the Wawi side or stored with the sync
	/// state. Delete is the default value: a lookup that finds nothing reads as Delete. The names
	/// the pieces give a new and a changed object are one value each (Add, Modified), stored under
	/// the first; so are a quick change and the one the quick pass reads (Sync), and a quick change
	/// at low stock and the one the quick-prio pass reads (PriorityUpdate).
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
		Quick = Sync,
		LowPrio,
		PriceUpdate,
		StockUpdate,
		PriorityUpdate,
		QuickPrio = PriorityUpdate,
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
