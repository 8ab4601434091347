/*
 * Checks the persistence layer against its SQLite file. It covers the one-time move of credentials
 * and proxy settings from the registry into the database and the settings. It also covers saving a
 * model together with the objects it references, and the encryption of stored secrets. The helpers
 * at the end open the same database file with raw SQL, to see what is really stored and to plant
 * values the persistence layer did not write.
 */
using System;
using System.Transactions;
using Mono.Data.Sqlite;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Xunit;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.Tests
{
    public class PersistenceTests
    {
        private readonly PersistenceManager myPersistenceManager;

        public PersistenceTests()
        {
            TestEnvironment.Reset();
            myPersistenceManager = PersistenceManager.GetInstance();
        }

        [Fact]
        public void MoveCredsFromRegMovesEachNamedDeviceTypeAndTheProxySettings()
        {
            // Rows are registry name and value pairs. The Linux user is empty, so its password
            // must be skipped and the model left without credentials. No proxy user name is
            // written, which gives the null expected later.
            string[,] values =
            {
                { "User", "winadmin" }, { "PW", "winpw" }, { "LinuxUser", "" }, { "LinuxPW", "ignored" }, { "ESXUser", "root" }, { "ESXPW", "esxpw" },
                { "IDRAC_User", "idrac" }, { "IDRAC_PW", "idracpw" }, { "PC_Ethernet_User", "pcuser" }, { "PC_Ethernet_PW", "pcpw" },
                { "PC_Ethernet_EnablePW", "enablepw" }, { "ProxyPassword", "proxypw" }, { "ProxyPortNumber", "8080" },
                { "ProxyServerAddress", "proxy.example.com" }, { "ProxySettingsUsed", "0" }, { "ProxyUserAuthFlag", "yes" }
            };
            for (int i = 0; i < values.GetLength(0); i++)
            {
                TestEnvironment.SetRegistryValue(values[i, 0], values[i, 1]);
            }

            MoveRegistryKeys.MoveCredsFromReg();

            // Registry prefixes map to model names that need not match them, as the VM and IDrac7
            // lookups show; the unprefixed User and PW pair belongs to the Windows model.
            Assert.Equal("winpw", myPersistenceManager.FindDevicModelByName("Windows").Credentials.Password);
            Assert.Null(myPersistenceManager.FindDevicModelByName("Linux").Credentials);
            Assert.Equal("root", myPersistenceManager.FindDevicModelByName("VM").Credentials.UserName);
            Assert.Equal("idracpw", myPersistenceManager.FindDevicModelByName("IDrac7").Credentials.Password);
            DeviceModel powerConnect = myPersistenceManager.FindDevicModelByName("PowerConnect");
            Assert.Equal("pcuser", powerConnect.Credentials.UserName);
            // The enable password is kept as a property of the model rather than in its
            // credential, and it is flagged as encrypted.
            DeviceProperties enablePassword = myPersistenceManager.GetDeviceModelProperty(powerConnect, "EnablePassword");
            Assert.Equal("enablepw", enablePassword.Value);
            Assert.True(enablePassword.IsEncrypted);
            Assert.Null(ApplicationSettings.ProxyUserName);
            Assert.Equal("proxy.example.com", ApplicationSettings.ProxyServerAddress);
            Assert.Equal("proxypw", PluginExtension.ConvertSecureStringToString(ApplicationSettings.ProxyPassword));
            // The registry value "0" must read as false and "yes" as true.
            Assert.False(ApplicationSettings.UseProxySettings);
            Assert.True(ApplicationSettings.UseProxyAuthentication);
        }

        [Fact]
        public void ReferencesAreSavedWithTheirOwnerAndSecretsAreStoredEncrypted()
        {
            // Only the model is passed to Update. The device type and credential are expected to
            // be saved with it, and that save must set model.Credentials.Id, which the raw queries
            // below use.
            DeviceModel model = new DeviceModel { Name = "Rules", DeviceType = new DeviceType { Name = "SERVER" }, Credentials = new Credential { UserName = "admin", Password = "secret" } };
            myPersistenceManager.Update<DeviceModel>(model);

            DeviceModel saved = myPersistenceManager.FindDevicModelByName("Rules");
            Assert.Equal("SERVER", saved.DeviceType.Name);
            Assert.Equal("secret", saved.Credentials.Password);
            // The read above returns the plain password but the stored column must not contain it,
            // so the password is encrypted on write and decrypted on read.
            Assert.DoesNotContain("secret", ReadColumn("SELECT Password FROM Credential WHERE Id = " + model.Credentials.Id));

            // Both columns are overwritten with raw text that the encryption never produced, and
            // the expected reads are empty strings rather than an exception.
            ExecuteSql("UPDATE Credential SET UserName = 'bm90IGVuY3J5cHRlZA==', Password = 'garbage!' WHERE Id = " + model.Credentials.Id);
            Assert.Equal("", myPersistenceManager.FindDevicModelByName("Rules").Credentials.UserName);
            Assert.Equal("", myPersistenceManager.FindDevicModelByName("Rules").Credentials.Password);

            // Deleting the copy that was read back, not the original object, must still remove the
            // row found by name.
            myPersistenceManager.Delete<DeviceModel>(saved);
            Assert.Null(myPersistenceManager.FindDevicModelByName("Rules"));
        }

        private static string ReadColumn(string sql)
        {
            using (SqliteConnection connection = OpenDatabase())
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        private static void ExecuteSql(string sql)
        {
            using (SqliteConnection connection = OpenDatabase())
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static SqliteConnection OpenDatabase()
        {
            // InstallDir is joined to the file name with no separator, so it must end with one.
            SqliteConnection connection = new SqliteConnection("Data Source=" + Settings.GetInstance().InstallDir + "PhomePlugin.db");
            // A suppressing TransactionScope keeps Open from enlisting in any ambient transaction,
            // so these raw statements commit on their own.
            using (new TransactionScope(TransactionScopeOption.Suppress))
            {
                connection.Open();
            }
            return connection;
        }
    }
}
