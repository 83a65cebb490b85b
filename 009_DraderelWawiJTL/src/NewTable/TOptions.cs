/*
 * Reads key-value pairs from the tOptions table, and GetValue returns the text stored for a single
 * key.
 */
using Draderel.Common.Database;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.NewTable {
	#region Klassendefinition

	public sealed class TOptions : WawiTable {
		#region enum Columns

		public enum Columns {
			Key,
			Value
		}

		#endregion

		public TOptions() : base(typeof(Columns)) { }

		#region tableModel

		public override string TableName {
			get { return "tOptions"; }
		}

		public string Key {
			get { return (string)this[(int)Columns.Key]; }
			set { this[(int)Columns.Key] = value; }
		}

		public string Value {
			get { return (string)this[(int)Columns.Value]; }
			set { this[(int)Columns.Value] = value; }
		}

		#endregion

		protected override void RegisterColumns() {
			RegisterColumn((int)Columns.Key, "cKey");
			RegisterColumn((int)Columns.Value, "cValue");
		}

		public static string GetValue(DatabaseConnector wawi, string key) {
			// A null connector or a key without content returns null before any query runs.
			if (wawi == null || !key.HasContent()) {
				return null;
			}
			try {
				// When no row matches, the Value of a freshly created TOptions is returned, so
				// null is never dereferenced. Any exception during the query also yields null.
				return (wawi.Select<TOptions>().
						Where(Columns.Key, key).
						ExecuteFirst() ?? new TOptions()).Value;
			} catch {
				return null;
			}
		}

	}

	#endregion

} // namespace
