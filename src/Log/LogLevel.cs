namespace Torritix.Services.PHome.Log
{
    /// <summary>
    /// The levels of the service's log; each name is also the name of a log4net level.
    /// </summary>
    public enum LogLevel
    {
        DEBUG,
        INFO,
        WARN,
        ERROR
    }
}
