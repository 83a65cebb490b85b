/*
 * Prepares the variants of one parent article for a batch add upload and sends them in one
 * request. Variants not assigned to the configured shop, or without positive stock, are rejected
 * through their result tasks. The remaining variants take a missing EAN, name, manufacturer, MPN
 * and descriptions from the parent. Those that CorrectValues accepts are sent as variants; the
 * rest are renamed after their properties and sent as plain articles that keep the variant's
 * callbacks. Both groups are then filled up with parent images to the upload image limit before
 * the request is built and run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using WebExceptionStatus = System.Net.WebExceptionStatus;

namespace Draderel.Marketplace.MeinPaket
{
	public partial class MeinPaketConnector : BatchMarketplaceConnector
	{
		/// <summary>
		/// Each entry of vakoArtikelList ends in one of three places: rejected through OnError, the
		/// variant list or the plain article list, which are sent together at the end.
		/// </summary>
		public override void AddVako(Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList)
		{
			List<ResultTask<VakoArtikel>> validVakoArtikelList = new List<ResultTask<VakoArtikel>>();

			foreach (ResultTask<VakoArtikel> vakoArtikelResultTask in vakoArtikelList)
			{
				VakoArtikel vakoArtikel = vakoArtikelResultTask.Item;

				// The shop filter applies only when the variant has a Shops list and
				// ShopInsteadOfTrigger is positive, so a variant whose Shops is null always
				// passes.
				if (vakoArtikel.Shops != null && appSettings.ShopInsteadOfTrigger > 0 && !vakoArtikel.Shops.Any(artikelshop => artikelshop.WawiId == appSettings.ShopInsteadOfTrigger))
				{
					vakoArtikelResultTask.OnError(ItemError.Artikel.Allgemeines.ArticleNotActiveForThisShop.ToList());

					continue;
				}

				// PicturesLoaded is set after the load attempt, so later calls for the same
				// variant skip loading. Sorting runs only right after a load in this method.
				if (!vakoArtikel.PicturesLoaded)
				{
					ExceptionUtils.DoCatched(() => AutoChefMarktplatzBilder(artikel, vakoArtikel));

					vakoArtikel.PicturesLoaded = true;

					if (appSettings.SortImages)
					{
						ExceptionUtils.DoCatched(() => MarktplatzBilderSortieren(artikel, vakoArtikel));
					}
				}

				// A rejected variant never reaches this check. Variants with zero or negative
				// stock are left out with the stock error.
				if (vakoArtikel.Lagerbestand > 0)
					validVakoArtikelList.Add(vakoArtikelResultTask);
				else
					vakoArtikelResultTask.OnError(ItemError.Artikel.Allgemeines.AvailbilityMustBeGreater0.ToList());
			}

			// CorrectValues decides which of these two lists each valid variant goes into.
			List<ResultTask<VakoArtikel>> modifiedVakoArtikelList = new List<ResultTask<VakoArtikel>>();
			List<ResultTask<Artikel>> modifiedNormalArtikelList = new List<ResultTask<Artikel>>();

			foreach (ResultTask<VakoArtikel> vakoArtikelResultTask in validVakoArtikelList)
			{
				// Each field is filled from the parent only when the variant's value is empty and
				// the parent's is not. The MPN is copied only together with the parent's
				// manufacturer.
				if (!vakoArtikelResultTask.Item.Ean.HasContent() && artikel.Ean.HasContent())
				{
					vakoArtikelResultTask.Item.Ean = artikel.Ean;
				}
				if (!vakoArtikelResultTask.Item.Name.HasContent() && artikel.Name.HasContent())
				{
					vakoArtikelResultTask.Item.Name = artikel.Name;
				}
				if (vakoArtikelResultTask.Item.Hersteller == null || !vakoArtikelResultTask.Item.Hersteller.Name.HasContent())
				{
					if (artikel.Hersteller != null && artikel.Hersteller.Name.HasContent())
					{
						vakoArtikelResultTask.Item.Hersteller = artikel.Hersteller;

						if (!vakoArtikelResultTask.Item.Mpn.HasContent() && artikel.Mpn.HasContent())
						{
							vakoArtikelResultTask.Item.Mpn = artikel.Mpn;
						}
					}
				}
				// The short description is limited to 200 characters and the long one to 4000. If
				// there is no short description, one is made from the long description, or the
				// placeholder is used.
				if (vakoArtikelResultTask.Item.KurzBeschreibung.HasContent(true))
				{
					vakoArtikelResultTask.Item.KurzBeschreibung = vakoArtikelResultTask.Item.KurzBeschreibung.Cut(200, Points.Beginning);
					vakoArtikelResultTask.Item.Beschreibung = (vakoArtikelResultTask.Item.Beschreibung.HasContent(true) ? vakoArtikelResultTask.Item.Beschreibung : Constants.BeschreibungFolgt).Cut(4000, Points.Beginning);
				}
				else
				{
					vakoArtikelResultTask.Item.KurzBeschreibung = vakoArtikelResultTask.Item.Beschreibung.HasContent(true) ? vakoArtikelResultTask.Item.Beschreibung.Cut(200, Points.Beginning) : Constants.KurzBeschreibungFolgt;
					vakoArtikelResultTask.Item.Beschreibung = (vakoArtikelResultTask.Item.Beschreibung.HasContent(true) ? vakoArtikelResultTask.Item.Beschreibung : Constants.BeschreibungFolgt).Cut(4000, Points.Beginning);
				}
				// When both fields still hold placeholders, the parent's descriptions are taken
				// with the same rules. If the parent has none either, the placeholders remain.
				if (vakoArtikelResultTask.Item.KurzBeschreibung.Equals(Constants.KurzBeschreibungFolgt)
					&& vakoArtikelResultTask.Item.Beschreibung.Equals(Constants.BeschreibungFolgt))
				{
					if (artikel.KurzBeschreibung.HasContent(true))
					{
						vakoArtikelResultTask.Item.KurzBeschreibung = artikel.KurzBeschreibung.Cut(200, Points.Beginning);
						vakoArtikelResultTask.Item.Beschreibung = (artikel.Beschreibung.HasContent(true) ? artikel.Beschreibung : Constants.BeschreibungFolgt).Cut(4000, Points.Beginning);
					}
					else
					{
						vakoArtikelResultTask.Item.KurzBeschreibung = artikel.Beschreibung.HasContent(true) ? artikel.Beschreibung.Cut(200, Points.Beginning) : Constants.KurzBeschreibungFolgt;
						vakoArtikelResultTask.Item.Beschreibung = (artikel.Beschreibung.HasContent(true) ? artikel.Beschreibung : Constants.BeschreibungFolgt).Cut(4000, Points.Beginning);
					}
				}

				// Images that have data but no URL get an upload task before the entry is queued,
				// so the request can refer to them.
				if (CorrectValues(vakoArtikelResultTask.Item))
				{
					foreach (ArtikelBild artikelBild in vakoArtikelResultTask.Item.ArtikelBilder ?? new List<ArtikelBild>())
					{
						if (!artikelBild.Url.HasContent() && artikelBild.Image != null)
						{
							new ArtikelBildUploadTask(artikelBild, licenceKey).OnCreate();
						}
					}
					modifiedVakoArtikelList.Add(vakoArtikelResultTask);
				}
				else
				{
					// Example: name "Shirt" with properties Farbe=Rot and Groesse=M becomes "Shirt
					// - Farbe: Rot, Groesse: M". A property whose Wert is null adds only its name.
					vakoArtikelResultTask.Item.Name = $"{vakoArtikelResultTask.Item.Name} - {vakoArtikelResultTask.Item.Eigenschaften.Map(eigenschaft => $"{eigenschaft.Name}{(eigenschaft.Wert != null ? $": {eigenschaft.Wert.Wert}" : string.Empty)}").Implode(", ")}";

					// The wrapper reuses the variant item and its OnSuccess/OnError, so the upload
					// result is reported to the original variant task.
					ResultTask<Artikel> modifiedArtikelRTask = new ResultTask<Artikel>(vakoArtikelResultTask.Item, vakoArtikelResultTask.OnSuccess, vakoArtikelResultTask.OnError);
					foreach (ArtikelBild artikelBild in vakoArtikelResultTask.Item.ArtikelBilder ?? new List<ArtikelBild>())
					{
						if (!artikelBild.Url.HasContent() && artikelBild.Image != null)
						{
							new ArtikelBildUploadTask(artikelBild, licenceKey).OnCreate();
						}
					}
						modifiedNormalArtikelList.Add(modifiedArtikelRTask);
				}
			}
			// Settings are loaded on first use and kept in the field. If loading fails they may
			// stay null, which is why the Add calls below use "?.".
			if (marketplaceSettings == null)
			{
				ExceptionUtils.DoCatched(() => {
					marketplaceSettings = SettingsConnector.LoadSettings(unicorn, Shop.Marketplace);
				});
			}

			// Only variants below the image limit are topped up, and only when the parent has
			// images. The parent's pictures are loaded and sorted at most once, because of its
			// PicturesLoaded flag.
			foreach (ResultTask<VakoArtikel> resultTask in modifiedVakoArtikelList)
			{
				VakoArtikel vako = resultTask.Item;
				if (vako.ArtikelBilder == null || vako.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
				{
					if (artikel.ArtikelBilder != null && artikel.ArtikelBilder.Count != 0)
					{
						if (!artikel.PicturesLoaded)
						{
							ExceptionUtils.DoCatched(() => AutoChefMarktplatzBilder(artikel));

							artikel.PicturesLoaded = true;

							if (appSettings.SortImages)
							{
								ExceptionUtils.DoCatched(() => MarktplatzBilderSortieren(artikel));
							}
						}
						// Parent images that have data but no URL are queued for upload again on
						// each pass, once for every variant that reaches this point.
						foreach (ArtikelBild artikelBild in artikel.ArtikelBilder)
						{
							if (!artikelBild.Url.HasContent() && artikelBild.Image != null)
							{
								new ArtikelBildUploadTask(artikelBild, licenceKey).OnCreate();
							}
						}

						// A variant without images gets the parent's list object itself, not a
						// copy.
						if (vako.ArtikelBilder == null || vako.ArtikelBilder.Count == 0)
						{
							vako.ArtikelBilder = artikel.ArtikelBilder;
						}
						else if (vako.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
						{
							// If the limit were 10 and the variant had 7 images, up to 3 parent
							// images not already present would be added. Images are matched by a
							// hash of their data, or else by their URL. Parent images with neither
							// are skipped.
							int imagesLeft = UploadRequest.MAXIMUMIMAGECOUNT - vako.ArtikelBilder.Count;
							List<ArtikelBild> vakoImages = new List<ArtikelBild>();
							foreach (ArtikelBild artikelImage in artikel.ArtikelBilder)
							{
								if (imagesLeft <= 0)
								{
									break;
								}
								string hash = string.Empty;
								if (artikelImage.Image != null)
								{
									hash = HashUtils.CalculateUnicornHash(artikelImage.Image);
								}
								else if (artikelImage.Url.HasContent())
								{
									hash = artikelImage.Url;
								}

								if (hash.HasContent())
								{
									bool exists = false;
									foreach (ArtikelBild vakoImage in vako.ArtikelBilder)
									{
										string vakoHash = string.Empty;
										if (vakoImage.Image != null)
										{
											vakoHash = HashUtils.CalculateUnicornHash(vakoImage.Image);
										}
										else if (vakoImage.Url.HasContent())
										{
											vakoHash = vakoImage.Url;
										}
										if (vakoHash.HasContent() && hash.Equals(vakoHash))
										{
											exists = true;
											break;
										}
									}

									if (!exists)
									{
										vakoImages.Add(artikelImage);
										--imagesLeft;
									}
								}
							}
							// The new parent images come first and the variant's own images
							// follow.
							vakoImages.AddRange(vako.ArtikelBilder);
							vako.ArtikelBilder = vakoImages;
						}
					}
				}
			}
			// The same top-up applied to the entries that are sent as plain articles.
			foreach (ResultTask<Artikel> resultTask in modifiedNormalArtikelList)
			{
				Artikel vako = resultTask.Item;
				if (vako.ArtikelBilder == null || vako.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
				{
					if (artikel.ArtikelBilder != null && artikel.ArtikelBilder.Count != 0)
					{
						if (!artikel.PicturesLoaded)
						{
							ExceptionUtils.DoCatched(() => AutoChefMarktplatzBilder(artikel));

							artikel.PicturesLoaded = true;

							if (appSettings.SortImages)
							{
								ExceptionUtils.DoCatched(() => MarktplatzBilderSortieren(artikel));
							}
						}
						foreach (ArtikelBild artikelBild in artikel.ArtikelBilder)
						{
							if (!artikelBild.Url.HasContent() && artikelBild.Image != null)
							{
								new ArtikelBildUploadTask(artikelBild, licenceKey).OnCreate();
							}
						}

						if (vako.ArtikelBilder == null || vako.ArtikelBilder.Count == 0)
						{
							vako.ArtikelBilder = artikel.ArtikelBilder;
						}
						else if (vako.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
						{
							int imagesLeft = UploadRequest.MAXIMUMIMAGECOUNT - vako.ArtikelBilder.Count;
							List<ArtikelBild> vakoImages = new List<ArtikelBild>();
							foreach (ArtikelBild artikelImage in artikel.ArtikelBilder)
							{
								if (imagesLeft <= 0)
								{
									break;
								}
								string hash = string.Empty;
								if (artikelImage.Image != null)
								{
									hash = HashUtils.CalculateUnicornHash(artikelImage.Image);
								}
								else if (artikelImage.Url.HasContent())
								{
									hash = artikelImage.Url;
								}

								if (hash.HasContent())
								{
									bool exists = false;
									foreach (ArtikelBild vakoImage in vako.ArtikelBilder)
									{
										string vakoHash = string.Empty;
										if (vakoImage.Image != null)
										{
											vakoHash = HashUtils.CalculateUnicornHash(vakoImage.Image);
										}
										else if (vakoImage.Url.HasContent())
										{
											vakoHash = vakoImage.Url;
										}
										if (vakoHash.HasContent() && hash.Equals(vakoHash))
										{
											exists = true;
											break;
										}
									}

									if (!exists)
									{
										vakoImages.Add(artikelImage);
										--imagesLeft;
									}
								}
							}
							vakoImages.AddRange(vako.ArtikelBilder);
							vako.ArtikelBilder = vakoImages;
						}
					}
				}
			}

			// The request is built only after both lists and all image lists are final. Variants
			// are added with their parent article, and plain articles are added on their own.
			UploadRequest uploadRequest = new UploadRequest(access, UploadType.Add, marketplaceSettings, this, true);

			uploadRequest.Add(wawi, unicorn, Shop, artikel, modifiedVakoArtikelList, marketplaceSettings?.VersandKlassenMapping);
			uploadRequest.Add(wawi, unicorn, Shop, modifiedNormalArtikelList, marketplaceSettings?.VersandKlassenMapping);
			ExecuteSyncTask<UploadResponse>(uploadRequest, true);
		}
	}
}
