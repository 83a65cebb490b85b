using System;

namespace Draderel.Common.Database
{
    /// <summary>
    /// A statement failed; the message holds the SQL, the inner exception the provider's error.
    /// </summary>
    public class DatabaseException : Exception
    {
        public DatabaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
