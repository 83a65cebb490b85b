namespace Draderel.Interface
{
	/// <summary>
	/// Currencies by their ISO 4217 code.
	/// </summary>
	public static class WaehrungsUtil
	{
		/// <summary>"EUR", "CHF"; an empty string for Undefined.</summary>
		public static string ToIso(Waehrung waehrung)
		{
			switch (waehrung)
			{
				case Waehrung.Euro:
					return "EUR";
				case Waehrung.Franken:
					return "CHF";
				default:
					return string.Empty;
			}
		}

		/// <summary>The currency of the code (any case, blanks ignored); Undefined for others.</summary>
		public static Waehrung MapFromIso(string iso)
		{
			switch ((iso ?? string.Empty).Trim().ToUpperInvariant())
			{
				case "EUR":
					return Waehrung.Euro;
				case "CHF":
					return Waehrung.Franken;
				default:
					return Waehrung.Undefined;
			}
		}
	}
}
