namespace Draderel.Interface
{
	/// <summary>
	/// A value set from several sources. Value is the one of highest rank that was set: ValueFinal,
	/// then ValueUser, then ValueFilter, then ValueWawi.
	/// </summary>
	public class MultiValue<T>
	{
		private T valueWawi, valueFilter, valueUser, valueFinal;
		private bool hasFilter, hasUser, hasFinal;

		public T ValueWawi { get => valueWawi; set => valueWawi = value; }

		public T ValueFilter { get => valueFilter; set { valueFilter = value; hasFilter = true; } }

		public T ValueUser { get => valueUser; set { valueUser = value; hasUser = true; } }

		public T ValueFinal { get => valueFinal; set { valueFinal = value; hasFinal = true; } }

		public T Value => hasFinal ? valueFinal : hasUser ? valueUser : hasFilter ? valueFilter : valueWawi;

		public override string ToString()
		{
			return Value?.ToString();
		}
	}
}
