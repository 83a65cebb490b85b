/*
 * Maps rows of tSprachen to typed properties. Through ITransformable<Sprache>, it converts a row
 * into a Sprache that carries the row's key, its German name, its ISO codes and, when possible, a
 * CultureInfo built from the Kultur column.
 */
using Draderel.Common.Exchange;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Utils;
using System.Globalization;

namespace Draderel.Wawi.JTL.NewTable {

	#region Klassendefinition

	public sealed class TSprachen : WawiTable, ITransformable<Sprache> {
		#region enum Columns

		public enum Columns {
			ID,
			NameEng,
			NameDeu,
			ISO,
			Kultur,
			ISO2
		}

		#endregion

		public TSprachen() : base(typeof(Columns)) { }

		#region tableModel

		public override string TableName {
			get { return "tSprachen"; }
		}

		public string NameEng {
			get { return (string)this[(int)Columns.NameEng]; }
			set { this[(int)Columns.NameEng] = value; }
		}

		public string NameDeu {
			get { return (string)this[(int)Columns.NameDeu]; }
			set { this[(int)Columns.NameDeu] = value; }
		}

		public string ISO {
			get { return (string)this[(int)Columns.ISO]; }
			set { this[(int)Columns.ISO] = value; }
		}

		public string Kultur {
			get { return (string)this[(int)Columns.Kultur]; }
			set { this[(int)Columns.Kultur] = value; }
		}

		public string ISO2 {
			get { return (string)this[(int)Columns.ISO2]; }
			set { this[(int)Columns.ISO2] = value; }
		}

		#endregion

		protected override void RegisterColumns() {
			RegisterColumn((int)Columns.ID, "kSprache");
			RegisterColumn((int)Columns.NameEng, "cNameEng");
			RegisterColumn((int)Columns.NameDeu, "cNameDeu");
			RegisterColumn((int)Columns.ISO, "cISO");
			RegisterColumn((int)Columns.Kultur, "cKultur");
			RegisterColumn((int)Columns.ISO2, "cISO2");
		}

		#region ITransformable<Sprache> Members

		public Sprache Convert() {
			Sprache result = new Sprache {
				WawiId = Id,
				Name = NameDeu,
				Iso = ISO,
				Iso2 = ISO2
			};

			// An empty Kultur skips the attempt. The CultureInfo constructor throws
			// CultureNotFoundException for an unknown culture name, so the call is wrapped and
			// such a row still converts, with Cultur left unset.
			if (Kultur.HasContent()) {
				ExceptionUtils.DoCatched(() => {
					result.Cultur = new CultureInfo(Kultur);
				});
			}

			return result;
		}

		#endregion
	}

	#endregion

} // namespace
