using System;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Quartz;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.PHome.Jobs
{
    /// <summary>
    /// A scheduled job: each firing runs Run once, and a failure is logged, not thrown.
    /// </summary>
    public abstract class BaseJob : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Run();
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.ERROR, "Job failed: " + ex.Message, ex);
            }
            return Task.FromResult(0);
        }

        public abstract void Run();

        /// <summary>
        /// Reads a JSON document of the OME REST service.
        /// </summary>
        protected static T ReadOME<T>(string path)
        {
            using (WebClient client = new WebClient())
            {
                return new JavaScriptSerializer().Deserialize<T>(client.DownloadString(Settings.GetInstance().OMEServiceURL + path));
            }
        }
    }
}
