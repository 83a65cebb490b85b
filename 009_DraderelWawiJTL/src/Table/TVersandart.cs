/*
 * Maps a tversandart row, a shipping method, onto typed properties and picks the shipping method
 * to use for an order. Flags are stored in two ways: Express and VerwiegePflicht as integers
 * through the int-bool helpers, and Aktiv as a string through the string-bool helpers. The
 * shipping lookup filters that Aktiv column on "Y".
 */
using System;
using Draderel.Common.Database;
using Draderel.Common.Settings;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tversandart in the old Wawi schema: a shipping method with its carrier and the address export template it uses.
	/// </summary>
	public sealed class TVersandart : WawiTable
	{
		public enum Columns
		{
			ID,
			Name,
			Express,
			VerwiegePflicht,
			TrackingIDEingabePflicht,
			Logistik,
			AdressExportVorlage,
			Aktiv
		}

		public TVersandart()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tversandart"; } }

		/// <summary>
		/// The ID is read-only here. An empty ID cell yields null instead of being converted.
		/// </summary>
		public int? ID { get { return this[(int)Columns.ID] == null ? (int?)null : GetInt32((int)Columns.ID); } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public bool Express { get { return DecodeIntBool((int)Columns.Express); } set { EncodeIntBool((int)Columns.Express, value); } }
		public bool VerwiegePflicht { get { return DecodeIntBool((int)Columns.VerwiegePflicht); } set { EncodeIntBool((int)Columns.VerwiegePflicht, value); } }
		/// <summary>
		/// TrackingIDEingabePflicht and Logistik are nullable, so an unset flag or carrier reads as
		/// null rather than as zero.
		/// </summary>
		public byte? TrackingIDEingabePflicht { get { return this[(int)Columns.TrackingIDEingabePflicht] == null ? (byte?)null : GetByte((int)Columns.TrackingIDEingabePflicht); } set { this[(int)Columns.TrackingIDEingabePflicht] = value; } }
		public int? Logistik { get { return this[(int)Columns.Logistik] == null ? (int?)null : GetInt32((int)Columns.Logistik); } set { this[(int)Columns.Logistik] = value; } }
		public bool Aktiv { get { return DecodeStringBool((int)Columns.Aktiv); } set { EncodeStringBool((int)Columns.Aktiv, value); } }
		public int AdressExportVorlage { get { return GetInt32((int)Columns.AdressExportVorlage); } set { this[(int)Columns.AdressExportVorlage] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kVersandArt");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Express, "nExpress");
			RegisterColumn((int)Columns.VerwiegePflicht, "nVerwiegePflicht");
			RegisterColumn((int)Columns.TrackingIDEingabePflicht, "nTrackingIDEingabePflicht");
			RegisterColumn((int)Columns.Logistik, "kLogistik");
			RegisterColumn((int)Columns.AdressExportVorlage, "kAdressdatenExportVorlage");
			RegisterColumn((int)Columns.Aktiv, "cAktiv");
		}

		/// <summary>
		/// The shipping method of an order: the shop's default when it exists, else the first
		/// active one; null when the Wawi has none.
		/// </summary>
		public static TVersandart GetDefaultShipping(DatabaseConnector wawi, Bestellung bestellung, ShopSettings settings)
		{
			// Example: a DefaultShipping of 3 looks up ID 3 first, while 0 or below, or null
			// settings, skip that lookup. A default that exists is returned even if it is
			// inactive. Otherwise the active method with the lowest ID is taken, and null is
			// returned only when no active row exists either.
			TVersandart result = null;
			if (settings != null && settings.DefaultShipping > 0)
			{
				result = wawi.Select<TVersandart>().Where(Columns.ID, settings.DefaultShipping).ExecuteFirst();
			}
			return result ?? wawi.Select<TVersandart>().Where(Columns.Aktiv, "Y").OrderBy(Columns.ID).ExecuteFirst();
		}
	}
}
