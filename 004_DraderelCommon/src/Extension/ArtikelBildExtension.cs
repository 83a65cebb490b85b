/*
 * Turns an ArtikelBild into a MediaFile. The file type is chosen by reading the image's leading
 * bytes, not from any stored format. The bytes, WawiId and Size pass through unchanged.
 */
using Draderel.Common.Upload;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Common.Extension
{
	public static class ArtikelBildExtension
	{
		public static MediaFile ToFile(this ArtikelBild artikelBild)
		{
			// JPG is the fallback. Any signature not matched below keeps it, including a 0x8950
			// start whose full eight bytes differ.
			MediaFileType artikelBildFileType = MediaFileType.JPG;

			if (artikelBild.Image == null)
			{
				artikelBildFileType = MediaFileType.unknown;
			}
			else
			{
				// Reads the first two bytes as one big-endian number: 0xFF then 0xD8 gives 0xFFD8,
				// which maps to JPG. At least two bytes are needed, and eight for the PNG branch,
				// or indexing throws.
				int bigEndian = artikelBild.Image[0] << 8 | artikelBild.Image[1];
				switch (bigEndian)
				{
					case 0xFFD8:
						artikelBildFileType = MediaFileType.JPG;
						break;

					case 0x4749:
						artikelBildFileType = MediaFileType.GIF;
						break;

					case 0x424D:
						artikelBildFileType = MediaFileType.BMP;
						break;

					case 0x4D4D:
					case 0x4949:
						artikelBildFileType = MediaFileType.TIFF;
						break;

					case 0x8950:
						int emi = artikelBild.Image[0] << 24 | artikelBild.Image[1] << 16 | artikelBild.Image[2] << 8 | artikelBild.Image[3];
						uint mi = (uint)artikelBild.Image[4] << 24 | (uint)artikelBild.Image[5] << 16 | (uint)artikelBild.Image[6] << 8 | (uint)artikelBild.Image[7];

						if (emi == unchecked((int)0x89504E47) && mi == 0x0D0A1A0A)
						{
							artikelBildFileType = MediaFileType.PNG;
						}
						break;
				}
			}


			// The hash is passed only when HasContent(true) accepts it, otherwise null.
			return new MediaFile(artikelBildFileType, artikelBild.Image, artikelBild.Hash.HasContent(true) ? artikelBild.Hash : null, artikelBild.WawiId, artikelBild.Size);
		}
	}
}
