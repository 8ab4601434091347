/*
 * Calls private set-up methods of the service by reflection and checks the process-wide settings
 * they produce: the API key chosen by server URL, the default web proxy, and the log thresholds
 * set through the WCF service instance. The proxy and logging tests put back the static state they
 * change, because other tests see it too.
 */
using System.Linq;
using System.Net;
using log4net;
using log4net.Appender;
using log4net.Core;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Log;
using Xunit;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.Tests
{
    public class SettingsTests
    {
        private readonly PhomePluginWindowsService myService;

        public SettingsTests()
        {
            TestEnvironment.Reset();
            myService = new PhomePluginWindowsService();
        }

        /// <summary>
        /// The production key goes with the plain support URL and the test key only with the test
        /// server's URL. The registry is read again on each SetDbAppSettings call, since only the
        /// registry value changes between the two calls.
        /// </summary>
        [Fact]
        public void TheApiKeyIsTheTestKeyOnlyForTestServers()
        {
            TestEnvironment.SetRegistryValue("PhoneHomeURL", "https://support.example.com/");
            TestEnvironment.Invoke(myService, "SetDbAppSettings");
            Assert.Equal("YOUR_PRODUCTION_API_KEY", PluginExtension.ConvertSecureStringToString(ApplicationSettings.ETorritixAPIKey));

            TestEnvironment.SetRegistryValue("PhoneHomeURL", "https://uat.support.example.com/");
            TestEnvironment.Invoke(myService, "SetDbAppSettings");
            Assert.Equal("YOUR_TEST_API_KEY", PluginExtension.ConvertSecureStringToString(ApplicationSettings.ETorritixAPIKey));
        }

        [Fact]
        public void TheProxyIsBuiltFromTheStoredSettingsWithOrWithoutADomain()
        {
            ApplicationSettings.ProxyServerAddress = "proxy.example.com";
            ApplicationSettings.ProxyPortNumber = "3128";
            ApplicationSettings.ProxyPassword = PluginExtension.CreateSecureString("p@ss");
            ApplicationSettings.UseProxyAuthentication = true;
            try
            {
                // A user name with a backslash is split into domain and user; a name without one
                // gets the domain ".".
                ApplicationSettings.ProxyUserName = @"CORP\alice";
                TestEnvironment.Invoke(myService, "ConfigureProxy");
                WebProxy proxy = (WebProxy)WebRequest.DefaultWebProxy;
                NetworkCredential credential = (NetworkCredential)proxy.Credentials;
                // The address is built as http with the stored host and port.
                Assert.Equal("http://proxy.example.com:3128/", proxy.Address.ToString());
                Assert.Equal("CORP", credential.Domain);
                Assert.Equal("alice", credential.UserName);
                Assert.Equal("p@ss", credential.Password);

                ApplicationSettings.ProxyUserName = "bob";
                TestEnvironment.Invoke(myService, "ConfigureProxy");
                credential = (NetworkCredential)((WebProxy)WebRequest.DefaultWebProxy).Credentials;
                Assert.Equal(".", credential.Domain);
                Assert.Equal("bob", credential.UserName);
            }
            finally
            {
                // DefaultWebProxy is shared by the whole process, and ServiceTests expects it to
                // be null, so it is cleared even when an assert fails.
                WebRequest.DefaultWebProxy = null;
            }
        }

        [Fact]
        public void ALevelSetThroughTheWcfServiceReachesItsAppender()
        {
            // LogLevel values map onto log4net levels: the file level goes to the single
            // RollingFileAppender and the event-log level to the single EventLogAppender.
            PhomePluginWCFService.PhomePluginWCFService.Instance.SetLogFileLevel(LogLevel.ERROR);
            PhomePluginWCFService.PhomePluginWCFService.Instance.SetWindowsEventLogLevel(LogLevel.DEBUG);
            IAppender[] appenders = LogManager.GetRepository().GetAppenders();
            Assert.Equal(Level.Error, appenders.OfType<RollingFileAppender>().Single().Threshold);
            Assert.Equal(Level.Debug, appenders.OfType<EventLogAppender>().Single().Threshold);
            // Sets the thresholds to INFO and WARN at the end, because the log4net repository is
            // shared by the whole test run.
            PhomePluginWCFService.PhomePluginWCFService.Instance.SetLogFileLevel(LogLevel.INFO);
            PhomePluginWCFService.PhomePluginWCFService.Instance.SetWindowsEventLogLevel(LogLevel.WARN);
        }
    }
}
