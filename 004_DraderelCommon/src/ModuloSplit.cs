namespace Draderel.Common
{
	/// <summary>
	/// One share of work split by id: the objects with id % Modulo == Id.
	/// </summary>
	public class ModuloSplit
	{
		public ModuloSplit(int modulo, int id)
		{
			Modulo = modulo;
			Id = id;
		}

		public int Modulo { get; }

		public int Id { get; }

		public override bool Equals(object obj)
		{
			return obj is ModuloSplit other && other.Modulo == Modulo && other.Id == Id;
		}

		public override int GetHashCode()
		{
			return Modulo * 397 ^ Id;
		}

		public override string ToString()
		{
			return Id + "/" + Modulo;
		}
	}
}
