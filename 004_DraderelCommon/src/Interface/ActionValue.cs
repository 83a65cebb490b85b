namespace Draderel.Interface
{
	/// <summary>
	/// What is to be done with an object, as detected on the Wawi side or stored with the sync
	/// state. Delete is the default value: a lookup that finds nothing reads as Delete.
	/// </summary>
	public enum ActionValue
	{
		Delete,
		None,
		NoAction,
		Add,
		Insert,
		New,
		Create,
		Update,
		Modified,
		Mod,
		Change,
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
		Full,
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
