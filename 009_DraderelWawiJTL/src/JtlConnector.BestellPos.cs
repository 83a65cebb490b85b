/*
 * Turns shop order articles into Wawi order positions. ProcessArtikel looks up the Wawi article
 * row, first by the WawiId of the first VakoArtikel entry and then by the article's own WawiId. It
 * then settles the tax and EAN and picks one of three paths: a single position through
 * CreateBestellPos, a configurator parent with child positions through AddKonfigArtikel, or a free
 * position with article Id 0. CreateBestellPos inserts the position through stored procedures,
 * reserves stock, expands bills of materials and refreshes the order. The ref pos counter is
 * passed through all of these, so every position created gets the next Sort value. Most failures
 * are logged and processing continues.
 */
using System;
using System.Collections.Generic;
using Draderel.Utils;
using System.Linq;
using Draderel.Wawi.JTL.Table;
using Draderel.Common.Logging;
using Draderel.Interface;
using Draderel.Common.Utils;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Wawi.JTL
{
    public partial class JtlConnector
    {
        #region "Article processing"

        /// <summary>
        /// Uses the same two-step article lookup as ProcessArtikel, but only copies the weights. If
        /// neither lookup finds a row, ArtikelGewicht and VersandGewicht stay as they were.
        /// </summary>
        private void LoadArtikelWeights(DatabaseConnector wawi, UShop shop, Artikel artikel, Draderel.Common.Settings.ShopSettings shopSettings)
        {
            NewTable.TArtikel.LoadMapping(wawi, shop, artikel, shopSettings, true);

            NewTable.TArtikel tArtikel = null;

            // The first VakoArtikel entry is tried before the article itself. If that query
            // throws, the exception is only logged verbosely, and the fallback below runs because
            // tArtikel is still null.
            if (artikel.VakoArtikel != null && artikel.VakoArtikel.Count > 0)
            {
                try
                {
                    tArtikel = wawi.Select<NewTable.TArtikel>().Where(NewTable.TArtikel.Columns.ID, artikel.VakoArtikel[0].WawiId).ExecuteFirst();
                }
                catch (Exception ex)
                {
                    Draderel.Common.Logging.Log.Verbose(ex);
                }
            }

            // Also covers the case where the first entry's query succeeded but returned no row.
            if(tArtikel == null)
            {
                // This fallback query is not wrapped in a try, so an exception here goes to the
                // caller.
                tArtikel = wawi.Select<NewTable.TArtikel>().Where(NewTable.TArtikel.Columns.ID, artikel.WawiId).ExecuteFirst();
            }

            if (tArtikel != null)
            {
                // ArtGewicht goes to ArtikelGewicht and Gewicht goes to VersandGewicht, both
                // narrowed to float.
                artikel.ArtikelGewicht = (float)tArtikel.ArtGewicht;
                artikel.VersandGewicht = (float)tArtikel.Gewicht;
            }
        }

        /// <summary>
        /// Processes an article (presumably Vakoartikel)
        /// </summary>
        /// <param name="tBestellung">wawi-order object</param>
        /// <param name="pos">order position number</param>
        private void ProcessArtikel(DatabaseConnector wawi, UShop shop, Artikel artikel, NewTable.TBestellung tBestellung, Land lieferland, ref int pos, Draderel.Common.Settings.ShopSettings shopSettings, Bestellung bestellung)
        {
            // Runs the mapping load before any lookup, then resolves the Wawi row the same way as
            // LoadArtikelWeights. Exactly one of the two blocks below runs, because the found
            // branch never sets tArtikel back to null.
            NewTable.TArtikel.LoadMapping(wawi, shop, artikel, shopSettings, true);

            Log.ReleaseVerbose("processing article");

            //article
            NewTable.TArtikel tArtikel = null;

            // Prefers the WawiId of the first VakoArtikel entry. A failure here is logged
            // verbosely and then handled by the WawiId fallback.
            if (artikel.VakoArtikel != null && artikel.VakoArtikel.Count > 0)
            {
                try
                {
                    tArtikel = wawi.Select<NewTable.TArtikel>().Where(NewTable.TArtikel.Columns.ID, artikel.VakoArtikel[0].WawiId).ExecuteFirst();
                }
                catch (Exception ex)
                {
                    Draderel.Common.Logging.Log.Verbose(ex);
                }
            }

            if(tArtikel == null)
            {
                tArtikel = wawi.Select<NewTable.TArtikel>().Where(NewTable.TArtikel.Columns.ID, artikel.WawiId).ExecuteFirst();
            }

            if (tArtikel != null)
            {
                Log.ReleaseVerbose("found article by kArtikel");
                
                //setting tax
                Steuer urspruenglicheMwSt = artikel.MwSt;
                // The shop's tax is kept in urspruenglicheMwSt and restored in three cases:
                // GetSteuer throws, GetSteuer returns Undefined, or the shop's marketplace is t3n.
                // For t3n the Wawi tax is therefore never used, even when it was found.
                try
                {
                    artikel.MwSt = NewTable.TArtikel.GetSteuer(wawi, shop, lieferland, artikel);
                }
                catch(Exception ex)
                {
                    Log.Warning("Exception on getting steuer");
                    Log.Warning(ex);
                    artikel.MwSt = urspruenglicheMwSt;
                }
                if(artikel.MwSt == Steuer.Undefined || bestellung.Shop.Marketplace == Marketplaces.t3n)
                {
                    artikel.MwSt = urspruenglicheMwSt;
                }

                //try to get article ean from wawi
                if (!TextUtils.HasContent(artikel.Ean, true))
                {
                    // The Wawi barcode is only copied when the shop sent no EAN with content, so a
                    // shop EAN always takes precedence.
                    ExceptionUtils.DoCatched(() =>
                    {
                        artikel.Ean = tArtikel.Barcode;
                    });
                }

                //check if vater artikel (Parent article) or konfigartikel
                if (tArtikel.VaterArtikel == 0)
                {
                    //check if konfigartikel
                    Table.TArtikelkonfiggruppe konfigitem = wawi.Select<Table.TArtikelkonfiggruppe>().Where(Table.TArtikelkonfiggruppe.Columns.Artikel, tArtikel.Id).ExecuteFirst();

                    // Only articles without a parent (VaterArtikel 0) are checked for a
                    // configurator group. Finding any TArtikelkonfiggruppe row for the article Id
                    // sends it down the configurator path.
                    if (konfigitem == null)
                    {
                        Log.ReleaseVerbose("article is normal article");

                        //import as normal article
                        artikel.ArtikelType = 1;
                        // A plain article becomes one position. CreateBestellPos returns null when
                        // building or inserting the position failed.
                        Draderel.Wawi.JTL.NewTable.TBestellpos tBestellpos = CreateBestellPos(wawi, artikel, tArtikel, tBestellung, ref pos);

                        // Attributes are only written when the article is a VakoArtikel and the
                        // position exists, because each attribute row needs the position Id.
                        if (artikel is VakoArtikel && tBestellpos != null)
                        {
                            AddBestellEigenschaften(wawi, (VakoArtikel)artikel, tBestellpos.Id);
                        }
                    }
                    else
                    {
                        Log.ReleaseVerbose("article is konfigartikel");

                        VakoArtikel vako = null;
                        try
                        {

                            // For a plain Artikel, vako stays null, so the configurator article
                            // falls back to a single position below.
                            if(artikel is VakoArtikel)
                            {
                                vako = artikel as VakoArtikel;
                            }
                        }
                        catch(Exception ex)
                        {
                            Log.Warning("Exception on converting konfigartikel into vakoartikel:");
                            Log.Warning(ex);
                        }

                        //parent article
                        if (vako != null)
                        {
                            artikel.ArtikelType = 1;
                            // Writes the parent position and one child position per selected
                            // attribute, all tagged with a shared unique value. The pos counter
                            // advances once for each of them.
                            AddKonfigArtikel(wawi, tArtikel, vako, tBestellung.Id, ref pos);
                        }
                        else
                        {
                            Log.Warning("Article is configarticle, but cant converted into VakoArtikel, try as normal article");

                            artikel.ArtikelType = 1;
                            CreateBestellPos(wawi, artikel, tArtikel, tBestellung, ref pos);
                        }
                    }
                }
                else
                {
                    // Variants (VaterArtikel not 0) are never checked for configurator groups and
                    // always become a single position.
                    Log.ReleaseVerbose("article is variant / variantcombination");

                    //import as normal article
                    artikel.ArtikelType = 1;
                    CreateBestellPos(wawi, artikel, tArtikel, tBestellung, ref pos);
                }

            }

            // Reached only when both lookups found nothing. The article is written as a free
            // position that is not linked to any Wawi article.
            if (tArtikel == null)
            {
                Log.ReleaseVerbose("no kArtikel found, create freiposition");
                //import as custom freeposition

                //setting tax
                Steuer urspruenglicheMwSt = artikel.MwSt;
                try
                {
                    artikel.MwSt = NewTable.TArtikel.GetSteuer(wawi, shop, lieferland, artikel);
                }
                catch(Exception ex)
                {
                    Log.Warning("Exception on getting steuer");
                    Log.Warning(ex);
                    artikel.MwSt = urspruenglicheMwSt;
                }
                // Unlike the found-article branch, there is no t3n override here, so a defined
                // rate from GetSteuer is kept for every marketplace.
                if(artikel.MwSt == Steuer.Undefined)
                {
                    artikel.MwSt = urspruenglicheMwSt;
                }

                // This row exists only in memory and is never saved. With Id 0, CreateBestellPos
                // writes kArtikel 0 and skips the modification-date save, the tax-class lookup and
                // the bill-of-materials expansion. ArtNr becomes "unknown" when the shop sent no
                // article number.
                tArtikel = new NewTable.TArtikel() { ArtNr = artikel.ArtikelNummer ?? "unknown" };
                tArtikel.Id = 0;

                if (artikel.ArtikelType == 1)
                {
                    //vakoartikel is no list or combinationartikel
                    //that would cause wawi to create mappingdata for this position
                    //thats mostly not wanted, so setting 0
                    artikel.ArtikelType = 0;
                }

                CreateBestellPos(wawi, artikel, tArtikel, tBestellung, ref pos);
            }
        }

        /// <summary>
        /// Builds and inserts one order position and returns it, or returns null when building the
        /// object or calling BestellposAnlegen fails. Every created position, including
        /// bill-of-materials components, consumes the next pos value: with pos 3 and two
        /// components, the main position gets Sort 3, the components get 4 and 5, and pos ends at
        /// 6.
        /// </summary>
        NewTable.TBestellpos CreateBestellPos(DatabaseConnector wawi, Artikel artikel, NewTable.TArtikel tArtikel, NewTable.TBestellung tBestellung, ref int pos)
        {
            Log.ReleaseVerbose("Create bestellpos: {0} (ArtNr: {1}, kArtikel: {2})", artikel.Name ?? "unknown", tArtikel != null ? tArtikel.ArtNr : "empty tArtikel", tArtikel != null ? tArtikel.Id : 0);

            //CREATE BESTELLPOS
            NewTable.TBestellpos tBestellpos = null;
            // The name from VStandardArtikel is preferred for String and StringStandard. An empty
            // name, a missing row or a failed query falls back to artikel.Name.
            string artName = string.Empty;
            if(tArtikel != null)
            {
                NewTable.VStandardArtikel vStandard = null;
                try
                {
                    vStandard = wawi.Select<NewTable.VStandardArtikel>().Where(NewTable.VStandardArtikel.Columns.Artikel, tArtikel.Id).ExecuteFirst();
                    if (vStandard != null)
                    {
                     
                        artName = vStandard.Name;
                    }
                }
                catch { }
            }

            try
            {
                tBestellpos = new NewTable.TBestellpos()
                {
                    Artikel_kArtikel = (int)(tArtikel != null ? tArtikel.Id : 0),
                    Bestellung_kBestellung = (int)tBestellung.Id,
                    VKPreis = artikel.Preis,
                    Anzahl = (decimal)artikel.Menge,
                    Rabatt = artikel.Rabatt,
                    String = (TextUtils.HasContent(artName, false) ? (artName) : (artikel.Name)),
                    ArtNr = tArtikel != null ? tArtikel.ArtNr : string.Empty,
                    Type = artikel.ArtikelType,
                    Hinweis = artikel.Hinweis ?? string.Empty,
                    HatUpload = 0,
                    Unique = string.Empty,
                    Konfigitem = 0,
                    Dropshipping = 0,
                    EKNetto = (int)(tArtikel != null ? tArtikel.EKNetto : 0),
                    OrderItemId = null,
                    ItemID = null,
                    TransactionID = null,
                    AmazonBestellungPos = 0,
                    Sort = pos++,
                    BestellStueckliste = 0
                };
                tBestellpos.StringStandard = (TextUtils.HasContent(artName, false) ? (artName) : (artikel.Name));
            }
            catch(Exception ex)
            {
                Log.Warning("Exception on creating tbestellpos-object");
                Log.Warning(ex);
            }

            // tBestellpos is only null when the object initializer above threw. In that case
            // nothing has been inserted, but pos may already have advanced.
            if (tBestellpos == null)
            {
                return null;
            }

            //set tarikel mod-date to now
            float? tSteuersatzLocal = null;
            try
            {
                // Only real article rows (Id above 0) get their Mod date saved and their tax-class
                // rate looked up. Free positions skip both.
                if (tArtikel != null && tArtikel.Id > 0)
                {
                    tArtikel.Mod = DateTime.Now;
                    ExceptionUtils.DoCatched(() =>
                    {
                        wawi.Save(tArtikel);
                    });

                    if (tArtikel.Steuerklasse > 0)
                    {
                        NewTable.TSteuersatz tabTSteuersatz = wawi.Select<NewTable.TSteuersatz>().Where(NewTable.TSteuersatz.Columns.Steuerklasse, tArtikel.Steuerklasse).ExecuteFirst();
                        tSteuersatzLocal = (float)tabTSteuersatz.Steuersatz;
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Warning("Exception on setting artikel mod and/or getting tSteuersatz:");
                Log.Warning(ex);
            }

            try
            {
                // An Undefined shop tax falls back to the rate of the article's tax class, and to
                // 19 when there is none. Example: Undefined tax with a tax-class rate of 7 gives
                // MwSt 7, while a defined tax of 19 gives 19 whatever the tax class says.
                tBestellpos.MwSt = (decimal)(artikel.MwSt == Steuer.Undefined ? (tSteuersatzLocal ?? 19) : (float)artikel.MwSt.Satz);
                // The net price is derived from the gross Preis and the rate chosen above, so the
                // rate must be set first.
                tBestellpos.VKNetto = CalcNetto(artikel.Preis, tBestellpos.MwSt);
            }
            catch(Exception ex)
            {
                Log.Warning("Exception on setting tBestellpos.MwSt and/or tBestellpos.VkNetto");
                Log.Warning(ex);
            }

            //insert position
            try
            {
                // If this insert fails, the method returns null at once. Reservation,
                // bill-of-materials expansion and the order refresh are then skipped for this
                // position.
                Procedures.Wawi.BestellposAnlegen(wawi, tBestellpos);
                Log.ReleaseVerbose("Successfully called procedure BestellposAnlegen");
            }
            catch (Exception ex)
            {
                Log.Warning("Exception on creating bestellpos (on calling procedure BestellposAnlegen):");
                Log.Warning(ex);

                return null;
            }

            //insert article to order
            ExceptionUtils.DoCatched(() =>
            {
                // The reservation is made after the insert because it is given the inserted
                // position.
                NewTable.TReserviert.AddReserviert(wawi, artikel, tBestellpos);
            });

            //check for stueckliste
            try
            {
                // The main position is marked as a bill-of-materials head by setting its
                // BestellStueckliste to its own Id. Each component is then inserted with zero
                // prices and tax, the same BestellStueckliste and quantity component Anzahl times
                // order Menge. Example: Anzahl 2 with Menge 3 gives 6.
                if (tArtikel != null && tArtikel.Id > 0 && tArtikel.Stueckliste > 0)
                {
                    Log.Info("{0} is a Stückliste. Id: {1}", tArtikel.Id, tArtikel.Stueckliste);
                    tBestellpos.BestellStueckliste = (int)tBestellpos.Id;
                    Procedures.Wawi.BestellposAendern(wawi, tBestellpos);

                    List<TStueckliste> stkList = wawi.Select<TStueckliste>().Where(TStueckliste.Columns.ID, tArtikel.Stueckliste).Execute();
                    if (stkList != null)
                    {
                        foreach (TStueckliste stk in stkList)
                        {
                            // A missing article or description row for a component does not stop
                            // it: its ArtNr or name becomes "unknown".
                            NewTable.TArtikel stkArtikel = wawi.Select<NewTable.TArtikel>().Where(NewTable.TArtikel.Columns.ID, stk.Artikel).ExecuteFirst();
                            NewTable.TArtikelBeschreibung stkArtBeschreibung = wawi.Select<NewTable.TArtikelBeschreibung>().Where(NewTable.TArtikelBeschreibung.Columns.Artikel, stk.Artikel).ExecuteFirst();

                            NewTable.TBestellpos stkPos = new NewTable.TBestellpos()
                            {
                                Artikel_kArtikel = stk.Artikel,
                                Bestellung_kBestellung = (int)tBestellung.Id,
                                VKPreis = 0,
                                VKNetto = 0,
                                Anzahl = (stk.Anzahl * (decimal)artikel.Menge),
                                Rabatt = 0,
                                MwSt = 0,
                                String = stkArtBeschreibung != null ? stkArtBeschreibung.Name : "unknown",
                                ArtNr = stkArtikel != null ? stkArtikel.ArtNr : "unknown",
                                Type = 1,
                                HatUpload = 0,
                                Konfigitem = 0,
                                Dropshipping = 0,
                                EKNetto = 0,
                                AmazonBestellungPos = 0,
                                Sort = pos++,
                                BestellStueckliste = (int)tBestellpos.Id,
                                StringStandard = stkArtBeschreibung != null ? stkArtBeschreibung.Name : "unknown",
                            };

                            Log.Info("Insert BestellStücklistenPos with BestellPos: {0}, Stückliste: {1}, Artikel: {2}, Anzahl {3}", stkPos.Artikel_kArtikel, stkPos.BestellStueckliste, stkPos.String, stkPos.Anzahl);

                            try
                            {
                                // A failed component insert is logged, and the loop goes on with
                                // the remaining components.
                                Procedures.Wawi.BestellposAnlegen(wawi, stkPos);
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Exception on create Stueckliste:");
                Log.Warning(ex);
            }

            //set tBestellung.komplettAusgeliefert to false
            tBestellung.KomplettAusgeliefert = false;

            // The position is saved again after all changes, then the order's key figures are
            // recalculated from its positions.
            ExceptionUtils.DoCatched(() =>
            {
                Procedures.Wawi.BestellposAendern(wawi, tBestellpos);
            });
            ExceptionUtils.DoCatched(() =>
            {
                Procedures.Wawi.BestellungEckdatenAktualisieren(wawi, tBestellung.Id);
            });

            Log.Info("Created Bestellpos " + artikel.Name + "(" + artikel.Menge + ")");

            return tBestellpos;
        }

        /// <summary>
        /// Adds the selected attributes of the specified Vakoartikel.
        /// </summary>
        /// <param name="vako">Vakoartikel object.</param>
        /// <param name="bestellposId">Id of the order item.</param>
        private void AddBestellEigenschaften(DatabaseConnector wawi, VakoArtikel vako, long bestellposId)
        {
            // Writes one TBestelleigenschaft row per selected attribute of the article. Name and
            // value come from the Wawi rows when both the attribute and the value exist. Otherwise
            // the shop's own name and value are used. The surcharge always comes from the shop
            // value. The ids are narrowed to int.
            foreach (WertEigenschaft wert in vako.Eigenschaften)
            {
                //tabEigenschaft
                NewTable.TEigenschaft tEigenschaft = wawi.Select<NewTable.TEigenschaft>().Where(NewTable.TEigenschaft.Columns.ID, wert.WawiId).ExecuteFirst();
                NewTable.TEigenschaftwert tEigenschaftWet = wawi.Select<NewTable.TEigenschaftwert>().Where(NewTable.TEigenschaftwert.Columns.ID, wert.Wert.WawiId).ExecuteFirst();
                NewTable.TBestelleigenschaft tBestellEigenschaft;
                if (tEigenschaft != null && tEigenschaftWet != null)
                {
                    EigenschaftBase eigenschaft = tEigenschaft.Convert(wawi);
                    Eigenschaftswert eigenschaftWert = tEigenschaftWet.Convert(wawi);
                    tBestellEigenschaft = new NewTable.TBestelleigenschaft
                    {
                        Eigenschaft = (int)wert.WawiId,
                        EigenschaftWert = (int)wert.Wert.WawiId,
                        Name = eigenschaft.Name,
                        Wert = eigenschaftWert.Wert,
                        BestellPos = (int)bestellposId,
                        Artikel = (int)vako.WawiId,
                        NettoPreis = wert.Wert.Aufpreis
                    };
                }
                else
                {
                    tBestellEigenschaft = new NewTable.TBestelleigenschaft
                    {
                        Eigenschaft = (int)wert.WawiId,
                        EigenschaftWert = (int)wert.Wert.WawiId,
                        Name = wert.Name,
                        Wert = wert.Wert.Wert,
                        BestellPos = (int)bestellposId,
                        Artikel = (int)vako.WawiId,
                        NettoPreis = wert.Wert.Aufpreis
                    };
                }

                // Attribute rows are inserted directly rather than through a stored procedure.
                wawi.Insert(tBestellEigenschaft);
            }
        }

        ///<summary>
        ///Adds the konfigarticle article.
        ///</summary>
        private void AddKonfigArtikel(DatabaseConnector wawi, NewTable.TArtikel vaterArtikel, VakoArtikel vakoArtikel, long bestellId, ref int pos)
        {
            // Writes a configurator parent position, then the child positions. The parent and
            // children share one unique tag, and pos advances for each of them.
            Log.ReleaseVerbose("creating unique id for adding konfigartikel");

            //generating unique id
            string unique = HashUtils.CalculateMd5Hash(DateTime.Now.ToString()).Substring(0, 10);

            ExceptionUtils.DoCatched(() =>
            {
                unique = CreateUnique(wawi);
            });

            Log.ReleaseVerbose("unique id is: " + unique);

            // The rate of the parent's tax class is used only when the article's own tax is
            // Undefined. A failed or empty lookup leaves null, which later becomes 19.
            NewTable.TSteuersatz tSteuersatz = null;
            try
            {
                tSteuersatz = wawi.Select<NewTable.TSteuersatz>().Where(NewTable.TSteuersatz.Columns.Steuerklasse, vaterArtikel.Steuerklasse).ExecuteFirst();
            }
            catch(Exception ex)
            {
                Log.Warning("Exception ex getting tSteuersatz:");
                Log.Warning(ex);
            }

            //create Vaterartikel bestellpos
            NewTable.TBestellpos tVaterbestellpos = null;
            try
            {
                // Unlike CreateBestellPos, the parent takes its net price from the Wawi article
                // row (VKNetto), not from the shop price.
                tVaterbestellpos = new NewTable.TBestellpos()
                {
                    Artikel_kArtikel = (int)vaterArtikel.Id,
                    Bestellung_kBestellung = (int)bestellId,
                    Anzahl = (decimal)vakoArtikel.Menge,
                    Rabatt = 0,
                    String = vakoArtikel.Name,
                    VKNetto = vaterArtikel.VKNetto,
                    ArtNr = vaterArtikel.ArtNr,
                    Type = 1,
                    Hinweis = vakoArtikel.Hinweis,
                    HatUpload = 0,
                    Unique = unique,
                    Konfigitem = 0,
                    Dropshipping = 0,
                    EKNetto = 0,
                    OrderItemId = null,
                    ItemID = null,
                    TransactionID = null,
                    AmazonBestellungPos = 0,
                    Sort = pos++,
                    BestellStueckliste = 0,
                    StringStandard = vakoArtikel.Name
                };
            }
            catch(Exception ex)
            {
                Log.Warning("Exception on creating vaterBestellpos:");
                Log.Warning(ex);
            }

            // Only null when the initializer threw. In that case no parent or child positions are
            // written, although pos may already have advanced.
            if (tVaterbestellpos == null)
            {
                return;
            }

            try
            {
                try
                {
                    // The shop tax wins when it is defined. Otherwise the tax-class rate is used,
                    // then 19. Example: Undefined tax with no tax-class row gives 19.
                    tVaterbestellpos.MwSt = vakoArtikel.MwSt != Steuer.Undefined ? vakoArtikel.MwSt.Satz : tSteuersatz?.Steuersatz ?? 19;
                    tVaterbestellpos.VKPreis = CalcBrutto(vaterArtikel.VKNetto, Steuer.GetSteuer(tVaterbestellpos.MwSt));
                }
                catch(Exception ex)
                {
                    Log.Warning("Exception on setting tBestellpos.MwSt and/or tBestellpos.VkNetto");
                    Log.Warning(ex);
                    // If building the gross price fails, both the price and the rate are reset to
                    // the 19 rate.
                    tVaterbestellpos.VKPreis = CalcBrutto(vaterArtikel.VKNetto, Steuer.MwSt19);
                    tVaterbestellpos.MwSt = 19;
                }
            }
            catch(Exception ex)
            {
                Log.Warning("Exception on setting VKPreis and/or MwSt:");
                Log.Warning(ex);
            }

            // A failed parent insert is only logged. The child positions below are still created
            // with the same unique tag.
            try
            {
                //insert position
                Procedures.Wawi.BestellposAnlegen(wawi, tVaterbestellpos);
            }
            catch(Exception ex)
            {
                Log.Warning("Exception on calling bestellposAnlegen for vaterBestellpos:");
                Log.Warning(ex);
            }

            decimal summand = 0;
            try
            {
                // The difference between the shop's price and the Wawi gross price of the parent.
                // Example: shop price 50 and parent gross 42 give a summand of 8, which is passed
                // on to the child positions.
                summand = vakoArtikel.Preis - tVaterbestellpos.VKPreis;
            }
            catch(Exception ex)
            {
                Log.Warning("Exception on getting aufpreis / rabatt from konfigarticle");
                Log.Warning(ex);
            }

            {
                // All attributes except the last are passed with false, and the last is passed
                // with true. Example: with 3 attributes, indexes 0 and 1 get false and index 2
                // gets true. With 1 attribute, only index 0 gets true. With none, no children are
                // created.
                if (vakoArtikel.Eigenschaften != null)
                {
                    for (var i = 0; i + 1 < vakoArtikel.Eigenschaften.Count; i++)
                    {
                        // summand is passed by ref, so each call sees whatever value the previous
                        // call left in it.
                        CreateKindBestellPos(wawi, vakoArtikel, bestellId, ref pos, i, unique, false, ref summand);
                    }
                    if (vakoArtikel.Eigenschaften.Count > 0)
                    {
                        CreateKindBestellPos(wawi, vakoArtikel, bestellId, ref pos, vakoArtikel.Eigenschaften.Count - 1, unique, true, ref summand);
                    }
                }
            }
        }

        #endregion
    }
}
