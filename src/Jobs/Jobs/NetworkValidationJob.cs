/*
 * Pings the support server and logs the outcome, at ERROR level when it doesn't answer, on top of
 * the warning ValidateNetwork already writes.
 */
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Checks that the support server answers.
    /// </summary>
    public class NetworkValidationJob : BaseJob
    {
        public override void Run()
        {
            bool isReachable = AlertManager.Instance.ValidateNetwork();
            Logger.GetInstance().LogEvent(this.GetType().Name, isReachable ? LogLevel.INFO : LogLevel.ERROR, "Support server reachable: " + isReachable);
        }
    }
}
