using System;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Collects and uploads the asset inventory, then records when that was done.
    /// </summary>
    public class UpdateAssetInventoryJob : BaseJob
    {
        public override void Run()
        {
            new CollectAssetInventoryJob().Run();
            new UploadAssetInventoryJob().Run();
            Settings.GetInstance().LastAssetInventory = DateTime.Now.ToString();
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Asset inventory updated.");
        }
    }
}
