// Stand-in for the agent framework's contracts, attributes and helpers (Torritix.Client.Framework.*),
// which are not this project's and can't be had: only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.PluginConditions;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// Marks a plug-in that the agent holds.
    /// </summary>
    public interface IFrameworkPlugin
    {
    }

    /// <summary>
    /// A plug-in that the agent identifies, starts and stops.
    /// </summary>
    public interface IAgentPlugin : IFrameworkPlugin
    {
        /// <summary>
        /// Gets the plug-in's identity.
        /// </summary>
        AgentPluginInfo GetAgentPluginInfo();

        /// <summary>
        /// Called when the plug-in is started.
        /// </summary>
        void OnStartPlugin();

        /// <summary>
        /// Called when the plug-in is stopped.
        /// </summary>
        void OnStopPlugin();
    }

    /// <summary>
    /// A plug-in that is told once every plug-in of the agent has started.
    /// </summary>
    public interface IAwaitStartup
    {
        /// <summary>
        /// Called once every plug-in of the agent has started.
        /// </summary>
        void OnStartupComplete();
    }

    /// <summary>
    /// The agent that loads the plug-ins.
    /// </summary>
    public interface IAgent
    {
        /// <summary>
        /// Folder in which plug-ins keep their data.
        /// </summary>
        string AgentDataDirectory { get; }

        /// <summary>
        /// Version of the product the agent belongs to.
        /// </summary>
        string ProductVersion { get; }

        /// <summary>
        /// Creates a logger whose lines carry the given log id.
        /// </summary>
        ILog CreateLogger(string logId, Type type);

        /// <summary>
        /// Finds the plug-in whose <see cref="Common.Annotations.PluginAttribute"/> has the given guid, or null.
        /// </summary>
        IFrameworkPlugin FindPluginByGuid(Guid pluginGuid);

        /// <summary>
        /// Finds the first plug-in of the given type, or null.
        /// </summary>
        IFrameworkPlugin FindPluginByType(Type type);

        /// <summary>
        /// Finds every plug-in of the given type.
        /// </summary>
        IList<IFrameworkPlugin> FindPluginsByType(Type type);
    }

    /// <summary>
    /// The agent's logger.
    /// </summary>
    public interface ILog
    {
        void Info(string message);

        void Trace(string message);

        void Trace(Exception exception);

        void Warning(string message);

        void Error(string message);

        void Fatal(string message);
    }

    /// <summary>
    /// A plug-in that reports its condition.
    /// </summary>
    public interface IFrameworkPluginConditionNotification
    {
        /// <summary>
        /// Gets the plug-in's current condition.
        /// </summary>
        Task<PluginCondition> CurrentConditionAsync();
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Identity of a plug-in.
    /// </summary>
    public class AgentPluginInfo
    {
        public Guid PluginGuid { get; set; }

        public string PluginName { get; set; }

        public string PluginDescription { get; set; }

        public string PluginVersion { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Names a plug-in class by guid; the agent finds plug-ins by it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
        }

        public string Id { get; }

        public string Version { get; set; }
    }

    /// <summary>
    /// Names a plug-in that must be loaded before this one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.PluginConditions
{
    /// <summary>
    /// Condition of a plug-in that is neither running nor in error, such as starting.
    /// </summary>
    public class PluginCondition
    {
    }

    /// <summary>
    /// Condition of a plug-in that can't answer.
    /// </summary>
    public class PluginErrorCondition : PluginCondition
    {
    }

    /// <summary>
    /// Condition of a plug-in that is running.
    /// </summary>
    public class PluginRunningCondition : PluginCondition
    {
    }
}

namespace Torritix.Client.Framework.Helper
{
    /// <summary>
    /// Argument checks.
    /// </summary>
    public static class ValidationUtils
    {
        /// <summary>
        /// Throws <see cref="ArgumentNullException"/> when the argument is null.
        /// </summary>
        public static void ThrowIfArgumentNull(object argument, string name)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
