/*
 * Sets up log4net once, when the first GetInstance call builds the shared instance, and then
 * routes events to loggers named after their source. The constructor publishes the log directory,
 * loads the config file and then overrides the thresholds of the rolling-file and event-log
 * appenders from Settings; SetThreshold can apply a new level while the service runs.
 */
using System;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.PHome.Log
{
    /// <summary>
    /// Writes the service's events through log4net, configured from the application's config file: a rolling file in
    /// Settings.LogDir and the Windows event log, each with the threshold kept in Settings.
    /// </summary>
    public class Logger
    {
        private static Logger myInstance;
        private static readonly object myLock = new object();

        private Logger()
        {
            Settings mySettings = Settings.GetInstance();
            // Set before XmlConfigurator.Configure so that the appenders built from the config
            // file can use the LogDir property.
            GlobalContext.Properties["LogDir"] = mySettings.LogDir;
            XmlConfigurator.Configure();
            // Runs after Configure, because only then do the appenders exist; the levels from
            // Settings override any threshold the config file gives.
            SetThreshold(LogFileAppenderType, mySettings.LogFileLevel.ToString());
            SetThreshold(WindowsEventLogAppenderType, mySettings.WindowsEventLogLevel.ToString());
        }

        public static Logger GetInstance()
        {
            lock (myLock)
            {
                if (myInstance == null)
                {
                    myInstance = new Logger();
                }
                return myInstance;
            }
        }

        public Type LogFileAppenderType
        {
            get { return typeof(RollingFileAppender); }
        }

        public Type WindowsEventLogAppenderType
        {
            get { return typeof(EventLogAppender); }
        }

        public void LogEvent(Type source, LogLevel level, string message)
        {
            // The logger is named by the type's short name, without its namespace.
            LogEvent(source.Name, level, message, null);
        }

        public void LogEvent(string source, LogLevel level, string message)
        {
            LogEvent(source, level, message, null);
        }

        public void LogEvent(string source, LogLevel level, string message, Exception exception)
        {
            ILog log = LogManager.GetLogger(source);
            switch (level)
            {
                case LogLevel.DEBUG:
                    log.Debug(message, exception);
                    break;
                case LogLevel.INFO:
                    log.Info(message, exception);
                    break;
                case LogLevel.WARN:
                    log.Warn(message, exception);
                    break;
                default:
                    // Any level other than DEBUG, INFO and WARN is logged as an error.
                    log.Error(message, exception);
                    break;
            }
        }

        /// <summary>
        /// Sets the threshold of every configured appender of the given type to the named level.
        /// </summary>
        public void SetThreshold(Type appenderType, string level)
        {
            // The name must match a log4net level name, e.g. "WARN" from LogLevel.WARN.ToString().
            Level threshold = LogManager.GetRepository().LevelMap[level];
            foreach (IAppender appender in LogManager.GetRepository().GetAppenders())
            {
                // IsInstanceOfType also matches subclasses of the appender type.
                if (appenderType.IsInstanceOfType(appender))
                {
                    ((AppenderSkeleton)appender).Threshold = threshold;
                }
            }
        }
    }
}
