using System;
using System.IO;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Deletes the files of the log folder that were last written more than the given number of days ago.
    /// </summary>
    public class CleanLogsJob : BaseJob
    {
        private readonly string myLogDir;
        private readonly int myMaxLogDays;

        public CleanLogsJob(string logDir, int maxLogDays)
        {
            myLogDir = logDir;
            myMaxLogDays = maxLogDays;
        }

        public override void Run()
        {
            DateTime oldest = DateTime.UtcNow.AddDays(-myMaxLogDays);
            int deleted = 0;
            foreach (FileInfo file in new DirectoryInfo(myLogDir).GetFiles())
            {
                if (file.LastWriteTimeUtc < oldest)
                {
                    file.Delete();
                    deleted++;
                }
            }
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Deleted {0} log file(s) older than {1} days.", deleted, myMaxLogDays));
        }
    }
}
