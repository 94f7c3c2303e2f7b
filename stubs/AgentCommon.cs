// Stand-in for the agent's common library (Torritix.Remediation.Agent.Common.*), which is not this
// project's and can't be had: work units and their processor, database backup and recovery,
// System.IO and registry wrappers, and the contracts other plug-ins implement. Only the members
// that the plug-in calls.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.MicrosoftWrappers;
using Torritix.Remediation.SQLiteWrapper.Interfaces;

namespace Torritix.Remediation.Agent.Common.Interfaces
{
    /// <summary>
    /// A unit of work that a <see cref="IWorkUnitProcessor"/> runs.
    /// </summary>
    public interface IWorkUnit
    {
        /// <summary>
        /// Does the work; true when it succeeded.
        /// </summary>
        bool PerformProcessing();
    }

    /// <summary>
    /// Runs work units in the background.
    /// </summary>
    public interface IWorkUnitProcessor
    {
        /// <summary>
        /// Queues a work unit to be run.
        /// </summary>
        void AddWorkUnitToQueue(IWorkUnit workUnit);
    }

    /// <summary>
    /// Keeps a backup of a database and restores it.
    /// </summary>
    public interface IBackupAndRecovery
    {
        /// <summary>
        /// Puts the backup in place of the database; false when there is no good backup.
        /// </summary>
        bool RecoverDatabase();
    }

    /// <summary>
    /// A plug-in that gathers the device's information.
    /// </summary>
    public interface IProvideDeviceInformation
    {
        /// <summary>
        /// Refreshes the proxy details from SupportAssist.
        /// </summary>
        void GetProxyDetailsFromSA();
    }

    /// <summary>
    /// A plug-in whose data is reset when the install key changes.
    /// </summary>
    public interface INotifyInstallKeyChange
    {
        /// <summary>
        /// Empties the plug-in's data.
        /// </summary>
        bool ReinitializeDatabase();
    }

    /// <summary>
    /// Folder operations.
    /// </summary>
    public interface IDirectoryWrapper
    {
        bool Exists(string path);

        void CreateDirectory(string path);
    }

    /// <summary>
    /// Reads and writes the agent's registry values.
    /// </summary>
    public interface IRegistryUtility
    {
    }
}

namespace Torritix.Remediation.Agent.Common.Exceptions
{
    /// <summary>
    /// Thrown by a work unit that must end without a retry.
    /// </summary>
    public class AbortWorkUnitException : Exception
    {
        public AbortWorkUnitException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces
{
    /// <summary>
    /// The agent's REST adapter; the agent hands it in.
    /// </summary>
    public interface IRestAdapter
    {
    }
}

namespace Torritix.Remediation.Agent.Common.MicrosoftWrappers
{
    /// <summary>
    /// Folder operations on System.IO.
    /// </summary>
    public class DirectoryWrapper : IDirectoryWrapper
    {
        public bool Exists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    }

    /// <summary>
    /// A registry hive.
    /// </summary>
    public class RegistryWrapper
    {
        public static RegistryWrapper LocalMachine { get; } = new RegistryWrapper();
    }
}

namespace Torritix.Remediation.Agent.Common.Utilities
{
    /// <summary>
    /// Base of the agent's work units.
    /// </summary>
    public abstract class BaseWorkUnit
    {
        protected BaseWorkUnit(string name, ILog log)
        {
            InstanceName = name;
            Log = log;
        }

        protected ILog Log { get; }

        protected string InstanceName { get; }
    }

    /// <summary>
    /// Runs queued work units in the background, a given number at a time, in the order queued.
    /// </summary>
    public class WorkUnitProcessor : IWorkUnitProcessor
    {
        private readonly ILog Log;

        private readonly string Name;

        private readonly ConcurrentQueue<IWorkUnit> Queue = new ConcurrentQueue<IWorkUnit>();

        private readonly SemaphoreSlim Slots;

        public WorkUnitProcessor(ILog log, string name, int count)
        {
            Log = log;
            Name = name;
            Slots = new SemaphoreSlim(count);
        }

