// Stand-in for the SupportAssist client proxy plug-in and its contract
// (Torritix.SupportAssist.Client.Plugin.ProxyApi.Contracts), which can't be had: it answers with
// the registration id and the condition it was given.
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.Plugin.ProxyApi.Contracts;

namespace Torritix.SupportAssist.Client.Plugin.ProxyApi.Contracts
{
    /// <summary>
    /// What the SupportAssist client proxy answers.
    /// </summary>
    public interface IClientProxyApi
    {
        /// <summary>
        /// Gets the registration id (tenant id) that SupportAssist holds.
        /// </summary>
        Task<string> GetTenantIdAsync();
    }
}

namespace Torritix.SupportAssist.Client.Plugin.ProxyApi
{
    /// <summary>
    /// The SupportAssist client proxy plug-in, holding a given registration id and condition.
    /// </summary>
    [Plugin("{e94e0a47-afd9-411a-b95b-7e3c7e42dabb}", "SupportAssist Client Proxy")]
    public class SupportAssistProxyPlugin : IFrameworkPlugin, IClientProxyApi, IFrameworkPluginConditionNotification
    {
        private readonly string TenantId;

        private readonly PluginCondition Condition;

        /// <summary>
        /// Makes the proxy with the registration id it answers and its condition, running unless given.
        /// </summary>
        public SupportAssistProxyPlugin(string tenantId, PluginCondition condition = null)
        {
            TenantId = tenantId;
            Condition = condition ?? new PluginRunningCondition();
        }

        public Task<PluginCondition> CurrentConditionAsync() => Task.FromResult(Condition);

        public Task<string> GetTenantIdAsync() => Task.FromResult(TenantId);
    }
}
