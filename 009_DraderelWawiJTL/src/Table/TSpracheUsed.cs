/*
 * Maps the tSpracheUsed table of languages and converts rows to the shared Sprache type.
 * Properties address row slots by Columns ordinal, which RegisterColumns binds to the columns,
 * with ID on kSprache. The static helpers find a row by ISO code or by the standard flag and pass
 * it to one of the two Convert overloads.
 */
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Interface;
using CommonSprache = Draderel.Interface.Sprache;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TSpracheUsed : WawiTable, ITransformable<CommonSprache>
	{
		public TSpracheUsed() : base(typeof(Columns))
		{
		}

		public override string TableName => "tSpracheUsed";

		public string NameEng
		{
			get => (string)this[(int)Columns.NameEng];
			set => this[(int)Columns.NameEng] = value;
		}

		public string NameDeu
		{
			get => (string)this[(int)Columns.NameDeu];
			set => this[(int)Columns.NameDeu] = value;
		}

		public string ISO
		{
			get => (string)this[(int)Columns.ISO];
			set => this[(int)Columns.ISO] = value;
		}

		/// <summary>
		/// The getter decodes the integer nStandard column through DecodeIntBool, and the lookups
		/// below filter on the value 1.
		/// </summary>
		public bool Standard
		{
			get => DecodeIntBool((int)Columns.Standard);
			set => this[(int)Columns.Standard] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kSprache");
			RegisterColumn((int)Columns.NameEng, "cNameEng");
			RegisterColumn((int)Columns.NameDeu, "cNameDeu");
			RegisterColumn((int)Columns.ISO, "cISO");
			RegisterColumn((int)Columns.Standard, "nStandard");
		}

		public enum Columns
		{
			ID,
			NameEng,
			NameDeu,
			ISO,
			Standard
		}

		/// <summary>
		/// Sets Iso and Iso2 to fixed values instead of reading the ISO column. The overload below
		/// copies them from a passed language.
		/// </summary>
		public CommonSprache Convert()
		{
			var sprache = new CommonSprache
			{
				WawiId = Id,
				Name = NameDeu,
				Standard = Standard,
				Iso = "ger",
				Iso2 = "de"
			};
			return sprache;
		}

		public CommonSprache Convert(CommonSprache sprache)
		{
			var cSprache = new CommonSprache
			{
				WawiId = Id,
				Name = NameDeu,
				Standard = Standard,
				Iso = sprache.Iso,
				Iso2 = sprache.Iso2
			};
			return cSprache;
		}

		/// <summary>
		/// Filters cISO by the passed language's Iso. On a match, it keeps that language's Iso and
		/// Iso2 and takes the ID, the German name and the standard flag from the row. Without a
		/// match it returns null.
		/// </summary>
		public static CommonSprache FindByIso(DatabaseConnector wawi, CommonSprache sprache)
		{
			var spracheUsed = wawi.Select<TSpracheUsed>().Where(Columns.ISO, sprache.Iso).ExecuteFirst();
			return spracheUsed == null? null : spracheUsed.Convert(sprache);
		}
		public static CommonSprache GetStandard(DatabaseConnector wawi)
		{
			var used = wawi.Select<TSpracheUsed>().Where(Columns.Standard, 1).ExecuteFirst();
			return used == null? null : used.Convert();
		}
		public static TSpracheUsed GetStandardId(DatabaseConnector wawi)
		{
			var standard = wawi.Select<TSpracheUsed>().Where(Columns.Standard, 1).ExecuteFirst();

			return standard == null ? null : standard;
		}
	}
}
