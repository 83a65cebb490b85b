/*
 * Maps rows of tkategoriepict: a category reference, path and type text, a binary column, an int
 * size and three more text columns. The class has no methods of its own. Each property reads or
 * writes a slot of the base indexer at its Columns index, and RegisterColumns binds those indexes
 * to the column names.
 */
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TKategoriepict : WawiTable
	{
		//tkategoriepict,			kKategoriePict,			Default
		//tkategoriepict,			tKategorie_kKategorie,  Default
		//tkategoriepict,			cPath,					Default
		//tkategoriepict,			cType,					Default
		//tkategoriepict,			pict,					Default
		//tkategoriepict,			size,					Default
		//tkategoriepict,			DelInet,				Default
		//tkategoriepict,			Inet,					Default
		//tkategoriepict,			dMod					Default

		public TKategoriepict() : base(typeof(Columns))
		{
		}

		/// <summary>
		/// Member names differ from the column names they are registered with: Ict is bound to
		/// pict, Ize to size, ElInet to DelInet, Net to Inet and Mod to dMod.
		/// </summary>
		public enum Columns
		{
			ID,
			Kategorie_kKategorie,
			Path,
			Type,
			Ict,
			Ize,
			ElInet,
			Net,
			Mod
		}

		public override string TableName => "tkategoriepict";

		public long Kategorie_kKategorie
		{
			get => GetInt64((int)Columns.Kategorie_kKategorie);
			set => this[(int)Columns.Kategorie_kKategorie] = value;
		}

		public string Path
		{
			get => (string)this[(int)Columns.Path];
			set => this[(int)Columns.Path] = value;
		}

		public string Type
		{
			get => (string)this[(int)Columns.Type];
			set => this[(int)Columns.Type] = value;
		}

		public byte[] Ict
		{
			get => (byte[])this[(int)Columns.Ict];
			set => this[(int)Columns.Ict] = value;
		}

		public int Ize
		{
			get => GetInt32((int)Columns.Ize);
			set => this[(int)Columns.Ize] = value;
		}

		public string ElInet
		{
			get => (string)this[(int)Columns.ElInet];
			set => this[(int)Columns.ElInet] = value;
		}

		public string Net
		{
			get => (string)this[(int)Columns.Net];
			set => this[(int)Columns.Net] = value;
		}

		/// <summary>
		/// The getter casts the indexer value straight to string; it does not convert a date.
		/// </summary>
		public string Mod
		{
			get => (string)this[(int)Columns.Mod];
			set => this[(int)Columns.Mod] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kKategoriePict");
			RegisterColumn((int)Columns.Kategorie_kKategorie, "tKategorie_kKategorie");
			RegisterColumn((int)Columns.Path, "cPath");
			RegisterColumn((int)Columns.Type, "cType");
			RegisterColumn((int)Columns.Ict, "pict");
			RegisterColumn((int)Columns.Ize, "size");
			RegisterColumn((int)Columns.ElInet, "DelInet");
			RegisterColumn((int)Columns.Net, "Inet");
			RegisterColumn((int)Columns.Mod, "dMod");
		}
	}
}
