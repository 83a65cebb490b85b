/*
 * Maps tkonfiggruppe rows to typed properties: a binary column, four integer columns read as
 * Int32, and a comment text. The class has no query methods; the properties and RegisterColumns
 * share the Columns indexes, with Ild bound to the column bild.
 */
using Draderel.Common.Database;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TKonfiggruppe : WawiTable
	{
		//Table Name,                 Fields,   Custom,       description
		//tkonfiggruppe,             kKonfiggruppe,     default,    ID
		//tkonfiggruppe,             bild,              default,    Ild
		//tkonfiggruppe,             nMin,              default,    Min
		//tkonfiggruppe,             nMax,              default,    Max
		//tkonfiggruppe,             nTyp,              default,    Typ
		//tkonfiggruppe,             nSort,             default,    Sort
		//tkonfiggruppe,             cKommentar,        default,    Kommentar

		public TKonfiggruppe() : base(typeof(Columns))
		{
		}

		/// <summary>
		/// ID is registered in RegisterColumns but has no property in this class; the row Id comes
		/// from the base table.
		/// </summary>
		public enum Columns
		{
			ID,
			Ild,
			Min,
			Max,
			Typ,
			Sort,
			Kommentar
		}

		public override string TableName => "tkonfiggruppe";

		public byte[] Ild
		{
			get => (byte[])this[(int)Columns.Ild];
			set => this[(int)Columns.Ild] = value;
		}

		public int Min
		{
			get => GetInt32((int)Columns.Min);
			set => this[(int)Columns.Min] = value;
		}

		public int Max
		{
			get => GetInt32((int)Columns.Max);
			set => this[(int)Columns.Max] = value;
		}

		public int Typ
		{
			get => GetInt32((int)Columns.Typ);
			set => this[(int)Columns.Typ] = value;
		}

		public int Sort
		{
			get => GetInt32((int)Columns.Sort);
			set => this[(int)Columns.Sort] = value;
		}

		public string Kommentar
		{
			get => (string)this[(int)Columns.Kommentar];
			set => this[(int)Columns.Kommentar] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kKonfiggruppe");
			RegisterColumn((int)Columns.Ild, "bild");
			RegisterColumn((int)Columns.Min, "nMin");
			RegisterColumn((int)Columns.Max, "nMax");
			RegisterColumn((int)Columns.Typ, "nTyp");
			RegisterColumn((int)Columns.Sort, "nSort");
			RegisterColumn((int)Columns.Kommentar, "cKommentar");
		}
	}
}
