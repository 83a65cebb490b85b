namespace Draderel.Common.Upload
{
    /// <summary>
    /// A file to upload to the storage server.
    /// </summary>
    public class MediaFile
    {
        public MediaFile(MediaFileType type, byte[] data, string hash = null, long wawiId = 0, long size = 0)
        {
            Type = type;
            Data = data;
            Hash = hash;
            WawiId = wawiId;
            Size = size;
        }

        public MediaFileType Type { get; private set; }

        public byte[] Data { get; private set; }

        /// <summary>Hash of the data, computed from it when not given.</summary>
        public string Hash { get; private set; }

        /// <summary>WawiId of the image, 0 for other files.</summary>
        public long WawiId { get; private set; }

        /// <summary>Size in kilobytes, 0 when not known.</summary>
        public long Size { get; private set; }
    }
}
