/*
 * Reads every stored asset and passes the whole list to AlertManager.UploadDevices in one call,
 * then logs an info event with the count; an empty table still makes the call and logs zero.
 */
using System.Collections.Generic;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs
{
    /// <summary>
    /// Sends the assets to the support server.
    /// </summary>
    public class DeviceUploadJob : BaseJob
    {
        public override void Run()
        {
            List<Asset> assets = PersistenceManager.GetInstance().Get<Asset>();
            AlertManager.Instance.UploadDevices(assets);
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Uploaded {0} device(s).", assets.Count));
        }
    }
}
