/*
 * Sorts the variants of one article into three groups and sends the marketplace one combined
 * request. Variants that are not assigned to the configured shop fail, variants with stock at or
 * below zero are deleted, and the remaining variants are uploaded. Before upload, missing EAN,
 * name, manufacturer, MPN and description values are filled in from the parent article, and the
 * descriptions are cleaned and shortened. Variants that pass CorrectValues go out as variants; the
 * others are renamed after their properties and go out as new articles. Both groups get the
 * parent's images merged in up to UploadRequest.MAXIMUMIMAGECOUNT, and then a single Set request
 * carries them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings.Access;
using Draderel.Common.Upload;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace.MeinPaket.Comunication;
using Draderel.Utils;
using Draderel.Common.Settings;

namespace Draderel.Marketplace.MeinPaket
{
	public partial class MeinPaketConnector : BatchMarketplaceConnector
	{
		#region public methods
		public override void SetVako(Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList)
		{
			List<ResultTask<VakoArtikel>> vakoListToUpload = new List<ResultTask<VakoArtikel>>();
			List<ResultTask<VakoArtikel>> vakoListToDelete = new List<ResultTask<VakoArtikel>> ();
			foreach (ResultTask<VakoArtikel> vakoArtikelResultTask in vakoArtikelList)
			{
				VakoArtikel vakoArtikel = vakoArtikelResultTask.Item;
				// The shop check applies only when the variant has a Shops list and
				// ShopInsteadOfTrigger is positive; a variant whose Shops is null always passes.
				// For example, with ShopInsteadOfTrigger 5 and shops with WawiId 3 and 7, the
				// variant fails with ArticleNotActiveForThisShop and takes no further part.
				if (vakoArtikel.Shops != null && shopSettings.ShopInsteadOfTrigger > 0 && !vakoArtikel.Shops.Any(artikelshop => artikelshop.WawiId == shopSettings.ShopInsteadOfTrigger))
				{
					vakoArtikelResultTask.OnError(ItemError.Artikel.Allgemeines.ArticleNotActiveForThisShop.ToList());
				}
				else
				{
					// Negative stock counts as sold out as well, so it is routed to deletion
					// rather than upload.
					if (vakoArtikel.Lagerbestand <= 0)
					{
						vakoListToDelete.Add(vakoArtikelResultTask);
					}
					else
					{
						vakoListToUpload.Add(vakoArtikelResultTask);
					}
				}
			}

			// Deletion runs before any upload work, and DeleteVako is called only when at least
			// one variant needs it.
			if (vakoListToDelete.Count > 0)
			{
				this.DeleteVako(artikel, vakoListToDelete);
			}

			List<ResultTask<VakoArtikel>> vakoListToSyncWithFullData = new List<ResultTask<VakoArtikel>>();
			List<ResultTask<Interface.Artikel>> vakoListToNew = new List<ResultTask<Interface.Artikel>>();

			foreach (ResultTask<VakoArtikel> vakoArtikelResultTask in vakoListToUpload)
			{
				#region add missing attributes
				// Each fill-in step copies a parent value only when the variant lacks it and the
				// parent has it, so the variant's own data always wins.
				if (!vakoArtikelResultTask.Item.Ean.HasContent() && artikel.Ean.HasContent())
				{
					vakoArtikelResultTask.Item.Ean = artikel.Ean;
				}

				if (!vakoArtikelResultTask.Item.Name.HasContent() && artikel.Name.HasContent())
				{
					vakoArtikelResultTask.Item.Name = artikel.Name;
				}

				// The MPN is copied only together with the parent's manufacturer; a variant that
				// keeps its own manufacturer also keeps its own MPN, even an empty one.
				if (vakoArtikelResultTask.Item.Hersteller == null || !vakoArtikelResultTask.Item.Hersteller.Name.HasContent())
				{
					if (artikel.Hersteller != null &&
						artikel.Hersteller.Name.HasContent())
					{
						vakoArtikelResultTask.Item.Hersteller = artikel.Hersteller;

						if (!vakoArtikelResultTask.Item.Mpn.HasContent() && artikel.Mpn.HasContent())
						{
							vakoArtikelResultTask.Item.Mpn = artikel.Mpn;
						}
					}
				}

				// The short text has line breaks replaced, HTML stripped and newlines replaced,
				// then is cut to 200 characters with an ellipsis. The long text falls back to a
				// placeholder and is cut to 4000 characters.
				if (vakoArtikelResultTask.Item.KurzBeschreibung.HasContent(true))
				{
					vakoArtikelResultTask.Item.KurzBeschreibung = vakoArtikelResultTask.Item.KurzBeschreibung.ReplaceBr().StripHtml().ReplaceNewLine().Cut(200, Points.ElipeseReplacement, true);
					vakoArtikelResultTask.Item.Beschreibung = vakoArtikelResultTask.Item.Beschreibung.HasContent(true) ? vakoArtikelResultTask.Item.Beschreibung : Constants.BeschreibungFolgt;
					vakoArtikelResultTask.Item.Beschreibung = vakoArtikelResultTask.Item.Beschreibung.Cut(4000, Points.ElipeseReplacement, true);
				}
				else
				{
					// Without its own short text, the variant derives one from its long
					// description by the same cleaning and 200-character cut, or else uses the
					// short placeholder.
					vakoArtikelResultTask.Item.KurzBeschreibung = vakoArtikelResultTask.Item.Beschreibung.HasContent(true) ? vakoArtikelResultTask.Item.Beschreibung.ReplaceBr().StripHtml().ReplaceNewLine().Cut(200, Points.ElipeseReplacement, true) : Constants.KurzBeschreibungFolgt;
					vakoArtikelResultTask.Item.Beschreibung = vakoArtikelResultTask.Item.Beschreibung.HasContent(true) ? vakoArtikelResultTask.Item.Beschreibung : Constants.BeschreibungFolgt;
					vakoArtikelResultTask.Item.Beschreibung = vakoArtikelResultTask.Item.Beschreibung.Cut(4000, Points.ElipeseReplacement, true);
				}

				// Both values being placeholders means the variant had no usable text, so the same
				// derivation is repeated from the parent article's texts.
				if (vakoArtikelResultTask.Item.KurzBeschreibung.Equals(Constants.KurzBeschreibungFolgt) &&
					vakoArtikelResultTask.Item.Beschreibung.Equals(Constants.BeschreibungFolgt) )
				{
					if (artikel.KurzBeschreibung.HasContent(true))
					{
						vakoArtikelResultTask.Item.KurzBeschreibung = artikel.KurzBeschreibung.ReplaceBr().StripHtml().ReplaceNewLine().Cut(200, Points.ElipeseReplacement, true);
						vakoArtikelResultTask.Item.Beschreibung = artikel.Beschreibung.HasContent(true) ? artikel.Beschreibung : Constants.BeschreibungFolgt;
						vakoArtikelResultTask.Item.Beschreibung = vakoArtikelResultTask.Item.Beschreibung.Cut(4000, Points.ElipeseReplacement, true);
					}
					else
					{
						vakoArtikelResultTask.Item.KurzBeschreibung = artikel.Beschreibung.HasContent(true) ? artikel.Beschreibung.ReplaceBr().StripHtml().ReplaceNewLine().Cut(200, Points.ElipeseReplacement, true) : Constants.KurzBeschreibungFolgt;
						vakoArtikelResultTask.Item.Beschreibung =
							artikel.Beschreibung.HasContent(true) ? artikel.Beschreibung : Constants.BeschreibungFolgt;
						vakoArtikelResultTask.Item.Beschreibung = vakoArtikelResultTask.Item.Beschreibung.Cut(4000, Points.ElipeseReplacement, true);
					}
				}

				#endregion
				// CorrectValues chooses the path: true keeps the item as a variant of the parent,
				// false turns it into a separate article.
				if (CorrectValues(vakoArtikelResultTask.Item))
				{
					// An ArtikelBildUploadTask is started for each image that has raw image data
					// but no URL.
					foreach (ArtikelBild artikelBild in vakoArtikelResultTask.Item.ArtikelBilder ?? new List<ArtikelBild>())
					{
						if (!artikelBild.Url.HasContent() && artikelBild.Image != null)
						{
							new ArtikelBildUploadTask(artikelBild, licenceKey).OnCreate();
						}
					}
					vakoListToSyncWithFullData.Add(vakoArtikelResultTask);
				}
				else
				{
					// The properties are appended to the name so that the separate article can be
					// told apart. For example, "Shirt" with Farbe = Rot and Größe without a value
					// becomes "Shirt - Farbe: Rot, Größe".
					vakoArtikelResultTask.Item.Name = $"{vakoArtikelResultTask.Item.Name} - {vakoArtikelResultTask.Item.Eigenschaften.Map(eigenschaft => eigenschaft.Name + (eigenschaft.Wert != null ? ": " + eigenschaft.Wert.Wert : string.Empty)).Implode(", ")}";

					// The new task wraps the same item with the original success and error
					// callbacks, so results still reach the caller's variant task.
					ResultTask<Interface.Artikel> vakoUploadTask = new ResultTask<Interface.Artikel>(vakoArtikelResultTask.Item, vakoArtikelResultTask.OnSuccess, vakoArtikelResultTask.OnError);
					foreach (ArtikelBild artikelBild in vakoArtikelResultTask.Item.ArtikelBilder ?? new List<ArtikelBild>())
					{
						if (!artikelBild.Url.HasContent() && artikelBild.Image != null)
						{
							new ArtikelBildUploadTask(artikelBild, licenceKey).OnCreate();
						}
					}
					vakoListToNew.Add(vakoUploadTask);
				}
			}

			// The settings are loaded only when the field is still null and are kept in the field
			// for later calls.
			if (this.marketplaceSettings == null)
			{
				// ReSharper disable once ConvertClosureToMethodGroup
				ExceptionUtils.DoCatched(() => marketplaceSettings = SettingsConnector.LoadSettings(unicorn, Shop.Marketplace));
			}

			// Parent images are merged only into variants that have fewer images than the upload
			// limit.
			foreach (ResultTask<VakoArtikel> vakoTask in vakoListToSyncWithFullData)
			{
				VakoArtikel vakoArtikel = vakoTask.Item;

				if (vakoArtikel.ArtikelBilder == null || vakoArtikel.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
				{
					if (artikel.ArtikelBilder != null && artikel.ArtikelBilder.Count > 0)
					{
						// The parent's pictures are loaded and optionally sorted at most once in
						// this call, because PicturesLoaded is set right after the first attempt.
						if (!artikel.PicturesLoaded)
						{
							// ReSharper disable ConvertClosureToMethodGroup
							ExceptionUtils.DoCatched(() => artikel.LoadPictures(this.unicorn, this.wawi));
							// ReSharper restore ConvertClosureToMethodGroup
							artikel.PicturesLoaded = true;

							if (this.appSettings.SortImages)
							{
								// ReSharper disable once ConvertClosureToMethodGroup
								ExceptionUtils.DoCatched(() => artikel.ArtikelBilder = artikel.ArtikelBilder.GetSorted(12));
							}
						}

						foreach (ArtikelBild artikelBild in artikel.ArtikelBilder)
						{
							if (!artikelBild.Url.HasContent() && artikelBild.Image != null)
							{
								new ArtikelBildUploadTask(artikelBild, this.licenceKey).OnCreate();
							}
						}

						// A variant without images takes the parent's list object itself, so both
						// refer to the same list.
						if (vakoArtikel.ArtikelBilder == null || vakoArtikel.ArtikelBilder.Count == 0)
						{
							vakoArtikel.ArtikelBilder = artikel.ArtikelBilder;
						}
						else if (vakoArtikel.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
						{
							// Only the free slots are filled. For example, with a limit of 6 and 4
							// variant images, at most 2 parent images are added.
							int maximumImages = UploadRequest.MAXIMUMIMAGECOUNT - vakoArtikel.ArtikelBilder.Count;
							List<ArtikelBild> artikelBildsToAdd = new List<ArtikelBild>();

							foreach (ArtikelBild artikelBild in artikel.ArtikelBilder)
							{
								if (maximumImages <= 0)
								{
									break;
								}

								// An image is identified by the hash of its data, or by its URL
								// when there is no data. Parent images with neither are never
								// added.
								string artikelImageId = string.Empty;

								if (artikelBild.Image != null)
								{
									artikelImageId = HashUtils.CalculateUnicornHash(artikelBild.Image);
								}
								else if (artikelBild.Url.HasContent())
								{
									artikelImageId = artikelBild.Url;
								}
								if (artikelImageId.HasContent())
								{
									// The flag becomes true when the variant already holds an
									// image with the same identity, so only parent images that are
									// not yet present are taken and use up a slot.
									bool add = false;
									foreach (ArtikelBild vakoArtikelImage in vakoArtikel.ArtikelBilder)
									{
										string vakoArtikelImageId = string.Empty;
										if (vakoArtikelImage.Image != null)
										{
											vakoArtikelImageId = HashUtils.CalculateUnicornHash(vakoArtikelImage.Image);
										}
										else if (vakoArtikelImage.Url.HasContent())
										{
											vakoArtikelImageId = vakoArtikelImage.Url;
										}

										if (vakoArtikelImageId.HasContent() && artikelImageId.Equals(vakoArtikelImageId))
										{
											add = true;
											break;
										}
									}

									if (!add)
									{
										artikelBildsToAdd.Add(artikelBild);
										maximumImages--;
									}
								}
							}

							// The added parent images come first, followed by the variant's own
							// images.
							artikelBildsToAdd.AddRange(vakoArtikel.ArtikelBilder);
							vakoArtikel.ArtikelBilder = artikelBildsToAdd;
						}
					}
				}
			}

			// New articles built from variants receive the same image merge as variants do, with
			// the same limit and the same duplicate check.
			foreach (ResultTask<Interface.Artikel> artikelTask in vakoListToNew)
			{
				Interface.Artikel artikelNeu = artikelTask.Item;
				if (artikelNeu.ArtikelBilder == null || artikelNeu.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
				{
					if (artikel.ArtikelBilder != null && artikel.ArtikelBilder.Count > 0)
					{
						if (!artikel.PicturesLoaded)
						{
							// ReSharper disable ConvertClosureToMethodGroup
							ExceptionUtils.DoCatched(() => artikel.LoadPictures(this.unicorn, this.wawi));
							// ReSharper restore ConvertClosureToMethodGroup
							artikel.PicturesLoaded = true;

							if (this.appSettings.SortImages)
							{
							// ReSharper disable once ConvertClosureToMethodGroup
							ExceptionUtils.DoCatched(() => artikel.ArtikelBilder = artikel.ArtikelBilder.GetSorted(12));
							}
						}
						foreach (ArtikelBild artikelBild in artikel.ArtikelBilder)
						{
							if (!artikelBild.Url.HasContent() && artikelBild.Image != null)
							{
								new ArtikelBildUploadTask(artikelBild, this.licenceKey).OnCreate();
							}
						}
						if (artikelNeu.ArtikelBilder == null || artikelNeu.ArtikelBilder.Count == 0)
						{
							artikelNeu.ArtikelBilder = artikel.ArtikelBilder;
						}
						else if (artikelNeu.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
						{
							int maximumImagesCount = UploadRequest.MAXIMUMIMAGECOUNT - artikelNeu.ArtikelBilder.Count;
							List<ArtikelBild> artikelBildsToAdd = new List<ArtikelBild>();

							foreach (ArtikelBild artikelBild in artikel.ArtikelBilder)
							{
								if (maximumImagesCount <= 0)
								{
									break;
								}

								string artikelImageId = string.Empty;

								if (artikelBild.Image != null)
								{
									artikelImageId = HashUtils.CalculateUnicornHash(artikelBild.Image);
								}
								else if (artikelBild.Url.HasContent())
								{
									artikelImageId = artikelBild.Url;
								}
								if (artikelImageId.HasContent())
								{
									bool add = false;
									foreach (ArtikelBild artikelNeuBild in artikelNeu.ArtikelBilder)
									{
										string artikelNeuImageId = string.Empty;
										if (artikelNeuBild.Image != null)
										{
											artikelNeuImageId = HashUtils.CalculateUnicornHash(artikelNeuBild.Image);
										}
										else if (artikelNeuBild.Url.HasContent())
										{
											artikelNeuImageId = artikelNeuBild.Url;
										}

										if (artikelNeuImageId.HasContent() && artikelImageId.Equals(artikelNeuImageId))
										{
											add = true;
											break;
										}
									}

									if (!add)
									{
										artikelBildsToAdd.Add(artikelBild);
										maximumImagesCount--;
									}
								}
							}

							artikelBildsToAdd.AddRange(artikelNeu.ArtikelBilder);
							artikelNeu.ArtikelBilder = artikelBildsToAdd;
						}
					}
				}
			}

			// A single Set request carries both groups. The first Add also passes the parent
			// article, which the variants are synced against, while the second sends the
			// stand-alone articles. ExecuteSyncTask then runs the request.
			UploadRequest uploadRequest = new UploadRequest(this.access, UploadType.Set, marketplaceSettings, this, true);
			uploadRequest.Add(this.wawi, this.unicorn, this.Shop, artikel, vakoListToSyncWithFullData, marketplaceSettings.VersandKlassenMapping, false);
			uploadRequest.Add(this.wawi, this.unicorn, this.Shop, vakoListToNew, marketplaceSettings.VersandKlassenMapping, false);
			this.ExecuteSyncTask<UploadResponse>(uploadRequest, true);
		}
		#endregion
	}
}
