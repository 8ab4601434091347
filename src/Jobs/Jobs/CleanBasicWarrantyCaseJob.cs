/*
 * Removes stored basic warranty cases whose creation time is before a cutoff set by the
 * CaseExpireDays setting, comparing in UTC.
 */
using System;
using System.Collections.Generic;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Deletes the cases with basic warranty that are older than ApplicationSettings.CaseExpireDays days.
    /// </summary>
    public class CleanBasicWarrantyCaseJob : BaseJob
    {
        public override void Run()
        {
            PersistenceManager pm = PersistenceManager.GetInstance();
            // With CaseExpireDays "30" the cutoff is 30 days before now; an unset setting converts
            // to 0, making the cutoff now, and non-numeric text throws, which BaseJob logs.
            DateTime oldest = DateTime.UtcNow.AddDays(-Convert.ToInt32(ApplicationSettings.CaseExpireDays));
            List<SupportCase> expired = pm.Get<SupportCase>().FindAll((SupportCase item) => { return item.IsBasicWarranty && item.CreatedDate.ToUniversalTime() < oldest; });
            foreach (SupportCase supportCase in expired)
            {
                pm.Delete<SupportCase>(supportCase);
            }
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Deleted {0} basic warranty case(s).", expired.Count));
        }
    }
}
