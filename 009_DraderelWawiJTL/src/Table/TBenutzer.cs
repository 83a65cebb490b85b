using System;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tbenutzer, a user of the Wawi. The program books its orders and payments under its
	/// own user, which it creates on first use.
	/// </summary>
	public sealed class TBenutzer : WawiTable
	{
		/// <summary>
		/// Login name of the program's own Wawi user.
		/// </summary>
		public const string UnicornBenutzer = "unicorn 2";

		public enum Columns
		{
			ID,
			Login,
			Name,
			Firma,
			Aktiv
		}

		public TBenutzer()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tbenutzer"; } }

		public string Login { get { return (string)this[(int)Columns.Login]; } set { this[(int)Columns.Login] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public int Firma { get { return GetInt32((int)Columns.Firma); } set { this[(int)Columns.Firma] = value; } }
		public byte Aktiv { get { return GetByte((int)Columns.Aktiv); } set { this[(int)Columns.Aktiv] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kBenutzer");
			RegisterColumn((int)Columns.Login, "cLogin");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Firma, "kFirma");
			RegisterColumn((int)Columns.Aktiv, "nAktiv");
		}

		/// <summary>
		/// The program's Wawi user, created (for company 0) when missing.
		/// </summary>
		public static TBenutzer GetOrCreateUnicornBenutzer(DatabaseConnector wawi)
		{
			return GetOrCreate(wawi, 0);
		}

		/// <summary>
		/// The program's Wawi user, created for the company of the shop's Wawi access when missing.
		/// </summary>
		public static TBenutzer GetOrCreateUnicornBenutzer(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop)
		{
			return GetOrCreate(wawi, unicorn.LoadSettings(shop).JtlAccess.Company);
		}

		private static TBenutzer GetOrCreate(DatabaseConnector wawi, int firma)
		{
			var tBenutzer = wawi.Select<TBenutzer>().Where(Columns.Login, UnicornBenutzer).ExecuteFirst();
			if (tBenutzer == null)
			{
				tBenutzer = new TBenutzer { Login = UnicornBenutzer, Name = UnicornBenutzer, Firma = firma, Aktiv = 1 };
				wawi.Insert(tBenutzer);
			}
			return tBenutzer;
		}
	}
}
