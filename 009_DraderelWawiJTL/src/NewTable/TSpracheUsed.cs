/*
 * Maps rows of the tSpracheUsed table to typed properties and turns them into Sprache objects.
 * RegisterColumns binds each Columns enum value to its column name, and every property reads or
 * writes the base indexer at that enum index. The static lookups query through a
 * DatabaseConnector, take the first matching row and pass it to one of the two Convert overloads.
 * FindByIso matches on ISO and keeps the caller's ISO codes. GetStandard matches the row whose
 * Standard column is 1 and returns fixed German values, while GetStandardId runs the same query
 * but returns the row itself.
 */
using System;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.NewTable
{
	public sealed class TSpracheUsed : WawiTable, ITransformable<Sprache>
	{
		public TSpracheUsed() : base(typeof(Columns)) { }

		public override string TableName { get { return "tSpracheUsed"; } }

		public string NameEng { get { return (string)this[(int)Columns.NameEng]; } set { this[(int)Columns.NameEng] = value; } }
		public string NameDeu { get { return (string)this[(int)Columns.NameDeu]; } set { this[(int)Columns.NameDeu] = value; } }
		public string ISO { get { return (string)this[(int)Columns.ISO]; } set { this[(int)Columns.ISO] = value; } }
		public bool Standard { get { return DecodeIntBool((int)Columns.Standard); } set { this[(int)Columns.Standard] = value; } }
		public string Kultur { get { return (string)this[(int)Columns.Kultur]; } set { this[(int)Columns.Kultur] = value; } }
		public string ISO2 { get { return (string)this[(int)Columns.ISO2]; } set { this[(int)Columns.ISO2] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kSprache");
			RegisterColumn((int)Columns.NameEng, "cNameEng");
			RegisterColumn((int)Columns.NameDeu, "cNameDeu");
			RegisterColumn((int)Columns.ISO, "cISO");
			RegisterColumn((int)Columns.Standard, "nStandard");
			RegisterColumn((int)Columns.Kultur, "cKultur");
			RegisterColumn((int)Columns.ISO2, "cISO2");
		}

		/// <summary>
		/// Builds a Sprache from this row's Id, NameDeu and Standard only; Iso "ger", Iso2 "de" and
		/// the de-DE culture are fixed values and do not come from the row's ISO, ISO2 or Kultur
		/// columns.
		/// </summary>
		public Sprache Convert()
		{
			Sprache newSprache = new Sprache
			{
				WawiId = Id,
				Name = NameDeu,
				Standard = Standard,
				Iso = "ger",
				Iso2 = "de",
				Cultur = new System.Globalization.CultureInfo("de-DE")
			};
			return newSprache;
		}

		/// <summary>
		/// Copies Iso and Iso2 from the passed-in sprache rather than from this row, so the result
		/// carries the caller's codes with this row's Id and German name; a null sprache throws
		/// NullReferenceException on the first property read.
		/// </summary>
		public Sprache Convert(Sprache sprache)
		{
			Sprache newSprache = new Sprache
			{
				WawiId = Id,
				Name = NameDeu,
				Standard = Standard,
				Iso = sprache.Iso,
				Iso2 = sprache.Iso2,
			};
			// The caller's culture is copied only when this row's Kultur column has content;
			// otherwise Cultur stays unset on the new object.
			if(TextUtils.HasContent(Kultur, false))
			{
				ExceptionUtils.DoCatched(() => { newSprache.Cultur = sprache.Cultur; }, false, Log.LogLevel.DEBUG);
			}
			return newSprache;
		}

		/// <summary>
		/// Returns null when no row has an ISO equal to sprache.Iso; otherwise the first match
		/// converted with the caller's codes.
		/// </summary>
		public static Sprache FindByIso(DatabaseConnector wawi, Sprache sprache)
		{
			TSpracheUsed tSprache = wawi.Select<TSpracheUsed>().Where(Columns.ISO, sprache.Iso).ExecuteFirst();
			if(tSprache == null)
				return null;
			return tSprache.Convert(sprache);
		}

		/// <summary>
		/// Takes the first row whose Standard column equals 1 and converts it with the fixed German
		/// values; returns null when no row is flagged.
		/// </summary>
		public static Sprache GetStandard(DatabaseConnector wawi)
		{
			TSpracheUsed tSprache = wawi.Select<TSpracheUsed>().Where(Columns.Standard, 1).ExecuteFirst();
			if(tSprache == null)
				return null;
			return tSprache.Convert();
		}

		/// <summary>
		/// Runs the same query as GetStandard but returns the raw row, so callers can read Id or
		/// other columns directly; null when no row is flagged.
		/// </summary>
		public static TSpracheUsed GetStandardId(DatabaseConnector wawi)
		{
			TSpracheUsed tSprache = wawi.Select<TSpracheUsed>().Where(Columns.Standard, 1).ExecuteFirst();
			if(tSprache == null)
				return null;
			return tSprache;
		}

		public enum Columns
		{
			/// <summary>Primärschlüssel&#xA;Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ID,
			/// <summary>Datentyp: varchar(30)&#xA;Max. Zeichenlänge: 30&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			NameEng,
			/// <summary>Datentyp: varchar(30)&#xA;Max. Zeichenlänge: 30&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			NameDeu,
			/// <summary>Datentyp: varchar(3)&#xA;Max. Zeichenlänge: 3&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ISO,
			/// <summary>Datentyp: int(11)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: '0'&#xA;Sonstiges: -&#xA;</summary>
			Standard,
			/// <summary>Datentyp: varchar(5)&#xA;Max. Zeichenlänge: 5&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Kultur,
			/// <summary>Datentyp: varchar(2)&#xA;Max. Zeichenlänge: 2&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ISO2,
		}
	}
}
