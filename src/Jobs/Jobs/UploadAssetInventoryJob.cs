/*
 * Reads every stored asset overview and sends them all in one request; an empty list is still
 * sent. A failed request ends the run, which BaseJob logs.
 */
using System.Collections.Generic;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Sends the asset overviews to the support server.
    /// </summary>
    public class UploadAssetInventoryJob : BaseJob
    {
        public override void Run()
        {
            List<AssetOverview> overviews = PersistenceManager.GetInstance().Get<AssetOverview>();
            AlertManager.Instance.UploadAssetInventory(overviews);
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Uploaded the inventory of {0} asset(s).", overviews.Count));
        }
    }
}
