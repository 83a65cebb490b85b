/*
 * Pairs a UShop with a 64-bit numeric id.
 */
using System;

using Draderel.Common.Database.Unicorn;

using Newtonsoft.Json;

namespace Draderel.Common
{
	public class ShopId
	{
		public UShop Shop { get; set; }
		public Int64 Id { get; set; }
	}
}
