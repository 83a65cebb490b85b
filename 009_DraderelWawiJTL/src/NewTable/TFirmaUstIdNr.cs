/*
 * Maps rows of tFirmaUStIdNr, each of which ties a company key (kFirma) and a country ISO code to
 * a UstId text, onto typed properties indexed by the Columns enum.
 */
namespace Draderel.Wawi.JTL.NewTable {

	#region Klassendefinition

	public sealed class TFirmaUstIdNr : WawiTable {
		#region enum Columns

		public enum Columns {
			ID,
			Firma,
			LandISO,
			UstId,
			LieferschwelleErreicht
		}

		#endregion

		public TFirmaUstIdNr() : base(typeof(Columns)) { }

		#region tableModel

		public override string TableName {
			get { return "tFirmaUStIdNr"; }
		}

		public int Firma {
			get { return GetInt32((int)Columns.Firma); }
			set { this[(int)Columns.Firma] = value; }
		}

		public string LandISO {
			get { return (string)this[(int)Columns.LandISO]; }
			set { this[(int)Columns.LandISO] = value; }
		}

		public string UstId {
			get { return (string)this[(int)Columns.UstId]; }
			set { this[(int)Columns.UstId] = value; }
		}

		/// <summary>
		/// The value is kept as the raw byte from nLieferschwelleErreicht rather than decoded to
		/// bool, so callers compare against numeric values themselves.
		/// </summary>
		public byte LieferschwelleErreicht {
			get { return GetByte((int)Columns.LieferschwelleErreicht); }
			set { this[(int)Columns.LieferschwelleErreicht] = value; }
		}

		#endregion

		protected override void RegisterColumns() {
			// The ID slot is bound to kFirmaUStIdNr and has no typed property of its own.
			RegisterColumn((int)Columns.ID, "kFirmaUStIdNr");
			RegisterColumn((int)Columns.Firma, "kFirma");
			RegisterColumn((int)Columns.LandISO, "cLandISO");
			RegisterColumn((int)Columns.UstId, "cUStId");
			RegisterColumn((int)Columns.LieferschwelleErreicht, "nLieferschwelleErreicht");
		}

	}

	#endregion

} // namespace
