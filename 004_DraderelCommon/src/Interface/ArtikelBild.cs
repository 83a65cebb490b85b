using System;

namespace Draderel.Interface
{
	/// <summary>
	/// An image of an article, by bytes (Image) or by Url.
	/// </summary>
	public class ArtikelBild : MappingObject
	{
		/// <summary>A white 1x1 PNG, the content of the placeholder image.</summary>
		private static readonly byte[] DummyImage = Convert.FromBase64String(
			"iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVQI12P4//8/AAX+Av7czFnnAAAAAElFTkSuQmCC");

		public string Url { get; set; }

		public byte[] Image { get; set; }

		/// <summary>Size in kilobytes.</summary>
		public long Size { get; set; }

		public string Hash { get; set; }

		public string Beschreibung { get; set; }

		public bool DefaultImage { get; set; }

		public bool AutoVisible { get; set; }

		public int Sort { get; set; }

		public ArtikelBildSource Source { get; set; }

		/// <summary>Null until it is known whether the image is on the marketplace already.</summary>
		public bool? AlreadyUploaded { get; set; }

		/// <summary>WawiId of the article the image belongs to.</summary>
		public long ArtikelWawiId { get; set; }

		public DateTime? LastChange { get; set; }

		public DateTime? LastCheck { get; set; }

		public DateTime TimeStamp { get; set; }

		/// <summary>
		/// The placeholder for an article without images. Its WawiId is -1, so it is never taken
		/// for a real image.
		/// </summary>
		public static ArtikelBild CreateDummyImage()
		{
			return new ArtikelBild
			{
				WawiId = -1,
				Image = DummyImage,
				Size = 1,
				DefaultImage = true,
				AutoVisible = true,
				Source = ArtikelBildSource.NotSet
			};
		}

		public override string ToString()
		{
			return $"Bild {WawiId} ({(Url ?? Hash)}, ShopId {ShopId})";
		}
	}
}
