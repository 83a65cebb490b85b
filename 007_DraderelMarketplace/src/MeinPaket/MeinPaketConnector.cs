/*
 * AddVako uploads the variants of one parent article as new marketplace items. First it drops
 * variants that are not listed for the configured shop or have no stock, each with an error on its
 * task. It then fills empty variant fields from the parent, trims the descriptions, and splits the
 * rest into true variant uploads and standalone article uploads, as decided by CorrectValues.
 * Parent pictures are then merged into each upload. Both groups go into one Add UploadRequest that
 * runs through ExecuteSyncTask. The method shares shopSettings, appSettings, the lazily loaded
 * marketplaceSettings field, unicorn, wawi, Shop and licenceKey with the rest of the connector.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Upload;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace.MeinPaket.Comunication;
using Draderel.Utils;
using System.Linq;
namespace Draderel.Marketplace.MeinPaket {
	public partial class MeinPaketConnector : BatchMarketplaceConnector {

		/// <summary>
		/// Each task in vakoArtikelList gets OnError here, or else is handed to the upload request
		/// with its callbacks intact, so the caller hears about every variant either way; retry is
		/// only passed on to the UploadRequest.
		/// </summary>
		public void AddVako(Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList, bool retry) {

			List<ResultTask<VakoArtikel>> uploadTasks = new List<ResultTask<VakoArtikel>>();
			foreach (ResultTask<VakoArtikel> itWTask in vakoArtikelList) {

				VakoArtikel vako = itWTask.Item;

				if (vako.Shops != null) {
					// The shop filter applies only when ShopInsteadOfTrigger is positive and the
					// variant has a Shops list; a variant with null Shops passes unchecked.
					if (shopSettings.ShopInsteadOfTrigger > 0 && vako.Shops.Any(artikelshop => artikelshop.WawiId == shopSettings.ShopInsteadOfTrigger) == false) {
						itWTask.OnError(ItemError.Artikel.Allgemeines.ArticleNotActiveForThisShop.ToList());
						continue;
					}
				}

				// Pictures are looked up under the key "<Bilder>_<MerchantNumber>_<Shop>". The
				// flag is set after the catched call, so a later pass will not load them again.
				if (!vako.PicturesLoaded) {
					ExceptionUtils.DoCatched(delegate {
						vako.LoadPictures(unicorn, wawi, artikel.Bilder + "_" + appSettings.MerchantNumber + "_" +
																Shop);
					});
					vako.PicturesLoaded = true;
					if (appSettings.SortImages) {
						ExceptionUtils.DoCatched(delegate { vako.SortByRows(appSettings.SortValue); });
					}

				}

				// Variants with zero or negative stock are not uploaded; their tasks get the stock
				// error.
				if (vako.Lagerbestand > 0) {
					uploadTasks.Add(itWTask);
				} else {
					itWTask.OnError(ItemError.Artikel.Allgemeines.AvailbilityMustBeGreater0.ToList());
				}
			}
			List<ResultTask<VakoArtikel>> updatedUploadTasks = new List<ResultTask<VakoArtikel>>();
			List<ResultTask<Artikel>> updatedArtikelList = new List<ResultTask<Artikel>>();
			foreach (ResultTask<VakoArtikel> itWTask in uploadTasks) {
				// EAN, name and manufacturer are copied from the parent only when the variant's
				// own value is empty and the parent has one.
				if (TextUtils.HasContent(itWTask.Item.Ean) == false) {
					if (TextUtils.HasContent(artikel.Ean)) {
						itWTask.Item.Ean = artikel.Ean;
					}
				}

				if (TextUtils.HasContent(itWTask.Item.Name) == false) {
					if (TextUtils.HasContent(artikel.Name)) {
						itWTask.Item.Name = artikel.Name;
					}
				}

				if (itWTask.Item.Hersteller == null ||
					TextUtils.HasContent(itWTask.Item.Hersteller.Name) == false) {
					if (artikel.Hersteller != null && TextUtils.HasContent(artikel.Hersteller.Name)) {
						itWTask.Item.Hersteller = artikel.Hersteller;
						// The MPN is inherited only together with the manufacturer, so a variant
						// with its own manufacturer never gets the parent's MPN.
						if (TextUtils.HasContent(itWTask.Item.Mpn) == false) {
							if (TextUtils.HasContent(artikel.Mpn)) {
								itWTask.Item.Mpn = artikel.Mpn;
							}
						}
					}
				}

				// Short descriptions are cut to 200 characters and long ones to 4000. An empty
				// long text becomes Constants.BeschreibungFolgt. With no short text, the short one
				// is cut from the long text, or else set to Constants.KurzBeschreibungFolgt.
				if (TextUtils.HasContent(itWTask.Item.KurzBeschreibung, true)) {
					itWTask.Item.KurzBeschreibung = TextUtils.Cut(itWTask.Item.KurzBeschreibung, 200, Points.NormalDotsGerman, true);
					itWTask.Item.Beschreibung = TextUtils.Cut(
						TextUtils.HasContent(itWTask.Item.Beschreibung, true)
							? itWTask.Item.Beschreibung : Constants.BeschreibungFolgt, 4000, Points.NormalDotsGerman, true);
				} else {
					itWTask.Item.KurzBeschreibung = TextUtils.HasContent(itWTask.Item.Beschreibung, true)
						? TextUtils.Cut(itWTask.Item.Beschreibung, 200, Points.NormalDotsGerman, true)
						: Constants.KurzBeschreibungFolgt;
					itWTask.Item.Beschreibung = TextUtils.Cut(
						TextUtils.HasContent(itWTask.Item.Beschreibung, true)
							? itWTask.Item.Beschreibung : Constants.BeschreibungFolgt, 4000, Points.NormalDotsGerman, true);
				}

				// When both texts ended up as placeholders, the same rules run again on the
				// parent's texts. For example, a variant with no texts and a parent with only a
				// short text "Baumwolle" gets "Baumwolle" plus the long placeholder.
				if (itWTask.Item.KurzBeschreibung.Equals(Constants.KurzBeschreibungFolgt) &&
					itWTask.Item.Beschreibung.Equals(Constants.BeschreibungFolgt)) {
					if (TextUtils.HasContent(artikel.KurzBeschreibung, true)) {
						itWTask.Item.KurzBeschreibung = TextUtils.Cut(artikel.KurzBeschreibung, 200, Points.NormalDotsGerman, true);
						itWTask.Item.Beschreibung = TextUtils.Cut(
							TextUtils.HasContent(artikel.Beschreibung, true)
								? artikel.Beschreibung : Constants.BeschreibungFolgt, 4000, Points.NormalDotsGerman, true);
					} else {
						itWTask.Item.KurzBeschreibung = TextUtils.HasContent(artikel.Beschreibung, true)
							? TextUtils.Cut(artikel.Beschreibung, 200, Points.NormalDotsGerman, true)
							: Constants.KurzBeschreibungFolgt;
						itWTask.Item.Beschreibung = TextUtils.Cut(
							TextUtils.HasContent(artikel.Beschreibung, true)
								? artikel.Beschreibung : Constants.BeschreibungFolgt, 4000, Points.NormalDotsGerman, true);
					}
				}

				// Variants that pass CorrectValues stay variants. Any picture that has image data
				// but no URL gets an ArtikelBildUploadTask created first.
				if (CorrectValues(itWTask.Item)) {
					foreach (ArtikelBild bild in itWTask.Item.ArtikelBilder) {
						if (!TextUtils.HasContent(bild.Url) && bild.Image != null) {
							new ArtikelBildUploadTask(bild, licenceKey).OnCreate();
						}
					}

					updatedUploadTasks.Add(itWTask);
				} else {
					// A variant that fails CorrectValues is sent as a plain article, and its name
					// is extended with its properties. "Shirt" with Farbe=Rot and a property
					// without a value, Gravur, becomes "Shirt - Farbe: Rot, Gravur".
					itWTask.Item.Name = string.Format("{0} - {1}", itWTask.Item.Name, itWTask.Item.Eigenschaften.Map(eigenschaft => eigenschaft.Name + (eigenschaft.Wert != null ? ": " + eigenschaft.Wert.Wert : string.Empty)).Implode(", "));
					// The new ResultTask<Artikel> reuses the variant task's OnSuccess and OnError,
					// so results still reach the original task.
					var newTask = new ResultTask<Artikel>(itWTask.Item, itWTask.OnSuccess, itWTask.OnError);
					foreach (ArtikelBild bild in itWTask.Item.ArtikelBilder) {
						if (!TextUtils.HasContent(bild.Url) && bild.Image != null) {
							new ArtikelBildUploadTask(bild, licenceKey).OnCreate();
						}
					}
					updatedArtikelList.Add(newTask);
				}
			}

			// Settings are loaded once per connector. If loading fails the field stays null, and
			// the shipping-class mapping is then passed as null below.
			if (marketplaceSettings == null) {
				ExceptionUtils.DoCatched(delegate {
					marketplaceSettings = SettingsConnector.LoadSettings(unicorn, Shop.Marketplace);
				});
			}

			foreach (ResultTask<VakoArtikel> itWTask in updatedUploadTasks) {

				VakoArtikel vako = itWTask.Item;
				// Parent pictures are added only while the variant is below
				// UploadRequest.MAXIMUMIMAGECOUNT, and the parent's pictures are loaded the same
				// way as the variant's.
				if (vako.ArtikelBilder == null || vako.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT) {
					if (artikel.ArtikelBilder != null && artikel.ArtikelBilder.Count > 0) {
						if (!artikel.PicturesLoaded) {
							ExceptionUtils.DoCatched(delegate {
								artikel.LoadPictures(unicorn, wawi, artikel.Bilder + "_" + appSettings.MerchantNumber + "_" +
																   Shop);
							});
							artikel.PicturesLoaded = true;
							if (appSettings.SortImages) {
								ExceptionUtils.DoCatched(delegate { artikel.SortByRows(appSettings.SortValue); });
							}

						}
						foreach (ArtikelBild bild in artikel.ArtikelBilder) {
							if (!TextUtils.HasContent(bild.Url) && bild.Image != null) {
								new ArtikelBildUploadTask(bild, licenceKey).OnCreate();
							}
						}
						// A variant with no pictures gets the parent's list object itself, not a
						// copy.
						if (vako.ArtikelBilder == null || vako.ArtikelBilder.Count == 0) {
							vako.ArtikelBilder = artikel.ArtikelBilder;
						} else if (vako.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT) {

							// Otherwise only the free slots are filled. With three variant
							// pictures, at most MAXIMUMIMAGECOUNT minus three parent pictures are
							// taken.
							int maximumImages = UploadRequest.MAXIMUMIMAGECOUNT - vako.ArtikelBilder.Count;
							List<ArtikelBild> newPictures = new List<ArtikelBild>();
							foreach (ArtikelBild artikelBild in artikel.ArtikelBilder) {
								if (maximumImages <= 0)
									break;
								// Pictures are matched by the Unicorn hash of their image data, or
								// else by URL. A parent picture with neither is never added, and
								// variant pictures with neither match nothing.
								string hash = string.Empty;
								if (artikelBild.Image != null)
									hash = HashUtils.CalculateUnicornHash(artikelBild.Image);
								else if (TextUtils.HasContent(artikelBild.Url))
									hash = artikelBild.Url;
								if (TextUtils.HasContent(hash)) {
									bool bildSchonVorhanden = false;
									foreach (ArtikelBild bild in vako.ArtikelBilder) {
										string hash2 = string.Empty;
										if (bild.Image != null)
											hash2 = HashUtils.CalculateUnicornHash(bild.Image);
										else if (TextUtils.HasContent(bild.Url))
											hash2 = bild.Url;
										if (TextUtils.HasContent(hash2)) {
											if (hash.Equals(hash2)) {
												bildSchonVorhanden = true;
												break;
											}
										}
									}

									if (bildSchonVorhanden == false) {
										newPictures.Add(artikelBild);
										maximumImages--;
									}


								}
							}
							// The added parent pictures come first in the merged list, followed by
							// the variant's own pictures.
							newPictures.AddRange(vako.ArtikelBilder);
							vako.ArtikelBilder = newPictures;
						}
					}
				}
			}

			// The standalone article uploads go through the same picture merge as the variant
			// uploads above.
			foreach (ResultTask<Artikel> itWTask in updatedArtikelList) {

				Artikel vako = itWTask.Item;
				if (vako.ArtikelBilder == null || vako.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT) {
					if (artikel.ArtikelBilder != null && artikel.ArtikelBilder.Count > 0) {
						if (!artikel.PicturesLoaded) {
							ExceptionUtils.DoCatched(delegate {
								artikel.LoadPictures(unicorn, wawi, artikel.Bilder + "_" + appSettings.MerchantNumber + "_" +
																   Shop);
							});
							artikel.PicturesLoaded = true;
							if (appSettings.SortImages) {
								ExceptionUtils.DoCatched(delegate { artikel.SortByRows(appSettings.SortValue); });
							}

						}
						foreach (ArtikelBild bild in artikel.ArtikelBilder) {
							if (!TextUtils.HasContent(bild.Url) && bild.Image != null) {
								new ArtikelBildUploadTask(bild, licenceKey).OnCreate();
							}
						}
						if (vako.ArtikelBilder == null || vako.ArtikelBilder.Count == 0) {
							vako.ArtikelBilder = artikel.ArtikelBilder;
						} else if (vako.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT) {

							int maximumImages = UploadRequest.MAXIMUMIMAGECOUNT - vako.ArtikelBilder.Count;
							List<ArtikelBild> newPictures = new List<ArtikelBild>();
							foreach (ArtikelBild artikelBild in artikel.ArtikelBilder) {
								if (maximumImages <= 0)
									break;
								string hash = string.Empty;
								if (artikelBild.Image != null)
									hash = HashUtils.CalculateUnicornHash(artikelBild.Image);
								else if (TextUtils.HasContent(artikelBild.Url))
									hash = artikelBild.Url;
								if (TextUtils.HasContent(hash)) {
									bool bildSchonVorhanden = false;
									foreach (ArtikelBild bild in vako.ArtikelBilder) {
										string hash2 = string.Empty;
										if (bild.Image != null)
											hash2 = HashUtils.CalculateUnicornHash(bild.Image);
										else if (TextUtils.HasContent(bild.Url))
											hash2 = bild.Url;
										if (TextUtils.HasContent(hash2)) {
											if (hash.Equals(hash2)) {
												bildSchonVorhanden = true;
												break;
											}
										}
									}

									if (bildSchonVorhanden == false) {
										newPictures.Add(artikelBild);
										maximumImages--;
									}


								}
							}
							newPictures.AddRange(vako.ArtikelBilder);
							vako.ArtikelBilder = newPictures;
						}
					}
				}
			}

			// UploadType.Add marks the request as creating items. Variants are added together with
			// their parent so they can be grouped, while the standalone articles are added without
			// it.
			var uploadRequest = new UploadRequest(access, UploadType.Add, marketplaceSettings, this, retry);
			uploadRequest.Add(wawi, unicorn, Shop, artikel, updatedUploadTasks, marketplaceSettings != null ? marketplaceSettings.VersandKlassenMapping : null);
			uploadRequest.Add(wawi, unicorn, Shop, updatedArtikelList, marketplaceSettings != null ? marketplaceSettings.VersandKlassenMapping : null);
			// The merged request is executed in one synchronous call, and results come back
			// through the task callbacks gathered above.
			ExecuteSyncTask(uploadRequest);
		}
	}
}
