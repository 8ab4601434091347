/*
 * Reads the names of all stored device models once, on first use of Instance, and answers whether
 * a model name is among them. Models added to the database later are not passed until the process
 * restarts.
 */
using System.Collections.Generic;
using System.Linq;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.Ph.Ome.DeviceFiltering
{
    /// <summary>
    /// Passes the devices whose model is a device model of the local database, as they were when first read.
    /// </summary>
    public class DeviceFilter
    {
        private static DeviceFilter myInstance;
        private static readonly object myLock = new object();
        private readonly List<string> myModelNames;

        private DeviceFilter()
        {
            // With no stored models the list is empty and no device passes.
            myModelNames = PersistenceManager.GetInstance().Get<DeviceModel>().Select((DeviceModel model) => { return model.Name; }).ToList();
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Device models passed: " + string.Join(", ", myModelNames));
        }

        public static DeviceFilter Instance
        {
            get
            {
                lock (myLock)
                {
                    if (myInstance == null)
                    {
                        myInstance = new DeviceFilter();
                    }
                    return myInstance;
                }
            }
        }

        public bool IsPassed(string modelName)
        {
            // Unlike AlertFilter, matching here is exact and case-sensitive, so "ModelA" does not
            // pass for "modela".
            return myModelNames.Contains(modelName);
        }
    }
}
