using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Validates the devices again and sends the failed ones to the support server, which mails them to the customer.
    /// </summary>
    public class EmailNotificationForFailedDevices : BaseJob
    {
        public override void Run()
        {
            DeviceValidationMonitor.Initialize();
            if (DeviceValidationMonitor.FailedDevices.Count > 0)
            {
                AlertManager.Instance.SendFailedDevices(DeviceValidationMonitor.FailedDevices);
                Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Sent {0} failed device(s).", DeviceValidationMonitor.FailedDevices.Count));
            }
        }
    }
}
