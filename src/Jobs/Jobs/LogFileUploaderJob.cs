/*
 * Reads the most recently written file in the configured log folder whole as text, uploads it to
 * the support server through AlertManager, then logs its name.
 */
using System.IO;
using System.Linq;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Sends the current log file, the one last written in the log folder, to the support server.
    /// </summary>
    public class LogFileUploaderJob : BaseJob
    {
        public override void Run()
        {
            // Sorting newest first makes First pick the latest file; an empty folder makes First
            // throw, which BaseJob.Execute catches and logs.
            FileInfo logFile = new DirectoryInfo(Settings.GetInstance().LogDir).GetFiles().OrderByDescending((FileInfo file) => { return file.LastWriteTimeUtc; }).First();
            // FileShare.ReadWrite lets this open succeed while another handle still has the file
            // open for writing.
            using (FileStream stream = new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                AlertManager.Instance.UploadLogFile(logFile.Name, reader.ReadToEnd());
            }
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Uploaded the log file " + logFile.Name);
        }
    }
}
