/*
 * A catalogue of item errors whose codes are stored with the sync state. The factory helpers
 * Retry, Inform and Deleted feed the private constructor and set Type and LookUp together, while
 * the public constructors make uncoded or ad hoc errors. The constructor taking an exception and a
 * kind joins the parts, so "Fehler", an exception with Message "Timeout" and kind "Artikel" give
 * "Fehler Timeout (Artikel)". Known collects every public static ItemError field of the nested
 * classes once by reflection, and GetFromId and TryGetUnknownError search that list by code or by
 * message text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Draderel.Interface.Exceptions
{
	/// <summary>
	/// An error on an item (article, category, order, ...). The known errors are the static
	/// instances in the nested groups; each has its own Code, by which GetFromId finds it again
	/// (codes are stored with the sync state). Errors built from a marketplace message have Code -1.
	/// Type tells how the sync state reacts: Delete marks the item deleted on the marketplace,
	/// Inform needs the user, the others are retried. LookUp errors are listed in the reports.
	/// </summary>
	public class ItemError
	{
		/// <summary>
		/// The code of every error built without one. No known error uses it, so GetFromId(-1)
		/// returns null.
		/// </summary>
		public const long UnknownCode = -1;

		/// <summary>
		/// Filled on the first use of Known and kept for the life of the process.
		/// </summary>
		private static List<ItemError> known;

		/// <summary>
		/// All construction ends here. Type and LookUp are fixed at construction and cannot change
		/// afterwards.
		/// </summary>
		private ItemError(long code, ErrorValue type, bool lookUp, string message)
		{
			Code = code;
			Type = type;
			LookUp = lookUp;
			Message = message;
		}

		/// <summary>
		/// The public constructors always give Type Error, or TechnicalError when built from an
		/// exception. They never give Inform or Delete.
		/// </summary>
		public ItemError(string message) : this(UnknownCode, ErrorValue.Error, false, message)
		{
		}

		public ItemError(string message, bool lookUp) : this(UnknownCode, ErrorValue.Error, lookUp, message)
		{
		}

		public ItemError(long code, string message) : this(code, ErrorValue.Error, false, message)
		{
		}

		public ItemError(long code, string message, bool lookUp) : this(code, ErrorValue.Error, lookUp, message)
		{
		}

		/// <summary>
		/// A marketplace error about an item of the given kind (article, category, order).
		/// </summary>
		public ItemError(long code, string message, Exception exception, string kind)
			: this(code, ErrorValue.Error, false, message + (exception != null ? " " + exception.Message : string.Empty) + (kind != null ? " (" + kind + ")" : string.Empty))
		{
		}

		/// <summary>
		/// Only the exception's Message is kept, with no code. Reading Message means a null
		/// exception throws here.
		/// </summary>
		public ItemError(Exception exception) : this(UnknownCode, ErrorValue.TechnicalError, false, exception.Message)
		{
		}

		public long Code { get; }

		public ErrorValue Type { get; }

		public string Message { get; }

		public bool LookUp { get; }

		/// <summary>Explanation for the report; none by default.</summary>
		public string Description { get; set; }

		/// <summary>Help page for the report; none by default.</summary>
		public Draderel.Utils.HtmlLink Link { get; set; }

		/// <summary>
		/// Builds a new single-element list on each call.
		/// </summary>
		public List<ItemError> ToList()
		{
			return new List<ItemError> { this };
		}

		public override string ToString()
		{
			// For example, "1001: Artikel nicht gefunden". An uncoded error shows as "-1: "
			// followed by its message.
			return Code + ": " + Message;
		}

		/// <summary>
		/// The known error with this code; null when there is none.
		/// </summary>
		public static ItemError GetFromId(int id)
		{
			// The int id is widened to long for the comparison. The first match wins, so the codes
			// in the nested classes must stay unique.
			return Known.FirstOrDefault(error => error.Code == id);
		}

		/// <summary>
		/// The known error whose message the given message contains (case ignored), for messages
		/// stored without a code; null when there is none.
		/// </summary>
		public static ItemError TryGetUnknownError(string message)
		{
			// Null or empty text gives null before Known is even built.
			if (string.IsNullOrEmpty(message))
			{
				return null;
			}
			// Matches by containment, not equality, so extra text around a known message still
			// matches. A message can also match a shorter known message it contains, as
			// "Vaterartikel nicht gefunden" contains "Artikel nicht gefunden". The first hit in
			// Known is returned.
			return Known.FirstOrDefault(error => message.IndexOf(error.Message, StringComparison.OrdinalIgnoreCase) >= 0);
		}

		/// <summary>
		/// All static instances of the nested groups.
		/// </summary>
		private static List<ItemError> Known
		{
			get
			{
				// Built lazily on first access, and the field is assigned only after the list is
				// complete.
				if (known == null)
				{
					var found = new List<ItemError>();
					Collect(typeof(ItemError), found);
					known = found;
				}
				return known;
			}
		}

		/// <summary>
		/// A recursive walk that first takes the public static fields of type ItemError on this
		/// type, then every public nested type. This finds deeper groups such as
		/// Sonstiges.Kommunikation too, and skips fields of other types, such as the const
		/// UnknownCode.
		/// </summary>
		private static void Collect(Type type, List<ItemError> found)
		{
			foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				if (field.FieldType == typeof(ItemError))
				{
					// Static fields need no target instance, so GetValue gets null. Reading a
					// field runs the static initializer of its nested class, so the value is
					// already set.
					found.Add((ItemError)field.GetValue(null));
				}
			}
			foreach (var nested in type.GetNestedTypes(BindingFlags.Public))
			{
				Collect(nested, found);
			}
		}

		/// <summary>
		/// Type Error without report listing. Per the class summary, errors of this type are
		/// retried.
		/// </summary>
		private static ItemError Retry(long code, string message)
		{
			return new ItemError(code, ErrorValue.Error, false, message);
		}

		/// <summary>
		/// The only helper that sets LookUp, so among the known errors only the Inform ones are
		/// listed in the reports.
		/// </summary>
		private static ItemError Inform(long code, string message)
		{
			return new ItemError(code, ErrorValue.Inform, true, message);
		}

		/// <summary>
		/// Type Delete without report listing. Per the class summary, the item is then marked as
		/// deleted on the marketplace.
		/// </summary>
		private static ItemError Deleted(long code, string message)
		{
			return new ItemError(code, ErrorValue.Delete, false, message);
		}

		/// <summary>
		/// Article errors grouped by code range: 1001–1021 general, 1101–1106 pictures, 1201–1206
		/// prices, 1301–1305 variants and 1401 descriptions.
		/// </summary>
		public static class Artikel
		{
			public static class Allgemeines
			{
				/// <summary>
				/// Codes 1001 to 1005 are Delete errors, meaning the article or its shop id is
				/// gone. The rest of this group needs the user, except ArticleIsLocked, which is
				/// retried.
				/// </summary>
				public static readonly ItemError ArticleNotFound = Deleted(1001, "Artikel nicht gefunden");
				public static readonly ItemError ArticleNotActiveForThisShop = Deleted(1002, "Artikel ist für diesen Shop nicht aktiv");
				public static readonly ItemError ShopIdIsInvalid = Deleted(1003, "ShopId ist ungültig");
				public static readonly ItemError ShopIdIsMissing = Deleted(1004, "ShopId fehlt");
				public static readonly ItemError ShopIdNotFound = Deleted(1005, "ShopId nicht gefunden");
				public static readonly ItemError ArtNoIsNotUnique = Inform(1006, "Artikelnummer ist nicht eindeutig");
				public static readonly ItemError ParamterNotValid = Inform(1007, "Parameter ist ungültig");
				public static readonly ItemError PortalCategoryNotFound = Inform(1008, "Portalkategorie nicht gefunden");
				public static readonly ItemError PortalCategoryInvalid = Inform(1009, "Portalkategorie ist ungültig");
				public static readonly ItemError AvailbilityMustBeGreater0 = Inform(1010, "Bestand muss größer 0 sein");
				public static readonly ItemError LieferzeitInvalid = Inform(1011, "Lieferzeit ist ungültig");
				public static readonly ItemError ArticleIsLocked = Retry(1012, "Artikel ist gesperrt");
				public static readonly ItemError ArticleHasNoName = Inform(1013, "Artikel hat keinen Namen");
				public static readonly ItemError ArticleHasNoEan = Inform(1014, "Artikel hat keine EAN");
				public static readonly ItemError ArticleHasNoPrice = Inform(1015, "Artikel hat keinen Preis");
				public static readonly ItemError ArticleLimitReached = Inform(1016, "Artikellimit erreicht");
				public static readonly ItemError ArticleNotSellable = Inform(1017, "Artikel ist nicht verkäuflich");
				public static readonly ItemError EanNotValid = Inform(1018, "EAN ist ungültig");
				public static readonly ItemError EanNotUnique = Inform(1019, "EAN ist nicht eindeutig");
				public static readonly ItemError ArticleProductDataInvalid = Inform(1020, "Produktdaten des Artikels sind ungültig");
				public static readonly ItemError ShippingGroupIsMissing = Inform(1021, "Versandgruppe fehlt");
			}

			/// <summary>
			/// Retry is used for upload and storage problems. Delete is used only for
			/// PictureNotFound.
			/// </summary>
			public static class Bilder
			{
				public static readonly ItemError GotNoPictureUrlOrBytes = Inform(1101, "Bild hat weder URL noch Daten");
				public static readonly ItemError Max10PicturesAllowed = Inform(1102, "Höchstens 10 Bilder erlaubt");
				public static readonly ItemError PictureAlreadyUploaded = Retry(1103, "Bild ist bereits hochgeladen");
				public static readonly ItemError PictureCouldntBeLoadetFromUrl = Retry(1104, "Bild konnte nicht von der URL geladen werden");
				public static readonly ItemError PictureCouldntBeStored = Retry(1105, "Bild konnte nicht gespeichert werden");
				public static readonly ItemError PictureNotFound = Deleted(1106, "Bild nicht gefunden");
			}

			/// <summary>
			/// Every price error needs the user.
			/// </summary>
			public static class Preise
			{
				public static readonly ItemError PriceMustBeGreater0 = Inform(1201, "Preis muss größer 0 sein");
				public static readonly ItemError CurrencyNotFound = Inform(1202, "Währung nicht gefunden");
				public static readonly ItemError TaxError = Inform(1203, "Steuersatz ist ungültig");
				public static readonly ItemError BasepriceUnitIsMissing = Inform(1204, "Grundpreiseinheit fehlt");
				public static readonly ItemError InvalidBasepriceUnit = Inform(1205, "Grundpreiseinheit ist ungültig");
				public static readonly ItemError InvalidBasepriceVolume = Inform(1206, "Grundpreismenge ist ungültig");
			}

			/// <summary>
			/// A missing parent is retried, while a missing variant marks the item deleted.
			/// </summary>
			public static class Varianten
			{
				public static readonly ItemError ParentNotFound = Retry(1301, "Vaterartikel nicht gefunden");
				public static readonly ItemError VariantNotFound = Deleted(1302, "Variante nicht gefunden");
				public static readonly ItemError VariantDeletionNotAllowed = Inform(1303, "Löschen der Variante nicht erlaubt");
				public static readonly ItemError VariantNotAllowedAsSingleArticle = Inform(1304, "Variante ist als Einzelartikel nicht erlaubt");
				public static readonly ItemError VariantValueAlreadyInserted = Retry(1305, "Variationswert ist bereits angelegt");
			}

			public static class Beschreibungen
			{
				public static readonly ItemError DescriptionNotFound = Inform(1401, "Beschreibung nicht gefunden");
			}
		}

		/// <summary>
		/// Category errors, codes 2001–2005. Only CategoryNotFound marks the item deleted, and
		/// CategoryMustBeEmpty needs the user.
		/// </summary>
		public static class Kategorien
		{
			public static readonly ItemError CategoryNotFound = Deleted(2001, "Kategorie nicht gefunden");
			public static readonly ItemError ParentCatgoryNotFound = Retry(2002, "Oberkategorie nicht gefunden");
			public static readonly ItemError CategoryAlreadyExists = Retry(2003, "Kategorie existiert bereits");
			public static readonly ItemError CategoryMustBeEmpty = Inform(2004, "Kategorie muss leer sein");
			public static readonly ItemError CategoryTryLaterAgain = Retry(2005, "Kategorie später erneut versuchen");
		}

		/// <summary>
		/// Order errors, codes 3001–3013. All of them need the user except OrderSentIsToEarly,
		/// which is retried.
		/// </summary>
		public static class Bestellungen
		{
			public static readonly ItemError OrderNotFound = Inform(3001, "Bestellung nicht gefunden");
			public static readonly ItemError OrderIdIsMissing = Inform(3002, "Bestellnummer fehlt");
			public static readonly ItemError OrderIsntEditable = Inform(3003, "Bestellung ist nicht änderbar");
			public static readonly ItemError OrderAlreadyPaid = Inform(3004, "Bestellung ist bereits bezahlt");
			public static readonly ItemError OrderAlreadySent = Inform(3005, "Bestellung ist bereits versendet");
			public static readonly ItemError OrderAlreadyCancelled = Inform(3006, "Bestellung ist bereits storniert");
			public static readonly ItemError OrderStateAlreadySet = Inform(3007, "Bestellstatus ist bereits gesetzt");
			public static readonly ItemError OrderSentIsToEarly = Retry(3008, "Versandmeldung ist zu früh");
			public static readonly ItemError SentNotPossibleBecauseOrderCancelled = Inform(3009, "Versand nicht möglich, die Bestellung ist storniert");
			public static readonly ItemError ProductNotfound = Inform(3010, "Position der Bestellung nicht gefunden");
			public static readonly ItemError ProductAlreadySent = Inform(3011, "Position ist bereits versendet");
			public static readonly ItemError TrackingIsMissing = Inform(3012, "Sendungsnummer fehlt");
			public static readonly ItemError TrackingInvalid = Inform(3013, "Sendungsnummer ist ungültig");
		}

		/// <summary>
		/// Logistics errors, codes 4001–4014. Only LabelAlreadyInProcess and UnknownLogisticanError
		/// are retried.
		/// </summary>
		public static class Logistican
		{
			public static readonly ItemError BestellungNotFound = Inform(4001, "Bestellung für den Logistiker nicht gefunden");
			public static readonly ItemError LieferscheinNotFound = Inform(4002, "Lieferschein nicht gefunden");
			public static readonly ItemError LieferadresseNotFound = Inform(4003, "Lieferadresse nicht gefunden");
			public static readonly ItemError VersandNotFound = Inform(4004, "Versand nicht gefunden");
			public static readonly ItemError VersandArtNotFound = Inform(4005, "Versandart nicht gefunden");
			public static readonly ItemError LogistikerNotFound = Inform(4006, "Logistiker nicht gefunden");
			public static readonly ItemError LogistikerNotSupported = Inform(4007, "Logistiker wird nicht unterstützt");
			public static readonly ItemError LogistikerNotAllowed = Inform(4008, "Logistiker ist nicht erlaubt");
			public static readonly ItemError ParcelNotFound = Inform(4009, "Paket nicht gefunden");
			public static readonly ItemError AlreadyInLogistics = Inform(4010, "Bestellung ist bereits in der Logistik");
			public static readonly ItemError TrackingAlreadySet = Inform(4011, "Sendungsnummer ist bereits gesetzt");
			public static readonly ItemError LabelAlreadyInProcess = Retry(4012, "Label wird bereits erstellt");
			public static readonly ItemError WrongWorkstation = Inform(4013, "Falscher Arbeitsplatz");
			public static readonly ItemError UnknownLogisticanError = Retry(4014, "Unbekannter Fehler des Logistikers");
		}

		/// <summary>
		/// Other errors in the 9000 range: 9001–9003 general, 9101 authentication, 9201 format and
		/// 9301–9304 communication.
		/// </summary>
		public static class Sonstiges
		{
			public static readonly ItemError Unknown = Retry(9001, "Unbekannter Fehler");
			public static readonly ItemError InternalSonstiges = Retry(9002, "Interner Fehler des Marktplatzes");
			public static readonly ItemError ErrorOnAsserting = Retry(9003, "Fehler bei der Prüfung");

			/// <summary>
			/// Invalid credentials need the user rather than a retry.
			/// </summary>
			public static class Authentifizierung
			{
				public static readonly ItemError CredentialsInvalid = Inform(9101, "Zugangsdaten sind ungültig");
			}

			public static class Format
			{
				public static readonly ItemError InvalidFormatDateTime = Inform(9201, "Datumsformat ist ungültig");
			}

			/// <summary>
			/// Request and limit problems are all retried.
			/// </summary>
			public static class Kommunikation
			{
				public static readonly ItemError ParameterHasInvalidValue = Retry(9301, "Parameter hat einen ungültigen Wert");
				public static readonly ItemError NoProductsInRequest = Retry(9302, "Keine Produkte in der Anfrage");
				public static readonly ItemError DailyApiLimitReached = Retry(9303, "Tägliches API-Limit erreicht");
				public static readonly ItemError DailyCSVLimitReached = Retry(9304, "Tägliches CSV-Limit erreicht");
			}
		}
	}
}
