using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.MicrosoftWrappers;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.Remediation.Agent.Plugin.SARegistration.RestDataModel;
using Torritix.Remediation.SQLiteWrapper.Implementations;
using Torritix.Remediation.SQLiteWrapper.Interfaces;

namespace Torritix.Remediation.Agent.Plugin.SARegistration
{
    /// <summary>
    /// SupportAssist Registration Plugin to get Install Key.
    /// </summary>
    [Plugin("{B87261EB-19AB-44FD-9F0A-0FCEDA86EC5F}", PluginName, Version = PluginVersion)]
    [PluginRequires(Id = "{2A8F20A0-E85C-4182-95D1-C3777661444A}")]
    public partial class SARegistrationPlugin : IAgentPlugin, IAwaitStartup
    {
        #region Private Members

        private const string PluginName = "SA Registration Plugin";

        private const string PluginVersion = "1.0";

        /// <summary>
        /// String containing supportAssist log starter ID
        /// </summary>
        public const string PluginLogId = "SAREG";

        /// <summary>
        /// String containing SupportAssist plugin datastore folder to save data
        /// </summary>
        private const string PluginDataStoreName = "SARegistration";

        /// <summary>
        /// String containing SupportAssist plugin ID to search for SA plugin
        /// </summary>
        private const string SAProxyPluginId = "{e94e0a47-afd9-411a-b95b-7e3c7e42dabb}";

        private readonly IAgent Agent;

        private readonly ILog Log;

        private static readonly AgentPluginInfo AgentPluginInfo = new AgentPluginInfo
        {
            PluginGuid = new Guid("{B87261EB-19AB-44FD-9F0A-0FCEDA86EC5F}"),
            PluginName = PluginName,
            PluginDescription = Common.Resources.SARegistrationPluginDescription,
            PluginVersion = PluginVersion
        };

        /// <summary>
        /// Raised when the Registration event is completed.
        /// </summary>
        public event EventHandler<SARegistrationCompletedEventArgs> SARegistrationComplete;

        /// <summary>
        /// Cancellation token used to cancel device registration.
        /// </summary>
        private readonly CancellationTokenSource TokenSource;

        /// <summary>
        /// Instance of IBackupAndRecovery interface.
        /// </summary>
        private IBackupAndRecovery _backupAndRecovery;

        private readonly object SyncObj = new object();

        /// <summary>
        /// Instance of the <see cref="IProvideDeviceInformation"/>.
        /// </summary>
        private IProvideDeviceInformation _provideDeviceInformation;

        private string _cachedInstallationKey;

        private bool _registrationUpdateIsNeeded;

        /// <summary>
        /// Instance of the <see cref="IRestAdapter"/>.
        /// </summary>
        private IRestAdapter _restAdapter;

        /// <summary>
        /// Instance of the SARegistration workunit processor.
        /// </summary>
        private readonly IWorkUnitProcessor GetTenantFromSAProcessor;

        private ISQLiteDbMgrFactory _dbMgrFactory;

        private ISQLiteDbMgr _saRegistrationCacheDbMgr;

        private readonly IDirectoryWrapper DirectoryWrapper;

        private readonly string SARegCacheDbFolder;

        /// <summary>
        /// Timer to generate get tenant from SA work unit.
        /// </summary>
        private readonly Timer GetTenantFromSAWorkUnitGenerator;

