using System;

namespace Draderel.Common.Upload
{
    /// <summary>
    /// One upload run by the UploadManager: OnCreate prepares (or does) it, Write sends the next
    /// bytes while it returns true, Finish reads the answer and returns the task to run next (the
    /// same task to retry it, null when the chain is done). HandleExeption does the same after an
    /// error.
    /// </summary>
    public interface IUploadTask : IDisposable
    {
        void OnCreate();

        bool Write(int bytes);

        IUploadTask Finish();

        IUploadTask HandleExeption(Exception e);
    }
}
