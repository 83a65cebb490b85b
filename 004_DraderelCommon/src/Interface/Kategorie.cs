using System.Collections.Generic;
using System.Linq;
using Draderel.Interface.Exceptions;
using Draderel.Utils;

namespace Draderel.Interface
{
	/// <summary>
	/// A category of the Wawi and its mapping to a category on the marketplace.
	/// </summary>
	public class Kategorie : MappingObject
	{
		/// <summary>
		/// Fields a marketplace can require before a category is sent (see Assert).
		/// </summary>
		public enum Fields
		{
			Name,
			Beschreibung
		}

		public Kategorie()
		{
		}

		/// <summary>
		/// With the marketplace attributes of the category.
		/// </summary>
		public Kategorie(Dictionary<string, string> funktionsAttribute)
		{
			FunktionsAttribute = funktionsAttribute ?? new Dictionary<string, string>();
		}

		public Kategorie OberKategorie { get; set; }

		public List<Kategorie> SubCategories { get; set; } = new List<Kategorie>();

		public long SubCategoryCount { get; set; }

		public int KategoriePosition { get; set; }

		public Dictionary<string, string> FunktionsAttribute { get; set; } = new Dictionary<string, string>();

		public MultiValue<string> MultiName { get; } = new MultiValue<string>();

		public MultiValue<string> MultiBeschreibung { get; } = new MultiValue<string>();

		public MultiValue<string> MultiMetaTitle { get; } = new MultiValue<string>();

		public MultiValue<string> MultiMetaKeywords { get; } = new MultiValue<string>();

		public MultiValue<string> MultiMetaDesc { get; } = new MultiValue<string>();

		public MultiValue<bool> MultiAktiv { get; } = new MultiValue<bool>();

		public string Name => MultiName.Value;

		public string Beschreibung => MultiBeschreibung.Value;

		public bool Aktiv => MultiAktiv.Value;

		/// <summary>
		/// The fields that are sent to the marketplace, in one line: name, description, meta data,
		/// active flag, position and parent. A change to any of them changes Hash.
		/// </summary>
		public string HashString
		{
			get
			{
				var parent = OberKategorie == null ? string.Empty : OberKategorie.WawiId + "/" + OberKategorie.ShopId;
				return string.Join("|", Name, Beschreibung, MultiMetaTitle.Value, MultiMetaKeywords.Value, MultiMetaDesc.Value,
					Aktiv, KategoriePosition, parent);
			}
		}

		public string Hash => HashString.CalculateMd5Hash();

		/// <summary>
		/// One error for each required field without content.
		/// </summary>
		public List<ItemError> Assert(List<Fields> fields)
		{
			var errors = new List<ItemError>();
			foreach (var field in fields.Distinct())
			{
				switch (field)
				{
					case Fields.Name:
						if (string.IsNullOrWhiteSpace(Name)) errors.Add(new ItemError("Kategorie " + WawiId + " hat keinen Namen"));
						break;
					case Fields.Beschreibung:
						if (string.IsNullOrWhiteSpace(Beschreibung)) errors.Add(new ItemError("Kategorie " + WawiId + " hat keine Beschreibung"));
						break;
				}
			}
			return errors;
		}

		/// <summary>
		/// The path of names from the top category down to this one, e.g. "Kleidung > Hosen".
		/// </summary>
		public string Struktur()
		{
			return OberKategorie == null ? Name : OberKategorie.Struktur() + " > " + Name;
		}

		public override string ToString()
		{
			return $"{Name} (WawiId {WawiId}, ShopId {ShopId})";
		}
	}
}
