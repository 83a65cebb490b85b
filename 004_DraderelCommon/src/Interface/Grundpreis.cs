namespace Draderel.Interface
{
	/// <summary>
	/// Base price data: the article holds Volume of Unit.
	/// </summary>
	public class Grundpreis
	{
		public Unit Unit { get; set; }

		public double Volume { get; set; }

		/// <summary>
		/// From a Wawi measure unit code (kg, g, l, ml, m, cm, mm, m2, m3, stk, ...) and the
		/// amount; null for an unknown code or an amount of 0 or less.
		/// </summary>
		public static Grundpreis Create(string displayCode, double volume)
		{
			if (displayCode == null || volume <= 0)
			{
				return null;
			}
			Unit unit;
			switch (displayCode.Trim().ToLowerInvariant())
			{
				case "ml": unit = Unit.Milliliter; break;
				case "l": unit = Unit.Liter; break;
				case "m3": case "m³": case "cbm": unit = Unit.Kubikmeter; break;
				case "g": unit = Unit.Gramm; break;
				case "kg": unit = Unit.Kilogramm; break;
				case "mm": unit = Unit.Millimeter; break;
				case "cm": unit = Unit.Centimeter; break;
				case "m": unit = Unit.Meter; break;
				case "km": unit = Unit.Kilometer; break;
				case "lfm": unit = Unit.LaufenderMeter; break;
				case "cm2": case "cm²": unit = Unit.Quadratzentimeter; break;
				case "m2": case "m²": case "qm": unit = Unit.Quadratmeter; break;
				case "stk": case "st": case "stück": unit = Unit.Stueck; break;
				default: return null;
			}
			return new Grundpreis { Unit = unit, Volume = volume };
		}
	}
}
