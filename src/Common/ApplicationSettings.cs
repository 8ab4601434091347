/*
 * Maps each setting property to the ApplicationSetting row whose name equals the property's name,
 * through PersistenceManager. Every get and set reads the stored rows afresh and searches them, so
 * nothing is cached here. Strings are stored as given, booleans as their ToString text, and
 * SecureString values as plain text handed to the row with IsEncrypted set to true.
 */
using System.Security;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.PHome.Common
{
    /// <summary>
    /// The application settings, each kept as a row of the local database; the secure ones are stored encrypted.
    /// </summary>
    public static class ApplicationSettings
    {
        public static string ProxyUserName
        {
            get { return GetValue(nameof(ProxyUserName)); }
            set { SetValue(nameof(ProxyUserName), value, false); }
        }

        public static SecureString ProxyPassword
        {
            // A missing row gives null, which CreateSecureString turns into an empty, read-only
            // SecureString.
            get { return PluginExtension.CreateSecureString(GetValue(nameof(ProxyPassword))); }
            set { SetValue(nameof(ProxyPassword), PluginExtension.ConvertSecureStringToString(value), true); }
        }

        public static string ProxyPortNumber
        {
            get { return GetValue(nameof(ProxyPortNumber)); }
            set { SetValue(nameof(ProxyPortNumber), value, false); }
        }

        public static string ProxyServerAddress
        {
            get { return GetValue(nameof(ProxyServerAddress)); }
            set { SetValue(nameof(ProxyServerAddress), value, false); }
        }

        public static bool UseProxySettings
        {
            // Only the exact text "True", which the setter writes for true, reads back as true; a
            // missing row or "False" reads as false.
            get { return GetValue(nameof(UseProxySettings)) == bool.TrueString; }
            set { SetValue(nameof(UseProxySettings), value.ToString(), false); }
        }

        public static bool UseProxyAuthentication
        {
            get { return GetValue(nameof(UseProxyAuthentication)) == bool.TrueString; }
            set { SetValue(nameof(UseProxyAuthentication), value.ToString(), false); }
        }

        public static SecureString ETorritixAPIKey
        {
            get { return PluginExtension.CreateSecureString(GetValue(nameof(ETorritixAPIKey))); }
            set { SetValue(nameof(ETorritixAPIKey), PluginExtension.ConvertSecureStringToString(value), true); }
        }

        public static string GetInventoryRateMinutes
        {
            get { return GetValue(nameof(GetInventoryRateMinutes)); }
            set { SetValue(nameof(GetInventoryRateMinutes), value, false); }
        }

        public static string CaseExpireDays
        {
            get { return GetValue(nameof(CaseExpireDays)); }
            set { SetValue(nameof(CaseExpireDays), value, false); }
        }

        public static bool ReportingOptIn
        {
            get { return GetValue(nameof(ReportingOptIn)) == bool.TrueString; }
            set { SetValue(nameof(ReportingOptIn), value.ToString(), false); }
        }

        public static bool EnableAutoUpdateIcon
        {
            get { return GetValue(nameof(EnableAutoUpdateIcon)) == bool.TrueString; }
            set { SetValue(nameof(EnableAutoUpdateIcon), value.ToString(), false); }
        }

        private static ApplicationSetting Find(string name)
        {
            // Name matching is case-sensitive, and List.Find returns the first row that matches,
            // or null when none does.
            return PersistenceManager.GetInstance().Get<ApplicationSetting>().Find((ApplicationSetting setting) => { return setting.Name == name; });
        }

        private static string GetValue(string name)
        {
            ApplicationSetting setting = Find(name);
            // Returns null rather than an empty string when no row has this name, so callers can
            // tell an unset setting apart.
            return setting == null ? null : setting.Value;
        }

        private static void SetValue(string name, string value, bool isEncrypted)
        {
            // Reuses the existing row when there is one, and otherwise starts a new row with only
            // the name set; the value and encryption flag are then written in either case.
            ApplicationSetting setting = Find(name) ?? new ApplicationSetting { Name = name };
            setting.Value = value;
            setting.IsEncrypted = isEncrypted;
            PersistenceManager.GetInstance().Update<ApplicationSetting>(setting);
        }
    }
}
