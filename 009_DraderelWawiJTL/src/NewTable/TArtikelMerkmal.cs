/*
 * Maps the tArtikelMerkmal link table, whose rows tie an article to a feature and a feature value,
 * and copies an article's features into its attribute list. The Columns enum supplies the indices
 * that RegisterColumns binds to database column names, and the typed properties read and write row
 * values by those same indices. AddMerkmale loads an article's link rows, then the feature and its
 * language texts, and appends a title/value attribute for each pair not yet present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
    #region Classes

    public sealed class TArtikelMerkmal : WawiTable
    {
        #region Constructors

        public TArtikelMerkmal()
            : base(typeof(Columns))
        {
        }

        #endregion Constructors

        #region Enums

        /// <summary>
        /// The ordinals (Merkmal 0, MerkmalWert 1, Artikel 2) are the indices used in
        /// RegisterColumns and the properties, so they must stay in step.
        /// </summary>
        public enum Columns
        {
            Merkmal = 0,
            MerkmalWert,
            Artikel
        }

        #endregion Enums

        #region Properties

        public override string TableName
        {
            get { return "tArtikelMerkmal"; }
        }

        /// <summary>
        /// The row carries no id column of its own, only the three registered keys.
        /// </summary>
        public override bool HasId
        {
            get { return false; }
        }

        public int Merkmal
        {
            get { return GetInt32((int)Columns.Merkmal); }
            set { this[(int)Columns.Merkmal] = value; }
        }

        public int MerkmalWert
        {
            get { return GetInt32((int)Columns.MerkmalWert); }
            set { this[(int)Columns.MerkmalWert] = value; }
        }

        public int Artikel
        {
            get { return GetInt32((int)Columns.Artikel); }
            set { this[(int)Columns.Artikel] = value; }
        }

        #endregion Properties

        #region Methods

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.Merkmal, "kMerkmal");
            RegisterColumn((int)Columns.MerkmalWert, "kMerkmalWert");
            RegisterColumn((int)Columns.Artikel, "kArtikel");
        }

        /// <summary>
        /// Failures are swallowed: an error on one link row skips that row, and an error in the
        /// first query leaves the list unchanged.
        /// </summary>
        public static void AddMerkmale(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel)
        {
            try
            {
                // Loads every link row for the article's Wawi id; a null result adds nothing.
                List<TArtikelMerkmal> arrMerk = wawi.Select<TArtikelMerkmal>().Where(Columns.Artikel, artikel.WawiId)
                    .Execute();
                if (arrMerk != null)
                {
                    foreach (TArtikelMerkmal t in arrMerk)
                    {
                        try
                        {
                            TMerkmal merkmal = wawi.Select<TMerkmal>().Where(TMerkmal.Columns.ID, t.Merkmal).ExecuteFirst();
                            if (merkmal != null)
                            {
                                // Any language row of the feature lets it through; the title is
                                // taken in the language of the value text below.
                                TMerkmalSprache merkmalSprache =
                                    wawi.Select<TMerkmalSprache>().Where(TMerkmalSprache.Columns.Merkmal, merkmal.Id).ExecuteFirst();
                                if (merkmalSprache != null)
                                {
                                    // A feature with no value text from GetLanguage is skipped.
                                    Draderel.Wawi.JTL.NewTable.TMerkmalWertSprache ppp = Draderel.Wawi.JTL.NewTable.TMerkmalWertSprache.GetLanguage(wawi,
                                       unicorn, new UShop(), t);

                                    if (merkmal != null && ppp != null)
                                    {
                                        ArtikelAttribut artikelAttribut = new ArtikelAttribut
                                        {
                                            WawiId = merkmal.Id,
                                            Titel = (wawi.Select<TMerkmalSprache>().Where(TMerkmalSprache.Columns.Merkmal, merkmal.Id).Where(TMerkmalSprache.Columns.Sprache, ppp.Sprache).ExecuteFirst() ?? merkmalSprache).Name,
                                            Wert = ppp.Wert
                                        };
                                        // True when no existing attribute matches both title and
                                        // value. With ("Farbe", "Rot") already present, ("Farbe",
                                        // "Blau") is added but ("Farbe", "Rot") is not. A null
                                        // Titel or Wert on either side throws and skips this row.
                                        var vorhanden = artikel.ArtikelMerkmale.All(attribut => !attribut.Titel.Equals(artikelAttribut.Titel) || !attribut.Wert.Equals(artikelAttribut.Wert));
                                        if (vorhanden)
                                        {
                                            artikel.ArtikelMerkmale.Add(artikelAttribut);
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        #endregion Methods
    }

    #endregion Classes
}
