/*
 * Plain data classes for an order coming in from a marketplace. Bestellung carries the header,
 * customer, addresses, positions, vouchers, amounts and payment state. BestellungsInfo wraps one
 * order, and Gutschein, Storno and ZahlungDaten hold its vouchers, cancellation and payment
 * details. None of these classes checks or computes anything beyond ToString.
 */
using System;
using System.Collections.Generic;

namespace Draderel.Interface
{
	/// <summary>
	/// An order from a marketplace, on its way into the Wawi.
	/// </summary>
	public class Bestellung : WawiObject
	{
		public string ShopId { get; set; }

		public Shop Shop { get; set; }

		public string BestellNr { get; set; }

		public string WawiAuftragsNummer { get; set; }

		public string Rechnungsnummer { get; set; }

		public DateTime? Bestelldatum { get; set; }

		public DateTime? Lieferdatum { get; set; }

		public Status BestellStatus { get; set; }

		public Kunde Kunde { get; set; }

		public Anschrift Lieferanschrift { get; set; }

		/// <summary>The delivery address as the marketplace sent it, before any correction.</summary>
		public Anschrift LieferanschriftOriginal { get; set; }

		public string LieferanschriftChanges { get; set; }

		public string MailReOriginal { get; set; }

		public string MailLiOriginal { get; set; }

		/// <summary>
		/// Both lists start empty, so a newly built order never has null here, though the setters
		/// accept null.
		/// </summary>
		public List<Artikel> Artikel { get; set; } = new List<Artikel>();

		public List<Gutschein> Gutscheine { get; set; } = new List<Gutschein>();

		public decimal Gesammtkosten { get; set; }

		public decimal Versandkosten { get; set; }

		public Waehrung Waehrung { get; set; }

		public string VersandDienstleister { get; set; }

		public Zahlungsart Zahlungsart { get; set; }

		public bool ZahlungsartIstLastschrift { get; set; }

		public bool ZahlungsartIstKreditkarte { get; set; }

		public ZahlungDaten ZahlungDaten { get; set; }

		public string ZahlungsTransactionId { get; set; }

		public bool Bezahlt { get; set; }

		public bool Paid { get; set; }

		public bool TeilPaid { get; set; }

		public decimal TeilPaidWert { get; set; }

		public bool Send { get; set; }

		public bool Canceled { get; set; }

		public Storno Storno { get; set; }

		public bool IsDownload { get; set; }

		public string Anmerkung { get; set; }

		public string Händlerbemerkung { get; set; }

		public override string ToString()
		{
			// WawiId comes from WawiObject. For ShopId "A1" and WawiId 7, this gives "Bestellung
			// A1 (WawiId 7)".
			return $"Bestellung {ShopId} (WawiId {WawiId})";
		}
	}

	/// <summary>
	/// An order passed on with what is to be done with it.
	/// </summary>
	public class BestellungsInfo
	{
		/// <summary>
		/// Stores the given order as it is, without a null check.
		/// </summary>
		public BestellungsInfo(Bestellung bestellung)
		{
			Bestellung = bestellung;
		}

		public Bestellung Bestellung { get; set; }
	}

	/// <summary>
	/// A voucher on an order, with its code, discount and remark.
	/// </summary>
	public class Gutschein
	{
		public string Code { get; set; }

		public decimal Rabatt { get; set; }

		public string Bemerkung { get; set; }
	}

	/// <summary>
	/// The cancellation of an order.
	/// </summary>
	public class Storno
	{
		/// <summary>
		/// The constructor does not set bestellung.Storno, so a caller that needs both directions
		/// links the order to this cancellation separately.
		/// </summary>
		public Storno(Bestellung bestellung)
		{
			Bestellung = bestellung;
		}

		public Bestellung Bestellung { get; set; }

		public string Bemerkung { get; set; }
	}

	/// <summary>
	/// Bank or card data of an order's payment.
	/// </summary>
	public class ZahlungDaten
	{
		public string Bank { get; set; }

		public string Blz { get; set; }

		public string KontoNummer { get; set; }

		public string IBAN { get; set; }

		public string BIC { get; set; }

		public string Inhaber { get; set; }

		public string KartenTyp { get; set; }

		public string Kartennummer { get; set; }

		public string CVV { get; set; }

		public string Gueltigkeit { get; set; }
	}
}
