/*
 * Runs as a Windows service whose start hands all setup to a background thread and returns after a
 * fixed pause, so setup may still be running when the service reports started. That thread sets
 * outbound TLS and proxy options, writes application settings, hosts the WCF endpoint, runs a
 * one-time device model migration on some installs, and registers recurring jobs with the
 * scheduler before starting it. The service host and schedule manager fields are filled by that
 * thread and released by the stop handler, which closes or stops only what exists. Two settings
 * events change logger thresholds while the service runs.
 */
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.Jobs;
using Torritix.Services.PHome.Jobs.Jobs;
using Torritix.Services.PHome.Scheduler;
using Torritix.Services.Ph.Ome.Persistence;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.ServiceModel.Description;
using System.Configuration;
using Torritix.Services.Ph.Ome.PhomePluginWindowsService.Jobs;
using Torritix.Services.Ph.Ome.PhomePluginWCFService;
using Torritix.Services.PHome.Console.Common;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Common;
using Torritix.Services.Ph.Ome.DeviceFiltering;
using Torritix.Services.Ph.Ome.AlertFiltering;
using System.Net;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService
{
    /// <summary>
    /// Service host class. Its ServiceName comes from the runtime type name, and its handlers for
    /// log level changes are wired in the constructor.
    /// </summary>
    public class PhomePluginWindowsService : ServiceBase
    {
        /// <summary>
        /// Assigned only inside StartConfigThread. HostWCFService, ScheduleTasks and
        /// RegisterForCloudUI use it, so they must run after that assignment on the setup thread.
        /// </summary>
        private Logger myLogger;
        /// <summary>
        /// Null until HostWCFService builds a host. OnStop closes it and sets it back to null;
        /// HostWCFService closes any previous host before building a new one.
        /// </summary>
        private ServiceHost myServiceHost = null;
        /// <summary>
        /// Set by ScheduleTasks. It stays null if the service stops before scheduling has begun,
        /// which is why OnStop checks it.
        /// </summary>
        private ScheduleManager myScheduleManager;
        /// <summary>
        /// Built early in StartConfigThread and only handed to the scheduler later in
        /// ScheduleTasks, so ScheduleTasks depends on that earlier step having run.
        /// </summary>
        private Jobs.DeviceUploadJob deviceUploadJob;
        /// <summary>
        /// Container that Dispose releases; InitializeComponent creates it.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Runs when the service object is constructed, before the service control manager calls
        /// OnStart.
        /// </summary>
        public PhomePluginWindowsService()
        {
            InitializeComponent();
            // Replaces the literal name set in InitializeComponent. For this class the two match;
            // a subclass would get its own type name here.
            this.ServiceName = this.GetType().Name;
            // Subscribing here lets runtime level changes reach the logger even before the setup
            // thread has run.
            Settings.GetInstance().LogFileLevelChanged += this.LogFileLevelChanged;
            Settings.GetInstance().WindowsEventLogLevelChanged += this.WindowsEventLogLevelChanged;
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Starting Windows Service...");
        }

        /// <summary>
        /// Called by the service control manager. All work is delegated to Start so the same
        /// sequence can also be run without that manager.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            this.Start();
        }

        /// <summary>
        /// Starts setup on a separate thread and does not join it. Exceptions on that thread are
        /// not caught here.
        /// </summary>
        public void Start()
        {
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Creating and initializing setup thread.");

            // A plain foreground thread. The process stays alive while it runs, even when OnStart
            // has already returned.
            Thread configThread = new Thread(new ThreadStart(this.StartConfigThread));
            configThread.Start();

            // Waits five seconds, then logs that the service started, whether or not setup has
            // finished by then.
            Thread.Sleep(5000);
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Windows Service started.");
        }

        /// <summary>
        /// Setup sequence run on the background thread. Settings are written before scheduling
        /// reads them, the logger field is set before any helper uses it, and the device upload job
        /// exists before ScheduleTasks queues it. A failure to host WCF ends the whole process.
        /// </summary>
        private void StartConfigThread()
        {
            // Process-wide setting: every later HttpWebRequest or WCF HTTP call in this process
            // may negotiate TLS 1.0, 1.1 or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // First assignment of the shared logger field; HostWCFService and the other helpers
            // use it later.
            myLogger = Logger.GetInstance();
            Settings mySettings = Settings.GetInstance();

            // start persistence manager
            myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Starting persistence manager...");
            // Getting the instance here creates the persistence layer before anything below reads
            // from or writes to the database.
            var myPersistencemanager = PersistenceManager.GetInstance();

            //set appsettings
            myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Inserting Application setting in db...");
            // Must come before ScheduleTasks, which converts the inventory rate stored here into
            // an interval.
            SetDbAppSettings();

            //set proxy configs
            if (ApplicationSettings.UseProxySettings)
            {
                // Replaces the process-wide default proxy with the configured one.
                ConfigureProxy();
            }
            else
            {
                // With no proxy configured, setting the default to null makes later web requests
                // connect directly instead of using the system proxy.
                WebRequest.DefaultWebProxy = null;
            }

            // check client id and new id if necessary
            long convertedVal = 0;
            // Asks for a new client ID only when the stored ID parses as a nonzero long. For
            // example, "12345" triggers the request, while empty, "0" or "abc" skip it. A failed
            // request is only logged and setup continues.
            if (!string.IsNullOrEmpty(Settings.GetInstance().ID) && long.TryParse(Settings.GetInstance().ID, out convertedVal) && convertedVal != 0)
            {
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Getting new client id...");
                if (!AlertManager.Instance.GetNewClientID())
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Could not get new client id!");
                }
            }        

            // load device upload job
            deviceUploadJob = new Jobs.DeviceUploadJob();

            myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Verifying DIS virtual directory exists...");
            // Joins the two parts with no separator, so InstallDir must already end with a path
            // separator for the executable to be found.
            string customInstallActionsFile = string.Format("{0}{1}", Settings.GetInstance().InstallDir, "Torritix.Services.PHome.CustomInstallActions.exe");
            // Runs the helper hidden with the configureSecureUI argument. The helper is started
            // and not waited for, so it may still be running while setup continues.
            ProcessStartInfo customUIPsi = new ProcessStartInfo(customInstallActionsFile);
            customUIPsi.WindowStyle = ProcessWindowStyle.Hidden;
            customUIPsi.Arguments = "configureSecureUI";
            // Process.Start can return null when no new process is started. Disposing the returned
            // object releases only the handle and leaves the child process running.
            Process customUIProcess = Process.Start(customUIPsi);
            if (customUIProcess != null)
            {
                customUIProcess.Dispose();
            }

            myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Loading device filters...");
            // Reading Instance forces the device filter singleton to load now rather than on first
            // use elsewhere; the local itself is not used again.
            var deviceFilters = DeviceFilter.Instance;
            myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Loading alert filters...");
            // Same eager load for the alert filter singleton.
            var alertFilters = AlertFilter.Instance;

            myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Hosting WCF service...");
            // Hosting the endpoint is required. On failure Environment.Exit ends the process at
            // once, so the upgrade and scheduling steps below never run.
            bool hostWCFResult = HostWCFService();
            if (!hostWCFResult)
            {
                myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Could not host the WCF service!");
                Environment.Exit(-1);
            }
            //Update reporting opt-in field for upgrade
            if (Settings.GetInstance().IsFreshInstall == "2")
            {
                // Taken when IsFreshInstall is "2": turns reporting opt-in on, then tries to send
                // contact information. An exception from the send is logged and setup goes on.
                ApplicationSettings.ReportingOptIn = true;
                try
                {
                    AlertManager.Instance.SendContactInfoToServerDuringUpgrade();
                }
                catch (Exception ex)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Error while updating OptInOptOut value during upgrade. " + ex.Message);
                }
            }
            //Do upgrade changes if it's an upgrade and old logo
            if (Settings.GetInstance().IsFreshInstall == "1")
            {
                // Taken when IsFreshInstall is "1": merges the two legacy switch models into one
                // new switch model and moves NAS appliance data onto the storage model. Records
                // are repointed or deleted first and the old models and credentials are deleted
                // last. Any exception is logged and startup moves on to scheduling; nothing here
                // undoes writes already made.
                try
                {

                    // The auto-update icon is switched off as part of this upgrade path.
                    ApplicationSettings.EnableAutoUpdateIcon = false;
                    PersistenceManager upgradeManager = PersistenceManager.GetInstance();
                    // All five tables are loaded once into memory. Later loops work on these
                    // lists, so rows deleted from the database in one step are still present in
                    // the lists.
                    List<DeviceModel> deviceList = upgradeManager.Get<DeviceModel>();
                    List<Asset> assetList = upgradeManager.Get<Asset>();
                    List<AssetOverview> assetOverviewList = upgradeManager.Get<AssetOverview>();
                    List<DeviceModelPropertiesMapper> deviceModelPropertiesMapperList = upgradeManager.Get<DeviceModelPropertiesMapper>();
                    List<SerialNumberServiceTagMapper> serialNumberServiceTagMapperList = upgradeManager.Get<SerialNumberServiceTagMapper>();
                    // List.Find returns null when no model has that name, so every later use of
                    // these four models is guarded by a null check.
                    DeviceModel force10Model = deviceList.Find((DeviceModel item) => { return item.Name == "FORCE10"; });
                    DeviceModel powerConnectModel = deviceList.Find((DeviceModel item) => { return item.Name == "POWERCONNECT"; });
                    DeviceModel nasApplianceModel = deviceList.Find((DeviceModel item) => { return item.Name == "NASAPPLIANCE"; });
                    DeviceModel equalLogicModel = deviceList.Find((DeviceModel item) => { return item.Name == "EQUALLOGIC"; });
                    bool isForce10CryptoIssue = false;
                    bool isPowerConnectCryptoIssue = false;
                    bool isNasApplianceCredentialDropped = false;
                    Credential oldCredential = null;
                    // A new SWITCH device type is created inline for the merged model; no existing
                    // type is looked up.
                    DeviceType dt = new DeviceType { Name = "SWITCH", Description = "Switch" };
                    // The merged switch model takes its schedule policy from the POWERCONNECT
                    // model, and has none when that model is absent.
                    DeviceModel torritixNetworking = new DeviceModel { DeviceType = dt, Name = "DELLNETWORKING", SchedulePolicy = powerConnectModel == null ? null : powerConnectModel.SchedulePolicy };
                    // A credential object whose user name and password are both empty is treated
                    // as unusable. It is detached from the model and the flag is set, so that
                    // model's property rows are deleted later instead of moved.
                    if (force10Model != null && force10Model.Credentials != null && string.IsNullOrEmpty(force10Model.Credentials.UserName) && string.IsNullOrEmpty(force10Model.Credentials.Password))
                    {
                        force10Model.Credentials = null;
                        isForce10CryptoIssue = true;
                    }
                    // Same check for the other legacy switch model.
                    if (powerConnectModel != null && powerConnectModel.Credentials != null && string.IsNullOrEmpty(powerConnectModel.Credentials.UserName) && string.IsNullOrEmpty(powerConnectModel.Credentials.Password))
                    {
                        powerConnectModel.Credentials = null;
                        isPowerConnectCryptoIssue = true;
                    }
                    // When one or both legacy models are missing or have no credentials, at most
                    // one credential is left. The merged model takes force10Model's credential if
                    // it has one, otherwise powerConnectModel's, otherwise none.
                    if (force10Model == null || force10Model.Credentials == null || powerConnectModel == null || powerConnectModel.Credentials == null)
                    {
                        torritixNetworking.Credentials = (force10Model == null ? null : force10Model.Credentials) ?? (powerConnectModel == null ? null : powerConnectModel.Credentials);
                    }
                    else
                    {
                        // Both legacy models still have credentials, so neither is chosen. Their
                        // property mapper rows and properties are deleted, the merged model gets
                        // no credential, and both credentials are deleted near the end.
                        foreach (var device in deviceModelPropertiesMapperList)
                        {
                            // The second mapper pass below uses the same condition as the branch
                            // above, so each legacy mapper row is handled by only one of the two
                            // passes.
                            if (device.DeviceModel.Name == "FORCE10" || device.DeviceModel.Name == "POWERCONNECT")
                            {
                                upgradeManager.Delete<DeviceModelPropertiesMapper>(device);
                                upgradeManager.Delete<DeviceProperties>(device.DeviceProperty);
                            }
                        }
                        torritixNetworking.Credentials = null;

                    }
                    // Update is the call that stores the newly built merged model; assets and
                    // mappers point at it below.
                    upgradeManager.Update<DeviceModel>(torritixNetworking);
                    // NAS credentials are handled only when that model exists and has a
                    // credential.
                    if (nasApplianceModel != null && nasApplianceModel.Credentials != null)
                    {
                        // The storage model can take the NAS credential only when it exists and
                        // has none of its own. In that case the credential moves and the NAS
                        // property mappers are repointed to the storage model.
                        if (equalLogicModel != null && equalLogicModel.Credentials == null)
                        {
                            equalLogicModel.Credentials = nasApplianceModel.Credentials;
                            upgradeManager.Update<DeviceModel>(equalLogicModel);
                            foreach (var device in deviceModelPropertiesMapperList)
                            {
                                if (device.DeviceModel.Name == "NASAPPLIANCE")
                                {
                                    device.DeviceModel = equalLogicModel;
                                    upgradeManager.Update<DeviceModelPropertiesMapper>(device);
                                }
                            }
                        }
                        else
                        {
                            // Otherwise the NAS mappers and their properties are deleted. The
                            // credential is detached and kept in oldCredential, and is deleted
                            // after the NAS model itself is gone.
                            foreach (var device in deviceModelPropertiesMapperList)
                            {
                                if (device.DeviceModel.Name == "NASAPPLIANCE")
                                {
                                    upgradeManager.Delete<DeviceModelPropertiesMapper>(device);
                                    upgradeManager.Delete<DeviceProperties>(device.DeviceProperty);
                                }

                            }
                            oldCredential = nasApplianceModel.Credentials;
                            nasApplianceModel.Credentials = null;
                            isNasApplianceCredentialDropped = true;
                        }
                    }
                    // Assets on either legacy switch model move to the merged model. NAS assets
                    // move to equalLogicModel, which is null if no storage model was found.
                    foreach (var asset in assetList)
                    {
                        // After the first move an asset's model name is no longer a legacy switch
                        // name, so the NAS check below cannot also match that asset.
                        if (asset.DeviceModel.Name == "FORCE10" || asset.DeviceModel.Name == "POWERCONNECT")
                        {
                            asset.DeviceModel = torritixNetworking;
                            upgradeManager.Update<Asset>(asset);
                        }
                        if (asset.DeviceModel.Name == "NASAPPLIANCE")
                        {
                            asset.DeviceModel = equalLogicModel;
                            upgradeManager.Update<Asset>(asset);
                        }

                    }
                    // Overview rows are matched on their display strings, not on model objects.
                    // Switch rows get the new description, and NAS rows get both a new model name
                    // and a new description.
                    foreach (var assetOverview in assetOverviewList)
                    {
                        if (assetOverview.DeviceType == "Switch")
                        {
                            assetOverview.DeviceTypeDescription = "Torritix Networking";
                            upgradeManager.Update<AssetOverview>(assetOverview);
                        }
                        if (assetOverview.Model == "NASAppliance")
                        {
                            assetOverview.DeviceTypeDescription = "EqualLogic Storage";
                            assetOverview.Model = "EqualLogic";
                            upgradeManager.Update<AssetOverview>(assetOverview);
                        }
                    }
                    // Second pass over the switch mappers, only when the credential choice was
                    // made at the earlier branch. A model flagged for an empty credential loses
                    // its mapper rows and properties; the other model's rows are repointed to the
                    // merged model.
                    if (force10Model == null || force10Model.Credentials == null || powerConnectModel == null || powerConnectModel.Credentials == null)
                    {
                        foreach (var device in deviceModelPropertiesMapperList)
                        {
                            if (device.DeviceModel.Name == "FORCE10")
                            {
                                if (isForce10CryptoIssue)
                                {
                                    upgradeManager.Delete<DeviceModelPropertiesMapper>(device);
                                    upgradeManager.Delete<DeviceProperties>(device.DeviceProperty);
                                }
                                else
                                {
                                    device.DeviceModel = torritixNetworking;
                                    upgradeManager.Update<DeviceModelPropertiesMapper>(device);
                                }

                            }
                            if (device.DeviceModel.Name == "POWERCONNECT")
                            {
                                if (isPowerConnectCryptoIssue)
                                {
                                    upgradeManager.Delete<DeviceModelPropertiesMapper>(device);
                                    upgradeManager.Delete<DeviceProperties>(device.DeviceProperty);
                                }
                                else
                                {
                                    device.DeviceModel = torritixNetworking;
                                    upgradeManager.Update<DeviceModelPropertiesMapper>(device);
                                }
                            }
                        }
                    }
                    // Serial number mappings for both legacy switch models are repointed to the
                    // merged model, whichever credential branch was taken.
                    foreach (var sn in serialNumberServiceTagMapperList)
                    {
                        if (sn.DeviceModel.Name == "FORCE10" || sn.DeviceModel.Name == "POWERCONNECT")
                        {
                            sn.DeviceModel = torritixNetworking;
                            upgradeManager.Update<SerialNumberServiceTagMapper>(sn);
                        }
                    }
                    // The old models are deleted only after every loaded asset, overview, mapper
                    // and serial row that pointed at them has been moved or removed.
                    if (force10Model != null)
                    {
                        upgradeManager.Delete<DeviceModel>(force10Model);
                    }
                    if (powerConnectModel != null)
                    {
                        upgradeManager.Delete<DeviceModel>(powerConnectModel);
                    }
                    if (nasApplianceModel != null)
                    {
                        upgradeManager.Delete<DeviceModel>(nasApplianceModel);
                    }
                    // True only in the branch where both legacy credentials survived, so the
                    // merged model holds neither and both can be deleted. In the other branches
                    // the surviving credential now belongs to the merged model and is kept.
                    if (force10Model != null && force10Model.Credentials != null && powerConnectModel != null && powerConnectModel.Credentials != null)
                    {
                        upgradeManager.Delete<Credential>(force10Model.Credentials);
                        upgradeManager.Delete<Credential>(powerConnectModel.Credentials);
                    }
                    // The NAS credential is deleted only when it was dropped. When it moved to the
                    // storage model it stays.
                    if (isNasApplianceCredentialDropped)
                    {
                       upgradeManager.Delete<Credential>(oldCredential);
                    }

                }
                catch (Exception ex)
                {
                    // Logs only the exception message; writes already made by the steps above
                    // remain.
                    myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Error during upgrade of rebranded switches: " + ex.Message);
                }

            }
            myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Scheduling tasks...");
            // Runs on every start, after the upgrade step, so jobs are always re-registered with
            // current settings.
            ScheduleTasks();

            myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Updating registry...");
            // Stored in the local time format of the host, not in UTC.
            mySettings.LastStartupTime = DateTime.Now.ToString();
            // A one-time registration at startup, separate from the recurring registration job
            // queued in ScheduleTasks.
            RegisterForCloudUI();
        }

        /// <summary>
        /// Builds a WebProxy from the application settings and makes it the process-wide default.
        /// With authentication on, the configured user name is split into domain and user. Example:
        /// "CORP\svc" gives domain "CORP" and user "svc", while "svc" alone gives user "svc" with
        /// domain ".".
        /// </summary>
        private void ConfigureProxy()
        {
            Logger myLogger = Logger.GetInstance();

            myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Configuring proxy");
            WebProxy myProxy = null;

            // setting up for windows authentication
            string fullOriginalUsername = ApplicationSettings.ProxyUserName;
            // Without authentication the proxy carries no credentials, and the name read above is
            // not used.
            if (ApplicationSettings.UseProxyAuthentication)
            {
                string windowsUserName, windowDomainName;
                // Only the first backslash counts, so "A\B\c" gives domain "A" and user "B\c".
                int ndx = ApplicationSettings.ProxyUserName.IndexOf('\\');
                if (ndx == -1)
                {
                    windowsUserName = fullOriginalUsername;
                    // "." is passed as the domain when the name has no domain part.
                    windowDomainName = ".";
                }
                else
                {
                    // Everything before the backslash is the domain and everything after it is the
                    // user.
                    windowDomainName = fullOriginalUsername.Substring(0, ndx);
                    windowsUserName = fullOriginalUsername.Substring(ndx + 1);
                }
                myLogger.LogEvent(this.GetType().Name, LogLevel.DEBUG, "windowDomainName=" + windowDomainName + ";windowUserName=" + windowsUserName);
                myProxy = new WebProxy("http://" + ApplicationSettings.ProxyServerAddress + ":" + ApplicationSettings.ProxyPortNumber + "/", false, null,
                    new NetworkCredential(windowsUserName, PluginExtension.ConvertSecureStringToString(ApplicationSettings.ProxyPassword), windowDomainName));
            }
            else
            {
                myProxy = new WebProxy("http://" + ApplicationSettings.ProxyServerAddress + ":" + ApplicationSettings.ProxyPortNumber + "/");
            }
            // Affects every later request in the process that uses the default proxy.
            WebRequest.DefaultWebProxy = myProxy;
        }

        private bool validateProxyData()
        {
            return true;
        }

        /// <summary>
        /// Stop sequence: ask the service control manager for more time, close the WCF host, stop
        /// the scheduler, then record the stop time. The setup thread is not waited for, so a stop
        /// that comes early can find the host or scheduler not yet created.
        /// </summary>
        protected override void OnStop()
        {
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Stopping service...");
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Stopping WCF service...");

            try
            {
                // 420000 ms asks for seven more minutes. On Windows this can throw
                // InvalidOperationException when it is called outside a pending stop; only
                // NotImplementedException is caught here.
                this.RequestAdditionalTime(420000);
            }
            catch (NotImplementedException)
            {
                // Mono's service host has no service control manager to ask, and stops the service when OnStop returns.
            }

            // Null when hosting never ran or failed. Setting it back to null prevents a second
            // close.
            if (myServiceHost != null)
            {
                myServiceHost.Close();
                myServiceHost = null;
            }

            // stop scheduler
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Stopping Scheduler...");
            // The scheduler is stopped only after the WCF host is closed, so no new calls arrive
            // while jobs wind down.
            if (myScheduleManager != null)
            {
                myScheduleManager.Stop();
            }

            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Updating registry...");
            // Stored in local time format, matching LastStartupTime.
            Settings.GetInstance().LastStopTime = DateTime.Now.ToString();

            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Service stopped.");
        }

        /// <summary>
        /// Handler for the Settings event wired in the constructor. It logs the change at WARN
        /// level first, then applies the new level as the threshold of the file appender.
        /// </summary>
        protected void LogFileLevelChanged(object sender, EventArgs e)
        {
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.WARN, string.Format("LogFileLevel Changed to {0}", Settings.GetInstance().LogFileLevel.ToString()));
            // The threshold is passed as the level's string form, so the logger has to accept that
            // spelling.
            Logger.GetInstance().SetThreshold(Logger.GetInstance().LogFileAppenderType, Settings.GetInstance().LogFileLevel.ToString());
        }

        /// <summary>
        /// Same steps for the Windows event log appender when its configured level changes.
        /// </summary>
        protected void WindowsEventLogLevelChanged(object sender, EventArgs e)
        {
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.WARN, string.Format("WindowsLevel Changed to {0}", Settings.GetInstance().WindowsEventLogLevel.ToString()));
            Logger.GetInstance().SetThreshold(Logger.GetInstance().WindowsEventLogAppenderType, Settings.GetInstance().WindowsEventLogLevel.ToString());
        }

        /// <summary>
        /// Builds and opens a WS-HTTP host for the singleton service object at
        /// HostedService.ServiceUri. Returns false instead of throwing when anything fails. It uses
        /// the myLogger field, so StartConfigThread must have set it first.
        /// </summary>
        private Boolean HostWCFService()
        {
            Boolean retVal = true;

            // stop 
            if (myServiceHost != null)
            {
                // A host left from an earlier call is closed before the field is replaced. This
                // method can therefore be called again, though the field is not cleared here.
                myServiceHost.Close();
            }

            // WCF accepts a ready-made service object only when that service type is set to a
            // single instance context; otherwise hosting throws and ends in the catch below.
            try
            {
                // get the windows service uri
                Uri uriWindowsService = HostedService.ServiceUri;

                // get the instance of service implementation class
                PhomePluginWCFService.PhomePluginWCFService myPhomeWCFService = PhomePluginWCFService.PhomePluginWCFService.Instance;

                // create the service host
                myServiceHost = new ServiceHost(myPhomeWCFService, new Uri[] { uriWindowsService });

                // create the binding
                WSHttpBinding wsBinding = new WSHttpBinding();
                // Int32.MaxValue, about 2 GB, is the largest allowed value for both the buffer
                // pool and the received message size. Large messages therefore never fail on size
                // limits.
                wsBinding.MaxBufferPoolSize = Int32.MaxValue;
                wsBinding.MaxReceivedMessageSize = Int32.MaxValue;
                // An infinite ReceiveTimeout means sessions on this binding are never closed
                // because the client has gone quiet.
                wsBinding.ReceiveTimeout = TimeSpan.MaxValue;
                // Message security signs and encrypts each SOAP message instead of relying on
                // HTTPS transport.
                wsBinding.Security.Mode = SecurityMode.Message;
                // add end point
                myServiceHost.AddServiceEndpoint(typeof(IPhomePluginWCFService), wsBinding, HostedService.ServiceEndpoint);

                // HttpGetEnabled publishes the service metadata with HTTP GET at the base address,
                // which works because the base URI is HTTP.
                ServiceMetadataBehavior myBehavior = new ServiceMetadataBehavior();
                myBehavior.HttpGetEnabled = true;
                myServiceHost.Description.Behaviors.Add(myBehavior);

                // Whether or not the host already has a debug behavior, the result is that
                // exception details are never included in faults sent to clients.
                ServiceDebugBehavior debug = myServiceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
                if (debug == null)
                {
                    myServiceHost.Description.Behaviors.Add(new ServiceDebugBehavior() { IncludeExceptionDetailInFaults = false });
                }
                else
                {
                    if (debug.IncludeExceptionDetailInFaults)
                    {
                        debug.IncludeExceptionDetailInFaults = false;
                    }
                }

                // Open binds the HTTP address. A port conflict or missing URL permission throws
                // here and ends in the catch.
                myServiceHost.Open();
            }
            catch (Exception ex)
            {
                // A host that failed to open may be faulted, and Close would throw on a faulted
                // host. Abort tears it down without that risk.
                myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Error trying to start WCF service: " + ex.Message);
                if (myServiceHost != null)
                {
                    myServiceHost.Abort();
                }
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Registers every recurring job. For most job types it first deletes any scheduled job
        /// whose name contains that type name, then schedules a fresh one. The name list is read
        /// once, so jobs added during this method are not in it. Any exception ends the whole
        /// method, which leaves the later jobs unscheduled and the scheduler not started.
        /// </summary>
        private void ScheduleTasks()
        {
            try
            {
                // get the instance of the ScheduleManager
                myScheduleManager = ScheduleManager.GetInstance();

                // Reused for each job; values are in minutes until they are multiplied by 60,
                // except for the inventory update, where the value is in seconds.
                int interval = 0;

                // The validation monitor and the case prefetch job are set up before the job names
                // are read, and this job has no delete-first step.
                DeviceValidationMonitor.Initialize();
                var casePreFetchJob = new CasePreFetchJob();
                myScheduleManager.ScheduleTask(casePreFetchJob);

                // get a list of jobs
                List<String> jobNames = myScheduleManager.GetJobNames();

                // if there are any existing OMEQueryjob
                List<String> QueryJobs = jobNames.FindAll((String test) => { return test.Contains(typeof(OMEQueryJob).Name); });

                // Matching uses Contains, so any job whose name only contains the type name is
                // deleted as well. A failed delete is logged and the new job is still added.
                if (QueryJobs != null && QueryJobs.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.DEBUG, "OMEQueryJob already exists in Scheduler. Rescheduling...");
                    foreach (String job in QueryJobs)
                    {
                        if (!myScheduleManager.DeleteJob(job))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete OMEQueryJob!");
                        }
                    }
                }


                // add a monitor for the query job
                interval = Settings.GetInstance().OMEQueryRateMinutes;
                // The rate is read from Settings, not from ApplicationSettings.
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Adding Job to query OME REST service every " + interval + " minute(s).");
                var omeQueryJob = new OMEQueryJob();
                // The first run is 10 seconds from now in UTC. interval * 60 turns minutes into
                // seconds, so a rate of 15 gives 900.
                myScheduleManager.ScheduleTask(omeQueryJob, DateTime.UtcNow.AddSeconds(10), -1, interval * 60);
                // Short pauses between registrations.
                Thread.Sleep(500);

                // if there are any existing GetInventoryjob
                QueryJobs = jobNames.FindAll((String test) => { return test.Contains(typeof(GetInventoryJob).Name); });

                // Same replace pattern for the inventory fetch job.
                if (QueryJobs != null && QueryJobs.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "GetInventoryJob already exists in Scheduler. Rescheduling...");
                    foreach (String job in QueryJobs)
                    {
                        if (!myScheduleManager.DeleteJob(job))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete GetInventoryJob!");
                        }
                    }
                }


                // add a monitor for the query job
                interval = Convert.ToInt16(ApplicationSettings.GetInventoryRateMinutes);
                // The rate comes from the config value that SetDbAppSettings copied.
                // Convert.ToInt16 turns null into 0 but throws on text that is not a number or is
                // above 32767, which sends control to the catch and stops all later scheduling.
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Adding GetInventoryJob to query the server every {0} minute(s). ", interval));
                var getInventoryJob = new GetInventoryJob();
                // This overload takes numeric arguments only, unlike the start time form used for
                // the other interval jobs.
                myScheduleManager.ScheduleTask(getInventoryJob, 0, 0, 0, -1, interval * 60);
                Thread.Sleep(500);

                // if there are any existing CaseQueryJob
                QueryJobs = jobNames.FindAll((String test) => { return test.Contains(typeof(CaseQueryJob).Name); });

                // Same replace pattern for the case query job.
                if (QueryJobs != null && QueryJobs.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "CaseQueryJob already exists in Scheduler. Rescheduling...");
                    foreach (String job in QueryJobs)
                    {
                        if (!myScheduleManager.DeleteJob(job))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete CaseQueryJob!");
                        }
                    }
                }

                // add a monitor for the query job
                interval = Settings.GetInstance().CaseQueryRateMinutes;
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Adding Job to query the server every {0} minute(s). ", interval));
                var caseQueryJob = new CaseQueryJob();
                // The first run is four minutes after startup, later than the 10-second start of
                // the query job.
                myScheduleManager.ScheduleTask(caseQueryJob, DateTime.UtcNow.AddMinutes(4), -1, interval * 60);


                // if there are any existing CleanLogsJob
                QueryJobs = jobNames.FindAll((String test) => { return test.Contains(typeof(CleanLogsJob).Name); });

                // Same replace pattern for the log cleaning job.
                if (QueryJobs != null && QueryJobs.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "CleanLogsJob already exists in Scheduler. Rescheduling...");
                    foreach (String job in QueryJobs)
                    {
                        if (!myScheduleManager.DeleteJob(job))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete CleanLogsJob!");
                        }
                    }
                }

                // schedules a job regularly called Log cleaning that cleans out the logging directory at regular intervals

                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Creating Log Cleaning Job.  It will erase logs older than {0} days from {1}.", 
                    Settings.GetInstance().MaxLogDays, Settings.GetInstance().LogDir));
                // The log directory and age limit are read once when the job is built, so later
                // settings changes take effect only at the next start. The cron expression that
                // follows fires daily at 00:00:00 (seconds, minutes, hours, day, month, weekday).
                var cleanLogsJob = new CleanLogsJob(Settings.GetInstance().LogDir, Settings.GetInstance().MaxLogDays);

                // runs at midnight in the morning
                myScheduleManager.ScheduleTask(cleanLogsJob, "0 0 0 * * ?");


                // if there are any existing UpdateAssetInventoryJob
                var updateAssetInventoryJobs = jobNames.FindAll((String test) => { return test.Contains(typeof(UpdateAssetInventoryJob).Name); });

                // Same replace pattern for the inventory update job.
                if (updateAssetInventoryJobs != null && updateAssetInventoryJobs.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "UpdateAssetInventoryJob already exists in Scheduler. Rescheduling...");
                    foreach (String job in updateAssetInventoryJobs)
                    {
                        if (!myScheduleManager.DeleteJob(job))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete UpdateAssetInventoryJob!");
                        }
                    }
                }

                // The rate is in days and the interval is in seconds: 7 days gives 7 × 86400 =
                // 604800.
                var interval_days = Settings.GetInstance().AssetInventoryRateDays;
                interval = interval_days * 24 * 60 * 60;
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Adding Job to update inventory every " + interval_days + " days.");

                var updateInventoryJob = new UpdateAssetInventoryJob();

                string last_done_time = Settings.GetInstance().LastAssetInventory;
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "LastAssetInventory: " + (last_done_time ?? ""));

                // Default first run is 30 minutes after now in UTC. A stored last run can only
                // push it later.
                DateTime next_job_time = DateTime.UtcNow.AddMinutes(30.0);
                bool isUTC = true;
                // A missing, blank or unparseable LastAssetInventory keeps the default.
                if (!string.IsNullOrWhiteSpace(last_done_time))
                {
                    DateTime lastInDateTime = new DateTime();
                    if (DateTime.TryParse(last_done_time, out lastInDateTime))
                    {
                        // Next run after the last one is last + days + 30 minutes. With a 7-day
                        // rate and a last run 2 days ago, that is about 5 days and 30 minutes from
                        // now, so it is used. With a last run 10 days ago it is in the past, so
                        // the 30-minute default stays.
                        DateTime nextOnLastJobTime = lastInDateTime.Add(new TimeSpan(interval_days, 0, 30, 0));
                        if (next_job_time < nextOnLastJobTime)
                        {
                            next_job_time = nextOnLastJobTime;
                            // The parsed time carries no UTC marker, so the log line below drops
                            // the " in UTC" suffix.
                            isUTC = false;
                        }
                    }
                }

                // Used only in the log message.
                var utc_str = isUTC ? " in UTC" : "";
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Next inventory on: " + next_job_time.ToString() + utc_str);


                // Interval here is already in seconds, so it is not multiplied by 60.
                myScheduleManager.ScheduleTask(updateInventoryJob, next_job_time, -1, interval);


                // if there are any existing LogFileUploaderJob
                var logFileUploaderJobs = jobNames.FindAll((String logFileUploaderJob) => { return logFileUploaderJob.Contains(typeof(LogFileUploaderJob).Name); });

                // Same replace pattern for the log upload job.
                if (logFileUploaderJobs != null && logFileUploaderJobs.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "LogFileUploaderJob already exists in Scheduler. Deleting them...");
                    foreach (String job in logFileUploaderJobs)
                    {
                        if (!myScheduleManager.DeleteJob(job))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete LogFileUploaderJob!");
                        }
                    }
                }

                // upload log file every night at 12:05 AM
                var logFileUploaderJob = new LogFileUploaderJob();
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Adding Job to UPLOAD LOG file every night at 12:05AM ");
                // Fires daily at 00:05:00, five minutes after log cleaning, which is set for
                // 00:00:00.
                myScheduleManager.ScheduleTask(logFileUploaderJob, "0 5 0 * * ?");


                // Same replace pattern for the scheduled diagnostics trigger.
                var triggerScheduledDiagsJobs = jobNames.FindAll((String triggerScheduledDiagsJob) => { return triggerScheduledDiagsJob.Contains(typeof(TriggerScheduledDiagsJob).Name); });

                if (triggerScheduledDiagsJobs != null && triggerScheduledDiagsJobs.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "TriggerScheduledDiags already exists in Scheduler. Deleting them...");
                    foreach (String job in triggerScheduledDiagsJobs)
                    {
                        if (!myScheduleManager.DeleteJob(job))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete TriggerScheduledDiags job!");
                        }
                    }
                }

                // initializing the schedule diagnostic services jobs
                var triggerScheduledDiagsJob = new TriggerScheduledDiagsJob();
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Adding TriggerScheduledDiags Job");
                // Scheduled with no time arguments, the same way as the case prefetch job.
                myScheduleManager.ScheduleTask(triggerScheduledDiagsJob);

                // Same replace pattern for the basic warranty case cleanup job.
                var cleanBasicWarrantyCaseJobs = jobNames.FindAll((String cleanBasicWarrantyCaseJob) => { return cleanBasicWarrantyCaseJob.Contains(typeof(CleanBasicWarrantyCaseJob).Name); });

                if (cleanBasicWarrantyCaseJobs != null && cleanBasicWarrantyCaseJobs.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "CleanBasicWarrantyCaseJob already exists in Scheduler. Deleting them...");
                    foreach (String cJob in cleanBasicWarrantyCaseJobs)
                    {
                        if (!myScheduleManager.DeleteJob(cJob))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete CleanBasicWarrantyCaseJob!");
                        }
                    }
                }

                var cleanBasicWarrantyCaseJob = new CleanBasicWarrantyCaseJob();
                // The cron expression is read from app.config key CleanBasicWarrantyCaseJobKey. A
                // missing key gives null, which is passed to the scheduler unchanged.
                myScheduleManager.ScheduleTask(cleanBasicWarrantyCaseJob, ConfigurationManager.AppSettings["CleanBasicWarrantyCaseJobKey"]);
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Added the Job to delete the older case from db having basic warranty at {0}", ConfigurationManager.AppSettings["CleanBasicWarrantyCaseJobKey"]));

                // Same replace pattern for the cloud UI registration job.
                var cloudUIRegistrationJobs = jobNames.FindAll((String cloudUIRegistrationJob) => { return cloudUIRegistrationJob.Contains(typeof(CloudUIRegistrationJob).Name); });

                if (cloudUIRegistrationJobs != null && cloudUIRegistrationJobs.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "CloudUIRegistrationJob already exists in Scheduler. Deleting them...");
                    foreach (String cJob in cloudUIRegistrationJobs)
                    {
                        if (!myScheduleManager.DeleteJob(cJob))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete CloudUIRegistrationJob!");
                        }
                    }
                }
                var cloudUIRegJob = new CloudUIRegistrationJob();

                // Each start picks a new random daily time between 23:00 and 04:59, so installs do
                // not all register at the same moment.
                string randomCronExpression = GenerateRandomCronStringForNonBusinessHour();
                // This recurring registration is separate from the one-time call to
                // RegisterForCloudUI at the end of setup.
                myScheduleManager.ScheduleTask(cloudUIRegJob, randomCronExpression);
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Added the Job to Register for Cloud UI {0}", randomCronExpression));

                // Same replace pattern for the device upload job.
                var deviceUploadJobs = jobNames.FindAll((String deviceUploadJob) => { return deviceUploadJob.Contains(typeof(DeviceUploadJob).Name); });

                if (deviceUploadJobs != null && deviceUploadJobs.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "DeviceUploadJob already exists in Scheduler. Deleting them...");
                    foreach (String dJob in deviceUploadJobs)
                    {
                        if (!myScheduleManager.DeleteJob(dJob))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete DeviceUploadJob!");
                        }
                    }
                }
                // upload devices to server
                string deviceUploadCronExpression = GenerateRandomCronStringForNonBusinessHour();
                // Queues the job object created in StartConfigThread, not a new one, and gives it
                // its own random night time.
                myScheduleManager.ScheduleTask(deviceUploadJob, deviceUploadCronExpression);
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Added the Job to upload the devices to server {0}", deviceUploadCronExpression));

                // Same replace pattern for the update job, whose cron expression comes from the
                // UpdateDSA config key.
                var dsaUpdateJobs = jobNames.FindAll((String dsaUpdateJob) => { return dsaUpdateJob.Contains(typeof(DSAUpdateJob).Name); });

                if (dsaUpdateJobs != null && dsaUpdateJobs.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "DSAUpdateJob already exists in Scheduler. Deleting them...");
                    foreach (String dsaJob in dsaUpdateJobs)
                    {
                        if (!myScheduleManager.DeleteJob(dsaJob))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete DSAUpdateJob!");
                        }
                    }
                }
                var updateDSAJob = new DSAUpdateJob();
                myScheduleManager.ScheduleTask(updateDSAJob, ConfigurationManager.AppSettings["UpdateDSA"]);
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Added the Job to update SA {0}", ConfigurationManager.AppSettings["UpdateDSA"]));

            
                // Same replace pattern for the network validation job, whose schedule is read from
                // NetworkValidationJobCron.
                var networkValidationJobStrings = jobNames.FindAll((String networkValidationJob) => { return networkValidationJob.Contains(typeof(NetworkValidationJob).Name); });

                if (networkValidationJobStrings != null && networkValidationJobStrings.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "NetworkValidationJob already exists in Scheduler. Deleting them...");
                    foreach (String networkjob in networkValidationJobStrings)
                    {
                        if (!myScheduleManager.DeleteJob(networkjob))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete NetworkValidationJob!");
                        }
                    }
                }
                //Validate Network Connectivity
                var validateNetworkJob = new NetworkValidationJob();
                myScheduleManager.ScheduleTask(validateNetworkJob, ConfigurationManager.AppSettings["NetworkValidationJobCron"]);
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Added the Job to validate Network Connectivity  {0}", ConfigurationManager.AppSettings["NetworkValidationJobCron"]));

                // Same replace pattern for the failed device email job.
                var emailNotificationForFailedDevicesJobStrings = jobNames.FindAll((String emailNotificationForFailedDevices) => { return emailNotificationForFailedDevices.Contains(typeof(EmailNotificationForFailedDevices).Name); });

                if (emailNotificationForFailedDevicesJobStrings != null && emailNotificationForFailedDevicesJobStrings.Count > 0)
                {
                    myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "EmailNotificationForFailedDevices already exists in Scheduler. Deleting them...");
                    foreach (String emailNotificationJob in emailNotificationForFailedDevicesJobStrings)
                    {
                        if (!myScheduleManager.DeleteJob(emailNotificationJob))
                        {
                            myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete EmailNotificationForFailedDevices!");
                        }
                    }
                }

                var emailNotificationForFailedDevicesJob = new EmailNotificationForFailedDevices();
                // Fires daily at 17:00:00. The trailing field is the optional year, left open.
                myScheduleManager.ScheduleTask(emailNotificationForFailedDevicesJob, "0 0 17 1/1 * ? *");
                myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, string.Format("Added the Job to update SA {0}", "0 0 17 1/1 * ? *"));

                // These two helpers read the job names again and run their own replace step before
                // the scheduler starts.
                ScheduleCollectAssetInventoryJob();
                ScheduleUploadAssetInventoryJob();

                // Started only after every job is registered. An exception earlier in this method
                // skips this call, and no job runs.
                myScheduleManager.Start();

            }
            catch (Exception ex)
            {
                // ex.ToString() logs the stack trace as well as the message.
                Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.ERROR, "Error: " + ex.ToString());
            }

        }

        /// <summary>
        /// Replaces any scheduled collect-inventory job with one that fires daily at 00:00:00, the
        /// same time as log cleaning. It reads the job names fresh because it runs after the other
        /// jobs were added.
        /// </summary>
        private void ScheduleCollectAssetInventoryJob()
    {
        // Uses the schedule manager field, so it depends on ScheduleTasks having set it.
        List<string> jobNames = this.myScheduleManager.GetJobNames();
        // Contains matching here too: any job name that contains the type name is removed.
        var collectAssetInventoryJobs = jobNames.FindAll(test => { return test.Contains(typeof (CollectAssetInventoryJob).Name); });
        if (collectAssetInventoryJobs != null && collectAssetInventoryJobs.Count > 0)
        {
            this.myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "ScheduleCollectAssetInventoryJob already exists in Scheduler. Rescheduling...");
            foreach (string str in collectAssetInventoryJobs)
            {
                if (!this.myScheduleManager.DeleteJob(str))
                    this.myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete ScheduleCollectAssetInventoryJob!");
            }
        }
        // This runs daily at midnight.
        var cronExpression = "0 0 0 * * ?";
        this.myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Adding Job to collect inventory every days.");
        var collectAssetInventoryJob = new CollectAssetInventoryJob();
        // The job runs once a day on this cron expression and has no start time or repeat
        // interval.
        this.myScheduleManager.ScheduleTask(collectAssetInventoryJob, cronExpression);
    }

        /// <summary>
        /// Replaces any scheduled upload-inventory job with one that fires twice a day, at 03:00
        /// and 15:00.
        /// </summary>
        private void ScheduleUploadAssetInventoryJob()
    {
        List<string> jobNames = this.myScheduleManager.GetJobNames();
        List<string> uploadAssetInventoryJobs = jobNames.FindAll(test => { return test.Contains(typeof (UploadAssetInventoryJob).Name); });
        if (uploadAssetInventoryJobs != null && uploadAssetInventoryJobs.Count > 0)
        {
            this.myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "UploadAssetInventoryJob already exists in Scheduler. Rescheduling...");
            foreach (string str in uploadAssetInventoryJobs)
            {
                if (!this.myScheduleManager.DeleteJob(str))
                    this.myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Failed to delete UploadAssetInventoryJob!");
            }
        }
        // Hours field "3,15" gives two runs a day; "1/1" in the day field means every day starting
        // from the 1st.
        string cronExpression = "0 0 3,15 1/1 * ? *";
        this.myLogger.LogEvent(this.GetType().Name, LogLevel.INFO, "Adding Job to upload inventory every days.");
        var uploadAssetInventoryJob = new UploadAssetInventoryJob();
        this.myScheduleManager.ScheduleTask(uploadAssetInventoryJob, cronExpression);
    }


    /// <summary>
    /// Writes start-up values into ApplicationSettings: the API key chosen by endpoint, the
    /// inventory rate from app.config, and a fixed case expiry. Must run before ScheduleTasks,
    /// which converts the inventory rate.
    /// </summary>
    private void SetDbAppSettings()
        {
            string apiKey = "YOUR_PRODUCTION_API_KEY";
            // Substring test on the phone-home URL. "sit" alone already matches any URL that
            // contains "sit2.", and these test markers can also match inside an unrelated host
            // name.
            if (Settings.GetInstance().PhoneHomeURL.Contains("dit.") || Settings.GetInstance().PhoneHomeURL.Contains("sit2.") || Settings.GetInstance().PhoneHomeURL.Contains("uat.") || Settings.GetInstance().PhoneHomeURL.Contains("sit"))
            {
                apiKey = "YOUR_TEST_API_KEY";
                // The NativeDitKey override from app.config applies only when a test endpoint
                // matched above; production keeps its built-in key.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["NativeDitKey"]))
                {
                    apiKey = ConfigurationManager.AppSettings["NativeDitKey"];
                }
            }
            // The key is stored as a SecureString and is turned back into plain text only where it
            // is used.
            ApplicationSettings.ETorritixAPIKey = PluginExtension.CreateSecureString(apiKey);
            // Copied as raw text; a missing key stores null, which Convert.ToInt16 in
            // ScheduleTasks turns into an interval of 0.
            ApplicationSettings.GetInventoryRateMinutes = ConfigurationManager.AppSettings["GetInventoryJobRateMinutes"];
            // Fixed at "5" on every start, overwriting any earlier stored value.
            ApplicationSettings.CaseExpireDays = "5";
        }
        /// <summary>
        /// Returns a daily cron expression at a random minute within a night hour.
        /// </summary>
        private string GenerateRandomCronStringForNonBusinessHour()
        {
            Random hourGenerator = new Random();
            // Next(23, 29) returns 23 through 28. Values of 24 and up wrap to 0–4, so the hour is
            // 23, 0, 1, 2, 3 or 4. For example, 26 becomes 2.
            int randomHour = hourGenerator.Next(23, 29);
            if (randomHour >= 24)
            {
                randomHour = randomHour - 24;
            }
            Random minGenerator = new Random();
            int randomMin = minGenerator.Next(59);
            // Result has the form "0 m h 1/1 * ? *". With minute 30 and hour 2 it fires daily at
            // 02:30:00.
            return string.Format("0 {0} {1} 1/1 * ? *",randomMin,randomHour);
        }

        /// <summary>
        /// One-time cloud UI registration at startup, skipped when there is no client ID. Log lines
        /// are filed under the registration job type so they sit with that job's own entries.
        /// </summary>
        private void RegisterForCloudUI()
        {
            Logger.GetInstance().LogEvent(typeof(CloudUIRegistrationJob), LogLevel.INFO, "Cloud UI Registration Started.");
            try
            {
                var alertManager = AlertManager.Instance;
                // An empty or null ID skips registration. Unlike the check in setup, any non-empty
                // ID counts here.
                if (!string.IsNullOrEmpty(Settings.GetInstance().ID))
                {
                    // Exceptions from this call are caught below and logged with the exception
                    // object instead of ending setup.
                    alertManager.RegisterForCloudUI();
                }
                else
                {
                    Logger.GetInstance().LogEvent(typeof(CloudUIRegistrationJob), LogLevel.INFO, "There is no Client ID.So stopping the Cloud UI Registration");
                }
                Logger.GetInstance().LogEvent(typeof(CloudUIRegistrationJob), LogLevel.INFO, "Cloud UI Registration Ended.");
            }
            catch (Exception ex)
            {
                myLogger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Error in Registration For Cloud UI", ex);
            }
        }

        /// <summary>
        /// Standard dispose pattern: managed components are released only when called from Dispose
        /// and not from a finalizer, and the base class always gets its call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the component container and sets a literal service name, which the constructor
        /// then replaces with the runtime type name.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "PhomePluginWindowsService";
        }
    }
}
