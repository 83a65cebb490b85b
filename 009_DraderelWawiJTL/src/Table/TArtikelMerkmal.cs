/*
 * Maps tArtikelMerkmal rows, which link an article to a feature and a feature value and have no id
 * column of their own. AddMerkmale loads all links of one article. For each link it fetches the
 * feature row by id and the language text through TMerkmalWertSprache.GetLanguage. Links missing
 * either, or with an empty title or value, are skipped. Each remaining title/value pair is added
 * to artikel.ArtikelMerkmale at most once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TArtikelMerkmal : WawiTable
	{
		public enum Columns
		{
			Merkmal,
			MerkmalWert,
			Artikel
		}

		public TArtikelMerkmal()
			: base(typeof(Columns))
		{
		}


		public override string TableName => "tArtikelMerkmal";

		/// <summary>
		/// RegisterColumns registers no ID column; a row is identified only by its three key
		/// columns.
		/// </summary>
		public override bool HasId => false;

		public int Merkmal
		{
			get => GetInt32((int)Columns.Merkmal);
			set => this[(int)Columns.Merkmal] = value;
		}

		public int MerkmalWert
		{
			get => GetInt32((int)Columns.MerkmalWert);
			set => this[(int)Columns.MerkmalWert] = value;
		}

		public int Artikel
		{
			get => GetInt32((int)Columns.Artikel);
			set => this[(int)Columns.Artikel] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Merkmal, "kMerkmal");
			RegisterColumn((int)Columns.MerkmalWert, "kMerkmalWert");
			RegisterColumn((int)Columns.Artikel, "kArtikel");
		}

        public static void AddMerkmale(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            List<TArtikelMerkmal> artikelMerkmale = wawi.Select<TArtikelMerkmal>()
                .Where(Columns.Artikel, artikel.WawiId)
                .Execute();

            foreach (TArtikelMerkmal artikelMerkmal in artikelMerkmale)
            {
                TMerkmal tMerkmal = wawi.Select<TMerkmal>()
                    .Where(TMerkmal.Columns.ID, artikelMerkmal.Merkmal)
                    .ExecuteFirst();
                TMerkmalWertSprache merkmalWertSprache = TMerkmalWertSprache.GetLanguage(wawi, unicorn, new UShop(), artikelMerkmal);

                if (tMerkmal != null && merkmalWertSprache != null)
                {
                    // WawiId is the feature's id, not the value's, so several values of one
                    // feature share the same WawiId.
                    ArtikelAttribut artikelAttribut = new ArtikelAttribut
                    {
                        WawiId = tMerkmal.Id,
                        Titel = tMerkmal.Name,
                        Wert = merkmalWertSprache.Wert
                    };

                    if (!TextUtils.HasContent(artikelAttribut.Titel, false) ||
                        !TextUtils.HasContent(artikelAttribut.Wert, false))
                    {
                        continue;
                    }

                    // Both lists are created when null, although this method appends only to
                    // ArtikelMerkmale.
                    if (artikel.ArtikelAttribute == null)
                    {
                        artikel.ArtikelAttribute = new List<ArtikelAttribut>();
                    }

                    if (artikel.ArtikelMerkmale == null)
                    {
                        artikel.ArtikelMerkmale = new List<ArtikelAttribut>();
                    }

                    // nur einmalig hinzufügen
                    if (artikel.ArtikelMerkmale.All(merkmal =>
                            !merkmal.Titel.Equals(artikelAttribut.Titel) || !merkmal.Wert.Equals(artikelAttribut.Wert)) &&
                        artikel.ArtikelMerkmale.All(attribut =>
                            !attribut.Titel.Equals(artikelAttribut.Titel) ||
                            !attribut.Wert.Equals(artikelAttribut.Wert)))
                    {
                        // Reached only when no entry already in ArtikelMerkmale has the same Titel
                        // and Wert. Both All calls scan ArtikelMerkmale. The comparison is ordinal
                        // and case-sensitive, so "Rot" and "rot" are both kept.
                        artikel.ArtikelMerkmale.Add(artikelAttribut);
                    }
                }
            }
        }
	}
}
