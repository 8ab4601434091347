/*
 * Runs the whole Windows service in the test environment and checks what start and stop leave
 * behind: the stored settings, client ID handling, the WCF host, the scheduled jobs and, on
 * upgrade, the merge of old device models. Private members such as the host field and OnStop are
 * reached through the reflection helpers of TestEnvironment. The later tests pass a check that
 * receives the service to TestEnvironment.RunService. The upgrade tests first seed rows and set
 * IsFreshInstall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.Persistence;
using Xunit;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Each of these fourteen job classes must be scheduled exactly once, under a name that
        /// starts with the class name and a dot.
        /// </summary>
        private static readonly string[] JobClasses =
        {
            "OMEQueryJob", "GetInventoryJob", "CaseQueryJob", "CleanLogsJob", "UpdateAssetInventoryJob", "LogFileUploaderJob",
            "CleanBasicWarrantyCaseJob", "CloudUIRegistrationJob", "DeviceUploadJob", "DSAUpdateJob", "NetworkValidationJob",
            "EmailNotificationForFailedDevices", "CollectAssetInventoryJob", "UploadAssetInventoryJob"
        };

        public ServiceTests()
        {
            TestEnvironment.Reset();
        }

        [Fact]
        public void StartStoresSettingsRenewsTheIdHostsWcfSchedulesTheJobsAndStopClosesThem()
        {
            // Clearing the startup time gives the loop below a sign that start-up has finished;
            // the loop waits at most 100 × 200 ms, 20 s.
            TestEnvironment.SetRegistryValue("LastStartupTime", "");
            PhomePluginWindowsService service = new PhomePluginWindowsService();
            service.Start();
            for (int i = 0; i < 100 && string.IsNullOrEmpty(Settings.GetInstance().LastStartupTime); i++)
            {
                Thread.Sleep(200);
            }
            try
            {
                // Start-up renews the ID: the previous ID "1" goes in the clientid request, a
                // different ID ends up in the settings, and that stored ID is the one the
                // registration sends.
                string id = Settings.GetInstance().ID;
                Assert.NotEqual("1", id);
                Assert.Contains("POST /api/clientid {\"ID\":\"1\"}", TestEnvironment.Server.Requests);
                Assert.Contains("POST /api/cloudui {\"ID\":\"" + id + "\"}", TestEnvironment.Server.Requests);
                // Start-up stores the defaults: the production key, a 60-minute inventory rate and
                // a 5-day case expiry. No proxy is set because none is configured.
                Assert.Equal("YOUR_PRODUCTION_API_KEY", PluginExtension.ConvertSecureStringToString(ApplicationSettings.ETorritixAPIKey));
                Assert.Equal("60", ApplicationSettings.GetInventoryRateMinutes);
                Assert.Equal("5", ApplicationSettings.CaseExpireDays);
                Assert.Null(WebRequest.DefaultWebProxy);
                // myServiceHost is private and is read by reflection. OnStop runs in the finally
                // block so the host and the jobs are stopped even when an assert fails. It must
                // also leave the field null and stamp LastStopTime.
                Assert.Equal(CommunicationState.Opened, ((ServiceHost)TestEnvironment.GetField(service, "myServiceHost")).State);
                List<string> jobNames = ScheduleManager.GetInstance().GetJobNames();
                foreach (string jobClass in JobClasses)
                {
                    Assert.Single(jobNames, (string name) => { return name.StartsWith(jobClass + "."); });
                }
            }
            finally
            {
                TestEnvironment.Invoke(service, "OnStop");
            }
            Assert.Null(TestEnvironment.GetField(service, "myServiceHost"));
            Assert.False(string.IsNullOrEmpty(Settings.GetInstance().LastStopTime));
        }

        [Fact]
        public void AnEmptyIdIsNotRenewedAndAnUpgradeSendsTheOptIn()
        {
            TestEnvironment.SetRegistryValue("ID", "");
            TestEnvironment.SetRegistryValue("IsFreshInstall", "2");
            // The request log keeps entries from earlier work, so only the entries after this
            // count belong to this run.
            int requestCount = TestEnvironment.Server.Requests.Count;
            TestEnvironment.RunService((PhomePluginWindowsService service) =>
            {
                List<string> requests = TestEnvironment.Server.Requests.Skip(requestCount).ToList();
                // An empty ID stays empty: no new ID is requested and no registration is sent, yet
                // the opt-in is still posted with the empty ID.
                Assert.Equal("", Settings.GetInstance().ID);
                Assert.DoesNotContain(requests, (string request) => { return request.StartsWith("POST /api/clientid"); });
                Assert.DoesNotContain(requests, (string request) => { return request.StartsWith("POST /api/cloudui"); });
                Assert.True(ApplicationSettings.ReportingOptIn);
                Assert.Contains("POST /api/contactinfo {\"ID\":\"\",\"ReportingOptIn\":true}", requests);
            });
        }

        /// <summary>
        /// FORCE10 and POWERCONNECT fold into one switch model; NASAPPLIANCE folds into EQUALLOGIC, which takes its
        /// credential when it has none.
        /// </summary>
        [Fact]
        public void AnUpgradeMergesTheSwitchModelsAndTheNasModel()
        {
            // The first switch model brings its credential and the second its schedule policy. The
            // assets, the property mapper and the serial-number mapper of both are expected on the
            // merged model. The NAS asset and its overview are expected on the storage model.
            PersistenceManager pm = PersistenceManager.GetInstance();
            DeviceModel force10 = new DeviceModel { Name = "FORCE10", Credentials = new Credential { UserName = "admin", Password = "secret" } };
            DeviceModel powerConnect = new DeviceModel { Name = "POWERCONNECT", SchedulePolicy = "weekly" };
            DeviceModel nas = new DeviceModel { Name = "NASAPPLIANCE", Credentials = new Credential { UserName = "nas", Password = "nas" } };
            DeviceModel equalLogic = new DeviceModel { Name = "EQUALLOGIC" };
            pm.Update<DeviceModel>(force10);
            pm.Update<DeviceModel>(powerConnect);
            pm.Update<DeviceModel>(nas);
            pm.Update<DeviceModel>(equalLogic);
            pm.Update<Asset>(new Asset { ServiceTag = "SW0001", DeviceModel = force10 });
            pm.Update<Asset>(new Asset { ServiceTag = "SW0002", DeviceModel = powerConnect });
            pm.Update<Asset>(new Asset { ServiceTag = "NAS0001", DeviceModel = nas });
            pm.Update<DeviceModelPropertiesMapper>(new DeviceModelPropertiesMapper { DeviceModel = force10, DeviceProperty = new DeviceProperties { Name = "Port", Value = "22" } });
            pm.Update<SerialNumberServiceTagMapper>(new SerialNumberServiceTagMapper { SerialNumber = "SN1", ServiceTag = "SW0002", DeviceModel = powerConnect });
            pm.Update<AssetOverview>(new AssetOverview { ServiceTag = "NAS0001", DeviceType = "Storage", Model = "NASAppliance" });
            TestEnvironment.SetRegistryValue("IsFreshInstall", "1");

            // The check is empty, so this call only lets start-up carry out the merge before the
            // asserts below.
            TestEnvironment.RunService((PhomePluginWindowsService service) => { });

            List<DeviceModel> models = pm.Get<DeviceModel>();
            Assert.DoesNotContain(models, (DeviceModel model) => { return model.Name == "FORCE10" || model.Name == "POWERCONNECT" || model.Name == "NASAPPLIANCE"; });
            DeviceModel merged = Assert.Single(models, (DeviceModel model) => { return model.Name == "DELLNETWORKING"; });
            Assert.Equal("Switch", merged.DeviceType.Description);
            Assert.Equal("admin", merged.Credentials.UserName);
            Assert.Equal("weekly", merged.SchedulePolicy);
            Assert.Equal("nas", models.Find((DeviceModel model) => { return model.Name == "EQUALLOGIC"; }).Credentials.UserName);
            List<Asset> assets = pm.Get<Asset>();
            Assert.Equal("DELLNETWORKING", assets.Find((Asset asset) => { return asset.ServiceTag == "SW0001"; }).DeviceModel.Name);
            Assert.Equal("DELLNETWORKING", assets.Find((Asset asset) => { return asset.ServiceTag == "SW0002"; }).DeviceModel.Name);
            Assert.Equal("EQUALLOGIC", assets.Find((Asset asset) => { return asset.ServiceTag == "NAS0001"; }).DeviceModel.Name);
            Assert.Equal("DELLNETWORKING", pm.FindDevicePropertyMapper("DELLNETWORKING").DeviceModel.Name);
            Assert.Equal("DELLNETWORKING", pm.Get<SerialNumberServiceTagMapper>().Find((SerialNumberServiceTagMapper sn) => { return sn.SerialNumber == "SN1"; }).DeviceModel.Name);
            AssetOverview overview = pm.Get<AssetOverview>().Find((AssetOverview item) => { return item.ServiceTag == "NAS0001"; });
            Assert.Equal("EqualLogic", overview.Model);
            Assert.Equal("EqualLogic Storage", overview.DeviceTypeDescription);
        }

        /// <summary>
        /// An older database may hold only one of the two switch models; the merged model takes that one's credential.
        /// </summary>
        [Theory]
        [InlineData("FORCE10")]
        [InlineData("POWERCONNECT")]
        public void AnUpgradeWithOneSwitchModelMovesItsAssetsAndCredential(string present)
        {
            PersistenceManager pm = PersistenceManager.GetInstance();
            DeviceModel switchModel = new DeviceModel { Name = present, Credentials = new Credential { UserName = present, Password = "secret" } };
            pm.Update<DeviceModel>(switchModel);
            pm.Update<Asset>(new Asset { ServiceTag = present, DeviceModel = switchModel });
            TestEnvironment.SetRegistryValue("IsFreshInstall", "1");

            TestEnvironment.RunService((PhomePluginWindowsService service) => { });

            Asset asset = pm.Get<Asset>().Find((Asset item) => { return item.ServiceTag == present; });
            Assert.Equal("DELLNETWORKING", asset.DeviceModel.Name);
            Assert.Equal(present, asset.DeviceModel.Credentials.UserName);
            Assert.Null(pm.FindDevicModelByName(present));
            // Removing the asset and the merged model undoes what this case added, so the other
            // inline value starts without a merged model from this run.
            pm.Delete<Asset>(asset);
            pm.Delete<DeviceModel>(asset.DeviceModel);
        }
    }
}
