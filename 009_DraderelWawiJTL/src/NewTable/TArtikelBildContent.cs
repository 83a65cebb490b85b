using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// The image data of a row of tBild (column bBild), read apart from TBild so that listing
	/// images does not load their data.
	/// </summary>
	public sealed class TArtikelBildContent : WawiTable
	{
		public enum Columns
		{
			Id,
			Bild
		}

		public TArtikelBildContent()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tBild"; } }

		public byte[] Bild { get { return this[(int)Columns.Bild] as byte[]; } set { this[(int)Columns.Bild] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Id, "kBild");
			RegisterColumn((int)Columns.Bild, "bBild");
		}

		/// <summary>
		/// Loads the Wawi's data of an image into artikelBild.Image. Images that already have data
		/// or a URL, or whose platform row is gone, are left as they are. A progressive JPEG is
		/// written again as a baseline JPEG when the marketplace does not take progressive ones;
		/// removeTransparency puts transparent GIF, PNG and TIFF images on white as JPEG.
		/// </summary>
		public static void LoadImageData(DatabaseConnector wawi, UShop shop, ArtikelBild artikelBild, bool progressiveJpeg, bool removeTransparency)
		{
			if (artikelBild.Image?.Length > 0 || artikelBild.Url.HasContent())
			{
				return;
			}

			var plattform = wawi.Select<TArtikelbildPlattform>().Where(TArtikelbildPlattform.Columns.Id, artikelBild.WawiId).ExecuteFirst();
			if (plattform == null)
			{
				return;
			}

			var content = wawi.Select<TArtikelBildContent>().Where(Columns.Id, plattform.Bild).ExecuteFirst();
			byte[] data = content?.Bild;
			if (data == null || data.Length == 0)
			{
				return;
			}

			if (removeTransparency)
			{
				var image = ImageUtils.ByteArrayToImage(data);
				var flat = ImageUtils.RemoveTransparency(image);
				if (flat != null)
				{
					data = ImageUtils.ImageToByteArray(flat) ?? data;
				}
			}

			if (!progressiveJpeg && IsProgressiveJpeg(data))
			{
				// GDI+ writes baseline JPEGs only.
				data = ImageUtils.ImageToByteArray(ImageUtils.ByteArrayToImage(data)) ?? data;
			}

			artikelBild.Image = data;
			artikelBild.Size = data.Length;
		}

		/// <summary>
		/// A JPEG is progressive when its frame header is SOF2 (FF C2).
		/// </summary>
		private static bool IsProgressiveJpeg(byte[] data)
		{
			if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
			{
				return false;
			}

			var i = 2;
			while (i + 3 < data.Length && data[i] == 0xFF)
			{
				var marker = data[i + 1];
				if (marker == 0xC2)
				{
					return true;
				}
				if (marker == 0xC0 || marker == 0xC1 || marker == 0xDA)
				{
					return false;
				}
				i += 2 + (data[i + 2] << 8 | data[i + 3]);
			}
			return false;
		}

		/// <summary>
		/// Returns the images in the Wawi's order for the item: the default image first, then the
		/// Wawi's images by their number in tArtikelbildPlattform, then the others (URLs from
		/// attributes, ...) in the order they had.
		/// </summary>
		public static List<ArtikelBild> SortImages(DatabaseConnector wawi, UShop shop, ShopSettings settings, List<ArtikelBild> artikelBilder, Artikel artikel)
		{
			var numbers = new Dictionary<ArtikelBild, int>();
			foreach (var artikelBild in artikelBilder.Where(b => b.WawiId > 0 && b.Source != ArtikelBildSource.AttributeParser))
			{
				var plattform = wawi.Select<TArtikelbildPlattform>().Where(TArtikelbildPlattform.Columns.Id, artikelBild.WawiId).ExecuteFirst();
				if (plattform != null)
				{
					numbers[artikelBild] = plattform.Nr;
				}
			}

			return artikelBilder
				.OrderByDescending(b => b.DefaultImage)
				.ThenBy(b => numbers.ContainsKey(b) ? 0 : 1)
				.ThenBy(b => numbers.ContainsKey(b) ? numbers[b] : 0)
				.ToList();
		}
	}
}
