using System;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Turns the auto-update icon on when the support server has a newer version than this service.
    /// </summary>
    public class DSAUpdateJob : BaseJob
    {
        public override void Run()
        {
            Version latest = new Version(AlertManager.Instance.GetLatestVersion());
            Version current = this.GetType().Assembly.GetName().Version;
            ApplicationSettings.EnableAutoUpdateIcon = latest > current;
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Latest version {0}, this version {1}.", latest, current));
        }
    }
}
