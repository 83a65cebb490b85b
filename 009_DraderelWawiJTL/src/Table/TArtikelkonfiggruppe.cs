/*
 * Maps tartikelkonfiggruppe rows, which link an article to a Konfiggruppe with a sort number. The
 * literal indices 0 to 3 must match both the Columns order and the RegisterColumn calls.
 */
using System.Runtime.CompilerServices;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TArtikelkonfiggruppe : WawiTable
	{
		public enum Columns
		{
			ID,
			Artikel,
			Konfiggruppe,
			Sort
		}

		public TArtikelkonfiggruppe()
			: base(typeof(Columns))
		{
		}

		public override string TableName
		{
			get
			{
				return "tartikelkonfiggruppe";
			}
		}

		public int Artikel
		{
			get
			{
				return GetInt32(1);
			}
			set
			{
				this[1] = value;
			}
		}

		public int Konfiggruppe
		{
			get
			{
				return GetInt32(2);
			}
			set
			{
				this[2] = value;
			}
		}

		public int Sort
		{
			get
			{
				return GetInt32(3);
			}
			set
			{
				this[3] = value;
			}
		}

		protected override void RegisterColumns()
		{
			// Index 0 is the id column and has no property of its own.
			RegisterColumn(0, "kArtikelkonfiggruppe");
			RegisterColumn(1, "kArtikel");
			RegisterColumn(2, "kKonfiggruppe");
			RegisterColumn(3, "nSort");
		}
	}
}
