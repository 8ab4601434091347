using System.Collections.Generic;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Sends the support server each asset whose model has a schedule policy, to run its diagnostics on.
    /// </summary>
    public class TriggerScheduledDiagsJob : BaseJob
    {
        public override void Run()
        {
            List<Asset> assets = PersistenceManager.GetInstance().Get<Asset>().FindAll((Asset asset) =>
            {
                return asset.DeviceModel != null && !string.IsNullOrEmpty(asset.DeviceModel.SchedulePolicy);
            });
            AlertManager.Instance.TriggerScheduledDiagnostics(assets);
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Triggered the scheduled diagnostics of {0} device(s).", assets.Count));
        }
    }
}
