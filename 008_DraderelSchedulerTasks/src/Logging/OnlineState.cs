namespace Draderel.Scheduler.Logging
{
    /// <summary>
    /// How the service reaches the servers it needs (Gateway.CheckCommunication).
    /// </summary>
    public enum OnlineState
    {
        Online,
        Offline,
        Firewalled
    }
}
