/*
 * Maps tArtikelBild rows and fills an article's image list from them. AddImages runs two queries:
 * one for images with no kMainArtikelBild reference, and one for rows that point at another image;
 * each referenced image is then fetched and appended after the direct ones. Up to
 * MaxArtikelBilderCount of these become ArtikelBild entries added to artikel.ArtikelBilder, each
 * with a position, a storage URL and a modification time. The first Wawi-sourced image is marked
 * as the default.
 */
using System;
using System.Collections.Generic;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.Table
{
    public sealed class TArtikelBild : WawiTable
    {
        // Constructors
        public TArtikelBild()
            : base(typeof (Columns))
        {
        }


        // Variables
        public override string TableName
        {
            get { return "tArtikelBild"; }
        }

        public int Artikel
        {
            get { return GetInt32((int) Columns.Artikel); }
            set { this[(int) Columns.Artikel] = value; }
        }

        public string Path
        {
            get { return (string) this[(int) Columns.Path]; }
            set { this[(int) Columns.Path] = value; }
        }

        public int Size
        {
            get { return GetInt32((int) Columns.Size); }
            set { this[(int) Columns.Size] = value; }
        }

        public string DelInet
        {
            get { return (string) this[(int) Columns.DelInet]; }
            set { this[(int) Columns.DelInet] = value; }
        }

        public string Inet
        {
            get { return (string) this[(int) Columns.Inet]; }
            set { this[(int) Columns.Inet] = value; }
        }

        public byte Nr
        {
            get { return GetByte((int) Columns.Nr); }
            set { this[(int) Columns.Nr] = value; }
        }

        public string InetPict
        {
            get { return (string) this[(int) Columns.InetPict]; }
            set { this[(int) Columns.InetPict] = value; }
        }

        public string Mod
        {
            get { return (string) this[(int) Columns.Mod]; }
            set { this[(int) Columns.Mod] = value; }
        }

        public int MainArtikelBild
        {
            get { return GetInt32((int) Columns.MainArtikelBild); }
            set { this[(int) Columns.MainArtikelBild] = value; }
        }


        // Methods
        protected override void RegisterColumns()
        {
            RegisterColumn((int) Columns.ID, "kArtikelBild");
            RegisterColumn((int) Columns.Artikel, "kArtikel");
            RegisterColumn((int) Columns.Path, "cPath");
            RegisterColumn((int) Columns.Size, "nSize");
            RegisterColumn((int) Columns.DelInet, "cDelInet");
            RegisterColumn((int) Columns.Inet, "cInet");
            RegisterColumn((int) Columns.Nr, "nNr");
            RegisterColumn((int) Columns.InetPict, "cInetPict");
            RegisterColumn((int) Columns.Mod, "dMod");
            RegisterColumn((int) Columns.MainArtikelBild, "kMainArtikelBild");
        }

        /// <summary>
        ///     Erstellt eine Liste von Bildern.
        ///     Die Liste wird in JSon exportiert.
        ///     Wird ausserdem benutzt, um das Standardbild auszuwählen.
        /// </summary>
        public static void AddImages(DatabaseConnector unicorn, DatabaseConnector wawi, ArtikelBase artikel)
        {
            DateTime now = DateTime.Now;
            // The description is filled only for VakoArtikel instances, which includes subclasses
            // because this uses "is". All other articles get a null Beschreibung.
            string name = artikel is VakoArtikel ? artikel.Name : null;
            // Rows flagged DelInet "Y" or with nNr of zero or less are excluded. The two raw
            // clauses bracket "kMainArtikelBild IS NULL OR = 0". The OrderBy text continues after
            // cInet, so the sort is cInet DESC, then longer cInetPict first, then cInetPict, nNr
            // and id.
            List<TArtikelBild> articleImages = wawi.Select<TArtikelBild>()
                .Top(artikel.MaxArtikelBilderCount)
                .Where(Columns.Artikel, "=", artikel.WawiId)
                .Where(Columns.DelInet, "!=", "Y")
                .Where(Columns.Nr, ">", "0")
                .WhereRaw(" AND (", Columns.MainArtikelBild, "IS NULL")
                .WhereRaw(" OR ", Columns.MainArtikelBild, "= 0) ")
                .OrderBy(Columns.Inet, " DESC, len(cInetPict) DESC, cInetPict , nNr, kArtikelBild")
                .Execute();

            // These rows only reference another image; the row itself is never added, only the
            // image it points to.
            List<TArtikelBild> mainArticleImages = wawi.Select<TArtikelBild>()
                .Top(artikel.MaxArtikelBilderCount)
                .Where(Columns.Artikel, "=", artikel.WawiId)
                .Where(Columns.DelInet, "!=", "Y")
                .Where(Columns.Nr, ">", "0")
                .Where(Columns.MainArtikelBild, ">", 0)
                .OrderBy(Columns.Inet, " DESC, len(cInetPict) DESC, cInetPict , nNr, kArtikelBild")
                .Execute();

            foreach (TArtikelBild articleImage in mainArticleImages)
            {
                // The referenced image must pass the same deletion and nNr filters, otherwise
                // ExecuteFirst gives null and it is skipped. If two rows reference the same image,
                // it is appended twice.
                TArtikelBild mainArtikelImage = wawi.Select<TArtikelBild>()
                    .Where(Columns.ID, "=", articleImage.MainArtikelBild)
                    .Where(Columns.DelInet, "!=", "Y")
                    .Where(Columns.Nr, ">", "0")
                    .ExecuteFirst();
                if (mainArtikelImage != null)
                {
                    articleImages.Add(mainArtikelImage);
                }
            }

            // With no images, ArtikelBilder is left as it was, including null.
            if (articleImages.Count <= 0)
            {
                return;
            }

            bool isFirst = true;
            int pos = 0;
            foreach (TArtikelBild bild in articleImages)
            {
                // Each query is capped separately, so the combined list can exceed the cap. For
                // example, with a cap of 10, 8 direct images and 5 referenced ones, only the first
                // 10 are kept and the last three referenced images are dropped.
                if (pos >= artikel.MaxArtikelBilderCount)
                {
                    break;
                }

                // This compares the exact type, unlike the "is" test above, so a subclass of
                // VakoArtikel is sourced as Wawi while still getting a description.
                ArtikelBildSource source = artikel.GetType() == typeof (VakoArtikel)
                    ? ArtikelBildSource.Vako
                    : ArtikelBildSource.Wawi;

                // Position counts within this call only, starting at 0. Sort, set below, is the
                // index in the whole ArtikelBilder list. If the list already holds 2 entries, the
                // first new image gets Position 0 and Sort 2. A Vako-sourced image is never the
                // default.
                ArtikelBild image = new ArtikelBild
                {
                    ArtikelWawiId = artikel.WawiId,
                    WawiId = bild.Id,
                    Beschreibung = name,
                    TimeStamp = now,
                    DefaultImage = isFirst && source == ArtikelBildSource.Wawi,
                    AutoVisible = true,
                    LastCheck = bild.TimeStamp,
                    Size = bild.Size,
                    Source = source,
                    Position = pos++
                };

                try
                {
                    // If the URL lookup fails, a warning is logged and Url stays unset; the image
                    // is still added.
                    image.Url = UStorage.GetUrl(unicorn, image.WawiId, image.Size);
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }

                // A null Mod leaves LastChange at its default. Text that DateTime.Parse rejects
                // under the current culture becomes 1970-01-01 UTC instead.
                if (bild.Mod != null)
                {
                    try
                    {
                        image.LastChange = DateTime.Parse(bild.Mod);
                    }
                    catch (Exception e)
                    {
                        Log.Verbose(e);
                        image.LastChange = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    }
                }

                if (artikel.ArtikelBilder == null)
                {
                    artikel.ArtikelBilder = new List<ArtikelBild>();
                }

                image.Sort = artikel.ArtikelBilder.Count;
                artikel.ArtikelBilder.Add(image);

                // isFirst is cleared only after a Wawi-sourced image, so only the first Wawi image
                // in the list gets DefaultImage.
                if (source == ArtikelBildSource.Wawi)
                {
                    isFirst = false;
                }
            }
        }

        public enum Columns
        {
            ID,
            Artikel,
            Path,
            Size,
            DelInet,
            Inet,
            Nr,
            InetPict,
            Mod,
            MainArtikelBild
        }
    }
}
