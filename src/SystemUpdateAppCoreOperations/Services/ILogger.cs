namespace SystemUpdateAppCore.Services
{
    /// <summary>
    /// Receives the progress messages of the update operations; the updater that calls them hands
    /// in its own log.
    /// </summary>
    public interface ILogger
    {
        void LogInfo(string message);
    }
}
