/*
 * Declares the two operations a client calls to change the log-file and event-log thresholds
 * remotely.
 */
using System.ServiceModel;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.Ph.Ome.PhomePluginWCFService
{
    [ServiceContract]
    public interface IPhomePluginWCFService
    {
        [OperationContract]
        void SetLogFileLevel(LogLevel level);

        [OperationContract]
        void SetWindowsEventLogLevel(LogLevel level);
    }
}
