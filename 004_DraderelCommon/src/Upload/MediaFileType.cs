namespace Draderel.Common.Upload
{
    /// <summary>
    /// The kind of a media file; its lower-case name is the folder and file extension on the
    /// storage server (e.g. files/txt/...).
    /// </summary>
    public enum MediaFileType
    {
        unknown,
        JPG,
        GIF,
        BMP,
        TIFF,
        PNG,
        TXT,
        HTML
    }
}