        public void AddWorkUnitToQueue(IWorkUnit workUnit)
        {
            Queue.Enqueue(workUnit);
            Task.Run(RunNext);
        }

        private void RunNext()
        {
            Slots.Wait();
            try
            {
                Queue.TryDequeue(out IWorkUnit workUnit);
                string unitName = workUnit.GetType().Name;
                try
                {
                    Log.Trace($"{Name}: {unitName} ended with {workUnit.PerformProcessing()}.");
                }
                catch (AbortWorkUnitException e)
                {
                    Log.Warning($"{Name}: {unitName} aborted: {e.Message}");
                }
                catch (OperationCanceledException)
                {
                    Log.Info($"{Name}: {unitName} cancelled.");
                }
                catch (Exception e)
                {
                    Log.Error($"{Name}: {unitName} failed: {e.Message}");
                }
            }
            finally
            {
                Slots.Release();
            }
        }
    }

    /// <summary>
    /// Makes System.Threading timers.
    /// </summary>
    public class SystemThreadingTimerFactory
    {
        public Timer Create(TimerCallback callback, TimeSpan dueTime, TimeSpan period)
        {
            return new Timer(callback, null, dueTime, period);
        }
    }

    /// <summary>
    /// Keeps <c>&lt;dbName&gt;_backup.sqlite</c> beside <c>&lt;dbName&gt;.sqlite</c>, copied on a timer
    /// whenever the database passes its integrity check, and puts it back on recovery.
    /// </summary>
    public class BackupAndRecovery : IBackupAndRecovery
    {
        private static readonly TimeSpan BackupInterval = TimeSpan.FromHours(1);

        private readonly string Folder;

        private readonly string DbName;

        private readonly string BackupName;

        private readonly string Owner;

        private readonly ILog Log;

        private readonly ISQLiteDbMgrFactory DbMgrFactory;

        private readonly Timer BackupTimer;

        public BackupAndRecovery(string folder, string dbName, string owner, ILog log, ISQLiteDbMgrFactory dbMgrFactory, SystemThreadingTimerFactory timerFactory)
        {
            Folder = folder;
            DbName = dbName;
            BackupName = dbName + "_backup";
            Owner = owner;
            Log = log;
            DbMgrFactory = dbMgrFactory;
            BackupTimer = timerFactory.Create(BackupDatabase, BackupInterval, BackupInterval);
        }

        public bool RecoverDatabase()
        {
            if (!PassesIntegrityCheck(BackupName))
            {
                Log.Warning($"{Owner}: no good backup of {DbName} to recover from.");
                return false;
            }
            File.Copy(Path.Combine(Folder, BackupName + ".sqlite"), Path.Combine(Folder, DbName + ".sqlite"), true);
            Log.Info($"{Owner}: {DbName} recovered from its backup.");
            return true;
        }

        private void BackupDatabase(object state)
        {
            try
            {
                if (PassesIntegrityCheck(DbName))
                {
                    File.Copy(Path.Combine(Folder, DbName + ".sqlite"), Path.Combine(Folder, BackupName + ".sqlite"), true);
                    Log.Trace($"{Owner}: {DbName} backed up.");
                }
            }
            catch (Exception e)
            {
                Log.Error($"{Owner}: backup of {DbName} failed: {e.Message}");
            }
        }

        private bool PassesIntegrityCheck(string name)
        {
            if (!File.Exists(Path.Combine(Folder, name + ".sqlite")))
            {
                return false;
            }
            ISQLiteDbMgr dbMgr = DbMgrFactory.CreateInstance(Folder, name);
            try
            {
                return dbMgr.IntegrityCheck();
            }
            finally
            {
                dbMgr.CloseDb();
            }
        }
    }

    /// <summary>
    /// The agent's registry access.
    /// </summary>
    public class RegistryUtility : IRegistryUtility
    {
        public RegistryUtility(RegistryWrapper registry, DPAPIManager dpapiManager)
        {
        }
    }

    /// <summary>
    /// The agent's data protection.
    /// </summary>
    public class DPAPIManager
    {
    }
}
