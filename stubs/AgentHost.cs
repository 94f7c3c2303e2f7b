// Stand-in for the agent that loads the plug-ins (the host program, which can't be had): it holds
// a data folder, a product version and the plug-ins added to it, finds them by the guid of their
// [Plugin] attribute or by type, and gives loggers that write each line to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Host
{
    /// <summary>
    /// The agent's part: plug-ins are added to it and found through it.
    /// </summary>
    public class AgentHost : IAgent
    {
        private readonly List<IFrameworkPlugin> Plugins = new List<IFrameworkPlugin>();

        /// <summary>
        /// Makes an agent with the given data folder and product version.
        /// </summary>
        public AgentHost(string agentDataDirectory, string productVersion)
        {
            AgentDataDirectory = agentDataDirectory;
            ProductVersion = productVersion;
        }

        /// <inheritdoc/>
        public string AgentDataDirectory { get; }

        /// <inheritdoc/>
        public string ProductVersion { get; }

        /// <summary>
        /// Adds a loaded plug-in.
        /// </summary>
        public void AddPlugin(IFrameworkPlugin plugin)
        {
            lock (Plugins)
            {
                Plugins.Add(plugin);
            }
        }

        /// <inheritdoc/>
        public ILog CreateLogger(string logId, Type type)
        {
            return new ConsoleLog(logId);
        }

        /// <inheritdoc/>
        public IFrameworkPlugin FindPluginByGuid(Guid pluginGuid)
        {
            return FindPlugins(plugin =>
            {
                PluginAttribute attribute = plugin.GetType().GetCustomAttribute<PluginAttribute>();
                return attribute != null && new Guid(attribute.Id) == pluginGuid;
            }).FirstOrDefault();
        }

        /// <inheritdoc/>
        public IFrameworkPlugin FindPluginByType(Type type)
        {
            return FindPluginsByType(type).FirstOrDefault();
        }

        /// <inheritdoc/>
        public IList<IFrameworkPlugin> FindPluginsByType(Type type)
        {
            return FindPlugins(type.IsInstanceOfType);
        }

        private IList<IFrameworkPlugin> FindPlugins(Func<IFrameworkPlugin, bool> match)
        {
            lock (Plugins)
            {
                return Plugins.Where(match).ToList();
            }
        }

        /// <summary>
        /// Writes each line, with its level and log id, to the console.
        /// </summary>
        private sealed class ConsoleLog : ILog
        {
            private readonly string LogId;

            public ConsoleLog(string logId)
            {
                LogId = logId;
            }

            public void Info(string message) => Write("INFO", message);

            public void Trace(string message) => Write("TRACE", message);

            public void Trace(Exception exception) => Write("TRACE", exception.ToString());

            public void Warning(string message) => Write("WARN", message);

            public void Error(string message) => Write("ERROR", message);

            public void Fatal(string message) => Write("FATAL", message);

            private void Write(string level, string message)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{LogId}] {message}");
            }
        }
    }
}
