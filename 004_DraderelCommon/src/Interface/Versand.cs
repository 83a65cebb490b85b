using System;
using System.Collections.Generic;
using System.Linq;

namespace Draderel.Interface
{
	/// <summary>
	/// One shipment (package) of a delivery note.
	/// </summary>
	public class VersandInfo : WawiObject
	{
		public string Versanddienstleister { get; set; }

		public string TrackingNummer { get; set; }

		public string TrackingUrl { get; set; }

		public DateTime? Versanddatum { get; set; }

		/// <summary>
		/// When the delivery was created in the Wawi; null when unknown.
		/// </summary>
		public DateTime? Erstelldatum { get; set; }

		public decimal Gewicht { get; set; }

		public string Hinweis { get; set; }

		public bool Express { get; set; }

		public bool VerwiegePflicht { get; set; }

		public bool TrackingIDPflicht { get; set; }

		/// <summary>
		/// The carrier named in Versanddienstleister; Andere when none is recognised.
		/// </summary>
		public VersandDienstleister TryMapVersandDienstleister()
		{
			var name = (Versanddienstleister ?? string.Empty).ToLowerInvariant().Replace(" ", string.Empty);
			if (name.Contains("dhl")) return VersandDienstleister.DHL;
			if (name.Contains("dpd")) return VersandDienstleister.DPD;
			if (name.Contains("ups")) return VersandDienstleister.UPS;
			if (name.Contains("gls")) return VersandDienstleister.GLS;
			if (name.Contains("hermes")) return VersandDienstleister.Hermes;
			if (name.Contains("fedex")) return VersandDienstleister.FedEx;
			if (name.Contains("gofor")) return VersandDienstleister.GoFor;
			if (name.Contains("deutschepost")) return VersandDienstleister.DeutschePost;
			if (name.Contains("tnt")) return VersandDienstleister.TNT;
			return VersandDienstleister.Andere;
		}
	}

	/// <summary>
	/// A delivery note with its articles and shipments.
	/// </summary>
	public class LieferscheinVersandInfo : WawiObject
	{
		public List<Artikel> Artikel { get; set; } = new List<Artikel>();

		public List<VersandInfo> VersandInfos { get; set; } = new List<VersandInfo>();

		/// <summary>
		/// A shipment of the delivery note, for a marketplace that takes one per note: the first
		/// with a tracking number, else the first; null when there is none.
		/// </summary>
		public VersandInfo GetSomeVersandInfo(LieferscheinVersandInfo lieferscheinVersandInfo)
		{
			var infos = lieferscheinVersandInfo.VersandInfos;
			return infos.FirstOrDefault(info => !string.IsNullOrWhiteSpace(info.TrackingNummer)) ?? infos.FirstOrDefault();
		}
	}

	/// <summary>
	/// The shipments of an order; Complete when the whole order is shipped. Its WawiId is the
	/// order's.
	/// </summary>
	public class BestellVersandInfo : WawiObject
	{
		public BestellVersandInfo(Bestellung bestellung)
		{
			Bestellung = bestellung;
			WawiId = bestellung.WawiId;
		}

		public Bestellung Bestellung { get; set; }

		public List<LieferscheinVersandInfo> LieferscheinVersandInfos { get; set; } = new List<LieferscheinVersandInfo>();

		public bool Complete { get; set; }
	}

	/// <summary>
	/// A shipping method of the Wawi.
	/// </summary>
	public class Versandart : WawiObject
	{
		public string Name { get; set; }

		public bool Aktiv { get; set; }

		public bool EigeneVersandart { get; set; }

		public long MainVersandart { get; set; }
	}

	/// <summary>
	/// A shipping class of the Wawi.
	/// </summary>
	public class Versandklasse : WawiObject
	{
		public string Name { get; set; }
	}
}
