/*
 * Maps rows of tLaufendeNummern, each of which holds a running number with its prefix, suffix,
 * company key and target table and column, and expands date placeholders in the prefix and suffix.
 * The Prefix and Suffix getters pass the stored text through FillVariables, while their setters
 * store text unchanged. Placeholders therefore stay in the database and are resolved again on
 * every read, using the clock and culture of the reading machine.
 */
using System;
using System.Globalization;

namespace Draderel.Wawi.JTL.NewTable {

	#region Klassendefinition

	public sealed class TLaufendeNummern : WawiTable {
		#region enum Columns

		public enum Columns {
			ID,
			Name,
			Nummer,
			Prefix,
			Suffix,
			Firma,
			Table,
			Column
		}

		#endregion

		public TLaufendeNummern() : base(typeof(Columns)) { }

		#region tableModel

		public override string TableName {
			get { return "tLaufendeNummern"; }
		}

		public override bool AutoIncrement {
			get { return true; }
		}

		public string Name {
			get { return (string)this[(int)Columns.Name]; }
			set { this[(int)Columns.Name] = value; }
		}

		public int Nummer {
			get { return GetInt32((int)Columns.Nummer); }
			set { this[(int)Columns.Nummer] = value; }
		}

		public string Prefix {
			// Reading Prefix and assigning it back would store the expanded text and lose the
			// placeholders. The same holds for Suffix.
			get { return FillVariables((string)this[(int)Columns.Prefix]); }
			set { this[(int)Columns.Prefix] = value; }
		}

		public string Suffix {
			get { return FillVariables((string)this[(int)Columns.Suffix]); }
			set { this[(int)Columns.Suffix] = value; }
		}

		public int Firma {
			get { return GetInt32((int)Columns.Firma); }
			set { this[(int)Columns.Firma] = value; }
		}

		public string Table {
			get { return (string)this[(int)Columns.Table]; }
			set { this[(int)Columns.Table] = value; }
		}

		public string Column {
			get { return (string)this[(int)Columns.Column]; }
			set { this[(int)Columns.Column] = value; }
		}

		#endregion

		protected override void RegisterColumns() {
			RegisterColumn((int)Columns.ID, "kLaufendeNummer");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Nummer, "nNummer");
			RegisterColumn((int)Columns.Prefix, "cPrefix");
			RegisterColumn((int)Columns.Suffix, "cSuffix");
			RegisterColumn((int)Columns.Firma, "kFirma");
			RegisterColumn((int)Columns.Table, "cTable");
			RegisterColumn((int)Columns.Column, "cColumn");
		}

		/// <summary>
		/// Each placeholder is matched in upper and lower case alike, so &lt;J&gt; and &lt;j&gt;
		/// behave the same. A null or empty input yields an empty string rather than null.
		/// </summary>
		public static string FillVariables(string input) {
			if (string.IsNullOrEmpty(input)) {
				return string.Empty;
			}
			if (input.Contains("<J>") || input.Contains("<j>")) {
				// The year is four digits, while month and day are two digits each, so in month 3
				// "<M>" becomes "03".
				input = input.Replace("<J>", DateTime.Now.ToString("yyyy"));
				input = input.Replace("<j>", DateTime.Now.ToString("yyyy"));
			}
			if (input.Contains("<M>") || input.Contains("<m>")) {
				input = input.Replace("<M>", DateTime.Now.ToString("MM"));
				input = input.Replace("<m>", DateTime.Now.ToString("MM"));
			}
			if (input.Contains("<T>") || input.Contains("<t>")) {
				input = input.Replace("<T>", DateTime.Now.ToString("dd"));
				input = input.Replace("<t>", DateTime.Now.ToString("dd"));
			}
			if (input.Contains("<K>") || input.Contains("<k>")) {
				CultureInfo currentCi = CultureInfo.CurrentCulture;
				// The week number follows the current culture's calendar week rule and first day
				// of week, so the same day can give different numbers under different cultures.
				// Week 7 is formatted as "07", turning "KW<K>" into "KW07".
				int week = currentCi.Calendar.GetWeekOfYear(DateTime.Now, currentCi.DateTimeFormat.CalendarWeekRule, currentCi.DateTimeFormat.FirstDayOfWeek);
				input = input.Replace("<K>", week.ToString("00"));
				input = input.Replace("<k>", week.ToString("00"));
			}
			return input;
		}

	}

	#endregion

} // namespace
