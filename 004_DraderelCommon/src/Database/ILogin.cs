namespace Draderel.Common.Database
{
    /// <summary>
    /// Where and as whom a DatabaseConnector connects. ConnectionIdentifier tells connections
    /// apart.
    /// </summary>
    public interface ILogin
    {
        string User { get; }

        string Password { get; }

        string Instance { get; }

        string Database { get; }

        bool Pooling { get; }

        int MinPoolSize { get; }

        int MaxPoolSize { get; }

        int ConnectionTimeout { get; }

        int CommandTimeout { get; }

        string ConnectionIdentifier { get; }
    }
}
