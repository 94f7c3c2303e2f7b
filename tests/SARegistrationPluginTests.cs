using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Host;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Plugin.SARegistration;
using Torritix.Remediation.Agent.Plugin.SARegistration.RestDataModel;
using Torritix.SupportAssist.Client.Plugin.ProxyApi;
using Torritix.SupportAssist.Client.Plugin.ProxyApi.Contracts;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The plugin, run on the agent stand-in as the agent joins it.
    /// </summary>
    public class SARegistrationPluginTests : IDisposable
    {
        /// <summary>
        /// A new guid per instance; xUnit makes one instance per test, so tests never share cache
        /// or backup files.
        /// </summary>
        private readonly string DataFolder = Path.Combine(Path.GetTempPath(), "sareg-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The cache path the tests expect the plugin to use; AssertCache and the recovery test
        /// open it directly.
        /// </summary>
        private string CachePath => Path.Combine(DataFolder, "SARegistration", "saregistration_cache.sqlite");

        /// <summary>
        /// xUnit calls Dispose after each test. Directory.Delete throws on a missing folder, hence
        /// the check; the recursive delete also removes the backup.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
        }

        [Fact]
        public void GetAgentPluginInfo_IdentifiesThePlugin()
        {
            AgentPluginInfo info = new SARegistrationPlugin(new AgentHost(DataFolder, "1.0")).GetAgentPluginInfo();

            Assert.Equal(new Guid("{B87261EB-19AB-44FD-9F0A-0FCEDA86EC5F}"), info.PluginGuid);
            Assert.Equal("SA Registration Plugin", info.PluginName);
            Assert.Equal("1.0", info.PluginVersion);
            Assert.False(string.IsNullOrEmpty(info.PluginDescription));
        }

        [Fact]
        public void Startup_FetchesTheRegistrationId_CachesItAndAnnouncesIt()
        {
            // The product version "2.5" is expected as the one row of the version table after
            // startup.
            AgentHost agent = new AgentHost(DataFolder, "2.5");
            RestAdapterPlugin restAdapter = new RestAdapterPlugin();
            agent.AddPlugin(restAdapter);
            agent.AddPlugin(new SupportAssistProxyPlugin("KEY-1"));
            SARegistrationPlugin plugin = new SARegistrationPlugin(agent);

            SARegistrationCompletedEventArgs completed = StartAndAwaitRegistration(plugin);
            plugin.OnStopPlugin();

            Assert.Equal("KEY-1", completed.InstallationKey);
            // Assert.Same expects the event to carry this very adapter instance that was added to
            // the agent.
            Assert.Same(restAdapter, completed.RestAdapter);
            AssertCache(new[] { "KEY-1" }, new[] { "2.5" });
        }

        [Fact]
        public void Fetch_StoresAChangedId_ResetsThePlugins_AndAnnouncesOnlyWhatChanged()
        {
            AgentHost agent = new AgentHost(DataFolder, "1.0");
            string answer = "KEY-1";
            // Released on every proxy call, so a wait on it shows that a fetch has reached
            // SupportAssist.
            SemaphoreSlim asked = new SemaphoreSlim(0);
            agent.AddPlugin(new AnsweringProxyPlugin(() =>
            {
                asked.Release();
                return answer;
            }));
            WatchingPlugin watcher = new WatchingPlugin();
            agent.AddPlugin(watcher);
            SARegistrationPlugin plugin = new SARegistrationPlugin(agent);
            // The work units run one at a time in order, so once SupportAssist is asked again the
            // fetch before has ended.
            void Fetch(string id)
            {
                // The proxy's closure reads this variable when it is called, so it must be set
                // before the fetch is scheduled.
                answer = id;
                plugin.ScheduleGetTenantFromSAWorkUnit(0);
                Assert.True(asked.Wait(TimeSpan.FromSeconds(10)), "SupportAssist was not asked");
            }
            plugin.OnStartPlugin();
            plugin.OnStartupComplete();
            // This first ask comes from startup; waiting for it uses up its release, so each later
            // wait counts only its own fetch.
            Assert.True(asked.Wait(TimeSpan.FromSeconds(10)), "SupportAssist was not asked");
            // The ask of this empty fetch shows that startup's KEY-1 fetch has ended, so its
            // announcement falls before the handler below is attached.
            Fetch("");
            List<string> announced = new List<string>();
            plugin.SARegistrationComplete += (sender, args) => announced.Add(args.InstallationKey);

            // KEY-1 repeats the stored key, KEY-2 changes it, the second KEY-2 repeats it, and the
            // last empty fetch's ask shows that the repeat has ended; only the change is expected
            // to be announced.
            Fetch("KEY-1");
            Fetch("KEY-2");
            Fetch("KEY-2");
            Fetch("");
            plugin.OnStopPlugin();

            Assert.Equal(new[] { "KEY-2" }, announced);
            // KEY-1 to KEY-2 is the only switch between two non-empty keys, and exactly one reset
            // is expected; two proxy-detail refreshes are expected over the whole sequence.
            Assert.Equal(1, watcher.Reinitialized);
            Assert.Equal(2, watcher.ProxyDetailsFetched);
            // A single KEY-2 row is expected: the changed key replaces the stored one, and the
            // empty answers leave it in place.
            AssertCache(new[] { "KEY-2" }, new[] { "1.0" });
        }

        [Fact]
        public void Stop_WhileTheFetchTimerFires_LeavesTheFireNoDisposedTokenSource()
        {
            AgentHost agent = new AgentHost(DataFolder, "1.0");
            using (ManualResetEventSlim firing = new ManualResetEventSlim())
            using (ManualResetEventSlim release = new ManualResetEventSlim())
            {
                // The fire enters the context captured when the plugin made its timer, and is
                // held there before it reads the plugin's token source.
                AsyncLocal<bool> holdFire = new AsyncLocal<bool>(change =>
                {
                    // Holds only the first switch onto a thread whose flowed value is true, which
                    // is the timer's pool thread. Setting the value on the test thread reports no
                    // thread-context change, and once firing is set, later switches pass straight
                    // through.
                    if (change.ThreadContextChanged && change.CurrentValue && !firing.IsSet)
                    {
                        firing.Set();
                        release.Wait();
                    }
                });
                // True only while the plugin is built, so the context captured for its timer
                // carries the hold and the test thread's context does not.
                holdFire.Value = true;
                SARegistrationPlugin plugin = new SARegistrationPlugin(agent);
                holdFire.Value = false;
                // A delay of 0, so the timer fires at once and is held by the callback above.
                plugin.ScheduleGetTenantFromSAWorkUnit(0);
                Assert.True(firing.Wait(TimeSpan.FromSeconds(10)), "the fetch timer did not fire");

                // Stop runs on its own thread because it may block on the held fire. The 500 ms
                // join lets it get as far as it can, and its result is ignored.
                Thread stop = new Thread(plugin.OnStopPlugin);
                stop.Start();
                stop.Join(TimeSpan.FromMilliseconds(500));
                // Lets the fire go on after stop has had its chance to dispose the token source.
                release.Set();

                // A fire that reads a disposed token source throws on its pool thread, which ends
                // the test run.
                Assert.True(stop.Join(TimeSpan.FromSeconds(10)), "stop did not end");
            }
        }

        [Fact]
        public void ReinitializeDatabase_EmptiesTheCache_OnceItIsOpen()
        {
            AgentHost agent = new AgentHost(DataFolder, "1.0");
            agent.AddPlugin(new SupportAssistProxyPlugin("KEY-1"));
            SARegistrationPlugin plugin = new SARegistrationPlugin(agent);
            // False is expected while the cache has not been opened.
            Assert.False(plugin.ReinitializeDatabase());

            StartAndAwaitRegistration(plugin);

            Assert.True(plugin.ReinitializeDatabase());
            // Both tables are expected empty after the reset.
            AssertCache(new string[0], new string[0]);
            plugin.OnStopPlugin();
        }

        [Fact]
        public void Startup_RecoversACacheThatIsNoDatabase_FromItsBackup_ElseMakesItAnew()
        {
            // Named like BackupAndRecovery's backup: the database name plus "_backup", beside the
            // cache.
            string backupPath = Path.Combine(DataFolder, "SARegistration", "saregistration_cache_backup.sqlite");
            Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
            using (SQLiteConnection backup = new SQLiteConnection(backupPath))
            {
                // The tables are built from the plugin's own row types, so a recovered file has
                // the schema it reads; it holds one key row and no version row.
                backup.CreateTable<SARegistrationInstallKeyDBO>();
                backup.CreateTable<SARegistrationProductVersionDBO>();
                backup.Insert(new SARegistrationInstallKeyDBO { PluginIdentifier = "id", SAInstallKey = "KEY-1" });
            }
            // First pass: the backup exists, so the recovered cache holds KEY-1. The backup is
            // deleted at the end of that pass, so the second pass has nothing to recover and an
            // empty cache is expected.
            foreach (string[] expectedKeys in new[] { new[] { "KEY-1" }, new string[0] })
            {
                // Plain text fails SQLite's integrity check, which reports false for a file that
                // is no database.
                File.WriteAllText(CachePath, "this is no database");
                SARegistrationPlugin plugin = new SARegistrationPlugin(new AgentHost(DataFolder, "1.0"));

                // No proxy is added, so no fetched key can reach the cache; the version table is
                // expected empty in both passes.
                plugin.OnStartupComplete();

                AssertCache(expectedKeys, new string[0]);
                plugin.OnStopPlugin();
                File.Delete(backupPath);
            }
        }

        /// <summary>
        /// Five ways to give no id: no proxy at all, an error condition, a condition that is
        /// neither running nor error, an empty id, and a proxy that throws.
        /// </summary>
        public static TheoryData<string, IFrameworkPlugin> ProxiesWithoutAnId => new TheoryData<string, IFrameworkPlugin>
        {
            { "no proxy plugin", null },
            { "error condition", new SupportAssistProxyPlugin("KEY-1", new PluginErrorCondition()) },
            { "not running", new SupportAssistProxyPlugin("KEY-1", new PluginCondition()) },
            { "empty id", new SupportAssistProxyPlugin("") },
            { "proxy throws", new AnsweringProxyPlugin(() => throw new InvalidOperationException("SupportAssist is down")) },
        };

        [Theory]
        [MemberData(nameof(ProxiesWithoutAnId))]
        public void Fetch_HandsNoResultOn_WhenSupportAssistGivesNoId(string reason, IFrameworkPlugin proxy)
        {
            AgentHost agent = new AgentHost(DataFolder, "1.0");
            if (proxy != null)
            {
                agent.AddPlugin(proxy);
            }
            List<string> results = new List<string>();
            // The work unit is built directly and run on the test thread; results.Add records
            // anything handed on.
            GetTenantFromSAWorkUnit workUnit = new GetTenantFromSAWorkUnit(agent.CreateLogger("TEST", GetType()), agent, CancellationToken.None, results.Add);

            // In every case a false result and no callback are expected; the reason string names
            // the failing case.
            Assert.False(workUnit.PerformProcessing(), reason);
            Assert.Empty(results);
        }

        [Fact]
        public void Fetch_HandsNoResultOn_WhenCancelledWhileSupportAssistAnswers()
        {
            AgentHost agent = new AgentHost(DataFolder, "1.0");
            using (CancellationTokenSource stop = new CancellationTokenSource())
            {
                agent.AddPlugin(new AnsweringProxyPlugin(() =>
                {
                    // Cancels from inside the answer, so the cancellation comes after
                    // SupportAssist has already given a valid id.
                    stop.Cancel();
                    return "KEY-1";
                }));
                List<string> results = new List<string>();
                GetTenantFromSAWorkUnit workUnit = new GetTenantFromSAWorkUnit(agent.CreateLogger("TEST", GetType()), agent, stop.Token, results.Add);

                // A throw is expected rather than false; WorkUnitProcessor logs that throw as a
                // cancellation.
                Assert.ThrowsAny<OperationCanceledException>(() => workUnit.PerformProcessing());
                Assert.Empty(results);
            }
        }

        /// <summary>
        /// Starts the plugin as the agent does and waits for its registration event.
        /// </summary>
        private static SARegistrationCompletedEventArgs StartAndAwaitRegistration(SARegistrationPlugin plugin)
        {
            SARegistrationCompletedEventArgs completed = null;
            using (ManualResetEventSlim raised = new ManualResetEventSlim())
            {
                // Attached before starting, so an announcement raised during startup is caught.
                plugin.SARegistrationComplete += (sender, args) =>
                {
                    completed = args;
                    raised.Set();
                };
                plugin.OnStartPlugin();
                plugin.OnStartupComplete();
                Assert.True(raised.Wait(TimeSpan.FromSeconds(10)), "registration was not announced");
            }
            return completed;
        }

        /// <summary>
        /// Asserts the install keys and product versions stored in the cache file.
        /// </summary>
        private void AssertCache(string[] installKeys, string[] productVersions)
        {
            using (SQLiteConnection connection = new SQLiteConnection(CachePath))
            {
                // The rows are compared in table order with the expected sequences, so both the
                // count and the values must match.
                Assert.Equal(installKeys, connection.Table<SARegistrationInstallKeyDBO>().Select(row => row.SAInstallKey));
                Assert.Equal(productVersions, connection.Table<SARegistrationProductVersionDBO>().Select(row => row.CurrentProductVersion));
            }
        }

        /// <summary>
        /// The REST adapter that the agent hands in.
        /// </summary>
        private sealed class RestAdapterPlugin : IFrameworkPlugin, IRestAdapter
        {
        }

        /// <summary>
        /// A plugin that counts the resets and proxy-detail refreshes asked of it.
        /// </summary>
        private sealed class WatchingPlugin : IFrameworkPlugin, INotifyInstallKeyChange, IProvideDeviceInformation
        {
            public int Reinitialized;

            public int ProxyDetailsFetched;

            public bool ReinitializeDatabase()
            {
                Reinitialized++;
                return true;
            }

            public void GetProxyDetailsFromSA() => ProxyDetailsFetched++;
        }

        /// <summary>
        /// A running SupportAssist proxy whose answer the test gives.
        /// </summary>
        [Plugin("{e94e0a47-afd9-411a-b95b-7e3c7e42dabb}", "Test SupportAssist Client Proxy")]
        private sealed class AnsweringProxyPlugin : IFrameworkPlugin, IClientProxyApi, IFrameworkPluginConditionNotification
        {
            /// <summary>
            /// Called on every GetTenantIdAsync, so it can read the test's changing variables or
            /// throw.
            /// </summary>
            private readonly Func<string> Answer;

            public AnsweringProxyPlugin(Func<string> answer)
            {
                Answer = answer;
            }

            /// <summary>
            /// Always running, so every call reaches Answer.
            /// </summary>
            public Task<PluginCondition> CurrentConditionAsync() => Task.FromResult<PluginCondition>(new PluginRunningCondition());

            public Task<string> GetTenantIdAsync() => Task.FromResult(Answer());
        }
    }
}
