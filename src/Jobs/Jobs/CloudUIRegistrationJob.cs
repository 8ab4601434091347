using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Registers this client for the cloud UI when it has a client ID.
    /// </summary>
    public class CloudUIRegistrationJob : BaseJob
    {
        public override void Run()
        {
            if (string.IsNullOrEmpty(Settings.GetInstance().ID))
            {
                Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "There is no Client ID.So stopping the Cloud UI Registration");
                return;
            }
            AlertManager.Instance.RegisterForCloudUI();
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Registered for the Cloud UI.");
        }
    }
}
