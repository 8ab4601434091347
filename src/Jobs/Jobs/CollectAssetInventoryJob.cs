/*
 * Fetches each stored asset's inventory from OME by service tag and stores it on the asset's
 * overview, creating the overview when none exists. Overviews and assets are read once at the
 * start, and each overview is saved as soon as it is filled.
 */
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Reads the inventory of each asset from the OME REST service into the asset's overview.
    /// </summary>
    public class CollectAssetInventoryJob : BaseJob
    {
        public override void Run()
        {
            PersistenceManager pm = PersistenceManager.GetInstance();
            List<AssetOverview> overviews = pm.Get<AssetOverview>();
            List<Asset> assets = pm.Get<Asset>();
            int collected = 0;
            foreach (Asset asset in assets)
            {
                Dictionary<string, object> inventory;
                try
                {
                    inventory = ReadOME<Dictionary<string, object>>("inventory/" + asset.ServiceTag);
                }
                catch (WebException ex)
                {
                    Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.WARN, string.Format("No inventory for {0}: {1}", asset.ServiceTag, ex.Message));
                    continue;
                }
                AssetOverview overview = overviews.Find((AssetOverview item) => { return item.ServiceTag == asset.ServiceTag; }) ?? new AssetOverview { ServiceTag = asset.ServiceTag };
                // A missing key, or a value that is not a string such as a number, leaves the
                // field null.
                overview.DeviceType = inventory.ContainsKey("DeviceType") ? inventory["DeviceType"] as string : null;
                overview.DeviceTypeDescription = inventory.ContainsKey("DeviceTypeDescription") ? inventory["DeviceTypeDescription"] as string : null;
                overview.Model = inventory.ContainsKey("Model") ? inventory["Model"] as string : null;
                // The whole reply is kept as JSON text, including the keys copied into the fields
                // above.
                overview.Inventory = new JavaScriptSerializer().Serialize(inventory);
                pm.Update<AssetOverview>(overview);
                collected++;
            }
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Collected the inventory of {0} of {1} asset(s).", collected, assets.Count));
        }
    }
}
