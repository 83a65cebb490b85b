/*
 * Pairs each article ResultTask with its MediaUploadTask for one fixed UploadType. The constructor
 * sets both properties, and their private setters stop replacement from outside the class.
 */
using System;
using System.Collections.Generic;
using Draderel.Common.Upload;
using Draderel.Interface;

namespace Draderel.Marketplace
{
    public class UploadMap
    {
        public Dictionary<ResultTask<Interface.Artikel>, MediaUploadTask> Uploads { get; private set; }

        public UploadType Type { get; private set; }

        public UploadMap( UploadType type )
        {
            Type = type;
            Uploads = new Dictionary<ResultTask<Artikel>, MediaUploadTask>();
        }
    }
}
