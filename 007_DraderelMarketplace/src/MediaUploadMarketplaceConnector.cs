/*
 * Prepares articles for a marketplace upload by loading and optionally sorting the images of each
 * article and its variant articles, and by rendering a template description. Images that carry raw
 * data but no URL are queued as linked media uploads, and the article waits in the add or set map,
 * keyed by its request task. Articles with nothing to upload go straight to the subclass's
 * UploadArtikel. CheckUploads later moves articles whose uploads have finished from both maps into
 * UploadArtikel. It runs on each OnArtikelFinished call and on a one-second timer started by
 * Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Upload;
using Draderel.Common.Utils;
using Draderel.Common.Exchange;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Wawi.JTL.NewTable;
using Timer = System.Timers.Timer;
using Action = System.Action;
using Draderel.Utils;
using Draderel.Common.Logging;
using Draderel.Common.Database;

namespace Draderel.Marketplace
{
    public abstract class MediaUploadMarketplaceConnector : BatchMarketplaceConnector
    {
        /// <summary>
        /// Pending media uploads for add requests. The map's Type is passed on to UploadArtikel
        /// once the article's images finish, so the delayed upload still uses the requested
        /// operation.
        /// </summary>
        private readonly UploadMap add = new UploadMap(UploadType.Add);
        private readonly UploadMap set = new UploadMap(UploadType.Set);

        /// <summary>
        /// When true, an article with no images at all gets a dummy picture before upload. OnCreate
        /// clears it if NoDummyPictures is supported.
        /// </summary>
        private bool allowDummyPictures = true;
        /// <summary>
        /// Stays null unless PictureDesc is supported, in which case descriptions are left
        /// unchanged.
        /// </summary>
        private Template template;

        protected MediaUploadMarketplaceConnector(UShop shop, string name, params Features[] supportedFeatures)
            : base(shop, name, supportedFeatures)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();

            if (SupportedFeatures.Contains(Features.PictureDesc))
            {
                template = UTemplate.GetTemplate(unicorn, Shop);
                template.Allowed = true;
            }

            if (SupportedFeatures.Contains(Features.NoDummyPictures))
            {
                allowDummyPictures = false;
            }
        }

        public override void AddArtikel(List<ResultTask<Artikel>> artikelList)
        {
            RequestArtikel(artikelList, add);
        }

        public override void SetArtikel(List<ResultTask<Artikel>> artikelList)
        {
            RequestArtikel(artikelList, set);
        }

        public override void SetArtikelQuick(List<ResultTask<Artikel>> artikelList)
        {
            SetArtikel(artikelList);
        }

        public override void DeleteArtikel(List<ResultTask<Artikel>> artikelList)
        {
            foreach (var task in artikelList)
                DeleteArtikel(task.Item, task.OnSuccess, task.OnError);
        }

        private void RequestArtikel(List<ResultTask<Artikel>> artikelList, UploadMap map)
        {
            var artikelListWithoutMedia = new List<ResultTask<Artikel>>();

            foreach (var task in artikelList)
            {
                var artikel = task.Item;

                // Loading runs once per article object. The flag is set after all steps even if
                // some fail, because each step is wrapped and only logs or swallows its error.
                if (!artikel.PicturesLoaded)
                {
                    ExceptionUtils.DoCatched(() =>
                    {
                        artikel.ArtikelBilder.ForEach(b => ExceptionUtils.DoCatched(() =>
                                TArtikelBildContent.LoadImageData(wawi, Shop, b, Supports(Features.WawiProvidedImageData), shopSettings.RemoveTransparency)));
                    });

                    ExceptionUtils.DoCatched(() =>
                    {
                        artikel.VakoArtikel.ForEach(vakoArtikel =>
                        {
                            // Each variant has its own try, so a failing variant does not stop the
                            // others. Its PicturesLoaded is set only if its image loop completes.
                            try
                            {
                                vakoArtikel.ArtikelBilder.ForEach(b => ExceptionUtils.DoCatched(() =>
                                                TArtikelBildContent.LoadImageData(wawi, Shop, b, Supports(Features.WawiProvidedImageData), shopSettings.RemoveTransparency)));

                                vakoArtikel.PicturesLoaded = true;
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }
                        });
                    });

                    if (appSettings.SortImages)
                    {
                        ExceptionUtils.DoCatched(() =>
                        {
                            artikel.ArtikelBilder = TArtikelBildContent.SortImages(wawi, Shop, shopSettings, artikel.ArtikelBilder, artikel);
                        });

                        ExceptionUtils.DoCatched(() =>
                        {
                            artikel.VakoArtikel.ForEach(vakoArtikel =>
                            {
                                ExceptionUtils.DoCatched(() =>
                                {
                                    vakoArtikel.ArtikelBilder = TArtikelBildContent.SortImages(wawi, Shop, shopSettings, vakoArtikel.ArtikelBilder, vakoArtikel);
                                });
                            });
                        });
                    }

                    try
                    {
                        // The body is extracted and line breaks become <br>. "\r\n" is replaced
                        // first, so "a\r\nb" becomes "a<br>b" rather than "a\r<br>b".
                        if (template != null && template.Allowed)
                            artikel.Beschreibung = HtmlUtils.ExtractBody(template.GetDescription(artikel)).Replace("\r\n", "<br>").Replace("\n", "<br>").Trim();
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e);
                    }

                    artikel.PicturesLoaded = true;
                }

                var uploadTasks = new List<MediaUploadTask>();

                // Only images with data and no URL are uploaded. A null Image gives a null length,
                // which compares false, so that image is skipped.
                uploadTasks.AddRange(artikel.ArtikelBilder.Where(artikelBild => artikelBild.Image?.Length > 0 && !artikelBild.Url.HasContent()).Select(artikelBild => new ArtikelBildUploadTask(artikelBild, licenceKey)));
                foreach (var vakoArtikel in artikel.VakoArtikel)
                {
                    uploadTasks.AddRange(vakoArtikel.ArtikelBilder.Where(artikelBild => artikelBild.Image?.Length > 0 && !artikelBild.Url.HasContent()).Select(artikelBild => new ArtikelBildUploadTask(artikelBild, licenceKey)));
                }

                Log.Transaction("Artikel has {0} images", artikel.ArtikelBilder.Count);

                if (uploadTasks.Count > 0)
                {
                    Log.Transaction("Artikel has {0} data images", uploadTasks.Count);
                    // The tasks are chained into one node, and that node's Finished flag decides
                    // when the whole article is released. Assigning by indexer replaces any
                    // earlier entry for the same task.
                    var node = LinkedUploadTask.LinkNodes(uploadTasks);

                    map.Uploads[task] = node;
                    UploadManager.Addd(node);
                }
                else
                {
                    // This count covers URL-only images or zero images, since no image here needed
                    // an upload.
                    Log.Transaction("Artikel has {0} url images", artikel.ArtikelBilder.Count);

                    // The dummy is added only to an empty image list, so an article with URL
                    // images keeps them unchanged.
                    if (allowDummyPictures && artikel.ArtikelBilder.Count == 0)
                    {
                        artikel.ArtikelBilder.Add(ArtikelBild.CreateDummyImage());
                    }

                    artikelListWithoutMedia.Add(task);
                }
            }

            // Ready articles are sent as one batch after the loop. Articles with pending media
            // follow later through CheckUploads.
            if (artikelListWithoutMedia.Count > 0)
                UploadArtikel(map.Type, artikelListWithoutMedia);
        }

        public override void Finish()
        {
            // Fires every 1000 ms until the handler stops it. Every call to Finish creates a
            // separate timer.
            var timer = new Timer(1000) {AutoReset = true};

            timer.Elapsed += (s, a) =>
            {
                // The sender is cast so the handler can stop and dispose the very timer that
                // raised it.
                var father = (Timer)s;

                if (CheckUploads())
                {
                    ExceptionUtils.DoCatched(() => { father.Stop(); });
                    ExceptionUtils.DoCatched(() => { father.Close(); });
                    ExceptionUtils.DoCatched(() => { father.Dispose(); });
                }
            };

            timer.Start();
        }

        public override void OnArtikelFinished()
        {
            CheckUploads();
        }

        private bool CheckUploads()
        {
            // Stays true only if both maps were already empty when checked and CustomFinish leaves
            // it alone. For example, if the last pending article completes in one tick, it is
            // uploaded but this returns false, so the timer stops on the next tick.
            var finished = true;

            UploadFinishedArtikel(ref finished, add);
            UploadFinishedArtikel(ref finished, set);

            CustomFinish(ref finished);

            return finished;
        }

        private void UploadFinishedArtikel(ref bool finished, UploadMap map)
        {
            if (map.Uploads.Count > 0)
            {
                // Cleared before draining, so a map emptied during this call still counts as
                // unfinished for this check.
                finished = false;

                Log.Verbose("{0} images in progress", map.Uploads.Count);

                var finishedArtikel = GetFinishedArtikel(map);

                Log.Verbose("{0} uploading images", map.Uploads.Count);
                Log.Verbose("{0} finished images", finishedArtikel.Count);

                if (finishedArtikel.Count > 0)
                    UploadArtikel(map.Type, finishedArtikel);
            }
        }

        private static List<ResultTask<Artikel>> GetFinishedArtikel(UploadMap map)
        {
            var list = new List<ResultTask<Artikel>>();

            // A snapshot is iterated so that entries can be removed from the dictionary inside the
            // loop.
            foreach (var e in map.Uploads.ToArray())
            {
                if (e.Value.Finished)
                {
                    list.Add(e.Key);
                    map.Uploads.Remove(e.Key);
                }
            }

            return list;
        }

        /// <summary>
        /// Subclasses can clear finished to keep the timer polling for their own outstanding work.
        /// </summary>
        protected virtual void CustomFinish(ref bool finished)
        {
        }

        /// <summary>
        /// Receives either the articles without pending media or those whose media uploads have
        /// completed, together with the type of the map they came from.
        /// </summary>
        protected abstract void UploadArtikel(UploadType type, List<ResultTask<Artikel>> artikelList);
    }
}
