namespace Draderel.Interface
{
	/// <summary>
	/// Condition of an article (new, used, ...).
	/// </summary>
	public enum Condition
	{
		Unknown,
		New,
		NewWithDefect,
		LikeNew,
		VeryGood,
		Good,
		Reasonable,
		Acceptable,
		Used,
		Damaged,
		Damaged_Product,
		Damaged_Packing,
		Refurbished,
		ForPartsOrNotWorking
	}
}
