using System;
using System.Collections.Generic;
using System.Linq;

namespace Draderel.Interface
{
	/// <summary>
	/// A property (Eigenschaft) of an article that has variants, e.g. colour or size.
	/// </summary>
	public class EigenschaftBase : WawiObject
	{
		public string Name { get; set; }
	}

	/// <summary>
	/// A property whose value is chosen from a list; Wert is the value of one variant.
	/// </summary>
	public class WertEigenschaft : EigenschaftBase
	{
		public WertEigenschaft()
		{
		}

		public WertEigenschaft(EigenschaftBase eigenschaft, Eigenschaftswert wert)
		{
			WawiId = eigenschaft.WawiId;
			Name = eigenschaft.Name;
			Wert = wert;
		}

		public WertEigenschaft(string name, string wert)
		{
			Name = name;
			Wert = new Eigenschaftswert { Wert = wert };
		}

		public Eigenschaftswert Wert { get; set; } = new Eigenschaftswert();

		/// <summary>
		/// Reads back what ToString(Info.Both) wrote.
		/// </summary>
		public static List<WertEigenschaft> FromString(string both)
		{
			var result = new List<WertEigenschaft>();
			if (string.IsNullOrEmpty(both))
			{
				return result;
			}
			foreach (var entry in both.Split(new[] { WertEigenschaftExtension.Separator }, StringSplitOptions.RemoveEmptyEntries))
			{
				var parts = entry.Split(new[] { WertEigenschaftExtension.PartSeparator }, 4, StringSplitOptions.None);
				if (parts.Length == 4)
				{
					result.Add(new WertEigenschaft
					{
						WawiId = Convert.ToInt64(parts[0]),
						Name = parts[1],
						Wert = new Eigenschaftswert { WawiId = Convert.ToInt64(parts[2]), Wert = parts[3] }
					});
				}
			}
			return result;
		}

		/// <summary>
		/// Adds what ToString(Info.Both) wrote to the given list.
		/// </summary>
		public static void FromString(string both, List<WertEigenschaft> eigenschaften)
		{
			eigenschaften.AddRange(FromString(both));
		}
	}

	/// <summary>
	/// A property whose value the buyer types in (Freifeld).
	/// </summary>
	public class FreitextEigenschaft : EigenschaftBase
	{
		public bool Pflicht { get; set; }
	}

	/// <summary>
	/// One value of a property, with what it changes on the variant.
	/// </summary>
	public class Eigenschaftswert : WawiObject
	{
		public string Wert { get; set; }

		public bool Aktiv { get; set; }

		public decimal Aufpreis { get; set; }

		public string ArtNr { get; set; }

		public string Ean { get; set; }

		public decimal Lagerbestand { get; set; }

		public List<ArtikelBild> ArtikelBilder { get; set; } = new List<ArtikelBild>();

		public override string ToString()
		{
			return Wert;
		}
	}

	/// <summary>
	/// Which part of a property and its value ToString(Info) writes.
	/// </summary>
	public enum Info
	{
		ID,
		Name,
		Both
	}

	/// <summary>
	/// On the property values of a variant, in the order of the parent's properties.
	/// </summary>
	public static class WertEigenschaftExtension
	{
		internal const string Separator = ";;";
		internal const string PartSeparator = "|";

		/// <summary>
		/// ID: "property id:value id" pairs; Name: "property:value" pairs; Both: all four parts,
		/// as WertEigenschaft.FromString reads them. Pairs are separated by ";;".
		/// </summary>
		public static string ToString(this List<WertEigenschaft> eigenschaften, Info info)
		{
			return string.Join(Separator, eigenschaften.Select(eigenschaft =>
			{
				switch (info)
				{
					case Info.ID:
						return eigenschaft.WawiId + ":" + eigenschaft.Wert.WawiId;
					case Info.Name:
						return eigenschaft.Name + ":" + eigenschaft.Wert.Wert;
					default:
						return eigenschaft.WawiId + PartSeparator + eigenschaft.Name + PartSeparator + eigenschaft.Wert.WawiId + PartSeparator + eigenschaft.Wert.Wert;
				}
			}));
		}
	}
}
