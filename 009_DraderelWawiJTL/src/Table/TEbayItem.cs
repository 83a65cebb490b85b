/*
 * Maps a row of ebay_item to typed properties. Only PrimaryCategoryId has a property; ID and
 * ItemId are registered in RegisterColumns without one.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of ebay_item: an article's eBay listing, read for its primary category.
	/// </summary>
	public sealed class TEbayItem : WawiTable
	{
		public enum Columns
		{
			ID,
			ItemId,
			PrimaryCategoryId
		}

		public TEbayItem()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "ebay_item"; } }

		public long PrimaryCategoryId { get { return GetInt64((int)Columns.PrimaryCategoryId); } set { this[(int)Columns.PrimaryCategoryId] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kEbayItem");
			// ItemID and PrimaryCategoryId keep their column names without the type prefix that
			// kEbayItem carries.
			RegisterColumn((int)Columns.ItemId, "ItemID");
			RegisterColumn((int)Columns.PrimaryCategoryId, "PrimaryCategoryId");
		}
	}
}
