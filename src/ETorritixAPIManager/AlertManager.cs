/*
 * Wraps each call to the support server's JSON API in a method that builds a request body, sends
 * it through Send and picks values out of the answer. Send joins Settings.PhoneHomeURL with a
 * relative path, adds the API key from ApplicationSettings as an apikey header, writes any body as
 * UTF-8 JSON and deserializes the reply into the requested type. Most calls include the client ID
 * from Settings, which GetNewClientID sets. Only GetNewClientID and ValidateNetwork catch errors;
 * the other methods let them reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.PHome.ETorritixAPIManager
{
    /// <summary>
    /// Talks to the support server at Settings.PhoneHomeURL with the API key of the application settings. Requests go
    /// through WebRequest.DefaultWebProxy, which the service sets up at start.
    /// </summary>
    public class AlertManager
    {
        /// <summary>
        /// Created when the class is first used, so Instance needs no lock; the serializer is
        /// shared by all calls through this instance.
        /// </summary>
        private static readonly AlertManager myInstance = new AlertManager();
        private readonly JavaScriptSerializer mySerializer = new JavaScriptSerializer();

        public static AlertManager Instance
        {
            get { return myInstance; }
        }

        /// <summary>
        /// Asks the support server for a new client ID and keeps it in Settings; returns whether one was had.
        /// </summary>
        public bool GetNewClientID()
        {
            try
            {
                // Sends the current ID, which may be null, and expects a dictionary holding a new
                // "ID".
                Dictionary<string, object> response = Send<Dictionary<string, object>>("POST", "api/clientid", new Dictionary<string, object> { { "ID", Settings.GetInstance().ID } });
                object id;
                // A reply without "ID", or with a null or empty one, leaves the stored ID
                // unchanged and returns false.
                if (!response.TryGetValue("ID", out id) || string.IsNullOrEmpty(Convert.ToString(id)))
                {
                    return false;
                }
                Settings.GetInstance().ID = Convert.ToString(id);
                Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "New client id: " + id);
                return true;
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.ERROR, "Error getting a new client id", ex);
                return false;
            }
        }

        public void SendContactInfoToServerDuringUpgrade()
        {
            Send<object>("POST", "api/contactinfo", new Dictionary<string, object> { { "ID", Settings.GetInstance().ID }, { "ReportingOptIn", ApplicationSettings.ReportingOptIn } });
        }

        public void RegisterForCloudUI()
        {
            Send<object>("POST", "api/cloudui", new Dictionary<string, object> { { "ID", Settings.GetInstance().ID } });
        }

        public List<SupportCase> GetCases()
        {
            // A null ID is sent as an empty clientId, and the ID is escaped so characters such as
            // '&' can't break the query string.
            return Send<List<SupportCase>>("GET", "api/cases?clientId=" + Uri.EscapeDataString(Settings.GetInstance().ID ?? string.Empty), null);
        }

        /// <summary>
        /// Sends an OME alert; the support server opens a case for it and answers its case number.
        /// </summary>
        public string OpenCase(Dictionary<string, object> alert)
        {
            // Works on a copy so the caller's alert is left as it was; for an alert {Id: 42,
            // Severity: "Critical"} the body is {Severity: "Critical", AlertId: "42", ClientID:
            // the stored ID}.
            Dictionary<string, object> body = new Dictionary<string, object>(alert);
            body.Remove("Id");
            body["AlertId"] = Convert.ToString(alert["Id"]);
            body["ClientID"] = Settings.GetInstance().ID;
            // The reply must hold "CaseNumber"; without it the indexer throws
            // KeyNotFoundException.
            return Convert.ToString(Send<Dictionary<string, object>>("POST", "api/alerts", body)["CaseNumber"]);
        }

        public void UploadDevices(List<Asset> assets)
        {
            SendDevices("api/devices", assets);
        }

        public void TriggerScheduledDiagnostics(List<Asset> assets)
        {
            SendDevices("api/diagnostics", assets);
        }

        /// <summary>
        /// The support server mails the devices that failed validation to the customer.
        /// </summary>
        public void SendFailedDevices(List<Asset> assets)
        {
            SendDevices("api/faileddevices", assets);
        }

        public void UploadAssetInventory(List<AssetOverview> overviews)
        {
            Send<object>("POST", "api/inventory", new Dictionary<string, object> { { "ID", Settings.GetInstance().ID }, { "Inventory", overviews } });
        }

        public void UploadLogFile(string name, string content)
        {
            Send<object>("POST", "api/logfile", new Dictionary<string, object> { { "ID", Settings.GetInstance().ID }, { "Name", name }, { "Content", content } });
        }

        public string GetLatestVersion()
        {
            return Convert.ToString(Send<Dictionary<string, object>>("GET", "api/version", null)["Version"]);
        }

        /// <summary>
        /// Returns whether the support server answers.
        /// </summary>
        public bool ValidateNetwork()
        {
            try
            {
                Send<object>("GET", "api/ping", null);
                return true;
            }
            catch (WebException ex)
            {
                Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.WARN, "The support server did not answer: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends the devices by service tag, name, model and schedule policy; their credentials stay here.
        /// </summary>
        private void SendDevices(string path, List<Asset> assets)
        {
            // An asset without a device model is still sent, with null Model and SchedulePolicy.
            List<Dictionary<string, object>> devices = assets.Select((Asset asset) =>
            {
                return new Dictionary<string, object>
                {
                    { "ServiceTag", asset.ServiceTag },
                    { "Name", asset.Name },
                    { "Model", asset.DeviceModel == null ? null : asset.DeviceModel.Name },
                    { "SchedulePolicy", asset.DeviceModel == null ? null : asset.DeviceModel.SchedulePolicy }
                };
            }).ToList();
            Send<object>("POST", path, new Dictionary<string, object> { { "ID", Settings.GetInstance().ID }, { "Devices", devices } });
        }

        private T Send<T>(string method, string path, object body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Settings.GetInstance().PhoneHomeURL + path);
            request.Method = method;
            // The key is read from the database on every request, so a changed key takes effect on
            // the next call.
            request.Headers["apikey"] = PluginExtension.ConvertSecureStringToString(ApplicationSettings.ETorritixAPIKey);
            // GET calls pass a null body, so no content is written for them.
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(mySerializer.Serialize(body));
                request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            // GetResponse throws WebException for an error status, so T is only deserialized from
            // a successful reply.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return mySerializer.Deserialize<T>(reader.ReadToEnd());
            }
        }
    }
}
