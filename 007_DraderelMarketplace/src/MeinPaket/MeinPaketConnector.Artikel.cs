using System.Collections.Generic;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings.Access;
using Draderel.Common.Settings.Shops;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Marketplace.MeinPaket.Comunication;
using Draderel.Wawi.JTL.NewTable;

namespace Draderel.Marketplace.MeinPaket
{
	public partial class MeinPaketConnector : BatchMarketplaceConnector
	{
		#region Members

		/// <summary>
		/// The marketplace's API: requests answered at once, and uploads it works off later
		/// (their state is asked by AsyncStatusRequest).
		/// </summary>
		private const string syncApiUrl = "http://api.meinpaket.example/dietmar/1.0/sync";
		private const string asyncApiUrl = "http://api.meinpaket.example/dietmar/1.0/async";

		/// <summary>
		/// The variant properties the marketplace takes, with the kind of value each takes;
		/// CorrectValues matches a variant's property names to these.
		/// </summary>
		private static readonly Dictionary<string, ValueType> AllowedAttributes = new Dictionary<string, ValueType>
		{
			{ "Farbe", ValueType.Text },
			{ "Größe", ValueType.Text }
		};

		private MeinPaketShopSettings meinPaketShopSettings;

		/// <summary>
		/// Uploads sent to the asynchronous API by their request id, until Finish has handled
		/// their result.
		/// </summary>
		private readonly Dictionary<string, UploadRequest> asyncTasks = new Dictionary<string, UploadRequest>();

		#endregion

		public MeinPaketConnector(UShop shop)
			: base(shop, "MeinPaket", Features.Artikel, Features.Vakos, Features.DeleteVariation, Features.Kategorie,
				Features.Bestellungen, Features.Bestellungen_SettVersendet)
		{
		}

		public override void OnCreate()
		{
			base.OnCreate();
			meinPaketShopSettings = shopSettings.To<MeinPaketShopSettings>();
			access = shopSettings.Access.To<MeinPaketAccess>();
		}

		#region Artikel

		public override void AddArtikel(List<ResultTask<Artikel>> artikelList)
		{
			AddArtikel(artikelList, true);
		}

		public void AddArtikel(List<ResultTask<Artikel>> artikelList, bool retry)
		{
			UploadArtikel(UploadType.Add, artikelList, retry);
		}

		public override void SetArtikel(List<ResultTask<Artikel>> artikelList)
		{
			SetArtikel(artikelList, true);
		}

		public void SetArtikel(List<ResultTask<Artikel>> artikelList, bool retry)
		{
			UploadArtikel(UploadType.Set, artikelList, retry);
		}

		public override void SetArtikelQuick(List<ResultTask<Artikel>> artikelList)
		{
			SetArtikelQuick(artikelList, true);
		}

		public void SetArtikelQuick(List<ResultTask<Artikel>> artikelList, bool retry)
		{
			UploadArtikel(UploadType.SetQuick, artikelList, retry);
		}

		public override void DeleteArtikel(List<ResultTask<Artikel>> artikelList)
		{
			DeleteArtikel(artikelList, true);
		}

		/// <summary>
		/// andAlso: a failed deletion is sent once more, as retry does for the other uploads.
		/// </summary>
		public void DeleteArtikel(List<ResultTask<Artikel>> artikelList, bool andAlso)
		{
			UploadArtikel(UploadType.Del, artikelList, andAlso);
		}

		/// <summary>
		/// Offers only (stock and price) of the variants.
		/// </summary>
		public override void SetVakoArtikelQuick(Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList)
		{
			var upload = new UploadRequest(access, UploadType.SetQuick, marketplaceSettings, this, true);
			upload.Add(wawi, unicorn, Shop, artikel, vakoArtikelList, marketplaceSettings?.VersandKlassenMapping, true);
			ExecuteSyncTask(upload);
		}

		/// <summary>
		/// One upload of the articles: descriptions and offers, the offers alone (SetQuick), or
		/// their deletions.
		/// </summary>
		private void UploadArtikel(UploadType type, List<ResultTask<Artikel>> artikelList, bool retry)
		{
			var upload = new UploadRequest(access, type, marketplaceSettings, this, retry);
			if (type == UploadType.Del)
			{
				upload.Delete(artikelList);
			}
			else
			{
				upload.Add(wawi, unicorn, Shop, artikelList, marketplaceSettings?.VersandKlassenMapping, type == UploadType.SetQuick);
			}
			ExecuteSyncTask(upload);
		}

		#endregion

		#region Bilder

		/// <summary>
		/// Loads the Wawi's data of the images of the variant, or of the article without one, as
		/// the tasks do.
		/// </summary>
		private void AutoChefMarktplatzBilder(Artikel artikel, VakoArtikel vakoArtikel = null)
		{
			((Artikel)vakoArtikel ?? artikel).ArtikelBilder.ForEach(bild => ExceptionUtils.DoCatched(() =>
				TArtikelBildContent.LoadImageData(wawi, Shop, bild, Supports(Features.ProgressiveJpeg), shopSettings.RemoveTransparency)));
		}

		/// <summary>
		/// Puts the images of the variant, or of the article without one, in the Wawi's order.
		/// </summary>
		private void MarktplatzBilderSortieren(Artikel artikel, VakoArtikel vakoArtikel = null)
		{
			Artikel item = (Artikel)vakoArtikel ?? artikel;
			item.ArtikelBilder = TArtikelBildContent.SortImages(wawi, Shop, shopSettings, item.ArtikelBilder, item);
		}

		#endregion
	}
}
