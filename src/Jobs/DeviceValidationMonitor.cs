/*
 * Holds the assets that lack credentials, rebuilt from the database by each Initialize call and
 * empty before the first.
 */
using System.Collections.Generic;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.PHome.Jobs
{
    /// <summary>
    /// Validates the assets: an asset fails when its device model has no credentials to reach it with.
    /// </summary>
    public static class DeviceValidationMonitor
    {
        private static List<Asset> myFailedDevices = new List<Asset>();

        public static List<Asset> FailedDevices
        {
            get { return myFailedDevices; }
        }

        public static void Initialize()
        {
            // Replaces the list rather than clearing it, so a list taken from FailedDevices
            // earlier keeps its old contents; an asset fails when it has no model, its model has
            // no credentials, or the user name is null or empty.
            myFailedDevices = PersistenceManager.GetInstance().Get<Asset>().FindAll((Asset asset) =>
            {
                return asset.DeviceModel == null || asset.DeviceModel.Credentials == null || string.IsNullOrEmpty(asset.DeviceModel.Credentials.UserName);
            });
            Logger.GetInstance().LogEvent(typeof(DeviceValidationMonitor), LogLevel.INFO, string.Format("{0} device(s) failed validation.", myFailedDevices.Count));
        }
    }
}
