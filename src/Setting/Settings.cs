/*
 * Gives one shared instance through which the service reads and writes its settings as string
 * registry values, converting numbers and log levels with fall-back defaults. Every access opens
 * the key afresh under a single registry lock, and the two level setters raise a change event
 * after writing so that listeners can apply the new level.
 */
using System;
using Microsoft.Win32;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.Setting
{
    /// <summary>
    /// The service's settings, kept as string values under its registry key, where the installer writes them.
    /// Each read goes to the registry, so a value changed there is seen at once.
    /// </summary>
    public class Settings
    {
        private const string PHOMERegKey = @"SOFTWARE\Torritix\Torritix Integrated Support";
        private static Settings myInstance;
        /// <summary>
        /// This lock only guards creation of the instance; registry access takes the separate lock
        /// below, so the two never wait on each other.
        /// </summary>
        private static readonly object myLock = new object();
        // Mono's registry fails a read or write ("marked for deletion") when another thread closes the same key at
        // that moment, so the setup thread and the jobs take turns.
        private static readonly object myRegistryLock = new object();

        /// <summary>
        /// Raised by the LogFileLevel setter after the registry write, on the caller's thread, e.g.
        /// a WCF call; a handler that reads the property sees the new level.
        /// </summary>
        public event EventHandler LogFileLevelChanged;
        public event EventHandler WindowsEventLogLevelChanged;

        public static Settings GetInstance()
        {
            lock (myLock)
            {
                if (myInstance == null)
                {
                    myInstance = new Settings();
                }
                return myInstance;
            }
        }

        public string ID
        {
            get { return GetValue("ID"); }
            set { SetValue("ID", value); }
        }

        public string InstallDir
        {
            get { return GetValue("InstallDir"); }
        }

        public string IsFreshInstall
        {
            get { return GetValue("IsFreshInstall"); }
        }

        public string LastStartupTime
        {
            get { return GetValue("LastStartupTime"); }
            set { SetValue("LastStartupTime", value); }
        }

        public string LastStopTime
        {
            get { return GetValue("LastStopTime"); }
            set { SetValue("LastStopTime", value); }
        }

        public int OMEQueryRateMinutes
        {
            get { return GetNumber("OMEQueryRateMinutes", 5); }
        }

        public int CaseQueryRateMinutes
        {
            get { return GetNumber("CaseQueryRateMinutes", 60); }
        }

        public int MaxLogDays
        {
            get { return GetNumber("MaxLogDays", 30); }
        }

        public string LogDir
        {
            get { return GetValue("LogDir"); }
        }

        public int AssetInventoryRateDays
        {
            get { return GetNumber("AssetInventoryRateDays", 7); }
        }

        public string LastAssetInventory
        {
            get { return GetValue("LastAssetInventory"); }
            set { SetValue("LastAssetInventory", value); }
        }

        public string PhoneHomeURL
        {
            get { return GetValue("PhoneHomeURL"); }
        }

        /// <summary>
        /// The address of the OME REST service that the OME jobs read devices, alerts and inventory from.
        /// </summary>
        public string OMEServiceURL
        {
            get { return GetValue("OMEServiceURL"); }
        }

        public LogLevel LogFileLevel
        {
            // An absent or unrecognised level name reads as INFO; names match case-insensitively,
            // so "debug" gives DEBUG.
            get { return GetLevel("LogFileLevel", LogLevel.INFO); }
            set
            {
                // The level is stored by name, e.g. WARN, which GetLevel parses back.
                SetValue("LogFileLevel", value.ToString());
                LogFileLevelChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public LogLevel WindowsEventLogLevel
        {
            get { return GetLevel("WindowsEventLogLevel", LogLevel.WARN); }
            set
            {
                SetValue("WindowsEventLogLevel", value.ToString());
                WindowsEventLogLevelChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private string GetValue(string name)
        {
            lock (myRegistryLock)
            {
                // CreateSubKey opens the key, creating it if absent, so a read on a fresh machine
                // gives null values rather than failing on a missing key; the key is closed at the
                // end of each call.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PHOMERegKey))
                {
                    object value = key.GetValue(name);
                    // Registry values that are not strings are returned as their ToString text.
                    return value == null ? null : value.ToString();
                }
            }
        }

        private void SetValue(string name, string value)
        {
            lock (myRegistryLock)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PHOMERegKey))
                {
                    // A null value is written as an empty string, so afterwards the getter returns
                    // an empty string rather than null, and GetNumber falls back to its default.
                    key.SetValue(name, value ?? string.Empty);
                }
            }
        }

        private int GetNumber(string name, int defaultValue)
        {
            int value;
            // For example "15" gives 15, while an absent or non-numeric value such as "abc" gives
            // defaultValue.
            return int.TryParse(GetValue(name), out value) ? value : defaultValue;
        }

        private LogLevel GetLevel(string name, LogLevel defaultValue)
        {
            LogLevel value;
            return Enum.TryParse(GetValue(name), true, out value) ? value : defaultValue;
        }
    }
}
