/*
 * Turns OME's device list into stored assets: devices whose model is not found are skipped, and
 * the rest update the asset with the same service tag or become new ones.
 */
using System;
using System.Collections.Generic;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Reads the device list of the OME REST service and saves each device whose model is known as an asset, by
    /// service tag.
    /// </summary>
    public class GetInventoryJob : BaseJob
    {
        public override void Run()
        {
            PersistenceManager pm = PersistenceManager.GetInstance();
            List<Asset> assets = pm.Get<Asset>();
            int saved = 0;
            // Each device must carry "Model", "ServiceTag" and "Name"; a missing key throws and
            // ends the run, which BaseJob logs.
            foreach (Dictionary<string, object> device in ReadOME<List<Dictionary<string, object>>>("devices"))
            {
                DeviceModel model = pm.FindDevicModelByName(Convert.ToString(device["Model"]));
                if (model == null)
                {
                    continue;
                }
                string serviceTag = Convert.ToString(device["ServiceTag"]);
                // Assets are read once before the loop, so name and model are overwritten on a
                // match, while an unmatched tag gets a fresh Asset.
                Asset asset = assets.Find((Asset item) => { return item.ServiceTag == serviceTag; }) ?? new Asset { ServiceTag = serviceTag };
                asset.Name = Convert.ToString(device["Name"]);
                asset.DeviceModel = model;
                pm.Update<Asset>(asset);
                saved++;
            }
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Saved {0} asset(s).", saved));
        }
    }
}
