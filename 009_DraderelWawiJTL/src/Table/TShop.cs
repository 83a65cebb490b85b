/*
 * Maps rows of the tShop table: a shop's name, web server and login data, byte flags, and linked
 * company and category. It also converts a row to the WawiShop exchange type. Properties read and
 * write row slots by Columns ordinal, and RegisterColumns binds each ordinal to its column, with
 * ID on kShop. GetStandard finds a shop by probing IDs in ascending order.
 */
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TShop : WawiTable, ITransformable<WawiShop>
	{
		public TShop() : base(typeof(Columns))
		{
		}

		public override string TableName => "tShop";

		public string APIKey
		{
			get => (string)this[(int)Columns.APIKey];
			set => this[(int)Columns.APIKey] = value;
		}

		public string Name
		{
			get => (string)this[(int)Columns.Name];
			set => this[(int)Columns.Name] = value;
		}

		public string ServerWeb
		{
			get => (string)this[(int)Columns.ServerWeb];
			set => this[(int)Columns.ServerWeb] = value;
		}

		public string BenutzerWeb
		{
			get => (string)this[(int)Columns.BenutzerWeb];
			set => this[(int)Columns.BenutzerWeb] = value;
		}

		public string PasswortWeb
		{
			get => (string)this[(int)Columns.PasswortWeb];
			set => this[(int)Columns.PasswortWeb] = value;
		}

		/// <summary>
		/// The n-prefixed flag columns of this table are read as single bytes through GetByte.
		/// </summary>
		public byte HttpPut
		{
			get => GetByte((int)Columns.HttpPut);
			set => this[(int)Columns.HttpPut] = value;
		}

		public byte ShopAuftragsNr
		{
			get => GetByte((int)Columns.ShopAuftragsNr);
			set => this[(int)Columns.ShopAuftragsNr] = value;
		}

		public byte Gesperrt
		{
			get => GetByte((int)Columns.Gesperrt);
			set => this[(int)Columns.Gesperrt] = value;
		}

		public int Firma
		{
			get => GetInt32((int)Columns.Firma);
			set => this[(int)Columns.Firma] = value;
		}

		public byte Angebot
		{
			get => GetByte((int)Columns.Angebot);
			set => this[(int)Columns.Angebot] = value;
		}

		public int Kategorie
		{
			get => GetInt32((int)Columns.Kategorie);
			set => this[(int)Columns.Kategorie] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kShop");
			RegisterColumn((int)Columns.APIKey, "cAPIKey");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.ServerWeb, "cServerWeb");
			RegisterColumn((int)Columns.BenutzerWeb, "cBenutzerWeb");
			RegisterColumn((int)Columns.PasswortWeb, "cPasswortWeb");
			RegisterColumn((int)Columns.HttpPut, "nHttpPut");
			RegisterColumn((int)Columns.ShopAuftragsNr, "nShopAuftragsNr");
			RegisterColumn((int)Columns.Gesperrt, "nGesperrt");
			RegisterColumn((int)Columns.Firma, "kFirma");
			RegisterColumn((int)Columns.Angebot, "nAngebot");
			RegisterColumn((int)Columns.Kategorie, "kKategorie");
		}

		public enum Columns
		{
			ID,
			APIKey,
			Name,
			ServerWeb,
			BenutzerWeb,
			PasswortWeb,
			HttpPut,
			ShopAuftragsNr,
			Gesperrt,
			Firma,
			Angebot,
			Kategorie
		}
		/// <summary>
		/// Only the ID and the name reach the WawiShop. Server data, flags and links stay in this
		/// row.
		/// </summary>
		public WawiShop Convert()
		{
			var shop = new WawiShop
			{
				WawiId = Id,
				Name = this.Name
			};
			return shop;
		}
		/// <summary>
		/// Queries IDs 1 through 199 one at a time and returns the Id of the first shop found. With
		/// shops 3 and 5 present, it returns 3 after three queries. If none of these IDs exists, it
		/// runs 199 queries and returns 0.
		/// </summary>
		public static long GetStandard(DatabaseConnector wawi)
		{
			for (var c = 1; c < 200; c++)
			{
				var shop = wawi.Select<TShop>().Where(Columns.ID, c).ExecuteFirst();
				if (shop != null)
					return shop.Id;
			}

			return 0;
		}
	}
}
