/*
 * Copies device credentials and proxy settings from values under one HKLM registry key into the
 * persistence store and application settings. MoveCredsFromReg looks up five device models by the
 * names of the CredentialTypes members and fills each one's credential from a username/password
 * pair of registry values. Each read goes through GetRegValue, which opens the key again every
 * time. The credentials of a model are saved only when its registry username is non-empty, but the
 * proxy settings are always overwritten, with null where a value is missing.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Common;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService
{
    //UI no longer stores creds in registry and instead are stored and encrypted in the database. 
    //We need to support upgrades from previous version, where creds are persisted in registry, rather than to database
    //Here we move the credentials over, if they exist in the registry
    public class MoveRegistryKeys
    {
        /// <summary>
        /// Only the member names are used here, through ToString, as the device model names to look
        /// up; for example, CredentialTypes.VM gives "VM", so the ESX values are stored on the
        /// model named "VM".
        /// </summary>
        public enum CredentialTypes
        {
            Windows = 0,
            Linux,
            VM,
            PowerConnect,
            IDrac7
        }
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; every value name below is read from this single key.
        /// </summary>
        private const String PHOMERegKey = @"SOFTWARE\Torritix\Torritix Integrated Support";
        private const String UsernameStr = "User";
        private const String PasswordStr = "PW";
        /// <summary>
        /// The PowerConnect device uses a third value, the enable password, which is stored as a
        /// device property rather than on the credential.
        /// </summary>
        private const String PowerConnectEthernet_UserNameStr = "PC_Ethernet_User";
        private const String PowerConnectEthernet_PasswordStr = "PC_Ethernet_PW";
        private const String PowerConnectEthernet_EnablePasswordStr = "PC_Ethernet_EnablePW";
        private const String IDrac7_UserNameStr = "IDRAC_User";
        private const String IDrac7_PasswordStr = "IDRAC_PW";
        private const String LinuxUsernameStr = "LinuxUser";
        private const String LinuxPasswordStr = "LinuxPW";
        private const String ESXUsernameStr = "ESXUser";
        private const String ESXPasswordStr = "ESXPW";
        private const String ProxyUserNamekey = "ProxyUserName";
        private const String ProxyServerAddresskey = "ProxyServerAddress";
        private const String ProxySettingsUsedkey = "ProxySettingsUsed";
        private const String ProxyUserAuthFlagkey = "ProxyUserAuthFlag";
        private const String ProxyPortNumberkey = "ProxyPortNumber";
        private const String ProxyPasswordkey = "ProxyPassword";

        public static void MoveCredsFromReg()
        {
            // Each model lookup below must find a model, since its Credentials property is read
            // with no null check.
            PersistenceManager pm = PersistenceManager.GetInstance();
            //windows creds
            DeviceModel windowsModel = pm.FindDevicModelByName(CredentialTypes.Windows.ToString());
            // An empty Credential is created so that the assignments below have a target; it is
            // saved only if a username is found.
            if (windowsModel.Credentials == null)
                windowsModel.Credentials = new Credential();

            string windowsUserName = GetRegValue(UsernameStr);

            // A missing value (null) or an empty string skips this model, leaving whatever is
            // already stored unchanged.
            if (!string.IsNullOrEmpty(windowsUserName))
            {
                windowsModel.Credentials.UserName = windowsUserName;
                windowsModel.Credentials.Password = GetRegValue(PasswordStr);
                // The credential is saved before the model that refers to it; the same order is
                // kept for every device type.
                pm.Update<Credential>(windowsModel.Credentials);
                pm.Update<DeviceModel>(windowsModel);
            }
            //linux creds
            DeviceModel linuxModel = pm.FindDevicModelByName(CredentialTypes.Linux.ToString());
            if (linuxModel.Credentials == null)
                linuxModel.Credentials = new Credential();

            string linuxUserName = GetRegValue(LinuxUsernameStr);
            if (!string.IsNullOrEmpty(linuxUserName))
            {
                linuxModel.Credentials.UserName = linuxUserName;
                linuxModel.Credentials.Password = GetRegValue(LinuxPasswordStr);
                pm.Update<Credential>(linuxModel.Credentials);
                pm.Update<DeviceModel>(linuxModel);
            }
            //esx creds
            DeviceModel esxModel = pm.FindDevicModelByName(CredentialTypes.VM.ToString());
            if (esxModel.Credentials == null)
                esxModel.Credentials = new Credential();

            string esxUserName = GetRegValue(ESXUsernameStr);

            if (!string.IsNullOrEmpty(esxUserName))
            {
                esxModel.Credentials.UserName = esxUserName;
                esxModel.Credentials.Password = GetRegValue(ESXPasswordStr);
                pm.Update<Credential>(esxModel.Credentials);
                pm.Update<DeviceModel>(esxModel);
            }
            //idrac creds
            DeviceModel iDracModel = pm.FindDevicModelByName(CredentialTypes.IDrac7.ToString());
            if (iDracModel.Credentials == null)
                iDracModel.Credentials = new Credential();

            string iDracUserName = GetRegValue(IDrac7_UserNameStr);

            if (!string.IsNullOrEmpty(iDracUserName))
            {
                iDracModel.Credentials.UserName = iDracUserName;
                iDracModel.Credentials.Password = GetRegValue(IDrac7_PasswordStr);
                pm.Update<Credential>(iDracModel.Credentials);
                pm.Update<DeviceModel>(iDracModel);
            }
            //powerconnect creds
            DeviceModel powerConnectModel = pm.FindDevicModelByName(CredentialTypes.PowerConnect.ToString());
            if (powerConnectModel.Credentials == null)
                powerConnectModel.Credentials = new Credential();

            string powerConnectUserName = GetRegValue(PowerConnectEthernet_UserNameStr);

            if (!string.IsNullOrEmpty(powerConnectUserName))
            {
                powerConnectModel.Credentials.UserName = powerConnectUserName;
                powerConnectModel.Credentials.Password = GetRegValue(PowerConnectEthernet_PasswordStr);
                // An existing EnablePassword property is reused so repeated runs update it instead
                // of adding a second one; a new one is named to match this lookup and marked
                // encrypted.
                DeviceProperties enablePasswordProp = pm.GetDeviceModelProperty(powerConnectModel, "EnablePassword");
                if (enablePasswordProp == null)
                    enablePasswordProp = new DeviceProperties() { Name = "EnablePassword", IsEncrypted = true };
                enablePasswordProp.Value = GetRegValue(PowerConnectEthernet_EnablePasswordStr);

                // The mapper is found by model name; when none exists a new one is created, and
                // either way it is pointed at this model and property before saving.
                DeviceModelPropertiesMapper mapper = pm.FindDevicePropertyMapper(powerConnectModel.Name);
                if (mapper == null)
                    mapper = new DeviceModelPropertiesMapper();
                mapper.DeviceModel = powerConnectModel;
                mapper.DeviceProperty = enablePasswordProp;
                // The property and mapper are saved before the credential and model, following the
                // same inner-before-outer order.
                pm.Update<DeviceProperties>(enablePasswordProp);
                pm.Update<DeviceModelPropertiesMapper>(mapper);


                pm.Update<Credential>(powerConnectModel.Credentials);
                pm.Update<DeviceModel>(powerConnectModel);
            }

            // Move proxy reg settings to local db
            ApplicationSettings.ProxyUserName = GetRegValue(ProxyUserNamekey);
            // The password is wrapped as a secure string before it is stored in the settings.
            ApplicationSettings.ProxyPassword = PluginExtension.CreateSecureString(GetRegValue(ProxyPasswordkey));
            ApplicationSettings.ProxyPortNumber = GetRegValue(ProxyPortNumberkey);
            ApplicationSettings.ProxyServerAddress = GetRegValue(ProxyServerAddresskey);
            // Only the exact text "0" turns proxy use off; a missing value gives null, which is
            // not "0", so UseProxySettings becomes true.
            if (GetRegValue(ProxySettingsUsedkey) == "0")
            {
                ApplicationSettings.UseProxySettings = false;
            }
            else
            {
                ApplicationSettings.UseProxySettings = true;
            }
            // The same rule applies to the authentication flag: any value other than "0",
            // including a missing one, enables proxy authentication.
            if (GetRegValue(ProxyUserAuthFlagkey) == "0")
            {
                ApplicationSettings.UseProxyAuthentication = false;
            }
            else
            {
                ApplicationSettings.UseProxyAuthentication = true;
            }
        }

        /// <summary>
        /// Reads a value under HKLM by name and returns its string form, or null when the value is
        /// missing. It throws if the key is missing.
        /// </summary>
        public static string GetRegValue(string name)
        {
            RegistryKey rKey;
            // The key is opened read-only and is closed once the value is read.
            using (rKey = Registry.LocalMachine.OpenSubKey(PHOMERegKey))
            {
                Object o = rKey.GetValue(name);
                // Values are returned through ToString, so a DWORD of 0 becomes "0", the same text
                // that a string value of "0" gives, and the flag checks above treat both alike.
                return o == null ? null : o.ToString();
            }
        }
    }
}
