namespace Draderel.Interface
{
	/// <summary>
	/// A person or company at an address.
	/// </summary>
	[System.Serializable]
	public class Anschrift
	{
		public Geschlecht Geschlecht { get; set; }

		public string Anrede { get; set; }

		public string Titel { get; set; }

		public string Vorname { get; set; }

		public string Nachname { get; set; }

		public string Firma { get; set; }

		public string FirmenZusatz { get; set; }

		/// <summary>Zu Händen.</summary>
		public string Zhd { get; set; }

		public string Email { get; set; }

		public string Telefon { get; set; }

		public string Mobil { get; set; }

		public string Fax { get; set; }

		public Adresse Adresse { get; set; }

		public Anschrift DeepCopy()
		{
			var copy = (Anschrift)MemberwiseClone();
			copy.Adresse = Adresse?.DeepCopy();
			return copy;
		}

		public override string ToString()
		{
			return string.Join(", ", Firma, string.Join(" ", Anrede, Titel, Vorname, Nachname).Trim(), Adresse);
		}
	}

	/// <summary>
	/// The buyer of an order, with the billing address.
	/// </summary>
	[System.Serializable]
	public class Kunde : Anschrift
	{
		public string Kundennummer { get; set; }

		public string MarktplatzKundennummer { get; set; }

		public string Benutzername { get; set; }

		public string UStId { get; set; }

		public string Geburtstag { get; set; }
	}

	[System.Serializable]
	public class Adresse
	{
		public string Straße { get; set; }

		public string Hausnummer { get; set; }

		/// <summary>Address addition (second street line).</summary>
		public string Anmerkung { get; set; }

		public string PLZ { get; set; }

		public string Ort { get; set; }

		public string Bundesland { get; set; }

		public Land Land { get; set; }

		/// <summary>
		/// A copy with its own fields; the Land, a shared instance, is kept.
		/// </summary>
		public Adresse DeepCopy()
		{
			return (Adresse)MemberwiseClone();
		}

		public override string ToString()
		{
			return $"{Straße} {Hausnummer}, {PLZ} {Ort}, {Land?.Iso2}";
		}
	}
}
