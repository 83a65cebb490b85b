using Draderel.Common.Extension;
using Draderel.Common.Logging;
using Draderel.Interface;

namespace Draderel.Common.Upload
{
    /// <summary>
    /// Uploads the bytes of an article image; the image gets the URL of the upload.
    /// </summary>
    public class ArtikelBildUploadTask : MediaUploadTask
    {
        public ArtikelBildUploadTask(ArtikelBild artikelBild, string licenceKey)
            : base(artikelBild.ToFile(), licenceKey, url => artikelBild.Url = url,
                e => Log.Warning("Could not upload {0}: {1}", artikelBild, e.Message))
        {
        }
    }
}
