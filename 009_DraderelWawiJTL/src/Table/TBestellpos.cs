/*
 * Maps a tbestellpos row of the old schema, one position of an order, onto typed properties.
 * Prices, tax, discount and purchase price come through GetSingle as floats, and the quantity
 * comes through GetDecimal. The keys are longs or ints, as each getter sets. Every property
 * indexes its slot by a cast Columns member, and RegisterColumns binds those same members to the
 * column names.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tbestellpos in the old Wawi schema, one position of an order; the money columns are floats.
	/// </summary>
	public sealed class TBestellpos : WawiTable
	{
		public enum Columns
		{
			ID,
			/// <summary>
			/// The item and order keys sit in the foreign-key style columns tArtikel_kArtikel and
			/// tBestellung_kBestellung.
			/// </summary>
			Artikel_kArtikel,
			Bestellung_kBestellung,
			VKPreis,
			MwSt,
			Anzahl,
			/// <summary>
			/// String is the member name for the cString column; it names a column slot, not a
			/// type.
			/// </summary>
			String,
			Rabatt,
			VKNetto,
			ArtNr,
			Type,
			Hinweis,
			HatUpload,
			Unique,
			Konfigitem,
			Dropshipping,
			EKNetto,
			OrderItemId,
			ItemID,
			TransactionID,
			AmazonBestellungPos,
			Sort
		}

		public TBestellpos()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tbestellpos"; } }

		/// <summary>
		/// Both order and item keys are longs read through GetInt64.
		/// </summary>
		public long Artikel_kArtikel { get { return GetInt64((int)Columns.Artikel_kArtikel); } set { this[(int)Columns.Artikel_kArtikel] = value; } }
		public long Bestellung_kBestellung { get { return GetInt64((int)Columns.Bestellung_kBestellung); } set { this[(int)Columns.Bestellung_kBestellung] = value; } }
		/// <summary>
		/// VKPreis, MwSt, Rabatt, VKNetto and EKNetto are floats, so a value such as 19.99 is held
		/// as a binary approximation, not as an exact decimal.
		/// </summary>
		public float VKPreis { get { return GetSingle((int)Columns.VKPreis); } set { this[(int)Columns.VKPreis] = value; } }
		public float MwSt { get { return GetSingle((int)Columns.MwSt); } set { this[(int)Columns.MwSt] = value; } }
		/// <summary>
		/// The quantity is decimal even though its column name nAnzahl carries the number prefix.
		/// </summary>
		public decimal Anzahl { get { return GetDecimal((int)Columns.Anzahl); } set { this[(int)Columns.Anzahl] = value; } }
		public string String { get { return (string)this[(int)Columns.String]; } set { this[(int)Columns.String] = value; } }
		public float Rabatt { get { return GetSingle((int)Columns.Rabatt); } set { this[(int)Columns.Rabatt] = value; } }
		public float VKNetto { get { return GetSingle((int)Columns.VKNetto); } set { this[(int)Columns.VKNetto] = value; } }
		public string ArtNr { get { return (string)this[(int)Columns.ArtNr]; } set { this[(int)Columns.ArtNr] = value; } }
		/// <summary>
		/// Type is an int from nType, and its values are not interpreted in this class.
		/// </summary>
		public int Type { get { return GetInt32((int)Columns.Type); } set { this[(int)Columns.Type] = value; } }
		public string Hinweis { get { return (string)this[(int)Columns.Hinweis]; } set { this[(int)Columns.Hinweis] = value; } }
		public byte HatUpload { get { return GetByte((int)Columns.HatUpload); } set { this[(int)Columns.HatUpload] = value; } }
		/// <summary>
		/// Unique is text from cUnique.
		/// </summary>
		public string Unique { get { return (string)this[(int)Columns.Unique]; } set { this[(int)Columns.Unique] = value; } }
		/// <summary>
		/// The configuration item key kKonfigitem is read as a long.
		/// </summary>
		public long Konfigitem { get { return GetInt64((int)Columns.Konfigitem); } set { this[(int)Columns.Konfigitem] = value; } }
		/// <summary>
		/// HatUpload and Dropshipping are byte flags, returned as stored without conversion to
		/// bool.
		/// </summary>
		public byte Dropshipping { get { return GetByte((int)Columns.Dropshipping); } set { this[(int)Columns.Dropshipping] = value; } }
		public float EKNetto { get { return GetSingle((int)Columns.EKNetto); } set { this[(int)Columns.EKNetto] = value; } }
		/// <summary>
		/// OrderItemId, ItemID and TransactionID are text identifiers, kept exactly as given.
		/// </summary>
		public string OrderItemId { get { return (string)this[(int)Columns.OrderItemId]; } set { this[(int)Columns.OrderItemId] = value; } }
		public string ItemID { get { return (string)this[(int)Columns.ItemID]; } set { this[(int)Columns.ItemID] = value; } }
		public string TransactionID { get { return (string)this[(int)Columns.TransactionID]; } set { this[(int)Columns.TransactionID] = value; } }
		/// <summary>
		/// AmazonBestellungPos is an int key, and Sort is an int sort value.
		/// </summary>
		public int AmazonBestellungPos { get { return GetInt32((int)Columns.AmazonBestellungPos); } set { this[(int)Columns.AmazonBestellungPos] = value; } }
		public int Sort { get { return GetInt32((int)Columns.Sort); } set { this[(int)Columns.Sort] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kBestellPos");
			RegisterColumn((int)Columns.Artikel_kArtikel, "tArtikel_kArtikel");
			RegisterColumn((int)Columns.Bestellung_kBestellung, "tBestellung_kBestellung");
			RegisterColumn((int)Columns.VKPreis, "fVKPreis");
			RegisterColumn((int)Columns.MwSt, "fMwSt");
			RegisterColumn((int)Columns.Anzahl, "nAnzahl");
			RegisterColumn((int)Columns.String, "cString");
			RegisterColumn((int)Columns.Rabatt, "fRabatt");
			RegisterColumn((int)Columns.VKNetto, "fVKNetto");
			RegisterColumn((int)Columns.ArtNr, "cArtNr");
			RegisterColumn((int)Columns.Type, "nType");
			RegisterColumn((int)Columns.Hinweis, "cHinweis");
			RegisterColumn((int)Columns.HatUpload, "nHatUpload");
			RegisterColumn((int)Columns.Unique, "cUnique");
			RegisterColumn((int)Columns.Konfigitem, "kKonfigitem");
			RegisterColumn((int)Columns.Dropshipping, "nDropshipping");
			RegisterColumn((int)Columns.EKNetto, "fEKNetto");
			RegisterColumn((int)Columns.OrderItemId, "cOrderItemId");
			RegisterColumn((int)Columns.ItemID, "cItemID");
			RegisterColumn((int)Columns.TransactionID, "cTransactionID");
			RegisterColumn((int)Columns.AmazonBestellungPos, "kAmazonBestellungPos");
			RegisterColumn((int)Columns.Sort, "nSort");
		}
	}
}
