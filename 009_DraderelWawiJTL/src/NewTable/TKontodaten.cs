/*
 * Maps a row of tkontodaten, the bank and card data stored for one customer. The row is keyed by
 * kKontoDaten and linked to the customer by kKunde. Every field except the customer key is a plain
 * string, including the card expiry, the check value and the account numbers, so this class does
 * no parsing, formatting or validation. Values pass unchanged between the base row and callers.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tkontodaten, bank or card data of a customer.
	/// </summary>
	public sealed class TKontodaten : WawiTable
	{
		public enum Columns
		{
			/// <summary>
			/// ID is bound to kKontoDaten and has no typed property, and HasId is not overridden.
			/// </summary>
			ID,
			Kunde,
			BankName,
			/// <summary>
			/// BLZ and KontoNr are separate columns from IBAN and BIC, and this class never derives
			/// one pair from the other.
			/// </summary>
			BLZ,
			KontoNr,
			Inhaber,
			KartenNr,
			Gueltigkeit,
			CVV,
			KartenTyp,
			IBAN,
			BIC
		}

		public TKontodaten()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tkontodaten"; } }

		/// <summary>
		/// Kunde is the only non-text field and is read as long through GetInt64.
		/// </summary>
		public long Kunde { get { return GetInt64((int)Columns.Kunde); } set { this[(int)Columns.Kunde] = value; } }
		public string BankName { get { return (string)this[(int)Columns.BankName]; } set { this[(int)Columns.BankName] = value; } }
		public string BLZ { get { return (string)this[(int)Columns.BLZ]; } set { this[(int)Columns.BLZ] = value; } }
		public string KontoNr { get { return (string)this[(int)Columns.KontoNr]; } set { this[(int)Columns.KontoNr] = value; } }
		public string Inhaber { get { return (string)this[(int)Columns.Inhaber]; } set { this[(int)Columns.Inhaber] = value; } }
		public string KartenNr { get { return (string)this[(int)Columns.KartenNr]; } set { this[(int)Columns.KartenNr] = value; } }
		public string Gueltigkeit { get { return (string)this[(int)Columns.Gueltigkeit]; } set { this[(int)Columns.Gueltigkeit] = value; } }
		public string CVV { get { return (string)this[(int)Columns.CVV]; } set { this[(int)Columns.CVV] = value; } }
		public string KartenTyp { get { return (string)this[(int)Columns.KartenTyp]; } set { this[(int)Columns.KartenTyp] = value; } }
		public string IBAN { get { return (string)this[(int)Columns.IBAN]; } set { this[(int)Columns.IBAN] = value; } }
		public string BIC { get { return (string)this[(int)Columns.BIC]; } set { this[(int)Columns.BIC] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kKontoDaten");
			RegisterColumn((int)Columns.Kunde, "kKunde");
			RegisterColumn((int)Columns.BankName, "cBankName");
			RegisterColumn((int)Columns.BLZ, "cBLZ");
			RegisterColumn((int)Columns.KontoNr, "cKontoNr");
			RegisterColumn((int)Columns.Inhaber, "cInhaber");
			RegisterColumn((int)Columns.KartenNr, "cKartenNr");
			RegisterColumn((int)Columns.Gueltigkeit, "cGueltigkeit");
			RegisterColumn((int)Columns.CVV, "cCVV");
			RegisterColumn((int)Columns.KartenTyp, "cKartenTyp");
			RegisterColumn((int)Columns.IBAN, "cIBAN");
			RegisterColumn((int)Columns.BIC, "cBIC");
		}
	}
}
