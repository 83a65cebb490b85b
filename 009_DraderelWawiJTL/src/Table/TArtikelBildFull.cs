/*
 * Maps a tArtikelBild row, including the picture bytes in bBild, onto typed properties so a
 * picture can be written together with its metadata. The Columns enum sits at the end of the class
 * but still fixes the slots. RegisterColumns binds each slot to its column, and the properties
 * cast or convert the slot values.
 */
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tArtikelBild with the picture data itself, as catalogue data inserts new pictures.
	/// </summary>
	public sealed class TArtikelBildFull : WawiTable
	{
		public TArtikelBildFull()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tArtikelBild"; } }

		public int Artikel { get { return GetInt32((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
		public string Path { get { return (string)this[(int)Columns.Path]; } set { this[(int)Columns.Path] = value; } }
		/// <summary>
		/// The picture bytes come from a plain cast of the slot, so a null slot reads as null.
		/// </summary>
		public byte[] Pict { get { return (byte[])this[(int)Columns.Pict]; } set { this[(int)Columns.Pict] = value; } }
		/// <summary>
		/// Size is an int from nSize and is set separately from Pict.
		/// </summary>
		public int Size { get { return GetInt32((int)Columns.Size); } set { this[(int)Columns.Size] = value; } }
		public string DelInet { get { return (string)this[(int)Columns.DelInet]; } set { this[(int)Columns.DelInet] = value; } }
		public string Inet { get { return (string)this[(int)Columns.Inet]; } set { this[(int)Columns.Inet] = value; } }
		/// <summary>
		/// Nr is a byte, so it holds values from 0 to 255.
		/// </summary>
		public byte Nr { get { return GetByte((int)Columns.Nr); } set { this[(int)Columns.Nr] = value; } }
		public string InetPict { get { return (string)this[(int)Columns.InetPict]; } set { this[(int)Columns.InetPict] = value; } }
		public string Mod { get { return (string)this[(int)Columns.Mod]; } set { this[(int)Columns.Mod] = value; } }
		/// <summary>
		/// The key kMainArtikelBild is read as an int.
		/// </summary>
		public int MainArtikelBild { get { return GetInt32((int)Columns.MainArtikelBild); } set { this[(int)Columns.MainArtikelBild] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kArtikelBild");
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Path, "cPath");
			RegisterColumn((int)Columns.Pict, "bBild");
			RegisterColumn((int)Columns.Size, "nSize");
			RegisterColumn((int)Columns.DelInet, "cDelInet");
			RegisterColumn((int)Columns.Inet, "cInet");
			RegisterColumn((int)Columns.Nr, "nNr");
			RegisterColumn((int)Columns.InetPict, "cInetPict");
			RegisterColumn((int)Columns.Mod, "dMod");
			RegisterColumn((int)Columns.MainArtikelBild, "kMainArtikelBild");
		}

		public enum Columns
		{
			ID,
			Artikel,
			Path,
			Pict,
			Size,
			DelInet,
			Inet,
			Nr,
			InetPict,
			Mod,
			MainArtikelBild
		}
	}
}
