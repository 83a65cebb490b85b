using System.Collections.Generic;
using System.Linq;
using Draderel.Utils;

namespace Draderel.Interface
{
	/// <summary>
	/// A variant (Variationskombination) of an article: the parent plus one value of each of its
	/// properties.
	/// </summary>
	public class VakoArtikel : Artikel
	{
		/// <summary>Starts a ShopId generated for a variant combination.</summary>
		public const string VakoPrefix = "VK_";

		/// <summary>Starts a ShopId of a variant listed on its own.</summary>
		public const string VariantPrefix = "VR_";

		public VakoArtikel()
		{
		}

		public VakoArtikel(Artikel parent) : this(parent, false)
		{
		}

		public VakoArtikel(Artikel parent, bool inheritAttributeFromParent)
		{
			Parent = parent;
			InheritAttributeFromParent = inheritAttributeFromParent;
		}

		public VakoArtikel(Artikel parent, List<WertEigenschaft> eigenschaften, bool inheritAttributeFromParent) : this(parent, inheritAttributeFromParent)
		{
			Eigenschaften.AddRange(eigenschaften);
		}

		/// <summary>
		/// An attribute the variant lacks is taken from the parent.
		/// </summary>
		public bool InheritAttributeFromParent { get; set; }

		public List<WertEigenschaft> Eigenschaften { get; set; } = new List<WertEigenschaft>();

		/// <summary>
		/// Identifies the combination of property values, so two variants with the same values
		/// have the same hash.
		/// </summary>
		public string VakoHash => Eigenschaften.ToString(Info.Both).CalculateMd5Hash();

		/// <summary>
		/// A ShopId for the variant: VakoPrefix, the parent's WawiId and the variant's WawiId; with
		/// raw the RawPrefix in front, as long as the marketplace has not confirmed it.
		/// </summary>
		public string GenerateShopId(bool raw)
		{
			return (raw ? RawPrefix : string.Empty) + VakoPrefix + (Parent != null ? Parent.WawiId : 0) + "_" + WawiId;
		}

		public override string FindAttribute(string titel)
		{
			var wert = base.FindAttribute(titel);
			return wert == null && InheritAttributeFromParent && Parent != null ? Parent.FindAttribute(titel) : wert;
		}

		/// <summary>
		/// The variant's property values as text, e.g. "Farbe: Rot, Größe: XL".
		/// </summary>
		public string GetEigeschaftWertDescription()
		{
			return string.Join(", ", Eigenschaften.Select(eigenschaft => eigenschaft.Name + ": " + eigenschaft.Wert.Wert));
		}
	}
}