        private IRegistryUtility RegUtility;
        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes an instance of the SupportAssist Registration Plugin.
        /// </summary>
        /// <param name="agent">Instance of the agent on which plugin is to be initialized.</param>
        public SARegistrationPlugin(IAgent agent)
        {
            Agent = agent;
            Log = agent.CreateLogger(PluginLogId, agent.GetType());
            TokenSource = new CancellationTokenSource();
            DirectoryWrapper = new DirectoryWrapper();
            _dbMgrFactory = new SQLiteDbMgrFactory();
            RegUtility = new RegistryUtility(RegistryWrapper.LocalMachine, new DPAPIManager());
            SARegCacheDbFolder = Path.Combine(Agent.AgentDataDirectory, PluginDataStoreName);
            // The backup uses the same folder and database name as CreateSqliteDb so recovery
            // restores the file that is opened afterwards.
            _backupAndRecovery = new BackupAndRecovery(SARegCacheDbFolder, "saregistration_cache", nameof(SARegistrationPlugin), Log, _dbMgrFactory, new SystemThreadingTimerFactory());
            // The final argument is passed as 1, the same count used for every fetch queued by the
            // timer.
            GetTenantFromSAProcessor = new WorkUnitProcessor(Log, "Get Tenant From SA", 1);
            // Created disarmed with infinite due time and period; it fires only after
            // ScheduleGetTenantFromSAWorkUnit sets a due time, and then once.
            GetTenantFromSAWorkUnitGenerator = new Timer(AddGetTenantFromSAWorkUnitToQueue, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Gets the plugin version information.
        /// </summary>
        /// <returns>Agent Plugin Information</returns>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            return AgentPluginInfo;
        }

        /// <summary>
        /// Called when this plug-in is started.
        /// </summary>
        public void OnStartPlugin()
        {
            Log.Info("Plugin Stared.");
        }

        /// <summary>
        /// Called when all plug-ins of the agent have started.
        /// </summary>
        public void OnStartupComplete()
        {
            CreateSqliteDb();
            _restAdapter = (IRestAdapter)Agent.FindPluginByType(typeof(IRestAdapter));
            Log.Trace($"{nameof(OnStartupComplete)}: Scheduling the first fetch of the Registration Id.");
            ScheduleGetTenantFromSAWorkUnit(0);
        }
        
        /// <summary>
        /// Called when this plug-in is stopped.
        /// </summary>
        public void OnStopPlugin()
        {
            // Disarms the fetch timer and waits for a fire in progress, so that no fetch is queued
            // after stop and none reads the token source once it is disposed.
            GetTenantFromSAWorkUnitGenerator.DisposeAsync().AsTask().Wait();
            if (TokenSource != null)
            {
                // Cancels any queued or running fetch, whose PerformProcessing rethrows on this
                // token.
                TokenSource.Cancel();
            }
            // unsubscribe all event handlers from the event.
            SARegistrationComplete = null;
            _saRegistrationCacheDbMgr?.CloseDb();
            // Disposed after the event handlers are dropped and the database closed, so later
            // callbacks find no subscribers.
            TokenSource.Dispose();
            Log.Info("Plugin Stopped.");
        }

        /// <summary>
        /// Create sqlite database and tables
        /// </summary>
        private void CreateSqliteDb()
        {
            if (!DirectoryWrapper.Exists(SARegCacheDbFolder))
            {
                Log.Trace($"CreateSqliteDb - Creating sa registration database folder...");
                DirectoryWrapper.CreateDirectory(SARegCacheDbFolder);
            }

            Log.Trace($"CreateSqliteDb - Creating sa registration database...");
            _saRegistrationCacheDbMgr = _dbMgrFactory.CreateInstance(SARegCacheDbFolder, "saregistration_cache");
            // A failed integrity check closes the connection before recovery so the file is not
            // held open while it is restored or deleted.
            if (_saRegistrationCacheDbMgr.IntegrityCheck() == false)
            {
                _saRegistrationCacheDbMgr.CloseDb(); //close current db connection to SA registration database.
                //Check for database recover.
                Log.Info($"CreateSqliteDb - Database file is corrupted starting recovery..");
                if (_backupAndRecovery.RecoverDatabase())
                {
                    Log.Trace($"CreateSqliteDb - Database file successfully recovered.");
                }
                else
                {
                    Log.Trace($"CreateSqliteDb - Database recovery failed, deleting existing file and will create new database.");
                    // Deleting the corrupt file makes the next CreateInstance start an empty
                    // database, which loses the cached id and version and so triggers a
                    // registration update.
                    File.Delete(Path.Combine(SARegCacheDbFolder, "saregistration_cache.sqlite"));
                }
                //Create database instance after recovery attempt.
                _saRegistrationCacheDbMgr = _dbMgrFactory.CreateInstance(SARegCacheDbFolder, "saregistration_cache");
            }
            Log.Trace($"CreateSqliteDb - Creating sa registration database tables...");
            // Tables are created after any recovery so a recovered or fresh file always has both
            // tables.
            _saRegistrationCacheDbMgr.CreateTable<SARegistrationProductVersionDBO>();
            var prodInfoTable = _saRegistrationCacheDbMgr.GetTableInfo(nameof(SARegistrationProductVersionDBO));
            foreach (SQLite.SQLiteConnection.ColumnInfo prodinfo in prodInfoTable)
            {
                Log.Trace($"CreateSqliteDb Found existing table for SA Registration Product Version, Column Name: {prodinfo.Name}");
            }

            _saRegistrationCacheDbMgr.CreateTable<SARegistrationInstallKeyDBO>();
            var registrationInfoTable = _saRegistrationCacheDbMgr.GetTableInfo(nameof(SARegistrationInstallKeyDBO));
            foreach (SQLite.SQLiteConnection.ColumnInfo registrationInfo in registrationInfoTable)
            {
                Log.Trace($"CreateSqliteDb Found existing table for SA Registration Install Key, Column Name: {registrationInfo.Name}");
            }
        }

        /// <summary>
        /// Schedules a task for getting Registration ID from SA
        /// </summary>
        /// <param name="delayInMinutes">The amount of time to wait before scheduling the work unit, in minutes.</param>
        public void ScheduleGetTenantFromSAWorkUnit(uint delayInMinutes)
        {
            TimeSpan delay = TimeSpan.FromMinutes(delayInMinutes);
            Log.Trace($"{nameof(ScheduleGetTenantFromSAWorkUnit)}: Set the timer to fetch Registration Id from SA.");
            // One-shot: the period is infinite, so each schedule queues exactly one fetch.
            // Example: delayInMinutes 5 gives a due time of 300000 ms.
            GetTenantFromSAWorkUnitGenerator.Change((int)delay.TotalMilliseconds, Timeout.Infinite);
            Log.Info($"{nameof(ScheduleGetTenantFromSAWorkUnit)}: Fetch Registration Id from SA will initiate at {DateTime.Now.AddMinutes(delay.TotalMinutes)}");
        }
        #endregion

        #region Private Methods
        
        /// <summary>
        /// Adds a work unit to get the Registration ID from SA
        /// </summary>
        /// <param name="state">Optional user state</param>
        private void AddGetTenantFromSAWorkUnitToQueue(object state)
        {
            if (Agent != null)
            {
                // Each fire creates a new work unit bound to the plugin's token, so stopping the
                // plugin cancels it.
                GetTenantFromSAWorkUnit workUnit = new GetTenantFromSAWorkUnit(Log, Agent, TokenSource.Token, ProcessGetTenantFromSAResult);
                GetTenantFromSAProcessor.AddWorkUnitToQueue(workUnit);
                Log.Info($"{nameof(AddGetTenantFromSAWorkUnitToQueue)}: {nameof(GetTenantFromSAWorkUnit)} was added to the queue.");
            }
            else
            {
                Log.Warning($"{nameof(AddGetTenantFromSAWorkUnitToQueue)}: Agent was not initiated.");
            }
        }

        /// <summary>
        /// Processes the registration id fetched from SA and updates registration database as needed.
        /// </summary>
        /// <param name="registrationId">The registration id fetched from SA.</param>
        private void ProcessGetTenantFromSAResult(string registrationId)
        {
            if(string.IsNullOrWhiteSpace(registrationId))
            {
                Log.Warning($"{nameof(ProcessGetTenantFromSAResult)}: Registration Id is empty.");
                return;
            }
            // Compares against the key stored in the cache database.
            _cachedInstallationKey = LoadInstallationKeyFromCache();
            RegistrationIdCheck(registrationId, _cachedInstallationKey, _restAdapter);
        }

        /// <summary>
        /// Check for Registration ID and product version changes.  If there is a change to the
        /// installation key, all plugins are informed to reset and registration is kicked off.
        /// The product version is checked against the cached database to trigger registration.
        /// </summary>
        /// <param name="registrationId">Registration Id obtained from SA.</param>
        /// <param name="cachedRegistrationId">Registration ID obtained from cache.</param>
        /// <param name="restAdapter">The RestAdapter instance used to communicate with the RESTful API.</param>
        private void RegistrationIdCheck(string registrationId, string cachedRegistrationId, IRestAdapter restAdapter)
        {
            // Trimmed before comparing and saving, so surrounding whitespace alone never counts as
            // a change.
            string fetchedRegistrationId = registrationId.Trim();
            try
            {
                if (!fetchedRegistrationId.Equals(cachedRegistrationId))
                {
                    // An empty cache is a first-time store: nothing is reset and other plugins are
                    // not told.
                    if (string.IsNullOrWhiteSpace(cachedRegistrationId))
                    {
                        Log.Info($"{nameof(RegistrationIdCheck)}: Registration id not found in cache.");
                    }
                    else
                    {
                        Log.Info($"{nameof(RegistrationIdCheck)}: Registration id changed.");
                        Log.Trace($"{nameof(RegistrationIdCheck)}: From {cachedRegistrationId} to {fetchedRegistrationId}.");
                        //Update plugins
                        ReinitializeDatabase();
                        IList<IFrameworkPlugin> installKeyPlugins = Agent.FindPluginsByType(typeof(INotifyInstallKeyChange));
                        if (installKeyPlugins != null && installKeyPlugins.Any())
                        {
                            foreach (IFrameworkPlugin plugin in installKeyPlugins)
                            {
                                ((INotifyInstallKeyChange)plugin).ReinitializeDatabase();
                            }
                        }
                    }

                    //Save data
                    string pluginId = "{B87261EB-19AB-44FD-9F0A-0FCEDA86EC5F}" + Common.Resources.InstallKeyIdentifier;
                    SARegistrationInstallKeyDBO data = new SARegistrationInstallKeyDBO()
                    {
                        PluginIdentifier = pluginId,
                        SAInstallKey = fetchedRegistrationId,
                    };
                    if (_saRegistrationCacheDbMgr.UpdateOrInsert<SARegistrationInstallKeyDBO>(data))
                    {
                        Log.Info($"{nameof(RegistrationIdCheck)}: Fetched registration id saved in cache.");
                    }
                    else
                    {
                        Log.Warning($"{nameof(RegistrationIdCheck)}: Unable to update or insert registration id in the database.");
                    }

                    // Set even if the save failed, so registration is still announced for the new
                    // id.
                    _registrationUpdateIsNeeded = true;
                }
                else
                {
                    Log.Info($"{nameof(RegistrationIdCheck)}: Fetched registration id is the same as cached registration id.");
                }
            }
            catch (Exception e)
            {
                Log.Fatal($"{nameof(RegistrationIdCheck)}: Failed to process installation key: " + e.Message);
                Log.Trace(e);
            }

            // A separate try so a failure storing the id does not stop the version check or the
            // announcement.
            try
            {
                // Check for product version change
                var pluginId = "{B87261EB-19AB-44FD-9F0A-0FCEDA86EC5F}" + Common.Resources.ProductVersionIdentifier;
                string cachedProductVersion = LoadProductVersionFromCache();
                string currentProductVersion = Agent.ProductVersion;
                // An empty cached version, as after a reset or a new database, always counts as a
                // change and forces an update.
                if (!currentProductVersion.Equals(cachedProductVersion))
                {
                    Log.Trace($"{nameof(OnStartPlugin)}: Product version has changed - updating device registration with Product Version {currentProductVersion}");
                    SARegistrationProductVersionDBO data = new SARegistrationProductVersionDBO()
                    {
                        PluginIdentifier = pluginId,
                        CurrentProductVersion = currentProductVersion
                    };
                    if (_saRegistrationCacheDbMgr.UpdateOrInsert<SARegistrationProductVersionDBO>(data))
                    {
                        Log.Trace($"{nameof(RegistrationIdCheck)}: Product version saved in cache.");
                    }
                    else
                    {
                        Log.Warning($"{nameof(RegistrationIdCheck)}: Unable to update or insert product version in the database.");
                    }
                    _registrationUpdateIsNeeded = true;
                }

                if (_registrationUpdateIsNeeded)
                {
                    Log.Trace($"{nameof(RegistrationIdCheck)}: Getting proxy details from SA for device registration if necessary.");
                    _provideDeviceInformation = (IProvideDeviceInformation)Agent.FindPluginByType(typeof(IProvideDeviceInformation));
                    // Proxy details are refreshed before the event is raised; a missing
                    // device-information plugin is skipped.
                    _provideDeviceInformation?.GetProxyDetailsFromSA();
                    SARegistrationCompletedEventArgs args = new SARegistrationCompletedEventArgs
                    {
                        InstallationKey = fetchedRegistrationId,
                        RestAdapter = restAdapter
                    };
                    NotifySARegistrationComplete(args);
                    // Cleared only once announced, so a subscriber that throws leaves it set for
                    // the next check.
                    _registrationUpdateIsNeeded = false;
                }
            }
            catch (Exception e)
            {
                Log.Fatal($"{nameof(RegistrationIdCheck)}: Registration Id check failed: " + e.Message);
                Log.Trace(e);
            }
        }

        /// <summary>
        /// Loads the product version saved in the database.
        /// </summary>
        /// <returns>Product version stored in the database.</returns>
        private string LoadProductVersionFromCache()
        {
            string productValue = "";
            if (_saRegistrationCacheDbMgr == null)
            {
                return productValue;
            }

            var list = _saRegistrationCacheDbMgr.Table<SARegistrationProductVersionDBO>();
            if (list != null)
            {
                // The table is keyed by plugin identifier; when several rows exist the last one
                // read wins.
                foreach (var i in list.ToList())
                {
                    productValue = i.CurrentProductVersion;
                }
            }

            return productValue;
        }

        /// <summary>
        /// Loads the Registration Installation Key saved in the database.
        /// </summary>
        /// <returns>Registration Installation Key stored in the database.</returns>
        private string LoadInstallationKeyFromCache()
        {
            string inststallKeyVal = string.Empty;
            if (_saRegistrationCacheDbMgr == null)
            {
                return inststallKeyVal;
            }

            var list = _saRegistrationCacheDbMgr.Table<SARegistrationInstallKeyDBO>();
            if (list != null)
            {
                foreach (var i in list.ToList())
                {
                    inststallKeyVal = i.SAInstallKey;
                }
            }

            return inststallKeyVal;
        }
        
        /// <summary>
        /// Raises the SA registration complete event.
        /// </summary>
        /// <param name="args">SA registration event arguments</param>
        private void NotifySARegistrationComplete(SARegistrationCompletedEventArgs args)
        {
            SARegistrationComplete?.Invoke(this, args);
            Log.Trace($"{nameof(NotifySARegistrationComplete)}: SA Registration Complete event Invoked");
        }

        /// <summary>
        /// Delete InstallationKEy related data from database.
        /// </summary>
        public bool ReinitializeDatabase()
        {
            // Returns false only when no database is open; otherwise true whatever the row counts.
            if (_saRegistrationCacheDbMgr == null) { return false; }
            // Both tables are cleared under one lock so that ReinitializeDatabase calls on this
            // instance do not interleave.
            lock (SyncObj)
            {
                //Remove all product version
                int removeCount = _saRegistrationCacheDbMgr.DeleteAll<SARegistrationProductVersionDBO>();
                Log.Trace($"{nameof(ReinitializeDatabase)} Removed {removeCount} items from the SA Registration Product Version Db");

                //Remove installation key
                removeCount = _saRegistrationCacheDbMgr.DeleteAll<SARegistrationInstallKeyDBO>();
                Log.Trace($"{nameof(ReinitializeDatabase)} Removed {removeCount} items from the SA Registration Install Key Db");
            }

            return true;
        }
        #endregion
    }
    
}
