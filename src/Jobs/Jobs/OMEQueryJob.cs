using System;
using System.Collections.Generic;
using Torritix.Services.Ph.Ome.AlertFiltering;
using Torritix.Services.Ph.Ome.DeviceFiltering;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Reads the alerts of the OME REST service and sends each new one that the filters pass to the support server,
    /// which opens a case for it; the case is saved, so that the alert is not sent again.
    /// </summary>
    public class OMEQueryJob : BaseJob
    {
        public override void Run()
        {
            PersistenceManager pm = PersistenceManager.GetInstance();
            List<SupportCase> cases = pm.Get<SupportCase>();
            int sent = 0;
            foreach (Dictionary<string, object> alert in ReadOME<List<Dictionary<string, object>>>("alerts"))
            {
                string alertId = Convert.ToString(alert["Id"]);
                if (!DeviceFilter.Instance.IsPassed(Convert.ToString(alert["Model"])) || !AlertFilter.Instance.IsPassed(Convert.ToString(alert["Severity"]))
                    || cases.Exists((SupportCase item) => { return item.AlertId == alertId; }))
                {
                    continue;
                }
                SupportCase supportCase = new SupportCase { CaseNumber = AlertManager.Instance.OpenCase(alert), AlertId = alertId, ServiceTag = Convert.ToString(alert["ServiceTag"]), CreatedDate = DateTime.UtcNow };
                pm.Update<SupportCase>(supportCase);
                cases.Add(supportCase);
                sent++;
            }
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Sent {0} new alert(s) to the support server.", sent));
        }
    }
}
