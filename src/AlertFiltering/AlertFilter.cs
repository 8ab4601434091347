/*
 * Builds, once per process, the list of alert severities to pass from the AlertSeverities
 * application setting, and answers whether a given severity is on it. The list is read and logged
 * on first use of Instance, so later changes to the setting are not seen until the process
 * restarts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.Ph.Ome.AlertFiltering
{
    /// <summary>
    /// Passes the alerts whose severity is listed, comma separated, in the AlertSeverities application setting.
    /// </summary>
    public class AlertFilter
    {
        private static AlertFilter myInstance;
        private static readonly object myLock = new object();
        private readonly List<string> mySeverities;

        private AlertFilter()
        {
            // A missing setting becomes an empty list, so no severity passes; "Critical, Warning"
            // becomes ["Critical", "Warning"].
            mySeverities = (ConfigurationManager.AppSettings["AlertSeverities"] ?? string.Empty)
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select((string severity) => { return severity.Trim(); }).ToList();
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Alert severities passed: " + string.Join(", ", mySeverities));
        }

        public static AlertFilter Instance
        {
            get
            {
                lock (myLock)
                {
                    if (myInstance == null)
                    {
                        myInstance = new AlertFilter();
                    }
                    return myInstance;
                }
            }
        }

        public bool IsPassed(string severity)
        {
            // Matching ignores case, so "critical" passes for "Critical".
            return mySeverities.Contains(severity, StringComparer.OrdinalIgnoreCase);
        }
    }
}
