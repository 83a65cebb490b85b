using System;

namespace Draderel.Common.Database
{
    /// <summary>
    /// Opening the connection of a login failed.
    /// </summary>
    public class ConnectException : DatabaseException
    {
        public ConnectException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
