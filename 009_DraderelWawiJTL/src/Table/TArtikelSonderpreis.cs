/*
 * Maps tArtikelSonderpreis rows to typed properties and does no querying itself. Each property
 * uses a literal column index equal to its Columns position (0 to 7), matching the RegisterColumn
 * calls. Reordering the enum or the registrations without changing these literals would make
 * properties read the wrong columns. The three flags are stored as the integers 1 and 0 and read
 * back through DecodeIntBool.
 */
using System;
using System.Runtime.CompilerServices;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TArtikelSonderpreis : WawiTable
	{
		public enum Columns
		{
			ID,
			Artikel,
			Aktiv,
			Start,
			Anzahl,
			Ende,
			IstDatum,
			IstAnzahl
		}

		public TArtikelSonderpreis()
			: base(typeof(Columns))
		{
		}

		public override string TableName
		{
			get
			{
				return "tArtikelSonderpreis";
			}
		}

		public int Artikel
		{
			get
			{
				// Index 1 is Columns.Artikel, registered as kArtikel.
				return GetInt32(1);
			}
			set
			{
				this[1] = value;
			}
		}

		public bool Aktiv
		{
			get
			{
				return DecodeIntBool(2);
			}
			set
			{
				// True is written as 1 and false as 0.
				this[2] = (value ? 1 : 0);
			}
		}

		public DateTime? Start
		{
			get
			{
				// Casting to a nullable DateTime lets a null stored value come back as null
				// instead of failing to unbox.
				return (DateTime?)this[3];
			}
			set
			{
				this[3] = value;
			}
		}

		public int Anzahl
		{
			get
			{
				return GetInt32(4);
			}
			set
			{
				this[4] = value;
			}
		}

		public DateTime? Ende
		{
			get
			{
				return (DateTime?)this[5];
			}
			set
			{
				this[5] = value;
			}
		}

		public bool IstDatum
		{
			get
			{
				return DecodeIntBool(6);
			}
			set
			{
				this[6] = (value ? 1 : 0);
			}
		}

		public bool IstAnzahl
		{
			get
			{
				return DecodeIntBool(7);
			}
			set
			{
				this[7] = (value ? 1 : 0);
			}
		}

		protected override void RegisterColumns()
		{
			RegisterColumn(0, "kArtikelSonderpreis");
			RegisterColumn(1, "kArtikel");
			RegisterColumn(2, "nAktiv");
			RegisterColumn(3, "dStart");
			RegisterColumn(4, "nAnzahl");
			RegisterColumn(5, "dEnde");
			RegisterColumn(6, "nIstDatum");
			RegisterColumn(7, "nIstAnzahl");
		}
	}
}
