namespace Draderel.Interface
{
	/// <summary>
	/// Unit of a base price (Grundpreis).
	/// </summary>
	public enum Unit
	{
		Stueck,
		Milliliter,
		Liter,
		Kubikmeter,
		FluidOunces,
		Gallons,
		Gramm,
		Kilogramm,
		Ounces,
		Pfund,
		Millimeter,
		Centimeter,
		Meter,
		Kilometer,
		LaufenderMeter,
		Yard,
		Quadratzentimeter,
		Quadratmeter,
		Millimeter_Gewicht,
		Centimeter_Gewicht
	}
}
