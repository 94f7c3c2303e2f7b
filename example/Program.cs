using System;
using System.Threading;
using Torritix.Client.Framework.Host;
using Torritix.Remediation.Agent.Plugin.SARegistration;
using Torritix.SupportAssist.Client.Plugin.ProxyApi;

namespace Example
{
    /// <summary>
    /// Does the agent's part: loads the plugin beside the SupportAssist stand-in, starts and stops it.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: data folder, registration id that SupportAssist holds, product version.
        /// </summary>
        public static int Main(string[] args)
        {
            // Any argument count other than three prints the usage and exits with 2, apart from
            // the 0 of a finished run.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: <data folder> <registration id> <product version>");
                return 2;
            }
            AgentHost agent = new AgentHost(args[0], args[2]);
            // The proxy is added before the plugin starts, so lookups through the agent can return
            // it.
            agent.AddPlugin(new SupportAssistProxyPlugin(args[1]));
            SARegistrationPlugin plugin = new SARegistrationPlugin(agent);
            agent.AddPlugin(plugin);
            using (ManualResetEventSlim completed = new ManualResetEventSlim())
            {
                // The handler is attached before starting, so an announcement raised during
                // startup is not missed.
                plugin.SARegistrationComplete += (sender, e) =>
                {
                    Console.WriteLine($"Registration completed with install key {e.InstallationKey}");
                    completed.Set();
                };
                plugin.OnStartPlugin();
                plugin.OnStartupComplete();
                // Wait returns false when nothing is set within five seconds; the plugin is still
                // stopped and the exit code stays 0.
                if (!completed.Wait(TimeSpan.FromSeconds(5)))
                {
                    Console.WriteLine("No registration was announced.");
                }
                plugin.OnStopPlugin();
            }
            return 0;
        }
    }
}
