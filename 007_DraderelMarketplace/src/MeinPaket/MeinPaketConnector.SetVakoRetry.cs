/*
 * Prepares the variation items of one main article for a MeinPaket set upload and sends them in
 * one request. Each variation is first checked against the configured shop and its stock: items
 * for another shop get an error, and items without stock go to DeleteVako. The rest are filled
 * with missing data and texts from the main article, and CorrectValues decides whether each stays
 * a variation or is sent as a standalone article. Both groups then get the main article's images
 * merged in, loading those from the wawi at most once through artikel.PicturesLoaded. Finally both
 * lists go into a single UploadRequest that ExecuteSyncTask runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Upload;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace.MeinPaket.Comunication;
using Draderel.Utils;
using Constants = Draderel.Interface.Constants;

namespace Draderel.Marketplace.MeinPaket
{
    public partial class MeinPaketConnector : BatchMarketplaceConnector
    {
        /// <summary>
        /// Sorts, completes and uploads the variations of artikel. The retry flag goes unchanged
        /// into the UploadRequest constructor. Items that fail the shop check or are passed to
        /// DeleteVako are not uploaded by this call.
        /// </summary>
        public void SetVako(Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList, bool retry)
        {
            List<ResultTask<VakoArtikel>> withStock = new List<ResultTask<VakoArtikel>>();
            List<ResultTask<VakoArtikel>> withoutStock = new List<ResultTask<VakoArtikel>>();
            List<ResultTask<VakoArtikel>> sortedList;
            List<ResultTask<Interface.Artikel>> sortedMainList;
            foreach (var resultTask in vakoArtikelList)
            {
                var vako = resultTask.Item;
                // An item is rejected only when all three hold: it has a shop list, a
                // ShopInsteadOfTrigger above zero is configured, and none of its shops matches
                // that id. A null shop list or a setting of zero skips the check, and the item
                // goes on to the stock test.
                if (vako.Shops != null && shopSettings.ShopInsteadOfTrigger > 0 && !vako.Shops.Any(artikelshop => artikelshop.WawiId == shopSettings.ShopInsteadOfTrigger))
                {
                    resultTask.OnError(ItemError.Artikel.Allgemeines.ArticleNotActiveForThisShop.ToList());
                }
                else if (vako.Lagerbestand > 0)
                {
                    withStock.Add(resultTask);
                }
                else
                {
                    // Both zero and negative stock land here.
                    withoutStock.Add(resultTask);
                }
            }
            // DeleteVako is only called when at least one item has no stock.
            if (withoutStock.Count > 0)
            {
                DeleteVako(artikel, withoutStock);
            }
            sortedList = new List<ResultTask<VakoArtikel>>();
            sortedMainList = new List<ResultTask<Interface.Artikel>>();
            foreach (var vakoResultTask in withStock)
            {
                // EAN and name are copied from the main article only where the variation has none
                // and the main article has one, so the variation's own values always win.
                if (!vakoResultTask.Item.Ean.HasContent() && artikel.Ean.HasContent())
                {
                    vakoResultTask.Item.Ean = artikel.Ean;
                }

                if (!vakoResultTask.Item.Name.HasContent() && artikel.Name.HasContent())
                {
                    vakoResultTask.Item.Name = artikel.Name;
                }

                // The manufacturer is taken over only when the variation has none with a name. The
                // MPN is copied only in that same case, so a variation with its own manufacturer
                // keeps its own MPN, even an empty one.
                if (vakoResultTask.Item.Hersteller == null || !vakoResultTask.Item.Hersteller.Name.HasContent())
                {
                    if (artikel.Hersteller != null && artikel.Hersteller.Name.HasContent())
                    {
                        vakoResultTask.Item.Hersteller = artikel.Hersteller;

                        if (!vakoResultTask.Item.Mpn.HasContent() && artikel.Mpn.HasContent())
                        {
                            vakoResultTask.Item.Mpn = artikel.Mpn;
                        }
                    }
                }

                // The short text is cut to 200 characters and the long text to 4000, with the
                // placeholder constants filling gaps. For example, with no short text and a 300
                // character description, the short text becomes that description cut to 200 and
                // the description stays whole.
                if (vakoResultTask.Item.KurzBeschreibung.HasContent(true))
                {
                    vakoResultTask.Item.KurzBeschreibung = vakoResultTask.Item.KurzBeschreibung.Cut(200, Points.CutString, true);
                    vakoResultTask.Item.Beschreibung = (vakoResultTask.Item.Beschreibung.HasContent(true) ? vakoResultTask.Item.Beschreibung : Constants.BeschreibungFolgt).Cut(4000, Points.CutString, true);
                }
                else
                {
                    vakoResultTask.Item.KurzBeschreibung = (vakoResultTask.Item.Beschreibung.HasContent(true) ? vakoResultTask.Item.Beschreibung.Cut(200, Points.CutString, true) : Constants.KurzBeschreibungFolgt);
                    vakoResultTask.Item.Beschreibung = (vakoResultTask.Item.Beschreibung.HasContent(true) ? vakoResultTask.Item.Beschreibung : Constants.BeschreibungFolgt).Cut(4000, Points.CutString, true);
                }

                // Both fields equal the placeholders only when the variation had neither text, so
                // the same rules are run again with the main article's texts as the source.
                if (vakoResultTask.Item.KurzBeschreibung.Equals(Constants.KurzBeschreibungFolgt) &&
                    vakoResultTask.Item.Beschreibung.Equals(Constants.BeschreibungFolgt))
                {
                    if (artikel.KurzBeschreibung.HasContent(true))
                    {
                        vakoResultTask.Item.KurzBeschreibung = artikel.KurzBeschreibung.Cut(200, Points.CutString, true);
                        vakoResultTask.Item.Beschreibung = (artikel.Beschreibung.HasContent(true) ? artikel.Beschreibung : Constants.BeschreibungFolgt).Cut(4000, Points.CutString, true);
                    }
                    else
                    {
                        vakoResultTask.Item.KurzBeschreibung = (artikel.Beschreibung.HasContent(true) ? artikel.Beschreibung.Cut(200, Points.CutString, true) : Constants.KurzBeschreibungFolgt);
                        vakoResultTask.Item.Beschreibung = (artikel.Beschreibung.HasContent(true) ? artikel.Beschreibung : Constants.BeschreibungFolgt).Cut(4000, Points.CutString, true);
                    }
                }


                // CorrectValues picks the route: true keeps the item as a variation in sortedList,
                // false turns it into a standalone article in sortedMainList.
                if (CorrectValues(vakoResultTask.Item))
                {
                    // Only images that have binary data but no URL get an upload task; images with
                    // a URL are left as they are.
                    foreach (var image in vakoResultTask.Item.ArtikelBilder ?? new List<ArtikelBild>())
                    {
                        if (!image.Url.HasContent() && image.Image != null)
                        {
                            new ArtikelBildUploadTask(image, licenceKey).OnCreate();
                        }
                    }

                    sortedList.Add(vakoResultTask);
                }
                else
                {
                    // The name gets the properties appended so the standalone article is still
                    // distinct. For example, name Shirt with Farbe Rot and Größe M becomes "Shirt
                    // - Farbe: Rot, Größe: M"; a property with a null value adds only its name.
                    vakoResultTask.Item.Name = $"{vakoResultTask.Item.Name} - {
                            vakoResultTask.Item.Eigenschaften.Map(eigenschaft => eigenschaft.Name + (eigenschaft.Wert != null ? ": " + eigenschaft.Wert.Wert : string.Empty))
                                .Implode(", ")
                            }";
                    // The new task wraps the same item object and passes on the original task's
                    // OnSuccess and OnError, so results still reach the original caller.
                    var artikelResultTask = new ResultTask<Interface.Artikel>(vakoResultTask.Item, vakoResultTask.OnSuccess, vakoResultTask.OnError);
                    foreach (var image in vakoResultTask.Item.ArtikelBilder ?? new List<ArtikelBild>())
                    {
                        if (!image.Url.HasContent() && image.Image != null)
                        {
                            new ArtikelBildUploadTask(image, licenceKey).OnCreate();
                        }
                    }

                    sortedMainList.Add(artikelResultTask);
                }

            }

            // The settings are loaded only when the field is still null, and the field keeps them
            // for later calls. The load runs inside DoCatched, ahead of the UploadRequest that
            // reads them.
            if (marketplaceSettings == null) ExceptionUtils.DoCatched(() => marketplaceSettings = SettingsConnector.LoadSettings(unicorn, Shop.Marketplace));
            foreach (var resultTask in sortedList)
            {
                var vHauptArtikel = resultTask.Item;

                // Main article images are merged in only while the variation has no image list or
                // fewer images than UploadRequest.MAXIMUMIMAGECOUNT.
                if (vHauptArtikel.ArtikelBilder == null ||
                    vHauptArtikel.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
                {
                    // Loading from the wawi starts only if the main article already has at least
                    // one image; with a null or empty list nothing is merged.
                    if (artikel.ArtikelBilder != null && artikel.ArtikelBilder.Count > 0)
                    {
                        // PicturesLoaded limits the wawi fetch and the optional sort to once per
                        // main article across every variation and both loops. The flag is set even
                        // when the fetch inside DoCatched fails, so a failed fetch is not tried
                        // again.
                        if (!artikel.PicturesLoaded)
                        {
                            ExceptionUtils.DoCatched(() =>
                            {
                                var pictures = wawi.GetPicturesArtikel(new List<Link<Interface.Artikel>>
                            {
                                new Link<Interface.Artikel>()
                                {
                                    Target = artikel,
                                    Type = LinkedTargetType.ArtikelBezug
                                }
                            });

                                if (pictures.TryGetResult("Für Artikel können die Bilder nicht geladen werden", out var linked))
                                {
                                    if (linked.TryGet(artikel, out var linkedData))
                                    {
                                        artikel.ArtikelBilder.AddRange(linkedData);
                                    }
                                }
                            });
                            artikel.PicturesLoaded = true;
                            if (appSettings.SortImages)
                            {
                                ExceptionUtils.DoCatched(() => artikel.SortImagesLikeAmazon());
                            }
                        }

                        // This runs once for each variation that gets here, creating upload tasks
                        // for main article images that have data but no URL.
                        foreach (var image in artikel.ArtikelBilder)
                        {
                            if (!image.Url.HasContent() && image.Image != null)
                            {
                                new ArtikelBildUploadTask(image, licenceKey).OnCreate();
                            }
                        }

                        // An empty variation gets the main article's list object itself, not a
                        // copy, so both refer to the same list, and this path does not apply the
                        // image limit.
                        if (vHauptArtikel.ArtikelBilder == null || vHauptArtikel.ArtikelBilder.Count == 0)
                        {
                            vHauptArtikel.ArtikelBilder = artikel.ArtikelBilder;
                        }
                        else
                        {
                            if (vHauptArtikel.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
                            {
                                // diff is the number of free slots. If the limit were 10 and the
                                // variation had 7 images, at most 3 main article images could be
                                // added.
                                var diff = UploadRequest.MAXIMUMIMAGECOUNT - vHauptArtikel.ArtikelBilder.Count;
                                var list = new List<ArtikelBild>();
                                foreach (var image in artikel.ArtikelBilder)
                                {
                                    if (diff <= 0) break;
                                    // An image is identified by a hash of its binary data, or by
                                    // its URL when it has no data. Images with neither are skipped
                                    // and do not use up a slot.
                                    var imageHashString = string.Empty;
                                    if (image.Image != null)
                                    {
                                        imageHashString = HashUtils.CalculateUnicornHash(image.Image);
                                    }
                                    else if (image.Url.HasContent())
                                    {
                                        imageHashString = image.Url;
                                    }
                                    if (imageHashString.HasContent())
                                    {
                                        var add = false;
                                        // add becomes true as soon as a variation image has the
                                        // same key, and only images without a match are taken.
                                        foreach (var vImage in vHauptArtikel.ArtikelBilder)
                                        {
                                            var vImageHashString = string.Empty;

                                            if (vImage.Image != null)
                                            {
                                                vImageHashString =
                                                    HashUtils.CalculateUnicornHash(vImage.Image);
                                            }
                                            else if (vImage.Url.HasContent())
                                            {
                                                vImageHashString = vImage.Url;
                                            }

                                            if (vImageHashString.HasContent() && imageHashString.Equals(vImageHashString))
                                            {
                                                add = true;
                                                break;
                                            }
                                        }

                                        if (!add)
                                        {
                                            list.Add(image);
                                            --diff;
                                        }
                                    }
                                }

                                // The main article images are placed in front of the variation's
                                // own images, and the total stays within the limit.
                                list.AddRange(vHauptArtikel.ArtikelBilder);
                                vHauptArtikel.ArtikelBilder = list;
                            }
                        }

                    }
                }

            }
            // The same image merge runs for the items now sent as standalone articles. If the
            // first loop already set PicturesLoaded, the wawi is not asked again.
            foreach (var resultTask in sortedMainList)
            {
                var vHauptArtikel = resultTask.Item;

                if (vHauptArtikel.ArtikelBilder == null ||
                    vHauptArtikel.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
                {
                    if (artikel.ArtikelBilder != null && artikel.ArtikelBilder.Count > 0)
                    {
                        if (!artikel.PicturesLoaded)
                        {
                            ExceptionUtils.DoCatched(() =>
                            {
                                var pictures = wawi.GetPicturesArtikel(new List<Link<Interface.Artikel>>
                                {
                                    new Link<Interface.Artikel>()
                                    {
                                        Target = artikel,
                                        Type = LinkedTargetType.ArtikelBezug
                                    }
                                });

                                if (pictures.TryGetResult("Für Artikel können die Bilder nicht geladen werden", out var linked))
                                {
                                    if (linked.TryGet(artikel, out var linkedData))
                                    {
                                        artikel.ArtikelBilder.AddRange(linkedData);
                                    }
                                }
                            });
                            artikel.PicturesLoaded = true;
                            if (appSettings.SortImages)
                            {
                                ExceptionUtils.DoCatched(() => artikel.SortImagesLikeAmazon());
                            }
                        }

                        foreach (var image in artikel.ArtikelBilder)
                        {
                            if (!image.Url.HasContent() && image.Image != null)
                            {
                                new ArtikelBildUploadTask(image, licenceKey).OnCreate();
                            }
                        }

                        if (vHauptArtikel.ArtikelBilder == null || vHauptArtikel.ArtikelBilder.Count == 0)
                        {
                            vHauptArtikel.ArtikelBilder = artikel.ArtikelBilder;
                        }
                        else
                        {
                            if (vHauptArtikel.ArtikelBilder.Count < UploadRequest.MAXIMUMIMAGECOUNT)
                            {
                                var diff = UploadRequest.MAXIMUMIMAGECOUNT - vHauptArtikel.ArtikelBilder.Count;
                                var list = new List<ArtikelBild>();
                                foreach (var image in artikel.ArtikelBilder)
                                {
                                    if (diff <= 0) break;
                                    var imageHashString = string.Empty;

                                    if (image.Image != null)
                                    {
                                        imageHashString = HashUtils.CalculateUnicornHash(image.Image);
                                    }
                                    else if (image.Url.HasContent())
                                    {
                                        imageHashString = image.Url;
                                    }
                                    if (imageHashString.HasContent())
                                    {
                                        var add = false;
                                        foreach (var vImage in vHauptArtikel.ArtikelBilder)
                                        {
                                            var vImageHashString = string.Empty;

                                            if (vImage.Image != null)
                                            {
                                                vImageHashString =
                                                    HashUtils.CalculateUnicornHash(vImage.Image);
                                            }
                                            else if (vImage.Url.HasContent())
                                            {
                                                vImageHashString = vImage.Url;
                                            }

                                            if (vImageHashString.HasContent() && imageHashString.Equals(vImageHashString))
                                            {
                                                add = true;
                                                break;
                                            }
                                        }

                                        if (!add)
                                        {
                                            list.Add(image);
                                            --diff;
                                        }
                                    }
                                }

                                list.AddRange(vHauptArtikel.ArtikelBilder);
                                vHauptArtikel.ArtikelBilder = list;
                            }
                        }

                    }
                }
            }

            // One request holds both groups. Variations are added together with their main
            // article, and standalone items are added without it, then ExecuteSyncTask runs the
            // request.
            var request = new UploadRequest(access, UploadType.Set, marketplaceSettings, this, retry);
            request.Add(wawi, unicorn, Shop, artikel, sortedList, marketplaceSettings.VersandKlassenMapping);
            request.Add(wawi, unicorn, Shop, sortedMainList, marketplaceSettings.VersandKlassenMapping);
            ExecuteSyncTask(request);
        }
    }
}
