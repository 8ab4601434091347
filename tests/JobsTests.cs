/*
 * Runs the service's jobs directly, each through Execute with a null context, and checks what they
 * leave in the database, in the settings and in the request log of TestEnvironment.Server. Each
 * test resets the environment and seeds OME files, registry values or persisted rows. It then runs
 * the jobs in the order their data depends on. The main test follows OME devices and alerts from
 * JSON files to assets, cases and inventory uploads. The others cover the cleanup jobs and the
 * jobs that upload data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torritix.Services.Ph.Ome.AlertFiltering;
using Torritix.Services.Ph.Ome.DeviceFiltering;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Jobs.Jobs;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Xunit;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.Tests
{
    public class JobsTests
    {
        private readonly PersistenceManager myPersistenceManager;

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset and the fresh persistence
        /// handle come before every test, not once for the class.
        /// </summary>
        public JobsTests()
        {
            TestEnvironment.Reset();
            myPersistenceManager = PersistenceManager.GetInstance();
        }

        [Fact]
        public void TheFiltersPassKnownModelsAndListedSeverities()
        {
            Assert.True(DeviceFilter.Instance.IsPassed("Windows"));
            Assert.False(DeviceFilter.Instance.IsPassed("Toaster"));
            Assert.True(AlertFilter.Instance.IsPassed("Critical"));
            Assert.False(AlertFilter.Instance.IsPassed("Info"));
        }

        [Fact]
        public void OmeAlertsBecomeCasesOnceAndOmeDevicesBecomeAssetsWithTheirInventory()
        {
            // Device OME0002 and alert A3 carry a model the device filter rejects, and alert A2 a
            // severity the alert filter rejects, so only device OME0001 and alert A1 should get
            // through; only OME0001 has an inventory file.
            File.WriteAllText(Path.Combine(TestEnvironment.OmeDir, "devices.json"),
                "[{\"ServiceTag\":\"OME0001\",\"Name\":\"web1\",\"Model\":\"Windows\"},{\"ServiceTag\":\"OME0002\",\"Name\":\"fridge\",\"Model\":\"Toaster\"}]");
            File.WriteAllText(Path.Combine(TestEnvironment.OmeDir, "alerts.json"),
                "[{\"Id\":\"A1\",\"ServiceTag\":\"OME0001\",\"Model\":\"Windows\",\"Severity\":\"Critical\"},"
                + "{\"Id\":\"A2\",\"ServiceTag\":\"OME0001\",\"Model\":\"Windows\",\"Severity\":\"Info\"},"
                + "{\"Id\":\"A3\",\"ServiceTag\":\"OME0002\",\"Model\":\"Toaster\",\"Severity\":\"Critical\"}]");
            File.WriteAllText(Path.Combine(TestEnvironment.OmeDir, "inventory", "OME0001.json"), "{\"DeviceType\":\"Server\",\"DeviceTypeDescription\":\"Web server\",\"Model\":\"R740\"}");
            TestEnvironment.SetRegistryValue("ID", "4242");

            // Running the query twice checks that an alert already turned into a local case is not
            // posted again: the request check below expects exactly one post for A1.
            new OMEQueryJob().Execute(null);
            new OMEQueryJob().Execute(null);
            // With the local case removed before CaseQueryJob runs, the case asserted later must
            // be rebuilt from what the server returns, not left over from the query job.
            myPersistenceManager.Delete<SupportCase>(myPersistenceManager.Get<SupportCase>().Single((SupportCase item) => { return item.AlertId == "A1"; }));
            new CaseQueryJob().Execute(null);
            // GetInventoryJob has to run before UpdateAssetInventoryJob, because the inventory
            // post checked below must carry the model that only the OME0001 inventory file holds.
            new GetInventoryJob().Execute(null);
            new UpdateAssetInventoryJob().Execute(null);

            // Entries start with the method and path and then hold the body, so the path prefix
            // picks out alert posts and the quoted AlertId inside the body tells which alert each
            // one was.
            List<string> alertsSent = TestEnvironment.Server.Requests.Where((string request) => { return request.StartsWith("POST /api/alerts"); }).ToList();
            Assert.Single(alertsSent, (string request) => { return request.Contains("\"AlertId\":\"A1\""); });
            Assert.DoesNotContain(alertsSent, (string request) => { return request.Contains("\"AlertId\":\"A2\"") || request.Contains("\"AlertId\":\"A3\""); });
            SupportCase supportCase = myPersistenceManager.Get<SupportCase>().Single((SupportCase item) => { return item.AlertId == "A1"; });
            Assert.StartsWith("CASE", supportCase.CaseNumber);
            Assert.Equal("OME0001", supportCase.ServiceTag);
            List<Asset> assets = myPersistenceManager.Get<Asset>();
            Assert.Equal("Windows", assets.Single((Asset asset) => { return asset.ServiceTag == "OME0001"; }).DeviceModel.Name);
            Assert.DoesNotContain(assets, (Asset asset) => { return asset.ServiceTag == "OME0002"; });
            Assert.Equal("R740", myPersistenceManager.Get<AssetOverview>().Single((AssetOverview item) => { return item.ServiceTag == "OME0001"; }).Model);
            Assert.Contains(TestEnvironment.Server.Requests, (string request) => { return request.StartsWith("POST /api/inventory") && request.Contains("\"Model\":\"R740\""); });
            // LastAssetInventory is parsed as local time and compared with DateTime.Now, so the
            // job must have stamped it within the last minute.
            Assert.True(DateTime.Now - DateTime.Parse(Settings.GetInstance().LastAssetInventory) < TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Worked numbers: the log set 31 days back is past the 30-day limit given to CleanLogsJob,
        /// while the other log is new. With CaseExpireDays at 5, the six-day-old basic-warranty
        /// case is removed. The six-day-old case without basic warranty stays. The four-day-old
        /// basic case stays because it has not yet expired.
        /// </summary>
        [Fact]
        public void TheCleaningJobsDeleteOnlyOldLogsAndOldBasicWarrantyCases()
        {
            string oldLog = Path.Combine(TestEnvironment.LogDir, "old.log");
            string newLog = Path.Combine(TestEnvironment.LogDir, "new.log");
            File.WriteAllText(oldLog, "old");
            File.WriteAllText(newLog, "new");
            File.SetLastWriteTimeUtc(oldLog, DateTime.UtcNow.AddDays(-31));
            ApplicationSettings.CaseExpireDays = "5";
            myPersistenceManager.Update<SupportCase>(new SupportCase { CaseNumber = "OLD-BASIC", IsBasicWarranty = true, CreatedDate = DateTime.UtcNow.AddDays(-6) });
            myPersistenceManager.Update<SupportCase>(new SupportCase { CaseNumber = "OLD-FULL", IsBasicWarranty = false, CreatedDate = DateTime.UtcNow.AddDays(-6) });
            myPersistenceManager.Update<SupportCase>(new SupportCase { CaseNumber = "NEW-BASIC", IsBasicWarranty = true, CreatedDate = DateTime.UtcNow.AddDays(-4) });

            new CleanLogsJob(TestEnvironment.LogDir, 30).Execute(null);
            new CleanBasicWarrantyCaseJob().Execute(null);

            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(newLog));
            List<string> caseNumbers = myPersistenceManager.Get<SupportCase>().Select((SupportCase item) => { return item.CaseNumber; }).ToList();
            Assert.DoesNotContain("OLD-BASIC", caseNumbers);
            Assert.Contains("OLD-FULL", caseNumbers);
            Assert.Contains("NEW-BASIC", caseNumbers);
        }

        [Fact]
        public void TheUploadJobsSendTheirDataToTheSupportServer()
        {
            // UP0001's model has a schedule policy and credentials and UP0002's has neither, so
            // each per-device job below can be told apart by which tag it sends.
            DeviceModel diagnosed = new DeviceModel { Name = "Diagnosed", SchedulePolicy = "daily", Credentials = new Credential { UserName = "admin", Password = "pw" } };
            myPersistenceManager.Update<Asset>(new Asset { ServiceTag = "UP0001", Name = "db1", DeviceModel = diagnosed });
            myPersistenceManager.Update<Asset>(new Asset { ServiceTag = "UP0002", Name = "db2", DeviceModel = new DeviceModel { Name = "NoCredentials" } });
            // Turned off first, so the final assert proves that one of the jobs switched the
            // setting back on.
            ApplicationSettings.EnableAutoUpdateIcon = false;

            new DeviceUploadJob().Execute(null);
            new LogFileUploaderJob().Execute(null);
            new TriggerScheduledDiagsJob().Execute(null);
            new EmailNotificationForFailedDevices().Execute(null);
            new CloudUIRegistrationJob().Execute(null);
            new NetworkValidationJob().Execute(null);
            new DSAUpdateJob().Execute(null);

            List<string> requests = TestEnvironment.Server.Requests;
            Assert.Contains(requests, (string request) => { return request.StartsWith("POST /api/devices") && request.Contains("UP0001") && request.Contains("UP0002") && !request.Contains("\"pw\""); });
            Assert.Contains(requests, (string request) => { return request.StartsWith("POST /api/logfile") && request.Contains("\"Name\":\"PhomePluginWindowsService.log\""); });
            // Diagnostics must name only the device whose model has credentials and a schedule,
            // and the failed-device notice only the other device.
            Assert.Contains(requests, (string request) => { return request.StartsWith("POST /api/diagnostics") && request.Contains("UP0001") && !request.Contains("UP0002"); });
            Assert.Contains(requests, (string request) => { return request.StartsWith("POST /api/faileddevices") && request.Contains("UP0002") && !request.Contains("UP0001"); });
            // These exact entries fix the whole body: the registration sends only the client ID
            // "1", and the ping is a GET whose empty body leaves a trailing space after the path.
            Assert.Contains("POST /api/cloudui {\"ID\":\"1\"}", requests);
            Assert.Contains("GET /api/ping ", requests);
            Assert.True(ApplicationSettings.EnableAutoUpdateIcon);
        }
    }
}
