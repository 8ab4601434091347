using System.ServiceModel;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.Ph.Ome.PhomePluginWCFService
{
    /// <summary>
    /// The service's WCF endpoint: the console sets the levels of the service's logs through it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class PhomePluginWCFService : IPhomePluginWCFService
    {
        private static readonly PhomePluginWCFService myInstance = new PhomePluginWCFService();

        public static PhomePluginWCFService Instance
        {
            get { return myInstance; }
        }

        public void SetLogFileLevel(LogLevel level)
        {
            Settings.GetInstance().LogFileLevel = level;
        }

        public void SetWindowsEventLogLevel(LogLevel level)
        {
            Settings.GetInstance().WindowsEventLogLevel = level;
        }
    }
}
