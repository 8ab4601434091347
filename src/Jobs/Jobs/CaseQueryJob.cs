/*
 * Merges the cases the support server lists for this client into the stored cases, matched on case
 * number; stored cases missing from the server's list are left as they are.
 */
using System.Collections.Generic;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.PHome.Jobs.Jobs
{
    /// <summary>
    /// Fetches the client's cases from the support server and saves them, by case number.
    /// </summary>
    public class CaseQueryJob : BaseJob
    {
        public override void Run()
        {
            PersistenceManager pm = PersistenceManager.GetInstance();
            List<SupportCase> savedCases = pm.Get<SupportCase>();
            List<SupportCase> cases = AlertManager.Instance.GetCases();
            foreach (SupportCase supportCase in cases)
            {
                SupportCase saved = savedCases.Find((SupportCase item) => { return item.CaseNumber == supportCase.CaseNumber; });
                // A case already stored under the same number gets that row's Id, so case 123
                // stored as Id 7 is saved with Id 7; a new number gets Id 0.
                supportCase.Id = saved == null ? 0 : saved.Id;
                pm.Update<SupportCase>(supportCase);
            }
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Saved {0} case(s).", cases.Count));
        }
    }
}
