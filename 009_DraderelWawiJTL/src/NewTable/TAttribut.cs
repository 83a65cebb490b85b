/*
 * Maps tAttribut rows to typed properties and registers attributes with
 * Procedures.Wawi.AddAttribut. After that call, CreateNewWawiAttribute looks up the new attribute
 * by group and by its name in tAttributSprache. It then makes sure a TAttributShop row links it to
 * the given shop.
 */
using System;
using System.Collections.Generic;
using Draderel.Common.Database;
using Draderel.Interface;
using Draderel.Wawi.JTL.Procedures;

namespace Draderel.Wawi.JTL.NewTable
{
    public sealed class TAttribut : WawiTable
    {
        public TAttribut() : base(typeof (Columns))
        {
        }

        /// <summary>
        /// Id is registered as kAttribut but has no property here; t.Id in CreateNewWawiAttribute
        /// reads it through the WawiTable base. HasId is not overridden, unlike the two keyless
        /// tables.
        /// </summary>
        public enum Columns
        {
            Id,
            IstMehrsprachig,
            IstFreifeld,
            Sortierung,
            Beschreibung,
            Bezugstyp,
            Ausgabeweg,
            IstStandard,
            FeldTyp,
            RegEx,
            GruppeName
        }


        public override string TableName => "tAttribut";

        public byte IstMehrsprachig
        {
            get { return GetByte((int) Columns.IstMehrsprachig); }
            set { this[(int) Columns.IstMehrsprachig] = value; }
        }

        public byte IstFreifeld
        {
            get { return GetByte((int)Columns.IstFreifeld); }
            set { this[(int) Columns.IstFreifeld] = value; }
        }

        public int Sortierung
        {
            get { return GetInt32((int) Columns.Sortierung); }
            set { this[(int) Columns.Sortierung] = value; }
        }

        public string Beschreibung
        {
            get { return (string) this[(int) Columns.Beschreibung]; }
            set { this[(int) Columns.Beschreibung] = value; }
        }

        public byte Bezugstyp
        {
            get { return GetByte((int) Columns.Bezugstyp); }
            set { this[(int) Columns.Bezugstyp] = value; }
        }

        public byte Ausgabeweg
        {
            get { return GetByte((int) Columns.Ausgabeweg); }
            set { this[(int) Columns.Ausgabeweg] = value; }
        }

        public byte IstStandard
        {
            get { return GetByte((int) Columns.IstStandard); }
            set { this[(int) Columns.IstStandard] = value; }
        }

        public int FeldTyp
        {
            get { return GetInt32((int) Columns.FeldTyp); }
            set { this[(int) Columns.FeldTyp] = value; }
        }

        public string RegEx
        {
            get { return (string) this[(int) Columns.RegEx]; }
            set { this[(int) Columns.RegEx] = value; }
        }

        public string GruppeName
        {
            get { return (string) this[(int) Columns.GruppeName]; }
            set { this[(int)Columns.GruppeName] = value; }
        }


        protected override sealed void RegisterColumns()
        {
            RegisterColumn((int) Columns.Id, "kAttribut");
            RegisterColumn((int) Columns.IstMehrsprachig, "nIstMehrsprachig");
            RegisterColumn((int) Columns.IstFreifeld, "nIstFreifeld");
            RegisterColumn((int) Columns.Sortierung, "nSortierung");
            RegisterColumn((int) Columns.Beschreibung, "cBeschreibung");
            RegisterColumn((int) Columns.Bezugstyp, "nBezugstyp");
            RegisterColumn((int) Columns.Ausgabeweg, "nAusgabeweg");
            RegisterColumn((int) Columns.IstStandard, "nIstStandard");
            RegisterColumn((int) Columns.FeldTyp, "kFeldTyp");
            RegisterColumn((int) Columns.RegEx, "cRegEx");
            RegisterColumn((int)Columns.GruppeName, "cGruppeName");
        }

        /// <summary>
        /// The shop link step runs only for a non-null shop whose WawiId is above 0, so a shop id
        /// of 0 gets the attribute but no link.
        /// </summary>
        public static void CreateNewWawiAttribute(DatabaseConnector wawi, WawiShop wawiShop, string name, string beschreibung, List<string> werte, string gruppe = "unicorn 2")
        {
            Procedures.Wawi.AddAttribut(wawi, gruppe, name, beschreibung, werte);
            if ((wawiShop != null) && (wawiShop.WawiId > 0))
            {
                // Matches on group, Bezugstyp 0 and IstFreifeld 0, plus the name in
                // tAttributSprache joined on kAttribut. Single quotes in the name are doubled to
                // keep the SQL literal intact, and a null name is interpolated as an empty string,
                // so cName = '' is then searched. ExecuteFirst returns null when nothing matches,
                // which skips linking.
                var t = wawi.Select<TAttribut>()
                    .Join(new TAttributSprache(), TAttributSprache.Columns.Attribut, Columns.Id)
                    .Where(Columns.GruppeName, gruppe)
                    .Where(Columns.Bezugstyp, 0)
                    .Where(Columns.IstFreifeld, 0)
                    .WhereRaw($"AND tAttributSprache.cName = '{name?.Replace("'", "''")}'")
                    .ExecuteFirst();
                if (t != null)
                {
                    var tas = wawi.Select<TAttributShop>().Where(TAttributShop.Columns.Attribut, t.Id)
                        .Where(TAttributShop.Columns.Shop, wawiShop.WawiId).ExecuteFirst();
                    // Inserts only when no row exists yet for this attribute and shop, so repeated
                    // calls leave one link.
                    if (tas == null)
                    {
                        tas = new TAttributShop
                        {
                            Attribut = Convert.ToInt32(t.Id),
                            Shop = Convert.ToInt32(wawiShop.WawiId)
                        };
                        wawi.Insert(tas);
                    }
                }
            }
        }
    }
}
