using System;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// A connector to the Unicorn database with its own pool size, disconnected on Dispose.
    /// </summary>
    public class UnicornConnector : DatabaseConnector, IDisposable
    {
        public UnicornConnector(int minPoolSize, int maxPoolSize)
        {
            Connect(new UnicornLogin { MinPoolSize = minPoolSize, MaxPoolSize = maxPoolSize });
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
