/*
 * Keeps the connector's shared settings state and helpers: a fixed list of permitted markup tag
 * names, a lookup from German shipping-class names to the marketplace's uppercase codes, a
 * number/text value kind, a check on an article's shop, and a settings reload that overwrites
 * marketplaceSettings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Net;
using System.Xml.Serialization;
using Draderel.Addon;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;
using Draderel.Wawi;
using Draderel.Wawi.JTL.NewTable;
using WawiShop = Draderel.Interface.WawiShop;

namespace Draderel.Marketplace.MeinPaket
{
	public partial class MeinPaketConnector : BatchMarketplaceConnector
	{
		#region Members

		private static readonly List<string> onlyAllowedTags = new List<string>
				{ "b", "br", "p", "ul", "ol", "li", "hr" };

		/// <summary>
		/// Public, static and mutable, so any change is seen by every connector instance. Keys
		/// match exactly with the default comparer: "Sperrgut" gives "BULK_GOODS", but "sperrgut"
		/// is not found.
		/// </summary>
		public static Dictionary<string, string> VersandklassenDic = new Dictionary<string, string>
		{
			{ "Paket", "PAKET" },
			{ "Sperrgut", "BULK_GOODS" },
			{ "Speditionsware", "FORWARDING_AGENCY" },
			{ "Büchersendung", "BOOK_RATE" },
			{ "Warensendung", "CONSIGNMENT_OF_GOODS" }
		};
		#endregion

		#region Shared

		public enum ValueType
		{
			Number,
			Text
		}

		/// <summary>
		/// True only when the article's shop is the one configured in shopSettings.ShopInsteadOfTrigger.
		/// </summary>
		private bool ShopOrTrigger(WawiShop artikelshop)
		{
			// Only WawiId is compared, so two shop objects with the same id count as the same
			// shop.
			return artikelshop.WawiId == shopSettings.ShopInsteadOfTrigger;
		}
		#endregion

		#region Reload

		/// <summary>
		///     Läd die Einstellungen bzw. aktualisiert sie.
		/// </summary>
		private void ReloadSettings()
		{
			// The whole settings object is replaced by a fresh load for the marketplace of Shop.
			marketplaceSettings = SettingsConnector.LoadSettings(unicorn, Shop.Marketplace);
		}
		#endregion
	}
}
