/*
 * A fixed table of countries. DE, AU and CH are public fields, and All lists them together with
 * the others. GetLand matches a trimmed input against the German and English names first and falls
 * back to GetLandFromIso, which matches ISO2 or ISO3 codes. Both ignore case and return null when
 * nothing fits, and every instance is read-only once built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Draderel.Interface
{
	/// <summary>
	/// A country with its ISO codes, German and English name, whether it is in the EU and its
	/// dialling code. The countries are static instances; GetLand and GetLandFromIso find them.
	/// </summary>
	[Serializable]
	public class Land
	{
		public static readonly Land DE = new Land("DE", "Deutschland", "Germany", true, null, null, "DEU", null, null, "0049");
		/// <summary>Austria (Österreich).</summary>
		public static readonly Land AU = new Land("AT", "Österreich", "Austria", true, null, null, "AUT", null, null, "0043");
		public static readonly Land CH = new Land("CH", "Schweiz", "Switzerland", false, null, null, "CHE", null, null, "0041");

		/// <summary>
		/// Searched in this order, so the first matching entry wins. Dialling codes are not unique
		/// (US and CA both have "001"), but no lookup here uses Vorwahl. The field AU carries ISO2
		/// "AT", and the entry with ISO2 "AU" is Australia.
		/// </summary>
		private static readonly List<Land> All = new List<Land>
		{
			DE, AU, CH,
			new Land("BE", "Belgien", "Belgium", true, null, null, "BEL", null, null, "0032"),
			new Land("BG", "Bulgarien", "Bulgaria", true, null, null, "BGR", null, null, "00359"),
			new Land("HR", "Kroatien", "Croatia", true, null, null, "HRV", null, null, "00385"),
			new Land("CY", "Zypern", "Cyprus", true, null, null, "CYP", null, null, "00357"),
			new Land("CZ", "Tschechien", "Czech Republic", true, null, null, "CZE", null, null, "00420"),
			new Land("DK", "Dänemark", "Denmark", true, null, null, "DNK", null, null, "0045"),
			new Land("EE", "Estland", "Estonia", true, null, null, "EST", null, null, "00372"),
			new Land("FI", "Finnland", "Finland", true, null, null, "FIN", null, null, "00358"),
			new Land("FR", "Frankreich", "France", true, null, null, "FRA", null, null, "0033"),
			new Land("GR", "Griechenland", "Greece", true, null, null, "GRC", null, null, "0030"),
			new Land("HU", "Ungarn", "Hungary", true, null, null, "HUN", null, null, "0036"),
			new Land("IE", "Irland", "Ireland", true, null, null, "IRL", null, null, "00353"),
			new Land("IT", "Italien", "Italy", true, null, null, "ITA", null, null, "0039"),
			new Land("LV", "Lettland", "Latvia", true, null, null, "LVA", null, null, "00371"),
			new Land("LT", "Litauen", "Lithuania", true, null, null, "LTU", null, null, "00370"),
			new Land("LU", "Luxemburg", "Luxembourg", true, null, null, "LUX", null, null, "00352"),
			new Land("MT", "Malta", "Malta", true, null, null, "MLT", null, null, "00356"),
			new Land("NL", "Niederlande", "Netherlands", true, null, null, "NLD", null, null, "0031"),
			new Land("PL", "Polen", "Poland", true, null, null, "POL", null, null, "0048"),
			new Land("PT", "Portugal", "Portugal", true, null, null, "PRT", null, null, "00351"),
			new Land("RO", "Rumänien", "Romania", true, null, null, "ROU", null, null, "0040"),
			new Land("SK", "Slowakei", "Slovakia", true, null, null, "SVK", null, null, "00421"),
			new Land("SI", "Slowenien", "Slovenia", true, null, null, "SVN", null, null, "00386"),
			new Land("ES", "Spanien", "Spain", true, null, null, "ESP", null, null, "0034"),
			new Land("SE", "Schweden", "Sweden", true, null, null, "SWE", null, null, "0046"),
			new Land("LI", "Liechtenstein", "Liechtenstein", false, null, null, "LIE", null, null, "00423"),
			new Land("NO", "Norwegen", "Norway", false, null, null, "NOR", null, null, "0047"),
			new Land("IS", "Island", "Iceland", false, null, null, "ISL", null, null, "00354"),
			new Land("GB", "Großbritannien", "United Kingdom", false, null, null, "GBR", null, null, "0044"),
			new Land("MC", "Monaco", "Monaco", false, null, null, "MCO", null, null, "00377"),
			new Land("SM", "San Marino", "San Marino", false, null, null, "SMR", null, null, "00378"),
			new Land("AD", "Andorra", "Andorra", false, null, null, "AND", null, null, "00376"),
			new Land("RS", "Serbien", "Serbia", false, null, null, "SRB", null, null, "00381"),
			new Land("UA", "Ukraine", "Ukraine", false, null, null, "UKR", null, null, "00380"),
			new Land("RU", "Russland", "Russia", false, null, null, "RUS", null, null, "007"),
			new Land("TR", "Türkei", "Turkey", false, null, null, "TUR", null, null, "0090"),
			new Land("US", "Vereinigte Staaten", "United States", false, null, null, "USA", null, null, "001"),
			new Land("CA", "Kanada", "Canada", false, null, null, "CAN", null, null, "001"),
			new Land("AU", "Australien", "Australia", false, null, null, "AUS", null, null, "0061"),
			new Land("CN", "China", "China", false, null, null, "CHN", null, null, "0086"),
			new Land("JP", "Japan", "Japan", false, null, null, "JPN", null, null, "0081")
		};

		/// <summary>
		/// The continent, the French name and the two names after the ISO3 code are taken as
		/// callers pass them; nothing reads them.
		/// </summary>
		public Land(string iso2, string deutsch, string englisch, bool eu, string kontinent, string franzoesisch, string iso3,
			string name1, string name2, string vorwahl)
		{
			// Only these six values are kept. The continent, the French name and the two extra
			// names are dropped.
			Vorwahl = vorwahl;
			Iso2 = iso2;
			Iso3 = iso3;
			Deutsch = deutsch;
			Englisch = englisch;
			Eu = eu;
		}

		public string Iso2 { get; }

		public string Iso3 { get; }

		public string Deutsch { get; }

		public string Englisch { get; }

		public bool Eu { get; }

		/// <summary>International dialling code, e.g. "0049".</summary>
		public string Vorwahl { get; }

		/// <summary>
		/// The country with this German or English name or ISO code (2 or 3 letters), case
		/// ignored; null when there is none.
		/// </summary>
		public static Land GetLand(string land)
		{
			// Null, empty and whitespace-only input give null.
			if (string.IsNullOrWhiteSpace(land))
			{
				return null;
			}
			// Trimming lets " Germany " match. Inner spaces stay, so "San Marino" needs its space.
			land = land.Trim();
			// Names are tried before codes. "deutschland" and "Germany" give DE through the names,
			// while "DEU" matches no name and falls through to GetLandFromIso, which finds DE by
			// ISO3.
			return All.FirstOrDefault(l => string.Equals(l.Deutsch, land, StringComparison.OrdinalIgnoreCase)
			                               || string.Equals(l.Englisch, land, StringComparison.OrdinalIgnoreCase))
			       ?? GetLandFromIso(land);
		}

		/// <summary>
		/// The country with this ISO code (2 or 3 letters), case ignored; null when there is none.
		/// </summary>
		public static Land GetLandFromIso(string iso)
		{
			if (string.IsNullOrWhiteSpace(iso))
			{
				return null;
			}
			iso = iso.Trim();
			// For example, "at" gives the field AU by ISO2, "aus" gives the Australia entry by
			// ISO3, and "XX" gives null.
			return All.FirstOrDefault(l => string.Equals(l.Iso2, iso, StringComparison.OrdinalIgnoreCase)
			                               || string.Equals(l.Iso3, iso, StringComparison.OrdinalIgnoreCase));
		}

		public override string ToString()
		{
			// The German name, for example "Österreich" for the field AU.
			return Deutsch;
		}
	}
}
