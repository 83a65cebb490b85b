/*
 * Synchronises an article's attributes and images with a marketplace and records each outcome
 * through UArtikel against the Unicorn store. CheckAttribute sends the attributes that
 * UArtikel.Filter passes on, then lets UArtikel.FilterDeleted pick the deletions from attributes
 * plus Merkmale. SetArtikelBild deletes pending images when the marketplace supports image
 * deletion, and otherwise uploads one image. Results arrive through success and error callbacks,
 * which update the stored state, the job text and the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace;
using Draderel.Utils;

namespace Draderel.Scheduler.Tasks {
  public partial class TaskSyncArtikel : TaskArtikel {

    private void CheckAttribute(Artikel artikel) {
      Log.Verbose("CheckAttribute({0})", artikel);
      SetJob($"CheckAttribute({artikel})");

      // The empty string is the stored hash when the marketplace supports Hashkeys; otherwise the
      // Unicorn hash is computed once here, before any attribute is sent, so every successful
      // attribute below records the same value.
      var hashNew = string.Empty;

      if (!marketplace.Supports(Features.Hashkeys)) {
        hashNew = HashUtils.CalculateUnicornHash(artikel);
      }

      //Attribute übertragen
      foreach (var artikelAttribute in artikel.ArtikelAttribute) {

        SetJob($"Check Attribut for artikel {artikel} (Attribut: {artikelAttribute})");
        ProcessUtilsSettings.CheckAndThrottleCPU();

        // Only attributes that UArtikel.Filter hands to this callback are sent; it is called with
        // the item as add, which becomes the record passed to Success.
        UArtikel.Filter(unicorn, marketplace.Shop, artikel, artikelAttribute, add => {
          marketplace.AdddArtikelAttribut(artikel, add, shopId => {
            // A null shopId from the marketplace leaves the ShopId already on add unchanged.
            if (shopId != null) {
              add.ShopId = shopId;
            }
            SetJob($"Successfully addet Attribut for artikel {artikel} (Attribut: {add})");
            UArtikel.Success(unicorn, marketplace.Shop, artikel, add, hashNew, true);
          }, errors => {
            // Errors are recorded against the loop's artikelAttribute, not against add.
            UArtikel.Error(unicorn, marketplace.Shop, artikel, artikelAttribute, errors);
            Log.Warning("Errors on adding Attribut for artikel {0} (Attribut: {1}): {2}", artikel, artikelAttribute, errors.AsString());
            SetJob($"Errors on adding Attribut for artikel {artikel} (Attribut: {artikelAttribute}): {errors.AsString()}");
          });
        });
      }

      // Both ArtikelAttribute and ArtikelMerkmale are passed to FilterDeleted, so the deletion
      // check sees attributes and Merkmale together.
      var checkDelete = new List<ArtikelAttribut>();
      checkDelete.AddRange(artikel.ArtikelAttribute);
      checkDelete.AddRange(artikel.ArtikelMerkmale);

      //Löschbedarf prüfen
      UArtikel.FilterDeleted(unicorn, marketplace.Shop, artikel, checkDelete, delete => {
        marketplace.DeleteeArtikelAttribut(artikel, delete, ignore => {
          UArtikel.Delete(unicorn, marketplace.Shop, artikel, delete);

          SetJob($"Successfully deleted Attribut for artikel {artikel} (Attribut: {delete})");
        }, error => {
          Log.Warning("Could not delete attribut from {0} to {1}", artikel, delete);
          Log.Warning(error.AsString());
          SetJob($"Could not delete attribut from {artikel} to {delete}: {error.AsString()}");
        });
      });
    }

    /// <summary>
    /// Returns true whenever the marketplace supports BilderLoeschen, after the delete pass, and
    /// false on the upload path whatever its outcome. count is the depth that is passed on,
    /// incremented, to CheckArtikelBilder.
    /// </summary>
    private bool SetArtikelBild(Artikel artikel, ArtikelBild change, int count) {
      // Above 50 only an error and the current stack trace are logged; execution continues.
      if(count > 50) {
        Log.Error("Recursive loop detected:");
        Log.Error(new StackTrace().ToString());
      }
      if (marketplace.Supports(Features.BilderLoeschen)) {
        int deleteSuccessed = 0;
        foreach (var bild in artikel.ArtikelBilder) {
          SetJob($"Delete Artikel Bild for artikel {artikel}: {bild}");
          ProcessUtilsSettings.CheckAndThrottleCPU();
          try {
            // Only images that were ignored from MMC, or that are pending with an Update or Delete
            // action, are removed. Any other image is skipped and never counted.
            if (bild.Status == StatusValue.IgnoredFromMMC || (bild.Status == StatusValue.Pending && (bild.Action == ActionValue.Update || bild.Action == ActionValue.Delete))) {
              LoadArtikelBilder(artikel);
              marketplace.DeleteeArtikelBild(artikel, bild, ignore => {
                UArtikel.Delete(unicorn, marketplace.Shop, artikel, bild);
                SetJob($"Successfully deleted Artikel Bild for artikel {artikel}: {bild}");

                ++deleteSuccessed;
              }, errors => {
                // If any error carries one of these eight codes, the local record is deleted
                // anyway and counted as a success. Other errors go to CouldNotDelete.
                if (errors.Any(error => error.Code == ItemError.Sonstiges.Kommunikation.ParameterHasInvalidValue.Code) ||
                    errors.Any(error => error.Code == ItemError.Artikel.Bilder.PictureCouldntBeStored.Code) ||
                    errors.Any(error => error.Code == ItemError.Artikel.Bilder.PictureCouldntBeLoadetFromUrl.Code) ||
                    errors.Any(error => error.Code == ItemError.Artikel.Allgemeines.ArticleNotFound.Code) ||
                    errors.Any(error => error.Code == ItemError.Artikel.Allgemeines.ShopIdIsInvalid.Code) ||
                    errors.Any(error => error.Code == ItemError.Artikel.Allgemeines.ShopIdIsMissing.Code) ||
                    errors.Any(error => error.Code == ItemError.Artikel.Allgemeines.ShopIdNotFound.Code) ||
                    errors.Any(error => error.Code == ItemError.Artikel.Bilder.PictureNotFound.Code)) {
                  UArtikel.Delete(unicorn, marketplace.Shop, artikel, bild);
                  SetJob($"Successfully deleted Artikel Bild for artikel {artikel}: {bild}");

                  ++deleteSuccessed;
                } else {
                  CouldNotDelete(artikel, bild, errors);
                }
              });
            }
          } catch (Exception ex) {
            // An exception for one image is logged and the loop goes on with the next image; that
            // image is not counted.
            Log.Warning(ex);
          }
        }
        // CheckArtikelBilder runs only if every image was counted. For example, with 3 images
        // where one was skipped or failed, deleteSuccessed is 2, so no call is made.
        if (deleteSuccessed == artikel.ArtikelBilder.Count) {
          CheckArtikelBilder(artikel, count+1);
        }
        return true;
      }

      try {
        LoadArtikelBilder(artikel);
        marketplace.SettArtikelBild(artikel, change, shopId => {
          var newHash = string.Empty;
          // Here the hash is computed inside the success callback, after the marketplace accepted
          // the image.
          if (!marketplace.Supports(Features.Hashkeys)) {
            newHash = HashUtils.CalculateUnicornHash(artikel);
          }
          if (shopId != null) {
            change.ShopId = shopId;
          }
          SetJob($"Successfully set Artikel Bild for artikel {artikel}: {change}");
          UArtikel.Success(unicorn, marketplace.Shop, artikel, change, newHash, true);
        }, errors => {
          // The same eight codes as in the delete path decide the reactivateable flag passed to
          // UArtikel.Error.
          var reactivateable = errors.Any(error => error.Code == ItemError.Sonstiges.Kommunikation.ParameterHasInvalidValue.Code) ||
                               errors.Any(error => error.Code == ItemError.Artikel.Bilder.PictureCouldntBeStored.Code) ||
                               errors.Any(error => error.Code == ItemError.Artikel.Bilder.PictureCouldntBeLoadetFromUrl.Code) ||
                               errors.Any(error => error.Code == ItemError.Artikel.Allgemeines.ArticleNotFound.Code) ||
                               errors.Any(error => error.Code == ItemError.Artikel.Allgemeines.ShopIdIsInvalid.Code) ||
                               errors.Any(error => error.Code == ItemError.Artikel.Allgemeines.ShopIdIsMissing.Code) ||
                               errors.Any(error => error.Code == ItemError.Artikel.Allgemeines.ShopIdNotFound.Code) ||
                               errors.Any(error => error.Code == ItemError.Artikel.Bilder.PictureNotFound.Code);
          UArtikel.Error(unicorn, marketplace.Shop, artikel, change, errors, reactivateable);
          SetJob($"Error on setting Artikel Bild for artikel {artikel}: {change}: {errors.AsString()}");
        });
      } catch (Exception ex) {
        // An exception from loading or setting the image is only logged; nothing is written to
        // UArtikel for it.
        Log.Warning("Could not set ArtikelBild {0} to Artikel {1}", change, artikel);
        Log.Warning(ex);
      }
      return false;
    }



  }
}
