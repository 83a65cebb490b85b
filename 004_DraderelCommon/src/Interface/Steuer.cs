using System.Collections.Generic;
using System.Linq;

namespace Draderel.Interface
{
	/// <summary>
	/// A VAT rate. The known rates are static instances; GetSteuer returns the instance of a rate.
	/// </summary>
	public class Steuer
	{
		public static readonly Steuer Undefined = new Steuer(-1m);
		public static readonly Steuer NoMwSt = new Steuer(0m);
		public static readonly Steuer MwSt2P5 = new Steuer(2.5m);
		public static readonly Steuer MwSt2P8 = new Steuer(2.8m);
		public static readonly Steuer MwSt7 = new Steuer(7m);
		public static readonly Steuer MwSt8 = new Steuer(8m);
		public static readonly Steuer MwSt10 = new Steuer(10m);
		public static readonly Steuer MwSt10P7 = new Steuer(10.7m);
		public static readonly Steuer MwSt12 = new Steuer(12m);
		public static readonly Steuer MwSt19 = new Steuer(19m);
		public static readonly Steuer MwSt20 = new Steuer(20m);

		private static readonly List<Steuer> Known = new List<Steuer>
		{
			Undefined, NoMwSt, MwSt2P5, MwSt2P8, MwSt7, MwSt8, MwSt10, MwSt10P7, MwSt12, MwSt19, MwSt20
		};

		private Steuer(decimal satz)
		{
			Satz = satz;
		}

		/// <summary>Rate in percent; -1 for Undefined.</summary>
		public decimal Satz { get; }

		/// <summary>
		/// The instance of the rate (19 gives MwSt19); a new instance for a rate without one.
		/// </summary>
		public static Steuer GetSteuer(decimal satz)
		{
			return Known.FirstOrDefault(steuer => steuer.Satz == satz) ?? new Steuer(satz);
		}

		public override bool Equals(object obj)
		{
			return obj is Steuer other && other.Satz == Satz;
		}

		public override int GetHashCode()
		{
			return Satz.GetHashCode();
		}

		public override string ToString()
		{
			return Satz + " %";
		}
	}
}
